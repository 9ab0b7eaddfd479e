/*
 * Downloads the package parts of a game version as separate files, several at a time, each into a
 * temp path that is moved to its real path once the part succeeds. StartDownload skips parts
 * already on disk, counts their bytes as received, and hands the remaining URLs to
 * ProcessDownloadQueue on a background task, which keeps up to maxConcurrency CreateDownloadTask
 * calls running under one cancellation token. Each FileDownloader event goes through
 * InvokeOnUiThread to the callbacks below, which share the byte counters, downloadCompleteCount
 * and downloadErrorFiles. When downloadCompleteCount reaches downloadTotalCount the run ends in
 * the finish callback or, if any part failed, the error callback; a pause arrives through the stop
 * callback.
 */
using Rennevex.Common.Download;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using ThinkingSDK.PC;

namespace Rennevex.Launcher.Source.Download.Zips
{
    /// <summary>
    /// 多线程分块下载文件
    /// </summary>
    internal class MultiZipsDownloader : DownloadInterface
    {
        #region 变量

        // 待下载的URL
        private List<string>? needToDownloadUrls;

        /// <summary>
        /// bytesReceived at the last speed sample; the next sample divides the bytes received since
        /// then by the elapsed seconds.
        /// </summary>
        private long _lastDownloadedBytes = 0;

        #endregion 变量

        #region 初始化

        public override void StartDownload(GameVersionInfo gameVersionInfo)
        {
            // A second call while Is_Downloading is true only logs and returns; the flag is
            // cleared by the all-present path below, or later by the finish branch of
            // DownloadCompleteCallback, NotifyDownloadError or NotifyDownloadStop.
            if (Is_Downloading)
            {
                RennevexLogger.DebugLog("已经在下载中，无法重复启动");
                return;
            }
            Is_Downloading = true;
            //先检查文件夹是否存在
            string gameExeInstallDir = GameCommon.GetGameExeInstallDirByDefault();
            // Directory.CreateDirectory also creates any missing parent folders of the install
            // directory.
            if (!Directory.Exists(gameExeInstallDir))
            {
                Directory.CreateDirectory(gameExeInstallDir);
            }
            m_gameVersionInfo = gameVersionInfo;//必须放在最前面，赋值起来
            // Reset makes both lists exist and zeroes downloadCompleteCount, bytesZip and
            // bytesReceived; PreStart then empties URLs and failures left from an earlier run, so
            // the scan below starts from empty lists.
            Reset();
            PreStart();
            //根据需要，重置游戏安装目录，生成记录文件
            // 替换为游戏更新状态

            GameCommon.UpdateGameVersionInCache(gameVersionInfo.latestVersion);
            GameCommon.UpdateGameStatusInCache((int)GameStatus.GAMING_DOWNLOADING);
            GameCommon.UpdateGameSizeInCache(gameVersionInfo.currentPackageInfo.packageSize);
            GameCommon.UpdateGameUpdateTypeInCache((int)gameVersionInfo.updateType);
            // needToDownloadUrls keeps the order of packageUrls, and the queue is built from it,
            // so parts are started in that order.
            foreach (string item in gameVersionInfo.currentPackageInfo.packageUrls)
            {
                //本地已经存在的文件不需要下载，直接跳过
                FileInfo destFile = new(GameCommon.GetGameDownloadRealFilePath(item));
                // A finished part is one whose real file exists and is not empty; a zero-length
                // file there is treated as absent and the part is fetched again.
                if (destFile.Exists && destFile.Length > 0)
                {
                    bytesZip += destFile.Length;
                    RennevexLogger.DebugLog("文件已经存在，跳过下载 " + item);
                    continue;
                }
                else
                {
                    //本地临时文件是否存在
                    FileInfo tempFile = new(GameCommon.GetGameDownloadTempFilePath(item));
                    // A non-empty temp file counts its bytes as already received, so progress
                    // starts from them, but the URL is still queued below.
                    if (tempFile.Exists && tempFile.Length > 0)
                    {
                        bytesZip += tempFile.Length;
                    }
                }
                needToDownloadUrls.Add(item);
            }
            // When every part is already on disk, the finish callback runs while Is_Downloading is
            // still true, and no token or queue task is created.
            if (needToDownloadUrls.Count == 0)
            {
                //没有需要下载的文件，直接通知下载完成
                NotifyDownloadFinish();
                Is_Downloading = false;
                return;
            }
            // downloadTotalCount counts only the queued parts, which DownloadCompleteCallback
            // compares its count against. Example: packageSize 1,000,000,000 with 400,000,000
            // bytes found on disk starts bytesReceived at 400,000,000, so the first percentage
            // reported is 40.
            downloadTotalCount = needToDownloadUrls.Count;
            bytesLastSecond = bytesZip;  //已经下载的字节数
            bytesReceived = bytesZip;  //已经下载的字节数
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageSize; //总字节数

            //每个任务绑定统一的cts
            _downloadCts = new CancellationTokenSource();
            // StartDownload returns without waiting; the token given to Task.Run only keeps the
            // lambda from starting if it is already cancelled, while ProcessDownloadQueue checks
            // the same token on each pass.
            _ = Task.Run(async () =>
            {
                // 分批处理下载任务
                await ProcessDownloadQueue(needToDownloadUrls, maxConcurrency);
            }, _downloadCts.Token);
        }

        /// <summary>
        /// 处理下载队列的方法
        /// </summary>
        private async Task ProcessDownloadQueue(List<string> needToDownloadUrls, int maxConcurrency)
        {
            // The queue is a copy, so URLs removed from needToDownloadUrls by completion callbacks
            // do not change what this run dequeues.
            Queue<string> downloadQueue = new Queue<string>(needToDownloadUrls);
            List<Task> activeTasks = new List<Task>();
            int completedCount = 0;
            int totalCount = needToDownloadUrls.Count;

            RennevexLogger.DebugLog($"开始处理下载队列，总文件数：{totalCount}，最大并发数：{maxConcurrency}");

            // 继续直到队列为空且所有活动任务都完成
            while (downloadQueue.Count > 0 || activeTasks.Count > 0)
            {
                //判断是否已经停下载了
                if (_downloadCts.Token.IsCancellationRequested || !Is_Downloading)
                {
                    RennevexLogger.DebugLog("下载已暂停，停止处理队列");
                    // Leaving here does not await the tasks still in activeTasks; each was given
                    // the same token. Is_Downloading turns false once a stop or error notification
                    // runs, which also ends the loop.
                    break;
                }

                // 尝试启动新任务，直到达到并发限制或队列为空
                while (activeTasks.Count < maxConcurrency && downloadQueue.Count > 0)
                {
                    //判断是否已经停下载了
                    if (_downloadCts.Token.IsCancellationRequested || !Is_Downloading)
                    {
                        RennevexLogger.DebugLog($"下载已暂停，停止启动新任务,活动任务：{activeTasks.Count}");
                        break;
                    }
                    string downloadUrl = downloadQueue.Dequeue();
                    Task task = CreateDownloadTask(downloadUrl);
                    activeTasks.Add(task);
                    await Task.Delay(10);//错开启动时间，否则并发任务同时启动导致大家都是同一的进度
                }

                // 如果有活动任务，等待其中一个完成
                if (activeTasks.Count > 0)
                {
                    // WhenAny returns the first finished task without throwing; the await below
                    // rethrows its exception, which ends ProcessDownloadQueue and leaves the rest
                    // of the queue unstarted.
                    Task completedTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(completedTask);
                    // completedCount counts finished tasks, failed or not, and only feeds the log;
                    // whether the run is over is decided by downloadCompleteCount in the
                    // callbacks.
                    completedCount++;

                    // 处理已完成任务的异常
                    // 这确保了任何未处理的异常会被抛出
                    await completedTask;

                    RennevexLogger.DebugLog($"队列进度：{completedCount}/{totalCount}，队列剩余：{downloadQueue.Count}，活动任务：{activeTasks.Count}");
                }
            }
            RennevexLogger.DebugLog($"下载任务结束，更新状态，已完成数(暂停也是结束)：{completedCount}，队列剩余：{downloadQueue.Count}");
            //处理下载暂停
            if (_downloadCts.Token.IsCancellationRequested)
            {
                RennevexLogger.DebugLog("下载已暂停");
            }
        }

        /// <summary>
        /// 创建下载任务
        /// </summary>
        private async Task CreateDownloadTask(string downloadUrl)
        {
            //使用InvokeOnUiThread的原因：去掉Task.Run，如果直接执行DownloadStartCallback((progress) => ،但是由于上句pdateUi 执行后是异步的，所以会先执行fileDownloader.DownloadFile，SortSyengine会信息错误
            InvokeOnUiThread(() =>
            {
                // After the first start of a run, Is_ByteWriteToFile makes this call return early
                // for every later part.
                DownloadStartCallback(LauncherUtils.GetFileNameFromUrl(downloadUrl));
            });
            long downloadSpeedLimit = 0;
            if (AppSettings.Instance.DownloadSpeedLimit)
            {
                // The setting times 1024 is split over maxConcurrency minus 2 tasks, at least 1:
                // setting 2048 with maxConcurrency 4 gives each task 2048 * 1024 / 2 = 1,048,576;
                // with maxConcurrency 3 or less the divisor is 1. With the setting off the limit
                // stays 0.
                downloadSpeedLimit = (AppSettings.Instance.DownloadSpeed * 1024) / Math.Max(1, maxConcurrency - 2);
            }
            FileDownloader fileDownloader = new FileDownloader(downloadUrl, downloadSpeedLimit);
            // The part downloads to its temp path; only DownloadCompleteCallback moves it to the
            // real path that StartDownload checks.
            string saveFilePath = GameCommon.GetGameDownloadTempFilePath(downloadUrl);

            // Each handler goes through InvokeOnUiThread before touching the shared counters and
            // lists, and every task receives the one token made in StartDownload.
            await fileDownloader.DownloadFileAsync(saveFilePath,
                 null,
                (id) =>
               {
                   InvokeOnUiThread(() =>
                   {
                       DownloadStopCallback(id);
                   });
               },
               null,
               (id, p, downloadedBytes) =>
               {
                   InvokeOnUiThread(() =>
                   {
                       DownloadProgressChanged(id, p, downloadedBytes);
                   });
               },
               (id, path) =>
               {
                   InvokeOnUiThread(() =>
                   {
                       DownloadCompleteCallback(id, path, downloadUrl);
                   });
               },
               (id, ex) =>
               {
                   InvokeOnUiThread(() =>
                   {
                       DownloadFailedCallback(id, ex, downloadUrl);
                   });
               },
               _downloadCts.Token);
        }

        #endregion 初始化

        #region FileDownload监听方法

        /// <summary>
        /// 下载文件失败
        /// </summary>
        /// <param name="downloadTaskId"></param>
        /// <param name="ex"></param>
        private void DownloadFailedCallback(string downloadTaskId, Exception ex, string downloadUrl)
        {
            RennevexLogger.InfoLog("文件下载异常 downloadTaskId：" + downloadTaskId);
            // The message, exception type and HResult go to a telemetry event before the failure
            // is counted.
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, new Dictionary<string, object>()
            {
                {TrackEvent.EVENT_Result_Msg,$"{ex.Message} - {ex.GetType()}  - {ex.HResult}" },{TrackEvent.Exception_Location,"DownloadFailedCallback-"+downloadTaskId}
            });
            // A code other than 200 marks a failure. The URL is what gets added to
            // downloadErrorFiles.
            DownloadCompleteCallback(downloadTaskId, "", downloadUrl, 206, ex.Message);
        }

        /// <summary>
        /// 子线程下载结束回调
        /// </summary>
        private void DownloadCompleteCallback(string downloadTaskId, string savePath, string downloadUrl, int errorCode = 200, string errorMsg = "")
        {
            // Counted for success and failure alike. Example: three parts, the first fails and two
            // succeed; the count reaches 3 on the last success, downloadErrorFiles holds one URL,
            // so the error notification is sent instead of finish.
            downloadCompleteCount++;
            if (errorCode == 200)
            {
                // If the move from the temp path fails, the call re-enters as a failure. That
                // increments downloadCompleteCount again for the same file, so it is taken back.
                if (RenameSavePathFileToRealFile(savePath, downloadUrl) == false)
                {
                    downloadCompleteCount--;
                    DownloadCompleteCallback(downloadTaskId, savePath, downloadUrl, 206, "Rename SavePathFile ToRealFile Fail!");
                    return;
                }
                // Successful URLs leave the list, so after the run it holds only parts that did
                // not finish.
                needToDownloadUrls?.Remove(downloadUrl);
                RennevexLogger.InfoLog("文件下载完成 downloadTaskId：" + downloadTaskId);
                if (downloadCompleteCount == downloadTotalCount)
                {
                    if (downloadErrorFiles.Count > 0)
                    {
                        foreach (var file in downloadErrorFiles)
                        {
                            RennevexLogger.InfoLog("this is file" + file + " downlaod error!");
                        }
                        NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                    }
                    else
                    {
                        RennevexLogger.InfoLog($"All files downloaded ，total：{downloadCompleteCount}");
                        // Both flags are cleared before the finish callback runs, so a
                        // StartDownload made from that handler passes its guard.
                        Is_Downloading = false;
                        Is_ByteWriteToFile = false;
                        needToDownloadUrls?.Clear();
                        NotifyDownloadFinish();
                    }
                }
            }
            else
            {
                // A failure leaves needToDownloadUrls untouched; the URL is recorded and reported
                // once the last part of the run has come back.
                downloadErrorFiles.Add(downloadUrl);
                if (downloadCompleteCount == downloadTotalCount)
                {
                    foreach (var file in downloadErrorFiles)
                    {
                        RennevexLogger.InfoLog("this is file" + file + " downlaod error!");
                    }
                    NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                }
            }
        }

        /// <summary>
        /// 下载任务被停止
        /// </summary>
        /// <param name="downloadTaskId"></param>
        private void DownloadStopCallback(string downloadTaskId)
        {
            RennevexLogger.DebugLog("下载任务停止 downloadTaskId -  " + downloadTaskId);
            // NotifyDownloadStop clears Is_Downloading, so when several tasks stop, only the first
            // sends the pause callback.
            if (Is_Downloading)
            {
                NotifyDownloadStop();
            }
        }

        /// <summary>
        /// 下载任务开始
        /// </summary>
        /// <param name="fileName"></param>
        private void DownloadStartCallback(string fileName)
        {
            // Only the first task start in a run reports the start callback and resets the speed
            // baseline; Is_ByteWriteToFile is cleared again by finish, error and stop.
            if (Is_ByteWriteToFile)
            {
                return;
            }
            RennevexLogger.DebugLog("Download task start, downloadTaskId:  " + fileName);
            _lastSpeedCheckTime = System.DateTime.Now;
            _lastDownloadedBytes = bytesReceived;
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageSize; //总字节数
            // Percent is bytesReceived * 100 / bytesTotal rounded to 2 places, e.g. 150,000,000 of
            // 600,000,000 gives 25; the speed argument starts at 0.
            downloadStartCallback?.Invoke(bytesReceived, Math.Round(bytesReceived * 100.0 / bytesTotal, 2), 0, bytesTotal);
            Is_ByteWriteToFile = true;
        }

        /// <summary>
        /// Time of the last speed sample, reset at each run's first task start.
        /// </summary>
        private DateTime _lastSpeedCheckTime = DateTime.Now;

        /// <summary>
        /// 分块下载进度
        /// </summary>
        private Task DownloadProgressChanged(string downloadTaskId, int progress, long downloadedBytes)
        {
            // downloadedBytes is added as an increment, so each progress event has to report only
            // the bytes since its previous event.
            bytesReceived += downloadedBytes;
            //计算下载速度
            DateTime currentTime = DateTime.Now;
            TimeSpan timeSinceLastCheck = currentTime - _lastSpeedCheckTime;

            // 每0.5秒更新一次速度
            if (timeSinceLastCheck.TotalSeconds >= 0.5 || downloadedBytes >= bytesTotal)
            {
                // 计算速度（字节/秒）
                double speed = (bytesReceived - _lastDownloadedBytes) / timeSinceLastCheck.TotalSeconds;
                // Example: 3,000,000 bytes since the last sample over 0.6 seconds gives 5,000,000
                // bytes per second; the second condition also forces a sample when one event's
                // bytes reach bytesTotal.
                RennevexLogger.DebugLogAsyn($"每{timeSinceLastCheck.TotalSeconds}进行一次更新，速度：{speed}");

                // These checks keep a zero interval or a zero total from reaching the callback as
                // an infinite or NaN value.
                if (progressPerSecondCallback != null && timeSinceLastCheck.TotalSeconds > 0 && bytesTotal > 0)
                {
                    double percent = Math.Round(bytesReceived * 100.0 / bytesTotal, 2);
                    progressPerSecondCallback.Invoke(bytesReceived, percent, speed, bytesTotal);
                }
                // 更新最后检查时间和字节数
                _lastSpeedCheckTime = currentTime;
                _lastDownloadedBytes = bytesReceived;
            }

            // The returned task is already complete; the progress lambda discards it.
            return Task.CompletedTask;
        }

        #endregion FileDownload监听方法

        #region 后置处理

        /// <summary>
        /// 保存文件并移动文件
        /// </summary>
        private bool RenameSavePathFileToRealFile(string savePath, string downloadUrl)
        {
            try
            {
                string gameDownloadRealFilePath = GameCommon.GetGameDownloadRealFilePath(downloadUrl); //保存游戏文件
                // File.Move without the overwrite flag throws when the real file already exists or
                // the temp file is missing; either way false sends the caller into its failure
                // path.
                File.Move(savePath, gameDownloadRealFilePath);
                return true;
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("RenameSavePathFileToRealFile  Temp File Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 更新下载完成
        /// </summary>
        private void NotifyDownloadFinish()
        {
            downloadFinishCallback!.Invoke();
        }

        /// <summary>
        /// 更新下载错误
        /// </summary>
        private void NotifyDownloadError(string taskId, string msg)
        {
            // Clearing Is_Downloading stops ProcessDownloadQueue from starting more tasks and lets
            // the next StartDownload pass its guard.
            Is_Downloading = false;
            Is_ByteWriteToFile = false;
            downloadErrorCallback?.Invoke(taskId, msg);
        }

        /// <summary>
        /// 更新下载暂停
        /// </summary>
        private void NotifyDownloadStop()
        {
            Is_Downloading = false;
            Is_ByteWriteToFile = false;
            downloadPauseCallback?.Invoke();
        }

        #endregion 后置处理

        #region 辅助方法

        /// <summary>
        /// URLs that failed in the current run; PreStart empties it at the next StartDownload.
        /// </summary>
        private List<string> downloadErrorFiles = new List<string>();

        /// <summary>
        /// 重置
        /// </summary>
        public override void Reset()
        {
            // Lists are created here only when null and are never replaced; bytesTotal and
            // downloadTotalCount are left for StartDownload to set.
            if (needToDownloadUrls == null)
            {
                needToDownloadUrls = new List<string>();
            }
            if (downloadErrorFiles == null)
            {
                downloadErrorFiles = new List<string>();
            }
            downloadCompleteCount = 0;
            bytesZip = 0;
            bytesReceived = 0;
        }

        /// <summary>
        /// 准备开始下载
        /// </summary>
        public override void PreStart()
        {
            needToDownloadUrls?.Clear();
            downloadErrorFiles?.Clear();
        }

        public override void StopDownload()
        {
            // Cancels the shared token. The queue loop and the file downloads all observe it. A run
            // that found every part on disk made no token.
            _downloadCts?.Cancel();
        }

        public override void CloseDownload()
        {
        }
    }

    #endregion 辅助方法
}
