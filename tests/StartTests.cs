/*
 * Checks how the launcher starts. It covers the window title and name taken from the manifest, the
 * day's app log and the launcher_open tracking event, and the first settings reply. It also covers
 * applying config.ini through a fresh settings manager, and a start without the WebView2 runtime,
 * where a warning over the dimmed form ends the launcher and opens a page in the browser. Tests
 * share the "Launcher" fixture and restore config.ini, settings and the environment variable in
 * finally blocks.
 */
using Newtonsoft.Json.Linq;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Source.Ui;

namespace Rennevex.Launcher.Tests
{
    [Collection("Launcher")]
    public class StartTests
    {
        private readonly LauncherFixture launcher;

        public StartTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        [Fact]
        public void Start_OpensTheNamedWindowLogsAndAnswersTheSettings()
        {
            string displayName = SettingConfigManager.GetInstance().GetManifest()["app_displayname"];
            Assert.Equal("Rennevex Launcher", displayName);
            // Text is read on the UI thread through Invoke; Name is read directly.
            Assert.Equal(displayName, (string)launcher.Form.Invoke(new Func<string>(() => launcher.Form.Text)));
            Assert.Equal(displayName, launcher.Form.Name);
            // The app log is named after the current date in yyyyMMdd form.
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "logs", $"app-{DateTime.Now:yyyyMMdd}.log")));
            Assert.Contains("\"launcher_open\"", File.ReadAllText(Path.Combine(Application.StartupPath, "logs", "track-events.log")));

            launcher.Send("getAppSettings");
            JObject settings = launcher.WaitFor("appSettings");
            // The first settings reply has to carry game id 60001, running type 1 and the current
            // language index.
            Assert.Equal("60001", (string)settings["actionData"]["gameId"]);
            Assert.Equal(1, (int)settings["actionData"]["runningType"]);
            Assert.Equal(AppSettings.Instance.Language_index, (int)settings["actionData"]["launcherLang"]);
        }

        /// <summary>
        /// config.ini beside the exe: its [Launcher] and [Game] values go into the settings at the
        /// start, and in running type 3 the file is used once and deleted.
        /// </summary>
        [Fact]
        public void ConfigIni_IsAppliedToTheSettings_AndUsedOnceInRunningType3()
        {
            string configPath = Path.Combine(Application.StartupPath, "config.ini");
            // The original text is kept so the real config.ini can be written back.
            string original = File.ReadAllText(configPath);
            int language = AppSettings.Instance.Language_index;
            try
            {
                File.WriteAllText(configPath, "[Launcher]\r\nrunningtype=3\r\nlanguage_index=2\r\ndownloadspeed=300\r\nnotification_enable=false\r\n[Game]\r\ngameversion=1.2.3\r\nstatus=1\r\n");
                // Passing true lets Activator call the non-public constructor, so a fresh manager
                // reads the rewritten file instead of the shared instance; Wait blocks until the
                // async apply ends.
                var manager = (SettingConfigManager)Activator.CreateInstance(typeof(SettingConfigManager), true);
                manager.ReSetAppSettingByOutConfig().Wait();

                Assert.Equal(2, AppSettings.Instance.Language_index);
                Assert.Equal(300, AppSettings.Instance.DownloadSpeed);
                Assert.False(AppSettings.Instance.NotificationsEnabled);
                Assert.Equal("1.2.3", AppSettings.Instance.GameExeVersion);
                Assert.Equal(1, AppSettings.Instance.GameInstallStatus);
                // Running type 3 deletes the file once it has been applied, while the manifest
                // still gives the display name.
                Assert.False(File.Exists(configPath));
                Assert.Equal("Rennevex Launcher", manager.GetManifest()["app_displayname"]);
            }
            finally
            {
                // Undoes every value the test INI wrote and restores the file.
                File.WriteAllText(configPath, original);
                AppSettings.Instance.Language_index = language;
                AppSettings.Instance.DownloadSpeed = 0;
                AppSettings.Instance.NotificationsEnabled = true;
                launcher.ResetGameState();
            }
        }

        [Fact]
        public void Start_WithoutTheWebView2Runtime_DimsShowsTheTipAndExits()
        {
            // Points WebView2 at an empty folder so the runtime cannot be found at startup.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-webview2-runtime"));
            // The fake browser records the address the launcher opens.
            using var browser = new FakeBrowser();
            try
            {
                MainForm form = null;
                // The form runs its own message loop on an STA thread, because WinForms needs a
                // single-threaded apartment.
                var thread = new Thread(() =>
                {
                    form = new MainForm();
                    Application.Run(form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                NaticeWarningDialog dialog = null;
                // Polls up to 100 times at 100 ms, about ten seconds, for the warning dialog to
                // open.
                for (int i = 0; i < 100 && dialog == null; i++)
                {
                    Thread.Sleep(100);
                    dialog = Application.OpenForms.OfType<NaticeWarningDialog>().FirstOrDefault();
                }
                Assert.NotNull(dialog);
                // The expected tip is chosen by the current language index.
                string tips = Constants.Common.WebView2RuntimeTips[AppSettings.Instance.Language_index];
                // The controls are checked on the dialog's UI thread; a visible TransparentPanel
                // on the form is what dims it.
                dialog.Invoke(new Action(() =>
                {
                    Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text == tips);
                    Assert.Contains(form.Controls.OfType<TransparentPanel>(), panel => panel.Visible);
                    dialog.Controls.OfType<Button>().Single().PerformClick();
                }));

                // Clicking the dialog's one button has to end the message loop within ten seconds
                // and dispose the form.
                Assert.True(thread.Join(10000), "the launcher did not exit");
                Assert.True(form.IsDisposed);
                Assert.Equal("https://developer.microsoft.com/microsoft-edge/webview2/", browser.WaitForUrl());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
        }
    }
}
