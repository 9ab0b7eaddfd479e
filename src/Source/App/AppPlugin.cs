/*
 * Checks the launcher's own version against the server and keeps a server-chosen background video
 * on disk, reporting results through delegates that callers register first. CheckUpdateInServer
 * posts the running exe version and retries up to three times with growing delays, switching host
 * when the request itself fails. Its first attempt also starts the poster video lookup. That
 * lookup compares an MD5 carried in the video file name with the bundled default video and the
 * local copy, downloads to a temp file, verifies the hash, renames the file into place and stores
 * its name in AppSettings. The shared isDownloading flag and error counter allow one download at a
 * time and stop fetching after repeated failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Rennevex.Common.Bean;
using Rennevex.Common.Http;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Bean.Request;
using Rennevex.Launcher.Source.Bean.Respond;
using Rennevex.Launcher.Source.Config;
using Rennevex.Launcher.Source.Utils;
using Newtonsoft.Json;
using Rennevex.Common.Download;
using System.Net;
using System.Threading.Tasks;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Core.Config;
using Rennevex.Launcher.Utils;

namespace Rennevex.Launcher.Source.App
{
    /// <summary>
    /// Singleton: all state, including the registered handlers, the download flag and the error
    /// count, lives on the one instance returned by GetInstance.
    /// </summary>
    class AppPlugin
    {
        private static AppPlugin _instance = null;
        /// <summary>
        /// Set only when a check finds a newer version; a later check that finds none does not
        /// clear an earlier value.
        /// </summary>
        public AppVersionInfo appVersionInfo { get; private set; }
        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call.
        /// </summary>
        public static AppPlugin GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AppPlugin();
            }

            return _instance;
        }
        
        private AppPlugin()
        {
            
        }

        /// <summary>
        /// needToUnpdate is true both for a found update and, in the retrying check, for a final
        /// failure; in the failure case appVersionInfo is null and the ApiResult carries the error
        /// message.
        /// </summary>
        public delegate void AppUpdateDelegate(bool needToUnpdate, AppVersionInfo appVersionInfo, ApiResult<string> apiResult);
        private AppUpdateDelegate updateDelegate;

        /// <summary>
        /// errorCode stays 200 when a newer version is found; otherwise the settings check passes
        /// the reply's code or the HTTP status.
        /// </summary>
        public delegate void AppUpdateFromSettingDelegate(bool needToUnpdate, AppVersionInfo appVersionInfo, int errorCode = 200);
        private AppUpdateFromSettingDelegate appUpdateFromSettingDelegate;
        public delegate void VideoUpdateDelegate(PosterVideoInfo posterVideoInfo);
        private VideoUpdateDelegate videoUpdateDelegate;

        /// <summary>
        /// Each setter replaces the single stored handler, so only the most recently registered
        /// handler is called.
        /// </summary>
        public void SetAppUpdateDelegate(AppPlugin.AppUpdateDelegate appUpdateDelegate)
        {
            this.updateDelegate = appUpdateDelegate;
        }

        public void SetAppUpdateFromSettingDelegate(AppPlugin.AppUpdateFromSettingDelegate appUpdateFromSettingDelegate)
        {
            this.appUpdateFromSettingDelegate = appUpdateFromSettingDelegate;
        }

        public void SetVideoUpdateDelegate(AppPlugin.VideoUpdateDelegate videoUpdateDelegate)
        {
            this.videoUpdateDelegate = videoUpdateDelegate;
        }

        /// <summary>
        /// GetVideoFromServer stops once the count exceeds this value, so six counted failures in a
        /// row end fetching until a verified download resets the count to zero.
        /// </summary>
        private static int MaxVideoDownloadErrorCount = 5;

        private int videoDownloadErrorCount = 0;

        /// <summary>
        /// Set just before a download starts and cleared when it completes, fails or finds the file
        /// already present, so a lookup arriving during a download returns at once.
        /// </summary>
        private bool isDownloading = false;

        /// <summary>
        /// This is a single-shot version check for the settings screen. It never retries, never
        /// switches host and never starts the video fetch. It reports through the separate setting
        /// delegate: code 200 with an answer, else the reply's own code (0 without a reply) or the
        /// failed request's status code.
        /// </summary>
        public void CheckUpdateInServerFromSetting()
        {
            var versionRequestInfo = new AppVersionRequestInfo(LauncherUtils.GetExeVersion());
            var json = JsonConvert.SerializeObject(versionRequestInfo);
            var httpManager = new HttpManager();
            var url = UrlManager.GetInstance().GetGamesdk_host("/pc/launcher/version");
            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("lang", LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index]);
            httpManager.PostAsync(url, json, (object userState, string respStr, int statusCode, WebException ex) =>
            {
                RennevexLogger.DebugLog($"statusCode :{statusCode}");

                if (ex == null && statusCode == 200)
                {
                    RennevexLogger.DebugLog("respStr : " + respStr);

                    var respond = JsonConvert.DeserializeObject<ApiResult<AppVersionInfo>>(respStr);
                    // A reply without data, e.g. a server-side error code, is no newer version. There
                    // is no retry.
                    if (LauncherUtils.VersionContrast(respond?.data?.latestVersion, LauncherUtils.GetExeVersion()))
                    {
                        RennevexLogger.InfoLog("Need to Update : " + respond.data.latestVersion);
                        appVersionInfo = respond.data;
                        appUpdateFromSettingDelegate?.Invoke(true, respond.data, 200);
                    }
                    else
                    {
                        appUpdateFromSettingDelegate?.Invoke(false, null, respond?.data == null ? respond?.code ?? 0 : 200);
                    }

                    return;
                }

                RennevexLogger.DebugLog("ex : " + ex?.Message);
                appUpdateFromSettingDelegate?.Invoke(false, null, statusCode);
            }, "application/json", null, null, header, true);
        }


        public void CheckUpdateInServer()
        {
            // Starts at attempt 0; only that attempt also launches the video lookup.
            CheckUpdateInServerWithRetry(0);
        }

        private void CheckUpdateInServerWithRetry(int retryCount)
        {
            var versionRequestInfo = new AppVersionRequestInfo(LauncherUtils.GetExeVersion());
            var json = JsonConvert.SerializeObject(versionRequestInfo);
            var httpManager = new HttpManager();
            var url = UrlManager.GetInstance().GetGamesdk_host("/pc/launcher/version");
            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("lang", LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index]);
            // Attempts are numbered 0 to 3, so at most four requests are sent; a failed attempt
            // below 3 schedules the next one through RetryRequest from inside this async callback.
            httpManager.PostAsync(url, json, async (object userState, string respStr, int statusCode, WebException ex) =>
            {
                RennevexLogger.DebugLog($"CheckUpdateInServerWithRetry: statusCode = {statusCode}, retryCount = {retryCount}");

                if (ex == null && statusCode == 200)
                {
                    RennevexLogger.DebugLog("CheckUpdateInServerWithRetry: 响应成功，respStr = " + respStr);

                    try
                    {
                        var respond = JsonConvert.DeserializeObject<ApiResult<AppVersionInfo>>(respStr);
                        // A null reply or missing data throws here and takes the parse-failure
                        // path, which retries without changing host.
                        if (LauncherUtils.VersionContrast(respond.data.latestVersion, LauncherUtils.GetExeVersion()))
                        {
                            RennevexLogger.InfoLog("CheckUpdateInServerWithRetry: 需要更新到版本 " + respond.data.latestVersion);
                            appVersionInfo = respond.data;
                            updateDelegate?.Invoke(true, respond.data, new ApiResult<string>(statusCode, ""));
                        }
                        else
                        {
                            RennevexLogger.InfoLog("CheckUpdateInServerWithRetry: 当前已是最新版本");
                            updateDelegate?.Invoke(false, null, new ApiResult<string>(statusCode, ""));
                        }
                    }
                    catch (Exception parseEx)
                    {
                        RennevexLogger.ErrorLog("CheckUpdateInServerWithRetry: 解析响应失败，错误: " + parseEx.Message);
                        // Unreadable replies are retried on the same host, because the request
                        // itself reached a server.
                        if (retryCount < 3)
                        {
                            await RetryRequest(retryCount);
                        }
                        else
                        {
                            RennevexLogger.ErrorLog("CheckUpdateInServerWithRetry: 达到最大重试次数，解析响应失败");
                            // After the last attempt the handler still receives true, so the null
                            // info and the message are what set this case apart from a found
                            // update.
                            updateDelegate?.Invoke(true, null, new ApiResult<string>(statusCode, parseEx.Message));
                        }
                    }
                }
                else
                {
                    var errorMessage = ex != null ? ex.Message : $"状态码错误: {statusCode}";
                    RennevexLogger.DebugLog("CheckUpdateInServerWithRetry: 请求失败，错误: " + errorMessage);
                    if (retryCount < 3)
                    {
                        // Only transport or status failures switch host, so the next attempt goes
                        // to the alternate host.
                        UrlManager.GetInstance().SwitchToAlternateHost();
                        await RetryRequest(retryCount);
                    }
                    else
                    {
                        RennevexLogger.ErrorLog("CheckUpdateInServerWithRetry: 达到最大重试次数，请求失败");
                        updateDelegate?.Invoke(true, null, new ApiResult<string>(statusCode, errorMessage));
                    }
                }
            }, "application/json", null, null, header, true);
            // Runs right after the version request is posted, not after its answer, and only on
            // the first attempt, never on retries.
            if (retryCount == 0)
            {
                GetVideoFromServer();
            }
        }

        private async Task RetryRequest(int retryCount, int maxRetries = 3, int initialRetryDelay = 1000)
        {
            // The count is raised before the delay is computed, so with the defaults attempts 1, 2
            // and 3 wait 1000, 2000 and 4000 ms (1000 × 2^0, 2^1, 2^2).
            retryCount++;

            // 计算延迟时间，采用指数退避策略
            int delay = (int)(initialRetryDelay * Math.Pow(2, retryCount - 1));

            // 记录日志，告知即将进行第几次重试
            RennevexLogger.InfoLog($"CheckUpdateInServerWithRetry: 即将进行第 {retryCount} 次重试，延迟 {delay} 毫秒");

            // 使用 await 进行非阻塞延迟
            await Task.Delay(delay);

            // 发起重试请求
            CheckUpdateInServerWithRetry(retryCount);
        }
        /// <summary>
        /// 获取视频信息
        /// </summary>
        private void GetVideoFromServer()
        {
            // A lookup while a download is running is dropped, not queued.
            if(isDownloading)
            {
                return;
            }
            // Counts above MaxVideoDownloadErrorCount end all further lookups for this instance.
            if (videoDownloadErrorCount > MaxVideoDownloadErrorCount)
            {
                //下载错误次数过多，直接不再下载
                return;
            }
            var httpManager = new HttpManager();
            var url = UrlManager.GetInstance().GetActvity_host("/activity/pc/launcher/base-info");
            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("lang", LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index]);
            var baseInfo = new AppBaseInfoRequestInfo();
            var json = JsonConvert.SerializeObject(baseInfo);
            httpManager.PostAsync(url, json, (object userState, string respStr, int statusCode, WebException ex) =>
            {
                RennevexLogger.DebugLog($"statusCode :{statusCode}");

                if (ex == null && statusCode == 200)
                {
                    RennevexLogger.DebugLog("respStr : " + respStr);
                    var respond = JsonConvert.DeserializeObject<ApiResult<PosterVideoInfo>>(respStr);

                    // A video is handled only when the reply code is 200, data is present and
                    // versionVideoUrl is non-empty; any other reply is logged, with no retry and
                    // no change to the error count.
                    if (respond != null && respond.code == 200)
                    {
                        if (respond?.data != null)
                        {
                            if (!String.IsNullOrEmpty(respond?.data.versionVideoUrl))
                            {
                                HandlePosterVideoInfo(respond.data);
                                return;
                            }
                        }
                    }
                    RennevexLogger.DebugLog("NotificationRespondInfo get fail!");
                    return;
                }
                RennevexLogger.DebugLog("ex : " + ex?.Message);
            }, "application/json", null, null, header, false);
        }

        private string GetDefaultVideoPath()
        {
            string defaultVideoPath = "";
            // A missing GameId resource becomes -1 and falls into the logging branch; for CN and
            // unknown ids the returned path stays empty.
            var launcherType = Convert.ToInt32(Launcher.Properties.Resources.GameId ?? "-1");
            if (launcherType == (int)AppId.EN)
            {
                defaultVideoPath = Path.Combine(AppDir.GetAppWebDir(), "assets/en/default.mp4");
            }
            else if (launcherType == (int)AppId.JP)
            {
                defaultVideoPath = Path.Combine(AppDir.GetAppWebDir(), "assets/ja/default.mp4");
            }
            else if (launcherType == (int)AppId.KO)
            {
                defaultVideoPath = Path.Combine(AppDir.GetAppWebDir(), "assets/ko/default.mp4");
            }
            else if (launcherType == (int)AppId.CN)
            {
            }
            else
            {
                RennevexLogger.InfoLog($"launcherType  :  {launcherType}");
            }
            RennevexLogger.InfoLog("defaultVideoPath  :  " + defaultVideoPath);
            return defaultVideoPath;
        }

       
        private void HandlePosterVideoInfo(PosterVideoInfo posterVideoInfo)
        {
            // Only URLs ending in .mp4 are considered; anything else is ignored without logging or
            // counting an error.
            if (!posterVideoInfo.versionVideoUrl.EndsWith(".mp4"))
            {
                return;
            }
            var videoPath = LauncherUtils.GetVideoFilePathByUrl(posterVideoInfo.versionVideoUrl);

            var fileName = LauncherUtils.GetFileNameFromUrl(posterVideoInfo.versionVideoUrl);
            // The expected hash is the text after the last underscore, cut at the first dot: for a
            // file named intro_abc123.mp4 the parts are intro and abc123.mp4, giving abc123. A
            // name without an underscore yields everything before its first dot.
            var nameParts = fileName.Split('_');
            var serverVideomd5 = nameParts[nameParts.Length - 1].Split('.')[0];

            var defaultVideoPath = GetDefaultVideoPath();
            var defaultVideomd5 = Launcher.Utils.FileUtil.GetFileMD5(defaultVideoPath);
            RennevexLogger.InfoLog("Default video md5 is " + defaultVideomd5);
            RennevexLogger.InfoLog("Server video md5 is " + serverVideomd5);
            // If the server video matches the bundled default, nothing is downloaded and
            // BgVideoName is left as it is.
            if (serverVideomd5.Equals(defaultVideomd5))
            {
                RennevexLogger.InfoLog("Default video md5 is the same , do not need to download");
                return;
            }

            // A file already at the final path was verified and renamed earlier, so it is reused
            // without a new download.
            if (!File.Exists(videoPath))
            {
                DownloadVideo(posterVideoInfo);
            }
            else
            {
                isDownloading = false;
                var currentPlayVideoName = AppSettings.Instance.BgVideoName;
                // The setting is saved and the handler notified only when the stored name differs,
                // so repeated lookups of the same video do not notify again.
                if (!fileName.Equals(currentPlayVideoName))
                {
                    AppSettings.Instance.BgVideoName = fileName;
                    AppSettings.Instance.Save();
                    videoUpdateDelegate?.Invoke(posterVideoInfo);
                }

                RennevexLogger.InfoLog("videoFileName is the same ， do not notify update");
            }
        }

        private void DownloadVideo(PosterVideoInfo posterVideoInfo)
        {
            var fileDownloader = new FileDownloader(posterVideoInfo.versionVideoUrl);
            // The flag is set before Task.Run, so a lookup that arrives while the task is starting
            // is already blocked.
            isDownloading = true;
            Task.Run(async () =>
            {
                try
                {
                    // Downloads go to a temp path first; success continues in
                    // FileCompletedCallback, while the error callback only clears the flag on the
                    // UI thread and does not add to the error count.
                    await fileDownloader.DownloadFileAsync(LauncherUtils.GetVideoTempFilePathByUrl(posterVideoInfo.versionVideoUrl), null, null, null, null, (id, path) =>
                    {
                        FileCompletedCallback(posterVideoInfo, id, path);
                    }, (id, ex) =>
                     {
                         //下载失败没必要尝试其他方式，后面更新器还会来检查
                         LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                         {
                             this.isDownloading = false;
                         });
                     }, default, false);
                }
                catch (Exception ex)
                {
                    //下载失败没必要尝试其他方式，后面更新器还会来检查
                    isDownloading = false;
                    RennevexLogger.InfoLog("DownloadVideo Exception : " + ex?.Message);
                }
            });
        }

        private void FileCompletedCallback(PosterVideoInfo posterVideoInfo, string downloadTaskId, string savePath)
        {
            try
            {
                var tempFileName = System.IO.Path.GetFileName(savePath);
                // The expected hash is read from the temp file's own name in the same way as in
                // HandlePosterVideoInfo, so the temp name must keep the trailing
                // underscore-and-hash part for the check to pass.
                var nameParts = tempFileName.Split('_');
                var serverVideomd5 = nameParts[nameParts.Length - 1].Split('.')[0];
                RennevexLogger.InfoLog("DownloadVideo md5 : " + serverVideomd5);
                var currentMd5 = Launcher.Utils.FileUtil.GetFileMD5(savePath);
                if (serverVideomd5.Equals(currentMd5))
                {
                    //下载成功，将.temp文件改名成.mp4文件
                    // Without the final file there is nothing to show: a failed rename takes the
                    // failure path below.
                    if (!RenameSavePathFileToRealFile(LauncherUtils.GetVideoFilePathByUrl(posterVideoInfo.versionVideoUrl), savePath))
                    {
                        // Thrown into the catch below, which counts the failure and deletes the
                        // temp file like a hash mismatch.
                        throw new IOException("Rename video temp file fail!");
                    }
                    // A verified download clears earlier failures, so the limit applies only to
                    // failures in a row.
                    videoDownloadErrorCount = 0;
                    // The flag, the saved setting and the handler call all run on the UI thread,
                    // so the handler can update the UI directly.
                    LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                    {
                        this.isDownloading = false;
                        AppSettings.Instance.BgVideoName = LauncherUtils.GetFileNameFromUrl(posterVideoInfo.versionVideoUrl);
                        AppSettings.Instance.Save();
                        videoUpdateDelegate?.Invoke(posterVideoInfo);
                    });
                }
                else
                {
                    // A mismatched file counts toward the limit and is deleted, so the next lookup
                    // downloads it again instead of reusing a bad copy.
                    videoDownloadErrorCount++;
                    RennevexLogger.InfoLog($"DownloadVideo md5 not match , delete file , DownloadErrorCount:{videoDownloadErrorCount}");
                    isDownloading = false;
                    //删除文件
                    if (File.Exists(savePath))
                        File.Delete(savePath);
                }
            }
            catch (Exception ex)
            {
                videoDownloadErrorCount++;
                RennevexLogger.InfoLog("DownloadVideo Exception : " + ex?.Message);
                isDownloading = false;
                if (File.Exists(savePath))
                    File.Delete(savePath);
            }
        }

        /// <summary>
        /// 将savePath的文件名改为正式的文件名
        /// </summary>
        /// <param name="savePath"></param>
        private bool RenameSavePathFileToRealFile(string realFile, string savePath)
        {
            // Arguments are destination first and temp source second, the reverse of File.Move's
            // order.
            try
            {
                // File.Move throws if realFile already exists. In that case the failure is
                // logged and false is returned; the caller then counts a failed download.
                File.Move(savePath, realFile);
                return true;
            }
            catch (System.Exception ex)
            {
                RennevexLogger.ErrorLog("RenameSavePathFileToRealFile  Temp File Exception: " + ex.Message);
                return false;
            }
        }
    }
}
