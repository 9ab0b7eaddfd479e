/*
 * Runs the settings page messages end to end against the shared launcher fixture. Each test sends
 * an action, waits for the reply message, and then checks the reply payload together with
 * AppSettings.Instance, the registry, the disk or the fake server's request log. The "Launcher"
 * collection gives every test the same fixture, so the constructor clears the game state first,
 * and tests that change a setting put it back in a finally block. MakeSample followed by
 * CheckGameVersion sets up the package that the download, delete and update flows work on.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rennevex.Common.Source.Common;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;

namespace Rennevex.Launcher.Tests
{
    /// <summary>
    /// The settings, deleting the game and the update checks from the settings page,
    /// through the page messages.
    /// </summary>
    [Collection("Launcher")]
    public class SettingsJobTests
    {
        /// <summary>
        /// The per-user Run key: the auto-start test reads back the value stored here under the
        /// manifest's display name.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// The one fixture shared by the collection; its message history, form and game state carry
        /// over from test to test.
        /// </summary>
        private readonly LauncherFixture launcher;

        public SettingsJobTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
            // xUnit builds a new instance for each test, so clearing the state here means no test
            // sees a game another test installed or deleted.
            launcher.ResetGameState();
        }

        /// <summary>
        /// The default install folder; the delete test checks that it no longer exists.
        /// </summary>
        private static string InstallDir => GameCommon.GetGameExeDefaultInstallDir();

        /// <summary>
        /// Sends a setting and returns the appSettings it is answered with.
        /// </summary>
        private JObject SendSetting(string actionName, object actionData)
        {
            launcher.Send(actionName, actionData);
            // Every settings handler answers with an appSettings message, so returning just its
            // actionData lets callers index fields such as isAutoStart directly.
            return (JObject)launcher.WaitFor("appSettings")["actionData"];
        }

        private void InstallSampleGame(string version)
        {
            // The order matters: the sample has to exist before CheckGameVersion, so the launcher
            // reports NotInstalled for the new package before the download is asked for.
            launcher.MakeSample("--package", "zip", "--game-version", version);
            GamePlugin.GetInstance().CheckGameVersion(false);
            launcher.WaitForGameStatus(GameInstallStatus.NotInstalled);
            launcher.Send("downloadGame");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
        }

        private string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so repeated runs get distinct
            // folders; the caller deletes them.
            string dir = Path.Combine(Path.GetTempPath(), "rennevex-folder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void SetLanguage_IsSaved_ReloadsThePage_AndRequestsAndFontFollowIt()
        {
            // Kept so the finally block can switch back, because the language change reloads the
            // page for all later tests.
            int original = AppSettings.Instance.Language_index;
            string requests = Path.Combine(launcher.DataDir, "requests.log");
            try
            {
                launcher.Send("setLanguage", 2);
                // Changing the language navigates back to index.html; the gameStatus that follows
                // shows the reloaded page is ready for messages.
                Assert.EndsWith("/index.html", launcher.WaitForNavigation());
                launcher.WaitFor("gameStatus");
                Assert.Equal(2, AppSettings.Instance.Language_index);
                launcher.Send("getAppSettings");
                JObject settings = (JObject)launcher.WaitFor("appSettings")["actionData"];
                Assert.Equal(2, (int)settings["launcherLang"]);
                Assert.Equal(Resources.Font_Name_Jp, (string)settings["langFontFamily"]);

                // Counts the existing log lines so that only the request made by this update check
                // is inspected.
                int seen = File.ReadAllLines(requests).Length;
                launcher.Send("checkAppUpdate");
                launcher.WaitFor("appUpdate");
                string request = File.ReadAllLines(requests).Skip(seen).First(line => line.StartsWith("/pc/launcher/version "));
                // The request has to carry the language header for index 2, which shows the
                // request language follows the setting.
                Assert.StartsWith($"/pc/launcher/version lang={LanguageHeaderString.LanguageHeaders[2]} ", request);
            }
            finally
            {
                // Switching back reloads the page again, so the test waits for the navigation and
                // the status before the next test starts sending.
                launcher.Send("setLanguage", original);
                launcher.WaitForNavigation();
                launcher.WaitFor("gameStatus");
            }
        }

        [Fact]
        public void CloseType2_SendsTheWindowToTheTrayWhenItIsClosed()
        {
            MainForm form = launcher.Form;
            try
            {
                // Type 2 is answered with isMinimizednByCloseBtn true; type 1 is answered with
                // false further down.
                Assert.True((bool)SendSetting("setCloseType", 2)["isMinimizednByCloseBtn"]);
                Assert.Equal(2, AppSettings.Instance.Close_tpye);

                // The close is cancelled and the window leaves the taskbar. Its minimized state
                // cannot be read back here: with no window manager under Xvfb, X never iconifies a
                // window, so Mono reports it as normal.
                form.Invoke(new Action(form.Close));
                // All three properties are read in one call on the UI thread; the expected state
                // is not disposed, still visible and off the taskbar.
                var state = (Tuple<bool, bool, bool>)form.Invoke(new Func<Tuple<bool, bool, bool>>(() => Tuple.Create(form.IsDisposed, form.Visible, form.ShowInTaskbar)));
                Assert.Equal(Tuple.Create(false, true, false), state);

                // The window is restored to a normal taskbar window before switching back, so
                // later tests find it as usual.
                form.Invoke(new Action(() =>
                {
                    form.WindowState = FormWindowState.Normal;
                    form.ShowInTaskbar = true;
                }));
                Assert.False((bool)SendSetting("setCloseType", 1)["isMinimizednByCloseBtn"]);
                Assert.Equal(1, AppSettings.Instance.Close_tpye);
            }
            finally
            {
                // Setting the value directly holds even when an assertion failed before the
                // message that switches back.
                AppSettings.Instance.Close_tpye = 1;
            }
        }

        [Fact]
        public void SetAutoStart_WritesAndRemovesTheRunValue()
        {
            // The manifest's display name is the value name used under the Run key.
            string displayName = SettingConfigManager.GetInstance().GetManifest()["app_displayname"];
            try
            {
                Assert.True((bool)SendSetting("setAutoStart", true)["isAutoStart"]);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    // With ?. a missing key gives null, so the assertion fails instead of
                    // throwing.
                    Assert.Equal(Application.ExecutablePath, run?.GetValue(displayName));
                }

                Assert.False((bool)SendSetting("setAutoStart", false)["isAutoStart"]);
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    Assert.Null(run?.GetValue(displayName));
                }
            }
            finally
            {
                // Runs whatever the outcome, so no Run entry is left behind.
                LauncherUtils.UnsetAutoStart(displayName);
            }
        }

        [Fact]
        public void SetNotifyable_IsSavedAndAnswered()
        {
            try
            {
                // False is sent first because the finally block leaves the setting true, so each
                // step changes the saved value.
                Assert.False((bool)SendSetting("setNotifyable", false)["notifyable"]);
                Assert.False(AppSettings.Instance.NotificationsEnabled);
                Assert.True((bool)SendSetting("setNotifyable", true)["notifyable"]);
                Assert.True(AppSettings.Instance.NotificationsEnabled);
            }
            finally
            {
                AppSettings.Instance.NotificationsEnabled = true;
            }
        }

        [Fact]
        public void SetDownloadSpeed_IsSaved_AndTheDownloadKeepsToIt()
        {
            // A 128 KB/s limit against a package with 256 KB of filler; a package of 262144 bytes
            // would give 262144 / 131072 = 2.0 seconds at least, and a threshold of 1.9 seconds.
            const int limitKb = 128;
            launcher.MakeSample("--package", "zip", "--filler-kb", "256");
            GamePlugin.GetInstance().CheckGameVersion(false);
            launcher.WaitForGameStatus(GameInstallStatus.NotInstalled);
            try
            {
                JObject settings = SendSetting("setDownloadSpeed", new { downloadSpeedLimit = true, downloadSpeed = limitKb });
                Assert.True((bool)settings["downloadSpeedLimit"]);
                Assert.Equal(limitKb, (int)settings["downloadSpeed"]);
                Assert.True(AppSettings.Instance.DownloadSpeedLimit);
                Assert.Equal(limitKb, AppSettings.Instance.DownloadSpeed);

                long size = GamePlugin.GetInstance().GetGameVersionInfo().currentPackageInfo.packageSize;
                var clock = Stopwatch.StartNew();
                launcher.Send("downloadGame");
                // The clock is read when the status reaches the unzip wait, so only the download
                // time is measured, not the unzip.
                launcher.WaitForGameStatus((int)GameStatus.WaitingForUnzip);
                double leastSeconds = size / (limitKb * 1024.0);
                // The 0.95 factor leaves 5% slack for timer and throttling granularity; the
                // message reports the size and the time taken if the check fails.
                Assert.True(clock.Elapsed.TotalSeconds >= 0.95 * leastSeconds, $"{size} bytes in {clock.Elapsed.TotalSeconds:F2} s");
                launcher.WaitForGameStatus(GameInstallStatus.Installed);
            }
            finally
            {
                // Turns the limit off so later downloads run unthrottled.
                SendSetting("setDownloadSpeed", new { downloadSpeedLimit = false, downloadSpeed = 0 });
            }
        }

        [Fact]
        public void ChangeInstallDir_RecordsAGameFoundThere_OrElseOnlyMovesTheDownloadFolder()
        {
            // The fake server's latest version is written into one folder's version file so that
            // the folder looks like an installed game.
            string version = (string)JObject.Parse(File.ReadAllText(Path.Combine(launcher.DataDir, "diff-update", "version.json")))["data"]["latestVersion"];
            string empty = NewFolder();
            string installed = NewFolder();
            File.WriteAllText(Path.Combine(installed, FileUtil.GameVersionFileName), version);
            try
            {
                // The form answers changeInstallDir with this folder instead of asking the user.
                launcher.Form.FolderToChoose = empty;
                JObject settings = SendSetting("changeInstallDir", null);
                Assert.Equal(empty, (string)settings["gameExeDownloadDir"]);
                Assert.Equal(empty, AppSettings.Instance.GameExePath);
                // A folder with no version file only moves the download folder: the installed
                // folder and version stay blank and the status stays NotInstalled.
                Assert.Equal("", GameCommon.GetGameExeInstalledDir());
                Assert.Equal("", GameCommon.GetGameInstallVersion());
                Assert.Equal(GameInstallStatus.NotInstalled, AppSettings.Instance.GameInstallStatus);

                launcher.Form.FolderToChoose = installed;
                settings = SendSetting("changeInstallDir", null);
                Assert.Equal(installed, (string)settings["gameExeInstallDir"]);
                Assert.Equal(version, (string)settings["gameVersion"]);
                // The Installed status arrives as a separate message after the settings reply, so
                // the test waits for it before checking the records.
                launcher.WaitForGameStatus(GameInstallStatus.Installed);
                Assert.Equal(installed, GameCommon.GetGameExeInstalledDir());
                Assert.Equal(version, GameCommon.GetGameInstallVersion());
                Assert.Equal(GameInstallStatus.Installed, AppSettings.Instance.GameInstallStatus);
            }
            finally
            {
                // Clearing the folder keeps later tests from reusing it, and the reset drops the
                // recorded install path before both folders are deleted.
                launcher.Form.FolderToChoose = null;
                launcher.ResetGameState();
                Directory.Delete(empty, true);
                Directory.Delete(installed, true);
            }
        }

        [Fact]
        public void DeleteGame_RemovesTheGameAndItsRecords_ThenOffersTheDownload()
        {
            InstallSampleGame("1.0.0");
            // Marks the history so only progress messages from this delete are checked.
            int seen = launcher.History.Count;

            launcher.Send("deleteGame");
            launcher.WaitFor("deleteProgress", m => (double)m["actionData"]["percent"] >= 100);
            launcher.WaitForGameStatus(GameInstallStatus.NotInstalled);

            List<double> percents = launcher.History.Skip(seen).Where(m => (string)m["actionName"] == "deleteProgress")
                .Select(m => (double)m["actionData"]["percent"]).ToList();
            // The percentages have to be non-decreasing: the sorted list must equal the list as
            // received.
            Assert.Equal(percents.OrderBy(p => p), percents);
            Assert.Equal(100, percents.Last());
            Assert.False(Directory.Exists(InstallDir));
            Assert.Equal("", GameCommon.GetGameInstallVersion());
            Assert.Equal("", GameCommon.GetGameExeInstalledDir());
            Assert.Equal(GameInstallStatus.NotInstalled, AppSettings.Instance.GameInstallStatus);
        }

        [Fact]
        public void DeleteGame_WhoseFolderIsMissing_ReportsTheError()
        {
            string missing = Path.Combine(Path.GetTempPath(), "rennevex-missing-" + Guid.NewGuid().ToString("N"));
            // Records a path that was never created, so deleteGame works on a folder that is
            // missing.
            GameCommon.RecordInstallPath(missing);
            try
            {
                launcher.Send("deleteGame");
                JObject progress = (JObject)launcher.WaitFor("deleteProgress")["actionData"];
                // The failure comes back on the progress message itself, with code OTHER and a
                // message that names the path.
                Assert.Equal((int)ExceptionCode.OTHER, (int)progress["code"]);
                Assert.Contains(missing, (string)progress["message"]);
            }
            finally
            {
                launcher.ResetGameState();
            }
        }

        [Fact]
        public void CheckAppUpdate_AnswersTheNewerVersion_OrThatTheLauncherIsNew()
        {
            launcher.Send("checkAppUpdate");
            // With the default sample the server offers 9.9.9, and the reply carries it as
            // latestVersion.
            Assert.Equal("9.9.9", (string)launcher.WaitFor("appUpdate")["actionData"]["latestVersion"]);

            // Here the server offers 0.0.1 and the launcher answers appIsNew.
            launcher.MakeSample("--package", "zip", "--launcher-version", "0.0.1");
            try
            {
                launcher.Send("checkAppUpdate");
                launcher.WaitFor("appIsNew");

                // A reply without data, with a server-side error code, is answered as a failure.
                File.WriteAllText(Path.Combine(launcher.DataDir, "pc", "launcher", "version.json"), "{\"code\":500,\"msg\":\"error\",\"data\":null}");
                // Earlier replies are cleared so an old message cannot satisfy the wait; the error
                // reply gets a longer timeout.
                launcher.ClearMessages();
                launcher.Send("checkAppUpdate");
                launcher.WaitFor("networkError", timeoutSeconds: 10);
            }
            finally
            {
                // Rebuilds the default sample so later tests see the server data they expect.
                launcher.MakeSample("--package", "zip");
            }
        }

        [Fact]
        public void CheckGameUpdate_AnswersThatTheGameIsNew_OrUpdatesItNow()
        {
            InstallSampleGame("1.0.0");
            launcher.Send("checkGameUpdate");
            // The installed 1.0.0 matches the server, so the reply is gameIsNew and the game stays
            // Installed.
            launcher.WaitFor("gameIsNew");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);

            launcher.MakeSample("--package", "zip", "--game-version", "1.0.1");
            // Once the server offers 1.0.1 the reply is gameUpdateNow, and the test then waits for
            // game status 100.
            launcher.Send("checkGameUpdate");
            launcher.WaitFor("gameUpdateNow");
            launcher.WaitForGameStatus(100);
        }
    }
}
