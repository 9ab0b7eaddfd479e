/*
 * Drives the running launcher held by the shared launcher fixture: tests read the page messages it
 * has posted, send page actions to it, and change what the local server answers by rewriting its
 * JSON reply files under DataDir. Each test that rewrites a reply saves the old text first and
 * writes it back in a finally block. AppSettings.Instance, the AppPlugin singleton and the open
 * notice forms outlive a single test, so tests reset what they depend on at the start and restore
 * it at the end. Notice forms belong to the launcher's UI thread, so they are read and closed
 * through Invoke.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.App;
using Rennevex.Launcher.Source.Config;
using Rennevex.Launcher.Source.Ui;

namespace Rennevex.Launcher.Tests
{
    /// <summary>
    /// The launcher's update check, the background video, notices and links,
    /// through the page messages and the stub server's sample replies.
    /// </summary>
    [Collection("Launcher")]
    public class AppJobTests
    {
        /// <summary>
        /// Shared through the "Launcher" collection, so the one launcher process state, its History
        /// and its settings carry over from test to test.
        /// </summary>
        private readonly LauncherFixture launcher;

        public AppJobTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
        }

        /// <summary>
        /// The stub server's reply file for a POST path such as "pc/launcher/version".
        /// </summary>
        private string Reply(string apiPath) => Path.Combine(launcher.DataDir, apiPath + ".json");

        /// <summary>
        /// A message without an actionName key casts to a null string, so it never matches.
        /// </summary>
        private static bool IsAction(JObject message, string actionName) => (string)message["actionName"] == actionName;

        [Fact]
        public void LauncherUpdate_IsOfferedAtTheStart_AndUpdateAppOpensItsDownloadUrl()
        {
            List<JObject> history = launcher.History;
            // The index is kept so the next checks can read the offer and require a gameStatus at
            // or after it.
            int update = history.FindIndex(m => IsAction(m, "appUpdate"));
            Assert.True(update >= 0, "no appUpdate at the start");
            Assert.Equal("9.9.9", (string)history[update]["actionData"]["latestVersion"]);
            string downloadUrl = (string)history[update]["actionData"]["downloadUrl"];
            // Expected from the sample version reply, which points at the local server's port.
            Assert.Equal($"http://127.0.0.1:{LauncherFixture.Port}/files/launcher_setup.txt", downloadUrl);
            Assert.Contains(history.Skip(update), m => IsAction(m, "gameStatus"));

            // The fake browser exists before updateApp is sent, so the URL the launcher opens in
            // response is caught by WaitForUrl.
            using (var browser = new FakeBrowser())
            {
                launcher.Send("updateApp");
                Assert.Equal(downloadUrl, browser.WaitForUrl());
            }
        }

        [Fact]
        public void FailedUpdateCheck_SwitchesHostAtEachFailure_AndStillChecksTheGame()
        {
            // Deleting this reply makes the version request fail; the saved text is written back
            // in finally.
            string reply = Reply("pc/launcher/version");
            string saved = File.ReadAllText(reply);
            // The watcher's starting value of false relies on the launcher being on the main host
            // here.
            Assert.False(AppSettings.Instance.Use_host_bak);
            var switches = new List<bool>();
            bool watching = true;
            // Samples Use_host_bak every 10 ms and records each change, so switches holds the
            // order of host values seen, not how long each lasted.
            var watcher = new Thread(() =>
            {
                bool last = false;
                // Volatile read so the stop written by the test thread is seen by this loop.
                while (Volatile.Read(ref watching))
                {
                    bool now = AppSettings.Instance.Use_host_bak;
                    if (now != last)
                    {
                        switches.Add(now);
                        last = now;
                    }
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            watcher.Start();
            try
            {
                File.Delete(reply);
                // Cleared so the gameStatus waited for below is one posted after this check
                // started.
                launcher.ClearMessages();
                var clock = Stopwatch.StartNew();
                AppPlugin.GetInstance().CheckUpdateInServer();
                // 30 s leaves room for the retry delays alone, which add up to 1 + 2 + 4 = 7 s.
                launcher.WaitFor("gameStatus", timeoutSeconds: 30);
                Volatile.Write(ref watching, false);
                watcher.Join();

                // Three retries, after 1, 2 and 4 s, each on the other host; the backup host has no
                // address in running type 1, so the game check that follows starts there, switches
                // back and gets its answer.
                Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(7), clock.Elapsed.ToString());
                Assert.Equal(new[] { true, false, true, false }, switches);
                // A failed check is expected not to post an appUpdate whose actionData is null.
                Assert.DoesNotContain(launcher.History, m => IsAction(m, "appUpdate") && m["actionData"].Type == JTokenType.Null);
            }
            finally
            {
                // Also stops the watcher when an assertion above threw.
                Volatile.Write(ref watching, false);
                File.WriteAllText(reply, saved);
                // Later tests expect the main host, as this test's own precondition shows, so a
                // run that ends on the backup host is switched back.
                if (AppSettings.Instance.Use_host_bak)
                {
                    UrlManager.GetInstance().SwitchToAlternateHost();
                }
            }
        }

        [Fact]
        public void BackgroundVideo_IsDownloadedUnderItsName_AndShown()
        {
            // The data object of the base-info reply, which names the video and the event page.
            JObject baseInfo = (JObject)JObject.Parse(File.ReadAllText(Reply("activity/pc/launcher/base-info")))["data"];
            string name = Path.GetFileName(new Uri((string)baseInfo["versionVideoUrl"]).LocalPath);
            string video = Path.Combine(Application.StartupPath, "runtimes", "web", "assets", "videos", name);

            Assert.True(LauncherFixture.WaitUntil(() => launcher.History.Any(m => IsAction(m, "bgVideo"))), "no bgVideo");
            Assert.True(File.Exists(video));
            // For a name like "bg_<hash>.mp4", splitting on '_' and '.' gives "bg", the hash and
            // "mp4"; the downloaded bytes must hash to the middle part.
            Assert.Equal(name.Split('_', '.')[1], Md5Of(video));
            JObject bgVideo = launcher.History.First(m => IsAction(m, "bgVideo"));
            Assert.Equal(name, (string)bgVideo["actionData"]["bgVideoName"]);
            Assert.True((bool)bgVideo["actionData"]["isShowBgVideo"]);
            Assert.Equal((string)baseInfo["h5eventUrl"], (string)bgVideo["actionData"]["h5eventUrl"]);

            // The saved setting is checked too, through the appSettings reply.
            launcher.Send("getAppSettings");
            Assert.Equal(name, (string)launcher.WaitFor("appSettings")["actionData"]["bgVideoName"]);
        }

        [Fact]
        public void VideoWhoseBytesDoNotMatchTheMd5InItsName_IsNotKept()
        {
            string reply = Reply("activity/pc/launcher/base-info");
            string saved = File.ReadAllText(reply);
            // The video already playing is expected to stay the chosen one after the rejected
            // download.
            string playing = AppSettings.Instance.BgVideoName;
            // The name has the "bg_" + 32 hex digits + ".mp4" form, so the hash check runs, while
            // the text written below does not hash to it.
            string name = "bg_" + new string('0', 32) + ".mp4";
            File.WriteAllText(Path.Combine(launcher.DataDir, "files", name), "not the video its name says");
            JObject baseInfo = JObject.Parse(saved);
            baseInfo["data"]["versionVideoUrl"] = $"http://127.0.0.1:{LauncherFixture.Port}/files/{name}";
            // videoDownloadErrorCount is private, so it is read by reflection; comparing with its
            // value before lets the test pass whatever earlier tests counted.
            FieldInfo errorCount = typeof(AppPlugin).GetField("videoDownloadErrorCount", BindingFlags.NonPublic | BindingFlags.Instance);
            int errorsBefore = (int)errorCount.GetValue(AppPlugin.GetInstance());
            string video = Path.Combine(AppDir.GetAppVideoDir(), name);
            try
            {
                File.WriteAllText(reply, baseInfo.ToString());
                launcher.ClearMessages();
                AppPlugin.GetInstance().CheckUpdateInServer();
                launcher.WaitFor("gameStatus");

                // Waits until the counter has risen and no "<name>.tmp" file remains, then
                // requires exactly one more error and no kept file.
                Assert.True(LauncherFixture.WaitUntil(() => (int)errorCount.GetValue(AppPlugin.GetInstance()) > errorsBefore && !File.Exists(video + ".tmp")));
                Assert.Equal(errorsBefore + 1, (int)errorCount.GetValue(AppPlugin.GetInstance()));
                Assert.False(File.Exists(video));
                Assert.Equal(playing, AppSettings.Instance.BgVideoName);
                Assert.DoesNotContain(launcher.History, m => IsAction(m, "bgVideo") && (string)m["actionData"]["bgVideoName"] == name);
            }
            finally
            {
                // Restores the real base-info so later checks get the sample video again.
                File.WriteAllText(reply, saved);
            }
        }

        [Fact]
        public void Notice_IsShownOnceWithItsBanner_AndItsIdIsSaved()
        {
            // Notices left open by earlier tests would show up in ShownNotices.
            CloseNotices();
            JObject notice = (JObject)JObject.Parse(File.ReadAllText(Reply("activity/pc/launcher/notification")))["data"];
            Assert.Equal(1, (int)notice["messageId"]);
            // The banner path is derived from the banner URL; the file is deleted so it must be
            // downloaded again and can be compared byte for byte with the server's copy.
            string banner = NotificationPlugin.GetInstance().GetImageFilePathByUrl((string)notice["bannerUrl"]);
            Assert.Equal(Path.Combine(AppDir.GetAppImageDir(), "banner_1.png"), banner);
            File.Delete(banner);
            try
            {
                // Notifications_Id holds the highest notice id already shown; 0 lets notice 1
                // count as new, after which it must become 1.
                AppSettings.Instance.Notifications_Id = 0;
                Assert.True(LauncherFixture.WaitUntil(() => ShownNotices().Count > 0), "no notice shown");
                Assert.Equal(1, AppSettings.Instance.Notifications_Id);
                Assert.Equal(File.ReadAllBytes(Path.Combine(launcher.DataDir, "files", "banner_1.png")), File.ReadAllBytes(banner));

                // The next polls get the same notice: it stays shown once.
                Thread.Sleep(2500);
                // Exactly one title, so repeated polls did not open a second form for the same
                // notice.
                Assert.Equal(new[] { "Sample notice 1" }, ShownNotices());

                // A click on its title opens the notice's link in the browser.
                NotifyForm form = (NotifyForm)launcher.Form.Invoke(new Func<NotifyForm>(() => Application.OpenForms.OfType<NotifyForm>().Single()));
                using (var browser = new FakeBrowser())
                {
                    // OnClick is protected on Control, so it is called by reflection on the first
                    // Label, the title, on the form's own thread.
                    MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                    form.Invoke(new Action(() => onClick.Invoke(form.Controls.OfType<Label>().First(), new object[] { EventArgs.Empty })));
                    Assert.Equal((string)notice["linkUrl"], browser.WaitForUrl());
                }
            }
            finally
            {
                CloseNotices();
            }
        }

        [Fact]
        public void NewNotice_IsNotShownWhileNoticesAreOff_NorANoticeNotAboveTheSavedId()
        {
            // With the saved id at 1, notice 1 counts as already shown, so only a higher id can
            // appear.
            AppSettings.Instance.Notifications_Id = 1;
            CloseNotices();
            try
            {
                launcher.Send("setNotifyable", false);
                // Waiting for the appSettings reply makes sure the setting took effect before the
                // sample replies change.
                launcher.WaitFor("appSettings");
                // The sample replies are rebuilt so the notification carries id 2.
                launcher.MakeSample("--package", "zip", "--notice-id", "2");
                // Leaves time for the next polls, which must not show notice 2 or save its id
                // while notices are off.
                Thread.Sleep(2500);
                Assert.Empty(ShownNotices());
                Assert.Equal(1, AppSettings.Instance.Notifications_Id);

                launcher.Send("setNotifyable", true);
                Assert.True(LauncherFixture.WaitUntil(() => ShownNotices().Count > 0), "no notice shown");
                Assert.Equal(new[] { "Sample notice 2" }, ShownNotices());
                Assert.Equal(2, AppSettings.Instance.Notifications_Id);

                // Notice 1 again, below the saved 2.
                CloseNotices();
                // Without --notice-id the sample goes back to notice 1, which is below the saved 2
                // and must stay hidden.
                launcher.MakeSample("--package", "zip");
                Thread.Sleep(2500);
                Assert.Empty(ShownNotices());
                Assert.Equal(2, AppSettings.Instance.Notifications_Id);
            }
            finally
            {
                // Sets the setting directly and rebuilds the default sample, so later tests start
                // with notices on and notice 1 served.
                AppSettings.Instance.NotificationsEnabled = true;
                CloseNotices();
                launcher.MakeSample("--package", "zip");
            }
        }

        [Fact]
        public void OpenUrl_OpensTheLinkInTheBrowser()
        {
            // A link on the local server, expected to be opened unchanged.
            string url = $"http://127.0.0.1:{LauncherFixture.Port}/files/event.html";
            using (var browser = new FakeBrowser())
            {
                launcher.Send("openUrl", url);
                Assert.Equal(url, browser.WaitForUrl());
            }
        }

        /// <summary>
        /// The titles of the notices on screen.
        /// </summary>
        private List<string> ShownNotices()
        {
            // Read on the UI thread that owns the forms; each notice's first Label holds its
            // title.
            return (List<string>)launcher.Form.Invoke(new Func<List<string>>(() =>
                Application.OpenForms.OfType<NotifyForm>().Select(form => form.Controls.OfType<Label>().First().Text).ToList()));
        }

        private void CloseNotices()
        {
            // The list is taken on the UI thread, then each form is closed through its own Invoke.
            var forms = (List<NotifyForm>)launcher.Form.Invoke(new Func<List<NotifyForm>>(() => Application.OpenForms.OfType<NotifyForm>().ToList()));
            foreach (NotifyForm form in forms)
            {
                form.Invoke(new Action(form.Close));
            }
        }

        private static string Md5Of(string file)
        {
            using (var md5 = MD5.Create())
            {
                // Lowercase hex with two digits per byte, so the 16 MD5 bytes give the 32
                // characters used in video names.
                return string.Concat(md5.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
            }
        }
    }
}
