/*
 * Hosts the launcher's web page in a WebView2 control and bridges it to the app, game, download
 * and extract logic. On first show it checks for the runtime, reloads the settings, creates the
 * browser with its data folder under the cache directory, hooks the plugin events and loads the
 * local index page. Page messages carry an action name and data, and HandleWebAction sends them to
 * downloads, extraction, game start, settings or deletion. Replies go out through PostToWeb, which
 * remembers the state messages and resends them after each successful navigation.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Bean;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.App;
using Rennevex.Launcher.Source.Bean;
using Rennevex.Launcher.Source.Bean.Respond;
using Rennevex.Launcher.Source.Download;
using Rennevex.Launcher.Source.Download.Files;
using Rennevex.Launcher.Source.Download.Zips;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Ui;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;
using ThinkingSDK.PC;

namespace Rennevex.Launcher
{
    /// <summary>
    /// The main window: shows runtimes/web/index.html in a WebView2 control and joins the page's
    /// messages (WebActionInfo as JSON) to the plugins, downloaders and extractors.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Opened in the browser from the warning dialog's button when the runtime check fails.
        /// </summary>
        private const string WebView2RuntimeDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

        private readonly WebView2 webView;
        private readonly NotifyIcon notifyIcon;
        private readonly string appDisplayName;
        /// <summary>
        /// These are created on first need and reused afterwards. downloader and extractor point at
        /// whichever one the current package type chose, and the busy checks in StartDownloadGame
        /// read them.
        /// </summary>
        private MultiZipsDownloaderToExtract zipsDownloader;
        private MultiFilesDownloader filesDownloader;
        private MultiExtractFiles filesExtractor;
        private DownloadInterface downloader;
        private ExtractInterface extractor;
        /// <summary>
        /// Set by the first successful navigation, so a reload after a language change does not
        /// start the update and notification checks again.
        /// </summary>
        private bool checksStarted;
        /// <summary>
        /// Set when the form closes itself after the runtime warning, so FormClosing does not turn
        /// that close into a move to the tray.
        /// </summary>
        private bool exitRequested;
        // The last of these messages goes to the page again after a reload (language change).
        private readonly Dictionary<string, string> lastStateMessages = new Dictionary<string, string>();
        /// <summary>
        /// Only these actions are remembered for replay. Any other message sent before a reload is
        /// not resent.
        /// </summary>
        private static readonly string[] StateActions = { "gameStatus", "appUpdate", "bgVideo" };

        public MainForm()
        {
            // The manifest's app_displayname also names the tray icon and the autostart entry.
            appDisplayName = SettingConfigManager.GetInstance().GetManifest()["app_displayname"];
            // Program.FindWindow and NotifyForm find this window by its text and name.
            Text = appDisplayName;
            Name = appDisplayName;
            ClientSize = new Size(1280, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // A failed icon load is only logged. The form keeps its default icon, and the tray
            // icon below copies whichever icon is set.
            try
            {
                Icon = new Icon(LauncherUtils.GetAppIconFilePath());
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("MainForm icon : " + ex.Message);
            }

            webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            Controls.Add(webView);

            // Hidden until the window goes to the tray; a click on it restores the window.
            notifyIcon = new NotifyIcon { Text = appDisplayName, Icon = Icon, Visible = false };
            notifyIcon.MouseClick += (s, e) => RestoreFromTray();

            Shown += MainForm_Shown;
            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Without the runtime it shows the warning and stops. Otherwise the outside config is
        /// applied first, and both web view handlers and the plugin events are attached before
        /// Navigate, so the first NavigationCompleted and early plugin replies are not missed. Any
        /// failure is logged and tracked as a web error, and the page stays blank.
        /// </summary>
        private async void MainForm_Shown(object sender, EventArgs e)
        {
            if (!IsWebView2RuntimeInstalled())
            {
                ShowWebView2RuntimeTips();
                return;
            }
            try
            {
                await SettingConfigManager.GetInstance().ReSetAppSettingByOutConfig();
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_OPEN_LAUNCHER, new Dictionary<string, object>());

                // A null browser folder uses the installed runtime. The user data folder follows
                // AppDataDir through GetAppCacheDir.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppDir.GetAppCacheDir(), "WebView2"));
                await webView.EnsureCoreWebView2Async(environment);
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
                RegisterPluginEvents();
                // new Uri turns the absolute page path into a file URI for Navigate.
                webView.CoreWebView2.Navigate(new Uri(LauncherApplication.GetInstance().GetIndexHtmlPath()).AbsoluteUri);
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("MainForm init error : " + ex);
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_WEB_ERROR, new Dictionary<string, object>
                {
                    { TrackEvent.EVENT_Result_Msg, ex.Message }
                });
            }
        }

        private static bool IsWebView2RuntimeInstalled()
        {
            try
            {
                // An empty version string counts as no runtime, and so does
                // WebView2RuntimeNotFoundException.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Dims the window, tells the user to install the WebView2 runtime (its button opens the
        /// download page), then exits.
        /// </summary>
        private void ShowWebView2RuntimeTips()
        {
            var panel = new TransparentPanel { Dock = DockStyle.Fill };
            Controls.Add(panel);
            panel.BringToFront();
            // The tip is picked by language index. After the dialog call returns, the close is
            // marked as intended so the launcher exits instead of going to the tray.
            NaticeWarningDialog.ShowWarning(this, Constants.Common.WebView2RuntimeTips[LauncherApplication.GetInstance().GetLangIndex()],
                () => LauncherUtils.OpenWebInBrowser(WebView2RuntimeDownloadUrl));
            exitRequested = true;
            Close();
        }

        private void RegisterPluginEvents()
        {
            // Whether or not an update was found, the game version check follows, so the two
            // checks run one after the other.
            AppPlugin.GetInstance().SetAppUpdateDelegate((needToUpdate, appVersionInfo, apiResult) =>
            {
                if (needToUpdate && appVersionInfo != null)
                {
                    PostToWeb("appUpdate", appVersionInfo);
                }
                GamePlugin.GetInstance().CheckGameVersion(false);
            });
            // A check started from the settings page replies with one of three messages: the
            // update info, networkError with the code when it is not 200, or appIsNew with null
            // data.
            AppPlugin.GetInstance().SetAppUpdateFromSettingDelegate((needToUpdate, appVersionInfo, errorCode) =>
            {
                if (needToUpdate)
                {
                    PostToWeb("appUpdate", appVersionInfo);
                }
                else if (errorCode != 200)
                {
                    PostToWeb("networkError", $"Launcher version check failed : {errorCode}");
                }
                else
                {
                    PostToWeb<object>("appIsNew", null);
                }
            });
            AppPlugin.GetInstance().SetVideoUpdateDelegate(PostBgVideo);

            GamePlugin game = GamePlugin.GetInstance();
            // Each game state goes out as a gameStatus message with its status number: 0 to
            // download, 1 with progress, 2 installed, 3 waiting to unzip, and 100 for
            // needToUpdate.
            game.needToDownloadHandler += (s, info) => PostGameStatus(GameInstallStatus.NotInstalled);
            game.downloadingHandler += (s, info) => PostGameStatus((int)GameStatus.GAMING_DOWNLOADING, info);
            game.installedHandler += (s, e) => PostGameStatus(GameInstallStatus.Installed);
            // Extraction also starts here on the UI thread, so a game left waiting to unzip is
            // unpacked without a page action.
            game.needToUnzipHandler += (s, e) =>
            {
                PostGameStatus((int)GameStatus.WaitingForUnzip);
                LauncherApplication.GetInstance().InvokeOnUiThread(StartExtract);
            };
            game.needToUpdateHandler += (s, info) => PostGameStatus(100);
            game.networkErrorHandler += (s, msg) => PostToWeb("networkError", msg);
            game.gameofflineHandler += (s, msg) => PostToWeb("gameOffline", msg);
            game.updateNewVersionNowHandler += (s, e) => PostToWeb<object>("gameUpdateNow", null);
            game.versionIsNewHandler += (s, msg) => PostToWeb("gameIsNew", msg);
        }

        /// <summary>
        /// A failed navigation is only tracked. After a success, every remembered state message is
        /// sent again, which restores the page after a language reload. The first success also
        /// starts the app update check and the notification plugin.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            RennevexLogger.InfoLog($"NavigationCompleted : {e.IsSuccess} {e.WebErrorStatus}");
            if (!e.IsSuccess)
            {
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_WEB_ERROR, new Dictionary<string, object>
                {
                    { TrackEvent.EVENT_Result_Msg, e.WebErrorStatus.ToString() }
                });
                return;
            }
            foreach (string json in lastStateMessages.Values.ToList())
            {
                webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            if (!checksStarted)
            {
                checksStarted = true;
                AppPlugin.GetInstance().CheckUpdateInServer();
                NotificationPlugin.GetInstance().Start();
            }
        }

        /// <summary>
        /// A message that cannot be read as a string, bad JSON, or an exception from a handler is
        /// only logged, so later messages still get through. A null message arrives as a null
        /// action and reaches the default branch.
        /// </summary>
        private void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<WebActionInfo<JToken>>(e.TryGetWebMessageAsString());
                HandleWebAction(message?.actionName, message?.actionData);
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("WebMessageReceived error : " + ex);
            }
        }

        /// <summary>
        /// Each setter stores the value and then sends appSettings back, so the page shows what was
        /// stored. Data is read per action as a string, int, bool or an object with named fields.
        /// </summary>
        private void HandleWebAction(string actionName, JToken data)
        {
            RennevexLogger.InfoLog("Web action : " + actionName);
            switch (actionName)
            {
                case "getAppSettings":
                    PostAppSettings();
                    break;
                case "downloadGame":
                    StartDownloadGame();
                    break;
                case "pauseDownload":
                    // Does nothing when no download has been started.
                    downloader?.StopDownload();
                    break;
                case "startGame":
                    StartGame();
                    break;
                case "updateApp":
                    LauncherUtils.OpenWebInBrowser(AppPlugin.GetInstance().appVersionInfo.downloadUrl);
                    break;
                case "openUrl":
                    LauncherUtils.OpenWebInBrowser(data.ToObject<string>());
                    break;
                case "setLanguage":
                    AppSettings.Instance.Language_index = data.ToObject<int>();
                    // The reload clears the page; NavigationCompleted then resends the remembered
                    // state.
                    webView.CoreWebView2.Reload();
                    break;
                case "setCloseType":
                    AppSettings.Instance.Close_tpye = data.ToObject<int>();
                    PostAppSettings();
                    break;
                case "setAutoStart":
                    if (data.ToObject<bool>())
                    {
                        LauncherUtils.SetAutoStart(appDisplayName);
                    }
                    else
                    {
                        LauncherUtils.UnsetAutoStart(appDisplayName);
                    }
                    PostAppSettings();
                    break;
                case "setNotifyable":
                    AppSettings.Instance.NotificationsEnabled = data.ToObject<bool>();
                    PostAppSettings();
                    break;
                case "setDownloadSpeed":
                    // Expects an object such as {"downloadSpeedLimit": true, "downloadSpeed":
                    // 512}, and stores both values before replying.
                    AppSettings.Instance.DownloadSpeedLimit = data.Value<bool>("downloadSpeedLimit");
                    AppSettings.Instance.DownloadSpeed = data.Value<int>("downloadSpeed");
                    PostAppSettings();
                    break;
                case "changeInstallDir":
                    ChangeInstallDir();
                    break;
                case "deleteGame":
                    DeleteGame();
                    break;
                case "checkAppUpdate":
                    AppPlugin.GetInstance().CheckUpdateInServerFromSetting();
                    break;
                case "checkGameUpdate":
                    GamePlugin.GetInstance().CheckGameVersion(true, true);
                    break;
                default:
                    RennevexLogger.WarningLog("Unknown web action : " + actionName);
                    break;
            }
        }

        #region Game download and install

        /// <summary>
        /// Ignored without a word when no package is known or when a download or extraction is
        /// already running.
        /// </summary>
        private void StartDownloadGame()
        {
            GameVersionInfo gameVersionInfo = GamePlugin.GetInstance().GetGameVersionInfo();
            GameUpdatePackageInfo package = gameVersionInfo?.currentPackageInfo;
            if (package == null || (downloader != null && downloader.Is_Downloading) || (extractor != null && extractor.IsWorking))
            {
                return;
            }
            // The value from ComputerDirRootRoomSize for the install folder must be at least
            // packageSize; otherwise only a warning key goes to the page.
            if (FileUtil.ComputerDirRootRoomSize(GameCommon.GetGameExeInstallDirByDefault()) < package.packageSize)
            {
                PostWarning("MainForm.Error_DiskSpace");
                return;
            }
            GameCommon.UpdateGameDownloadTypeInCache(package.downloadType);
            // Type 0 is zip parts downloaded for extraction; any other value is a list of files.
            // Each instance is kept for the form's life, so its state lasts between starts.
            if (package.downloadType == 0)
            {
                zipsDownloader ??= new MultiZipsDownloaderToExtract();
                downloader = zipsDownloader;
            }
            else
            {
                filesDownloader ??= new MultiFilesDownloader();
                downloader = filesDownloader;
            }
            // The callbacks are set again on each start and replace those from an earlier start on
            // the reused instance.
            downloader.downloadStartCallback = PostDownloading;
            downloader.progressPerSecondCallback = PostDownloading;
            downloader.downloadPauseCallback = () => PostToWeb<object>("downloadPaused", null);
            downloader.downloadErrorCallback = (taskId, msg) => PostWarning(msg);
            downloader.downloadFinishCallback = () =>
            {
                TrackGameEvent(TrackEvent.EVENT_DownloadGame_Finish);
                // The game is marked as waiting to unzip before extraction starts, so an
                // interrupted extraction shows up as status 3 on the next start.
                GameCommon.UpdateGameStatusInCache((int)GameStatus.WaitingForUnzip);
                PostGameStatus((int)GameStatus.WaitingForUnzip);
                StartExtract();
            };
            TrackGameEvent(TrackEvent.EVENT_DownloadGame_Start);
            downloader.StartDownload(gameVersionInfo);
        }

        /// <summary>
        /// Time left is the remaining bytes divided by the speed: 600 MB left at 10 MB per second
        /// gives 60 seconds. A speed of 0 shows "--:--" instead of dividing.
        /// </summary>
        private void PostDownloading(long bytesReceived, double progress, double speed, long totleSize)
        {
            PostToWeb("downloading", new DownloadingInfo
            {
                percent = progress,
                bytesTotal = totleSize,
                bytesReceived = bytesReceived,
                strSpeed = LauncherUtils.ConvertBytesPerSecondToReadable(speed),
                timeRemain = speed > 0 ? LauncherUtils.FormatTimeFromSeconds((long)((totleSize - bytesReceived) / speed)) : "--:--",
                totleSize = LauncherUtils.ConvertBytesToReadable(totleSize),
                currentSize = LauncherUtils.ConvertBytesToReadable(bytesReceived)
            });
        }

        /// <summary>
        /// Zip parts are unpacked by the 7-Zip extractor; a file-list package is checked file by
        /// file (MD5).
        /// </summary>
        private void StartExtract()
        {
            // The version info is read again so extraction follows the current package; with no
            // package nothing starts.
            GameVersionInfo gameVersionInfo = GamePlugin.GetInstance().GetGameVersionInfo();
            if (gameVersionInfo?.currentPackageInfo == null)
            {
                return;
            }
            if (gameVersionInfo.currentPackageInfo.downloadType == 0)
            {
                extractor = MultiExtractZipWith7zShellByDownloader.GetInstance();
            }
            else
            {
                filesExtractor ??= new MultiExtractFiles();
                extractor = filesExtractor;
            }
            // A running extractor keeps its callbacks, so a second request, from needToUnzip and
            // the download finish together, does nothing.
            if (extractor.IsWorking)
            {
                return;
            }
            extractor.multiUnzipStartCallback = () => PostToWeb("unziping", new UnzipingInfo(0));
            extractor.multiUnZipProgressCallback = progress => PostToWeb("unziping", new UnzipingInfo(progress));
            extractor.multiUnzipErrorCallback = (taskId, msg) => PostWarning(msg);
            // The version is captured now, so the version recorded is the one current when
            // extraction began.
            extractor.multiUnZipFinishCallback = () => InstallFinished(gameVersionInfo.latestVersion);
            TrackGameEvent(TrackEvent.EVENT_Install_Start);
            extractor.StartExtract(gameVersionInfo);
        }

        /// <summary>
        /// Records the installed version and folder, and writes the version marker that
        /// GamePlugin.IsVersionEqual and FileUtil.ReadGameVerionInGameExeDir read.
        /// </summary>
        private void InstallFinished(string version)
        {
            // The default folder is recorded and also gets the marker file, so choosing this
            // folder later in ChangeInstallDir reads this version back.
            string installDir = GameCommon.GetGameExeInstallDirByDefault();
            GameCommon.RecordInstallVersion(version);
            GameCommon.RecordInstallPath(installDir);
            GameCommon.UpdateGameStatusInCache(GameInstallStatus.Installed);
            File.WriteAllText(Path.Combine(installDir, FileUtil.GameVersionFileName), version);
            TrackGameEvent(TrackEvent.EVENT_Install_Finish);
            PostGameStatus(GameInstallStatus.Installed);
        }

        private void StartGame()
        {
            string exePath = GameCommon.GetGameExeFilePath();
            if (!File.Exists(exePath))
            {
                PostWarning("MainForm.Error_GameExeMissing");
                return;
            }
            // Starts the exe directly, not through the shell, with the exe's folder as working
            // directory so relative paths resolve there.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false
            });
            TrackGameEvent(TrackEvent.EVENT_LauncherGame);
        }

        private void TrackGameEvent(string eventName)
        {
            // Each game event carries the latest version (empty when unknown) and the download
            // type from the settings.
            ThinkingPCSDKManager.getInstance().TrackEvent(eventName, new Dictionary<string, object>
            {
                { TrackEvent.GameVersion, GamePlugin.GetInstance().GetGameVersionInfo()?.latestVersion ?? "" },
                { TrackEvent.GameDwonloadType, AppSettings.Instance.GameDownloadType }
            });
        }

        #endregion

        #region Settings

        private void ChangeInstallDir()
        {
            string dir = ChooseFolder(GameCommon.GetGameExeInstallDirByDefault());
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            // The chosen folder is stored even when it holds no game. Only a version read from its
            // marker records the game as installed there and runs the version check again. The
            // page gets the settings in both cases.
            GameCommon.UpdateGameDirPathInCache(dir);
            string version = FileUtil.ReadGameVerionInGameExeDir(dir);
            if (!string.IsNullOrEmpty(version))
            {
                GameCommon.RecordInstallVersion(version);
                GameCommon.RecordInstallPath(dir);
                GameCommon.UpdateGameStatusInCache(GameInstallStatus.Installed);
                GamePlugin.GetInstance().CheckGameVersion(false);
            }
            PostAppSettings();
        }

        /// <summary>
        /// The folder dialog; returns null when cancelled.
        /// </summary>
        protected virtual string ChooseFolder(string currentDir)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = currentDir })
            {
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Every exception is caught here and sent to the page as a deleteProgress message with an
        /// error code and text. Progress is created in the action handler, so its reports run on
        /// that thread. Once the folder is gone, the version, path and download cache are cleared,
        /// and the version check runs again to post the new status.
        /// </summary>
        private async void DeleteGame()
        {
            try
            {
                var progress = new Progress<FileUtil.DeleteProgress>(p =>
                    PostToWeb("deleteProgress", new DeleteGameResourceInfo(p.CurrentItem ?? "", p.Processed)));
                await FileUtil.DeleteDirectoryOptimized(GameCommon.GetGameExeInstalledDir(), progress);
                GameCommon.RecordInstallVersion("");
                GameCommon.RecordInstallPath("");
                GameCommon.ClearDownloadGameSettingCache();
                GamePlugin.GetInstance().CheckGameVersion(false);
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("DeleteGame error : " + ex.Message);
                PostToWeb("deleteProgress", new DeleteGameResourceInfo("", 0, (int)LauncherUtils.GetExceptionCode(ex), ex.Message));
            }
        }

        /// <summary>
        /// Only a user close with close type 2 goes to the tray, and never the close after the
        /// runtime warning. Any other close hides the tray icon and stops a running download.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Close type 2: the close button sends the launcher to the tray.
            if (!exitRequested && e.CloseReason == CloseReason.UserClosing && AppSettings.Instance.Close_tpye == 2)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                notifyIcon.Visible = true;
                return;
            }
            notifyIcon.Visible = false;
            downloader?.StopDownload();
        }

        private void RestoreFromTray()
        {
            // Undoes the tray state set in FormClosing and brings the window to the front.
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            notifyIcon.Visible = false;
            Activate();
        }

        #endregion

        #region Messages to the page

        private void PostAppSettings()
        {
            PostToWeb("appSettings", LauncherApplication.GetInstance().GetAppSettingsInfo());
        }

        private void PostBgVideo(PosterVideoInfo posterVideoInfo)
        {
            // The stored video name goes through GetVideoForWeb; the two poster fields keep their
            // own names in the JSON.
            PostToWeb("bgVideo", new
            {
                bgVideoName = LauncherApplication.GetInstance().GetVideoForWeb(AppSettings.Instance.BgVideoName),
                posterVideoInfo.isShowBgVideo,
                posterVideoInfo.h5eventUrl
            });
        }

        private void PostGameStatus(int installStatus, DownloadingInfo downloadingInfo = null)
        {
            PostToWeb("gameStatus", new GameStatusInfo { installStatus = installStatus, downloadingInfo = downloadingInfo });
        }

        private void PostWarning(string messageKey)
        {
            // Sends a message key, not text, with a title in the current language. The title
            // lookup only has keys 0–4.
            string title = Constants.Common.LocalDialogTitle[LauncherApplication.GetInstance().GetLangIndex()];
            PostToWeb("warning", new WarningDialogInfo("", title, messageKey));
        }

        private void PostToWeb<T>(string actionName, T data)
        {
            // Serializes on the calling thread, then hands the post to InvokeOnUiThread, where
            // lastStateMessages is also updated. Before CoreWebView2 exists nothing is sent, but a
            // state message is still kept and replayed after the first navigation.
            string json = JsonConvert.SerializeObject(new WebActionInfo<T> { actionName = actionName, actionData = data });
            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
            {
                if (StateActions.Contains(actionName))
                {
                    lastStateMessages[actionName] = json;
                }
                webView.CoreWebView2?.PostWebMessageAsJson(json);
            });
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tray icon is not in Controls, so it is disposed here to remove it from the
                // notification area.
                notifyIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
