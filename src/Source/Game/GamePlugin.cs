/*
 * Runs the launcher's game update check as a singleton that reports its outcome through events.
 * CheckGameVersion posts the local version to the version endpoint and retries on the alternate
 * host with growing delays. handleGameVersionInfo then compares the answer with the install status
 * and versions stored in AppSettings and, unless the game is simply reported installed, posts to
 * the resource endpoint for a package. That response fills the shared gameVersionInfo, and
 * HandleGameVersionDownloadResourceInfo raises the event that matches the stored status. The
 * isNeedToUpdate flag, set before each resource request, decides whether the update event or a
 * status event fires.
 */
using Rennevex.Common.Bean;
using Rennevex.Common.Http;
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Bean.Request;
using Rennevex.Launcher.Source.Config;
using Rennevex.Launcher.Source.Download;
using Rennevex.Launcher.Source.Download.Data;
using Rennevex.Launcher.Source.Download.Zips;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace Rennevex.Launcher.Source.Game
{
    internal class GamePlugin
    {

        /// <summary>
        /// Created by the first GetInstance call; the private constructor keeps every caller on
        /// this one instance, so the events and gameVersionInfo are shared.
        /// </summary>
        private static GamePlugin? _instance;

        /// <summary>
        /// Listeners for each outcome; all of them are raised from inside HttpManager callbacks or
        /// from code those callbacks start.
        /// </summary>
        public event EventHandler<GameVersionInfo>? needToDownloadHandler;
        public event EventHandler<GameVersionInfo>? needToUpdateHandler;
        public event EventHandler? installedHandler;
        public event EventHandler<String>? networkErrorHandler;
        public event EventHandler<String>? gameofflineHandler;
        public event EventHandler<DownloadingInfo>? downloadingHandler;
        public event EventHandler? needToUnzipHandler;
        public event EventHandler? updateNewVersionNowHandler;
        public event EventHandler<string>? versionIsNewHandler;

        /// <summary>
        /// Set before each resource request and read when its response arrives: true routes the
        /// result to needToUpdateHandler, false to the status-based events.
        /// </summary>
        private bool isNeedToUpdate;
        /// <summary>
        /// Replaced by each successful version check and then updated in place by resource
        /// responses; null until the first check succeeds. While its currentPackageInfo is null,
        /// the error events can still fire.
        /// </summary>
        private GameVersionInfo gameVersionInfo;

        /// <summary>
        /// Receives the progress built by ComputerDownloadDirSize; for zip downloads it is called
        /// on the caller's thread, otherwise on the UI thread.
        /// </summary>
        public delegate void ComputerHasDownloadedFilesSize(DownloadingInfo downloadingInfo);

        public static GamePlugin GetInstance()
        {
            if (_instance == null)
            {
                _instance = new GamePlugin();
            }
            return _instance;
        }


        private GamePlugin()
        {
        }

        /// <summary>
        /// Starts a fresh check with the retry count at 0; isComeFromSetting is passed through
        /// every retry, so the settings page still gets its version events.
        /// </summary>
        public void CheckGameVersion(Boolean immediately, bool isComeFromSetting = false)
        {

            CheckGameVersionWithRetry(retryCount: 0, isComeFromSetting);
        }


        /// <summary>
        /// 带重试逻辑的版本检查请求
        /// </summary>
        /// <param name="retryCount">当前重试次数</param>
        /// <param name="isComeFromSetting"></param>
        private void CheckGameVersionWithRetry(int retryCount, bool isComeFromSetting = false)
        {
            // Each attempt rebuilds the request and asks UrlManager for the host again, so a host
            // switched before a retry takes effect here.
            var requestInfo = new GameVersionRequestInfo(GameCommon.GetGameVersionInSettingFile());
            string jsonString = JsonConvert.SerializeObject(requestInfo);

            HttpManager httpManager = new HttpManager();
            Dictionary<string, string> headParams = new Dictionary<string, string>();
            headParams["lang"] = LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index];
            string host = UrlManager.GetInstance().GetHotupdate_host("/diff-update/version");

            // Runs when the POST completes, with three outcomes: 200 without an exception parses
            // the body, 4001 is treated as the game being offline, and anything else retries.
            HttpManager.AsyRequetCallback callback = async (userState, respStr, statusCode, ex) =>
            {
                RennevexLogger.DebugLog($"CheckGameVersionWithRetry: statusCode = {statusCode}, retryCount = {retryCount}", "");

                if (ex == null && statusCode == 200)
                {
                    try
                    {
                        ApiResult<GameVersionInfo>? apiResult = JsonConvert.DeserializeObject<ApiResult<GameVersionInfo>>(respStr);

                        // A missing body or a blank latestVersion is treated as a server-side
                        // problem and reported as offline, not as a network error.
                        if (apiResult?.data == null || apiResult.data.isEmpty())
                        {
                            RennevexLogger.DebugLog("CheckGameVersionWithRetry--apiResult.data is null", "");
                            NotifySeverError();
                            return;
                        }

                        RennevexLogger.InfoLog($"**Game** - latestGameVersion from server: {apiResult.data.latestVersion} , forceUpdate :{apiResult.data.forceUpdate}", "");
                        RennevexLogger.DebugLog($"**Game** - updateMessage:" + apiResult.data.updateMessage, "");
                        // Exceptions thrown anywhere in the handling chain that starts here are
                        // caught below as well.
                        handleGameVersionInfo(apiResult.data, isComeFromSetting);
                    }
                    catch (Exception)
                    {
                        // Malformed JSON, or any exception from handleGameVersionInfo, ends here
                        // and is reported as a network error.
                        NotifyNetError();
                    }
                }
                else if (statusCode == 4001)
                {
                    RennevexLogger.DebugLog("ex : " + ex?.Message, "");
                    NotifySeverError();
                }
                else
                {
                    // 失败时，根据需要重试
                    string errorMessage = ex != null ? ex.Message : $"状态码错误: {statusCode}";
                    RennevexLogger.DebugLog($"CheckGameVersionWithRetry: 请求失败，错误: {errorMessage}", "");

                    // 如果未达到最大重试次数，则进行重试：
                    // 判断是否还可以重试
                    if (retryCount < 3)
                    {
                        // Attempts 0, 1 and 2 retry, so at most three retries follow the first
                        // request, four requests in all. Each retry switches to the alternate host
                        // before it waits.
                        UrlManager.GetInstance().SwitchToAlternateHost();
                        // RetryRequest waits 1000, 2000 and then 4000 ms before the next attempt.
                        await RetryRequest(retryCount, 3, 1000, isComeFromSetting);
                    }
                    else
                    {
                        RennevexLogger.ErrorLog("CheckGameVersionWithRetry: 达到最大重试次数，请求失败", "");
                        NotifyNetError();
                    }
                }
            };

            httpManager.PostAsync(host, jsonString, callback, "application/json", null, null, headParams, false);
        }

        /// <summary>
        /// 延迟后重新发起版本检查请求
        /// </summary>
        /// <param name="retryCount">当前重试次数</param>
        /// <param name="maxRetries">最大重试次数</param>
        /// <param name="initialRetryDelay">初始重试延迟（毫秒）</param>
        /// <param name="isComeFromSetting">是否来自设置页面</param>
        private async Task RetryRequest(int retryCount, int maxRetries, int initialRetryDelay, bool isComeFromSetting = false)
        {
            // The incremented count drives both the delay and the next attempt. From 0 it becomes
            // 1, giving 1000 * 2^0 = 1000 ms; from 2 it becomes 3, giving 4000 ms.
            retryCount++;

            // 采用指数退避策略计算延迟时间，比如：第一次1000ms，第二次2000ms，依此类推  
            int delayTime = (int)(initialRetryDelay * Math.Pow(2, retryCount - 1));
            RennevexLogger.InfoLog($"CheckGameVersionWithRetry: 即将进行第 {retryCount} 次重试，延迟 {delayTime} 毫秒", "");

            await Task.Delay(delayTime);
            // Starts a new request rather than returning a result; the outcome again arrives
            // through the callback and the events.
            CheckGameVersionWithRetry(retryCount, isComeFromSetting);
        }

        /// <summary>
        /// Silent once a package has been received, so a later failure does not replace a
        /// screen that is already valid.
        /// </summary>
        private void NotifyNetError()
        {
            if (gameVersionInfo?.currentPackageInfo == null)
            {
                networkErrorHandler?.Invoke(this, "Game is offline");
            }
        }



        /// <summary>
        /// Uses the same guard as NotifyNetError, but raises gameofflineHandler. It is used for a
        /// 4001 status or an empty server answer rather than a transport failure.
        /// </summary>
        private void NotifySeverError()
        {
            if (gameVersionInfo?.currentPackageInfo == null)
            {
                gameofflineHandler?.Invoke(this, "Game is offline");
            }
        }

        /// <summary>
        /// Compares the trimmed contents of the version file with lastVersion as an exact string. A
        /// missing or unreadable file counts as not equal.
        /// </summary>
        public static bool IsVersionEqual(string iniPath, string lastVersion)
        {
            if (!File.Exists(iniPath))
            {
                return false;
            }
            try
            {
                return File.ReadAllText(iniPath).Trim() == lastVersion;
            }
            catch (Exception ex)
            {

                RennevexLogger.ErrorLog("获取本地版本号reverse1999_version.ini错误: " + ex.Message, "");
                return false;
            }
        }


        /// <summary>
        /// 有版本文件时
        /// </summary>
        /// <param name="latestGameVersionInfo"></param>
        private void handleGameVersionInfo(GameVersionInfo latestGameVersionInfo, bool isComeFromSetting = false)
        {
            // Three stored values drive the choice. GameExeVersion is compared with the server
            // version for statuses other than NotInstalled and Installed. GetGameInstallVersion is
            // the base for diff requests, and GameUpdateType tells which kind of package the
            // earlier download used.
            string gameExeVersion = AppSettings.Instance.GameExeVersion;
            string installVersion = GameCommon.GetGameInstallVersion();

            int updateType = AppSettings.Instance.GameUpdateType;
            int installStatus = AppSettings.Instance.GameInstallStatus;

            // Replaces any earlier result, so currentPackageInfo holds whatever this version
            // response contained until the resource request fills it.
            gameVersionInfo = latestGameVersionInfo;

            //##  重要：先校验文件夹版本是否存在,存在就是INSTALLED(已下载文件没解压情况)   因为我所有的游戏安装包都没有带有后缀版本文件，都是安装自己写了才有的
            if (installStatus == GameInstallStatus.NotInstalled) //未下载
            {
                // On a match nothing is downloaded: the cached status becomes Installed, and
                // notifyInstalled still checks that the directory exists.
                if (IsVersionEqual(GameCommon.GetGameExeInstalledDir() + "/" + FileUtil.GameVersionFileName, gameVersionInfo.latestVersion))
                {
                    GameCommon.UpdateGameStatusInCache(GameInstallStatus.Installed);
                    notifyInstalled();
                    return;
                }

                // An empty base version asks for a package of the latest version. With
                // isNeedToUpdate false and status NotInstalled, the answer ends in
                // needToDownloadHandler.
                isNeedToUpdate = false;
                RequestGameDownloadFileResource("", gameVersionInfo.latestVersion);
                if (isComeFromSetting)
                {
                    updateNewVersionNowHandler?.Invoke(this, null);
                }
            }
            else if (installStatus == GameInstallStatus.Installed)//已安装
            {
                // Only a forced update moves an installed game on; without forceUpdate the game is
                // reported installed whatever the server version is.
                if (gameVersionInfo.forceUpdate && LauncherUtils.VersionContrast(latestGameVersionInfo.latestVersion, installVersion))
                {
                    // Old .7z shards are removed first, and the request uses the installed version
                    // as its base version.
                    isNeedToUpdate = true;
                    //清理下载目录
                    ClearGameDownloadDir();
                    RequestGameDownloadFileResource(installVersion, gameVersionInfo.latestVersion);
                    if (isComeFromSetting)
                    {
                        updateNewVersionNowHandler?.Invoke(this, null);
                    }
                }
                else
                {
                    if (isComeFromSetting)
                    {
                        versionIsNewHandler?.Invoke(this, "");
                    }
                    notifyInstalled();
                }
            }
            else
            {
                //  1. 优先检查是否 存在最新版本 需要更新
                isNeedToUpdate = LauncherUtils.VersionContrast(latestGameVersionInfo.latestVersion, gameExeVersion);
                // Reached for every status other than NotInstalled and Installed. If the server
                // version does not win the comparison with GameExeVersion, the package for the
                // latest version is requested again.
                if (!isNeedToUpdate)
                {
                    if (isComeFromSetting)
                    {
                        versionIsNewHandler?.Invoke(this, "");
                    }

                    //2. 已经是最新版本了，需要安装 已经下载好的正式包
                    if (updateType == (int)GameUpdateType.DiffPackage)
                    {
                        // A diff download is requested from the installed version; a full one
                        // sends an empty base.
                        RequestGameDownloadFileResource(installVersion, gameVersionInfo.latestVersion);
                    }
                    else
                    {
                        RequestGameDownloadFileResource("", gameVersionInfo.latestVersion);
                    }
                }
                else
                {
                    //3. 存在最新版本 下载最新版本
                    if (isComeFromSetting)
                    {
                        updateNewVersionNowHandler?.Invoke(this, null);
                    }

                    // The newer server version is weighed against the download already under way,
                    // using the stored update type.
                    HandleOldGameVersionInfoInDonwloading(updateType, installVersion, gameExeVersion);
                }
            }

        }



        /// <summary>
        /// Chooses between dropping the download under way and continuing it; cacheVersion is the
        /// GameExeVersion that download was for.
        /// </summary>
        private void HandleOldGameVersionInfoInDonwloading(int updateType, string installVersion, string cacheVersion)
        {
            //如果latestGameVersionInfo支持强制更新
            if (gameVersionInfo.forceUpdate)
            {
                // A forced update discards the shards and requests the latest version, sending the
                // latest version as the base version too.
                isNeedToUpdate = true;
                //清理下载目录
                ClearGameDownloadDir();
                RequestGameDownloadFileResource(
                    gameVersionInfo.latestVersion,
                    gameVersionInfo.latestVersion);
            }
            else
            {
                // Without force, the old target cacheVersion is requested again instead of the
                // newer version, and the result goes to the status events.
                isNeedToUpdate = false;
                //恢复安装差分更新
                if (updateType == (int)GameUpdateType.DiffPackage)
                {
                    RennevexLogger.InfoLog("**Game** - Request DiffPackage gameVersion: " + installVersion
                        + ",targetVersion:" + cacheVersion, "");
                    RequestGameDownloadFileResource(installVersion, cacheVersion);
                }
                else//恢复安装全量更新
                {
                    RennevexLogger.InfoLog("**Game** - Request FullPackage gameVersion: " + cacheVersion
                        + ",targetVersion:" + cacheVersion, "");
                    RequestGameDownloadFileResource(cacheVersion, cacheVersion);
                }
            }
        }

        private void ClearGameDownloadDir()
        {
            // Only .7z shards and their .7z.tmp partial files are deleted; other files in the
            // download dir remain.
            FileUtil.RemoveFilesBySuffix(FileUtil.GetAppDataDirPath(AppDir.Dir_Download), ".7z");
            FileUtil.RemoveFilesBySuffix(FileUtil.GetAppDataDirPath(AppDir.Dir_Download), ".7z.tmp");

        }


        /// <summary>
        /// 请求游戏下载地址的资源
        /// </summary>
        /// <param name="gameVerison"></param>
        private void RequestGameDownloadFileResource(string gameVerison, string targetVersion)
        {
            GameVersionRequestInfo requestInfo = new GameVersionRequestInfo(gameVerison);
            // A null or empty target falls back to latestVersion from the current gameVersionInfo.
            if (targetVersion == null || targetVersion.Equals(""))
            {
                requestInfo.targetVersion = gameVersionInfo.latestVersion;
            }
            else
            {
                requestInfo.targetVersion = targetVersion;
            }

            string jsonString = JsonConvert.SerializeObject(requestInfo);

            HttpManager httpManager = new HttpManager();
            Dictionary<string, string> headParams = new Dictionary<string, string>();
            headParams["lang"] = LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index];
            string host = UrlManager.GetInstance().GetHotupdate_host("/diff-update/resource");

            // Unlike the version check, this request is not retried; failures are reported only
            // while no package has been loaded.
            HttpManager.AsyRequetCallback callback = (userState, respStr, statusCode, ex) =>
            {
                if (ex == null && statusCode == 200)
                {
                    RennevexLogger.DebugLog("GetFullRes--respStr : " + respStr, "");
                    ApiResult<GameFileDownloadInfo>? apiResult = JsonConvert.DeserializeObject<ApiResult<GameFileDownloadInfo>>(respStr);
                    if (apiResult?.data == null || apiResult.data.isEmpty())
                    {
                        RennevexLogger.InfoLog("GetFullRes--apiResult.data is null", "");
                        if (gameVersionInfo.currentPackageInfo == null)
                        {
                            NotifySeverError();
                        }
                        return;
                    }
                    //计算当前使用的更新包
                    apiResult.data.LoadCurrentPackageInfo();
                    //latestVersion 是自定义的结构体变量用于实际请求版本和下载数据解析存储 ，以respStr启动器终加载的数据为准
                    gameVersionInfo.latestVersion = apiResult.data.targetVersion;
                    // These writes turn the version check result into the package that the
                    // download and progress code use. targetVersion overrides latestVersion, so
                    // later fallbacks in this method use the server's target.
                    gameVersionInfo.currentPackageInfo = apiResult.data.currentPackageInfo;
                    gameVersionInfo.updateType = apiResult.data.updateType;
                    RennevexLogger.InfoLog($"**Game** - targetVersion:{apiResult.data.targetVersion} , " +
                        $"updateType:{apiResult.data.updateType} --  full or diff!", "");
                    // isNeedToUpdate, set before this request was sent, now decides which event
                    // fires.
                    HandleGameVersionDownloadResourceInfo();
                }
                else
                {
                    if (gameVersionInfo.currentPackageInfo == null)
                    {
                        NotifyNetError();
                    }
                    RennevexLogger.DebugLog("ex : " + ex?.Message, "");
                }

            };
            httpManager.PostAsync(host, jsonString, callback, "application/json", null, null, headParams, false);
        }



        private void HandleGameVersionDownloadResourceInfo()
        {
            if (isNeedToUpdate)
            {
                needToUpdateHandler?.Invoke(this, gameVersionInfo);
            }
            else
            {
                // 1 reports download progress, while 3, 6 and 7 ask for unpacking.
                switch (AppSettings.Instance.GameInstallStatus)
                {
                    // The status is read from AppSettings when the response arrives, not when the
                    // request was sent; a value outside these cases raises no event.
                    case GameInstallStatus.NotInstalled:
                        notifyToDownload();
                        break;
                    case (int)GameStatus.GAMING_DOWNLOADING:
                        notifyDownloading();
                        break;
                    case (int)GameStatus.WaitingForUnzip:
                    case 6:
                    case 7:
                        notifyUnZip();
                        break;
                    case GameInstallStatus.Installed:
                        notifyInstalled();
                        break;
                    default:
                        break;
                }
            }
        }

        private void notifyDownloading()
        {
            // The lambda only forwards the progress as an event, so it inherits the thread that
            // ComputerDownloadDirSize calls it on.
            ComputerDownloadDirSize((DownloadingInfo downloadingInfo) =>
            {
                downloadingHandler?.Invoke(this, downloadingInfo);
            });
        }

        private void notifyInstalled()
        {
            // A status of Installed counts only if the install directory still exists; otherwise
            // the game is treated as not installed and the cached status is reset.
            if (!Directory.Exists(GameCommon.GetGameExeInstalledDir()))
            {
                needToDownloadHandler?.Invoke(this, gameVersionInfo);
                GameCommon.UpdateGameStatusInCache(GameInstallStatus.NotInstalled);
                // The download needs a package: without one yet, it is requested as for a game
                // that was never installed.
                if (gameVersionInfo.currentPackageInfo == null)
                {
                    isNeedToUpdate = false;
                    // The response then reaches HandleGameVersionDownloadResourceInfo with status
                    // NotInstalled, so needToDownloadHandler fires a second time, this time with a
                    // package.
                    RequestGameDownloadFileResource("", gameVersionInfo.latestVersion);
                }
            }
            else
            {
                installedHandler?.Invoke(this, null);
            }
        }

        private void notifyUnZip()
        {
            needToUnzipHandler?.Invoke(this, null);
        }

        private void notifyToDownload()
        {
            needToDownloadHandler?.Invoke(this, gameVersionInfo);
        }

        /// <summary>
        /// Returns the shared object itself, so callers see later updates from the callbacks; it is
        /// null before any successful check.
        /// </summary>
        public GameVersionInfo GetGameVersionInfo()
        {
            return gameVersionInfo;
        }


        /// <summary>
        /// 下载过程中计算已下载大小
        /// </summary>
        /// <param name="computerHasDownloadedFilesSize"></param>
        public void ComputerDownloadDirSize(ComputerHasDownloadedFilesSize computerHasDownloadedFilesSize)
        {
            // GameDownloadType 0 measures zip shards on disk, and any other value reads sizes from
            // the download database. Both paths read gameVersionInfo.currentPackageInfo, which
            // must already be loaded.
            DownloadingInfo downloadingInfo = new DownloadingInfo();
            if (AppSettings.Instance.GameDownloadType == 0)
            {
                HashSet<string> decompressionHistory = MultiExtractZipWith7zShellByDownloader.GetInstance().LoadExtractedFilesRecord();
                foreach (string packageUrl in gameVersionInfo.currentPackageInfo.packageUrls)
                {
                    // A shard recorded as extracted is counted at its full size from the URL; any
                    // other shard counts what its file holds so far.
                    if (decompressionHistory != null && decompressionHistory.Contains(GameCommon.GetGameDownloadRealFilePath(packageUrl)))
                    {
                        downloadingInfo.bytesReceived += GameCommon.GetGameZipSizeFromUrl(packageUrl);
                    }
                    else
                    {
                        downloadingInfo.bytesReceived += GameCommon.ComputerDownloadZipFileSize(packageUrl);
                    }

                }
                if (downloadingInfo.bytesReceived == 0)
                {
                    // With nothing received, the callback gets a DownloadingInfo whose totals and
                    // percent are left unset.
                    computerHasDownloadedFilesSize(downloadingInfo);
                    return;
                }
                downloadingInfo.totleSize = LauncherUtils.ConvertBytesToReadable(gameVersionInfo.currentPackageInfo.packageSize);
                downloadingInfo.currentSize = LauncherUtils.ConvertBytesToReadable(downloadingInfo.bytesReceived);
                // Percent is rounded to two decimals against packageSize: 1,500,000 bytes received
                // of 6,000,000 gives 25.00.
                downloadingInfo.percent = Math.Round(downloadingInfo.bytesReceived * 100d / gameVersionInfo.currentPackageInfo.packageSize, 2);
                computerHasDownloadedFilesSize(downloadingInfo);
            }
            else
            {
                // 为了不影响总体形式，使用Task方式 在后台进行
                Task.Run(async () =>
                {
                    // Runs off the calling thread; here the totals and the percent use
                    // packageRealSize instead of packageSize.
                    downloadingInfo.totleSize = LauncherUtils.ConvertBytesToReadable(gameVersionInfo.currentPackageInfo.packageRealSize);
                    downloadingInfo.bytesTotal = gameVersionInfo.currentPackageInfo.packageRealSize;
                    using DownloadDbContext downloadDbContext = new DownloadDbContext(GameCommon.GetDbFilePath(gameVersionInfo.currentPackageInfo.packageJson));

                    //确保数据库已创建
                    downloadDbContext.Database.EnsureCreated();

                    // The database path comes from packageJson. The received count is the sum of
                    // size over every recorded file, so files of 300 and 700 bytes against a
                    // packageRealSize of 4,000 give 25.00.
                    List<Source.Download.Files.MultiFilesInfo> fileInfos = await downloadDbContext.multiFilesInfo.ToListAsync();
                    downloadingInfo.bytesReceived = fileInfos.Sum(f => f.size);
                    downloadingInfo.currentSize = LauncherUtils.ConvertBytesToReadable(downloadingInfo.bytesReceived);
                    downloadingInfo.percent = Math.Round(downloadingInfo.bytesReceived * 100d / gameVersionInfo.currentPackageInfo.packageRealSize, 2);

                    // 确保回调在主线程上执行
                    LauncherApplication.GetInstance().InvokeOnUiThread(() => computerHasDownloadedFilesSize(downloadingInfo));
                });
            }
        }
    }
}
