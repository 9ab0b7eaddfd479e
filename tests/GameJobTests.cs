/*
 * Tests run the launcher through LauncherFixture page messages against sample packages written by
 * MakeSample. They check files on disk, AppSettings, GameCommon's install records, and the
 * track-event log. Every test shares the one fixture in the "Launcher" collection, and xUnit runs
 * them one after another. The constructor clears the speed limit and resets the game, so each test
 * starts with the game never installed. A version check must run before downloadGame or
 * PackageUrls, because both rely on the version info that GamePlugin keeps from the last check.
 */
using Newtonsoft.Json.Linq;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Download.Data;
using Rennevex.Launcher.Source.Download.Zips;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;

namespace Rennevex.Launcher.Tests
{
    /// <summary>
    /// The game's state, download, install, pause and resume, update and start,
    /// through the page messages and the stub server's sample packages.
    /// </summary>
    [Collection("Launcher")]
    public class GameJobTests
    {
        /// <summary>
        /// This single launcher is shared by every test in the collection, so the constructor
        /// undoes whatever the previous test left behind.
        /// </summary>
        private readonly LauncherFixture launcher;

        public GameJobTests(LauncherFixture launcher)
        {
            this.launcher = launcher;
            // The paused-download test raises the limit to 128 while it runs, so it is cleared
            // here.
            launcher.Send("setDownloadSpeed", new { downloadSpeedLimit = false, downloadSpeed = 0 });
            // This also drops earlier messages, so the waits below only match output from this
            // test.
            launcher.ResetGameState();
        }

        private static string InstallDir => GameCommon.GetGameExeDefaultInstallDir();

        private void CheckGameVersion(int expectedStatus)
        {
            GamePlugin.GetInstance().CheckGameVersion(false);
            // The check posts gameStatus asynchronously, and this waits for the next one with the
            // expected installStatus.
            launcher.WaitForGameStatus(expectedStatus);
        }

        private void DownloadAndInstall(string package, string version)
        {
            launcher.MakeSample("--package", package, "--game-version", version);
            CheckGameVersion(GameInstallStatus.NotInstalled);
            // Waiting for "downloading" shows the transfer really started before the final status
            // is awaited.
            launcher.Send("downloadGame");
            launcher.WaitFor("downloading");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
        }

        /// <summary>
        /// This is read from the last version check, so it only holds once CheckGameVersion has
        /// run.
        /// </summary>
        private List<string> PackageUrls => GamePlugin.GetInstance().GetGameVersionInfo().currentPackageInfo.packageUrls;

        private void AssertInstalled(string version)
        {
            // Each check comes from a different source: the exe on disk, the version file,
            // FileUtil's read from the exe folder, the recorded version and path, and the saved
            // status.
            Assert.True(File.Exists(Path.Combine(InstallDir, "Game.exe")));
            Assert.Equal(version, File.ReadAllText(Path.Combine(InstallDir, "data", "version.txt")).Trim());
            Assert.Equal(version, FileUtil.ReadGameVerionInGameExeDir(InstallDir));
            Assert.Equal(version, GameCommon.GetGameInstallVersion());
            Assert.Equal(InstallDir, GameCommon.GetGameExeInstalledDir());
            Assert.Equal(GameInstallStatus.Installed, AppSettings.Instance.GameInstallStatus);
        }

        private void PutPartsOnDisk()
        {
            foreach (string url in PackageUrls)
            {
                // The stub's served file is copied, matched by the URL's file name, to the exact
                // path where the downloader would save that part.
                File.Copy(Path.Combine(launcher.DataDir, "files", Path.GetFileName(new Uri(url).LocalPath)), GameCommon.GetGameDownloadRealFilePath(url));
            }
        }

        /// <summary>
        /// The whole log is read, and event names appear in it wrapped in double quotes.
        /// </summary>
        private static string TrackedEvents => File.ReadAllText(Path.Combine(Application.StartupPath, "logs", "track-events.log"));

        [Fact]
        public void ZipPackage_IsDownloadedUnpackedAndInstalled()
        {
            DownloadAndInstall("zip", "1.0.0");

            AssertInstalled("1.0.0");
            // Downloaded zip parts are deleted once they have been unpacked.
            Assert.All(PackageUrls, url => Assert.False(File.Exists(GameCommon.GetGameDownloadRealFilePath(url))));
            // After a full install, the record of extracted parts is empty again.
            Assert.Empty(MultiExtractZipWith7zShellByDownloader.GetInstance().LoadExtractedFilesRecord());
            // A zip package records type 0, and a file-list package records type 1.
            Assert.Equal(0, AppSettings.Instance.GameDownloadType);
            foreach (string name in new[] { TrackEvent.EVENT_DownloadGame_Start, TrackEvent.EVENT_DownloadGame_Finish, TrackEvent.EVENT_Install_Start, TrackEvent.EVENT_Install_Finish })
            {
                Assert.Contains($"\"{name}\"", TrackedEvents);
            }
        }

        [Fact]
        public void FileListPackage_IsDownloadedCheckedAndRecorded()
        {
            DownloadAndInstall("files", "1.0.0");

            AssertInstalled("1.0.0");
            Assert.Equal(1, AppSettings.Instance.GameDownloadType);
            string packageJson = GamePlugin.GetInstance().GetGameVersionInfo().currentPackageInfo.packageJson;
            // .Result blocks until the async read finishes.
            var list = GameCommon.GetDownloadInfoFromJsonFileAsync(GameCommon.GetGameJsonFilePath(packageJson)).Result;
            using (var db = new DownloadDbContext(GameCommon.GetDbFilePath(packageJson)))
            {
                // There must be one database row for each small file listed in the package JSON.
                Assert.Equal(list.smallFilesInfo.Count, db.multiFilesInfo.Count());
            }
        }

        [Fact]
        public void PausedDownload_ReportsProgressAfterARestart_AndResumesToTheEnd()
        {
            // The 512 KB filler, at the 128 KB/s limit set below, keeps the download running long
            // enough to pause it.
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0", "--filler-kb", "512");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            launcher.Send("setDownloadSpeed", new { downloadSpeedLimit = true, downloadSpeed = 128 });
            launcher.Send("downloadGame");
            // The filter waits until some bytes have arrived, so the pause leaves partial progress
            // on disk.
            launcher.WaitFor("downloading", m => (long)m["actionData"]["bytesReceived"] > 0);
            launcher.Send("pauseDownload");
            launcher.WaitFor("downloadPaused");
            // A paused download keeps the downloading status in settings, not NotInstalled.
            Assert.Equal((int)GameStatus.GAMING_DOWNLOADING, AppSettings.Instance.GameInstallStatus);

            // What the next start does: the game check reports "downloading" with the progress on disk.
            GamePlugin.GetInstance().CheckGameVersion(false);
            JObject status = launcher.WaitForGameStatus((int)GameStatus.GAMING_DOWNLOADING);
            double percent = (double)status["actionData"]["downloadingInfo"]["percent"];
            // The range leaves out 0 and 100, so the reported progress must be partial.
            Assert.InRange(percent, 0.01, 99.99);

            // Removing the limit lets the resumed download finish quickly.
            launcher.Send("setDownloadSpeed", new { downloadSpeedLimit = false, downloadSpeed = 0 });
            launcher.Send("downloadGame");
            JObject resumed = launcher.WaitFor("downloading");
            Assert.True((long)resumed["actionData"]["bytesReceived"] > 0);
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
            AssertInstalled("1.0.0");

            // A pause while a failed part waits for its retry round is reported too, and the
            // download can then go on.
            launcher.ResetGameState();
            CheckGameVersion(GameInstallStatus.NotInstalled);
            // This empty file stops the first part from taking its name, so that part fails and
            // waits for a retry.
            File.WriteAllText(GameCommon.GetGameDownloadRealFilePath(PackageUrls[0]), "");
            launcher.Send("downloadGame");
            launcher.WaitFor("downloading");
            // This gives the failed part time to enter its retry wait before the pause arrives.
            Thread.Sleep(1000);
            launcher.Send("pauseDownload");
            // The pause must be answered within 15 seconds, even during the retry wait.
            launcher.WaitFor("downloadPaused", timeoutSeconds: 15);
            // Removing the empty file lets the next attempt succeed.
            File.Delete(GameCommon.GetGameDownloadRealFilePath(PackageUrls[0]));
            launcher.Send("downloadGame");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
        }

        [Fact]
        public void EveryPartOnDisk_FinishesWithoutADownload_AndCanStillBePaused()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            PutPartsOnDisk();
            bool finished = false;
            // StartDownload returns only after calling the callback when every part is already
            // there, so the flag is checked right after it.
            var downloader = new MultiZipsDownloaderToExtract { downloadFinishCallback = () => finished = true };

            downloader.StartDownload(GamePlugin.GetInstance().GetGameVersionInfo());
            Assert.True(finished);
            // Stopping after the finish must not cancel unpacking, so the record must still reach
            // one entry per part within 10 seconds.
            downloader.StopDownload();
            Assert.True(LauncherFixture.WaitUntil(() => MultiExtractZipWith7zShellByDownloader.GetInstance().LoadExtractedFilesRecord().Count == PackageUrls.Count));
        }

        [Fact]
        public void InstalledGame_WhoseFolderWasDeleted_IsOfferedAndDownloadedAgain()
        {
            DownloadAndInstall("zip", "1.0.0");
            // The folder is removed while the settings still say the game is installed.
            Directory.Delete(InstallDir, true);

            CheckGameVersion(GameInstallStatus.NotInstalled);
            // Offered once more, with the package the download needs.
            launcher.WaitForGameStatus(GameInstallStatus.NotInstalled);
            launcher.Send("downloadGame");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
            AssertInstalled("1.0.0");
        }

        [Fact]
        public void RemainingTime_CountsWholeHoursPastADay()
        {
            // 90000 seconds is exactly 25 hours, and the hours are not wrapped at 24.
            Assert.Equal("25h0m", LauncherUtils.FormatTimeFromSeconds(90000));
        }

        [Fact]
        public void InstalledGame_NewerForcedVersion_IsOfferedAndInstalled()
        {
            DownloadAndInstall("zip", "1.0.0");
            // The server now offers 1.0.1 while 1.0.0 is installed.
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.1");

            // With the newer version served, the check must post installStatus 100 for this
            // installed game.
            CheckGameVersion(100);
            launcher.Send("downloadGame");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);

            AssertInstalled("1.0.1");
        }

        [Fact]
        public void StartGame_RunsTheExeInItsFolder_AndWarnsWhenItIsMissing()
        {
            DownloadAndInstall("zip", "1.0.0");
            string ranFile = Path.Combine(InstallDir, "game_ran.txt");

            launcher.Send("startGame");
            // This polls up to 100 times 100 ms, which is 10 seconds, for the file the running
            // game leaves in its install folder.
            for (int i = 0; i < 100 && !File.Exists(ranFile); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(ranFile));
            Assert.Contains($"\"{TrackEvent.EVENT_LauncherGame}\"", TrackedEvents);

            // The exe is removed while the game still counts as installed.
            File.Delete(Path.Combine(InstallDir, "Game.exe"));
            launcher.Send("startGame");
            JObject warning = launcher.WaitFor("warning");
            // message_lang carries the error key that the page looks up.
            Assert.Equal("MainForm.Error_GameExeMissing", (string)warning["actionData"]["message_lang"]);
        }

        [Fact]
        public void DownloadedButNotUnpacked_IsUnpackedAtTheNextStart()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            PutPartsOnDisk();
            // These settings fake a finished zip download that has not been unpacked: version,
            // download type 0, and the WaitingForUnzip status.
            AppSettings.Instance.GameExeVersion = "1.0.0";
            AppSettings.Instance.GameDownloadType = 0;
            AppSettings.Instance.GameInstallStatus = (int)GameStatus.WaitingForUnzip;

            // The check finds that state and starts unpacking, which posts "unziping".
            CheckGameVersion((int)GameStatus.WaitingForUnzip);
            launcher.WaitFor("unziping");
            launcher.WaitForGameStatus(GameInstallStatus.Installed);
            AssertInstalled("1.0.0");
        }

        [Fact]
        public void PartAlreadyUnpacked_IsNeitherDownloadedNorUnpackedAgain()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            string firstPart = PackageUrls[0];
            // The record holds one full part path per line, and listing the first part marks it as
            // already extracted.
            File.WriteAllText(Path.Combine(AppDir.GetAppCacheDir(), "extracted_files_record.txt"), GameCommon.GetGameDownloadRealFilePath(firstPart) + Environment.NewLine);

            launcher.Send("downloadGame");
            JObject downloading = launcher.WaitFor("downloading");
            // The first part's size is counted as received at once, without downloading it.
            Assert.True((long)downloading["actionData"]["bytesReceived"] >= GameCommon.GetGameZipSizeFromUrl(firstPart));
            launcher.WaitForGameStatus(GameInstallStatus.Installed);

            // Only the second part was unpacked: the first part's files never arrived.
            Assert.True(File.Exists(Path.Combine(InstallDir, "data", "version.txt")) ^ File.Exists(Path.Combine(InstallDir, "Game.exe")));
        }

        [Fact]
        public void DamagedPackages_AreReportedWithTheirErrorKeys()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            string part = Path.Combine(launcher.DataDir, "files", Path.GetFileName(new Uri(PackageUrls[1]).LocalPath));
            byte[] bytes = File.ReadAllBytes(part);
            // Zeroing the second part on the server makes it arrive unreadable, so unpacking
            // fails.
            Array.Clear(bytes, 0, bytes.Length);
            File.WriteAllBytes(part, bytes);
            launcher.Send("downloadGame");
            Assert.Equal("MultiExtractZip.Error_Unzip", (string)launcher.WaitFor("warning")["actionData"]["message_lang"]);

            launcher.ResetGameState();
            launcher.MakeSample("--package", "files", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            // The served file no longer matches the package's file list, so the check after
            // download rejects it.
            File.AppendAllText(Path.Combine(launcher.DataDir, "files", "game_1.0.0", "data", "version.txt"), "damaged");
            launcher.Send("downloadGame");
            Assert.Equal("MultiExtractFiles.Error_IllegalFiles", (string)launcher.WaitFor("warning")["actionData"]["message_lang"]);

            // The file-list package's record database cannot be opened.
            launcher.ResetGameState();
            CheckGameVersion(GameInstallStatus.NotInstalled);
            // A directory at the database path stops the database from being opened as a file.
            Directory.CreateDirectory(GameCommon.GetDbFilePath(GamePlugin.GetInstance().GetGameVersionInfo().currentPackageInfo.packageJson));
            launcher.Send("downloadGame");
            // The longer wait allows for the download's retries before the error is reported.
            Assert.Equal("MultiFilesDownloader.Error_DownloadFiles", (string)launcher.WaitFor("warning", timeoutSeconds: 30)["actionData"]["message_lang"]);

            // An empty file left where a 7z part goes: the part cannot take its name, and after the
            // retries the download reports the error.
            launcher.ResetGameState();
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            CheckGameVersion(GameInstallStatus.NotInstalled);
            File.WriteAllText(GameCommon.GetGameDownloadRealFilePath(PackageUrls[0]), "");
            launcher.Send("downloadGame");
            Assert.Equal("MultiFilesDownloader.Error_DownloadFiles", (string)launcher.WaitFor("warning", timeoutSeconds: 30)["actionData"]["message_lang"]);
        }

        [Fact]
        public void FailedResourceRequest_AfterTheVersionCheck_IsReported()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            // The version check gets its answer, but the next resource request fails because
            // resource.json is gone.
            File.Delete(Path.Combine(launcher.DataDir, "diff-update", "resource.json"));
            GamePlugin.GetInstance().CheckGameVersion(false);
            launcher.WaitFor("networkError");
        }

        [Fact]
        public void TooLittleFreeSpace_WarnsAndDownloadsNothing()
        {
            launcher.MakeSample("--package", "zip", "--game-version", "1.0.0");
            string resourceFile = Path.Combine(launcher.DataDir, "diff-update", "resource.json");
            JObject resource = JObject.Parse(File.ReadAllText(resourceFile));
            // This makes the package far larger than the free space on any disk.
            resource["data"]["fullPackage"]["packageSize"] = long.MaxValue / 2;
            File.WriteAllText(resourceFile, resource.ToString());
            CheckGameVersion(GameInstallStatus.NotInstalled);

            launcher.Send("downloadGame");
            Assert.Equal("MainForm.Error_DiskSpace", (string)launcher.WaitFor("warning")["actionData"]["message_lang"]);
            // The warning comes before anything starts, so the status stays NotInstalled.
            Assert.Equal(GameInstallStatus.NotInstalled, AppSettings.Instance.GameInstallStatus);
        }
    }
}
