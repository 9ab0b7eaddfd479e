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
            Assert.Equal(displayName, (string)launcher.Form.Invoke(new Func<string>(() => launcher.Form.Text)));
            Assert.Equal(displayName, launcher.Form.Name);
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "logs", $"app-{DateTime.Now:yyyyMMdd}.log")));
            Assert.Contains("\"launcher_open\"", File.ReadAllText(Path.Combine(Application.StartupPath, "logs", "track-events.log")));

            launcher.Send("getAppSettings");
            JObject settings = launcher.WaitFor("appSettings");
            Assert.Equal("60001", (string)settings["actionData"]["gameId"]);
            Assert.Equal(1, (int)settings["actionData"]["runningType"]);
            Assert.Equal(AppSettings.Instance.Language_index, (int)settings["actionData"]["launcherLang"]);
        }

        [Fact]
        public void Start_WithoutTheWebView2Runtime_DimsShowsTheTipAndExits()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), "no-webview2-runtime"));
            using var browser = new FakeBrowser();
            try
            {
                MainForm form = null;
                var thread = new Thread(() =>
                {
                    form = new MainForm();
                    Application.Run(form);
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                NaticeWarningDialog dialog = null;
                for (int i = 0; i < 100 && dialog == null; i++)
                {
                    Thread.Sleep(100);
                    dialog = Application.OpenForms.OfType<NaticeWarningDialog>().FirstOrDefault();
                }
                Assert.NotNull(dialog);
                string tips = Constants.Common.WebView2RuntimeTips[AppSettings.Instance.Language_index];
                dialog.Invoke(new Action(() =>
                {
                    Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text == tips);
                    Assert.Contains(form.Controls.OfType<TransparentPanel>(), panel => panel.Visible);
                    dialog.Controls.OfType<Button>().Single().PerformClick();
                }));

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
