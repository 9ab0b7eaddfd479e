/*
 * Downloads the package zip parts, one at a time by default, and hands parts already on disk, and
 * parts that finish while others remain, to MultiExtractZipWith7zShellByDownloader through
 * AddExtractUrl. StartDownload consults the extractor's record of extracted parts, skips those,
 * and queues partial temp files ahead of fresh downloads; ProcessDownloadQueue then runs
 * CreateDownloadTask under one shared cancellation token. The completion and failure callbacks
 * share counters and downloadErrorFiles with NotifyDownloadError, which restarts the queue on the
 * URLs still pending for up to MAX_RETRY_COUNT rounds before reporting the error.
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
    /// 多线程下载完成一个zip包后，立刻解压
    /// </summary>
    internal class MultiZipsDownloaderToExtract : DownloadInterface
    {
        /// <summary>
        /// Successes are removed from this list, so after a round it holds exactly the parts that
        /// NotifyDownloadError retries.
        /// </summary>
        private List<string>? needToDownloadUrls;  // 待下载的URL

        public MultiZipsDownloaderToExtract()
        {
            // Only one part downloads at a time unless maxConcurrency is changed later; the
            // speed-limit divisor Math.Max(1, 1 - 2) is then 1, so the single task gets the whole
            // limit.
            maxConcurrency = 1;
        }

        public override void StartDownload(GameVersionInfo gameVersionInfo)
        {
            // A second call while Is_Downloading is true only logs and returns; the flag is
            // cleared by the all-present path, the finish branch, the final error or a stop.
            if (Is_Downloading)
            {
                RennevexLogger.DebugLog("已经在下载中，无法重复启动");
                return;
            }
            Is_Downloading = true;

            //先检查文件夹是否存在
            string gameExeInstallDir = GameCommon.GetGameExeInstallDirByDefault();
            if (!Directory.Exists(gameExeInstallDir))
            {
                Directory.CreateDirectory(gameExeInstallDir);
            }
            m_gameVersionInfo = gameVersionInfo;//必须放在最前面，赋值起来
            // Reset creates the lists if needed and zeroes the counters; PreStart then empties
            // them, relying on Reset having created them.
            Reset();
            PreStart();
            //根据需要，重置游戏安装目录，生成记录文件
            // 替换为游戏更新状态

            GameCommon.UpdateGameVersionInCache(gameVersionInfo.latestVersion);
            GameCommon.UpdateGameStatusInCache((int)GameStatus.GAMING_DOWNLOADING);
            GameCommon.UpdateGameSizeInCache(gameVersionInfo.currentPackageInfo.packageSize);
            GameCommon.UpdateGameUpdateTypeInCache((int)gameVersionInfo.updateType);

            //=========================================如果缓存文件丢失，说明杀过进程，正在解压的那个压缩包，可以重新解压
            //=========================================没有解压的那个不知道，重新解压压缩包覆盖，但是未解压的那3个创 建时间；需要再覆盖做比较
            var extractedFiles = MultiExtractZipWith7zShellByDownloader.GetInstance().LoadExtractedFilesRecord();
            // Parts with a temp file go in partialDownloadUrls and the rest in newDownloadUrls;
            // the two are joined below in that order.
            List<string> partialDownloadUrls = new List<string>();
            List<string> newDownloadUrls = new List<string>();
            foreach (string item in gameVersionInfo.currentPackageInfo.packageUrls)
            {
                //==========已经在缓存列表中，直接加载完成
                if (extractedFiles != null)
                {
                    // A part whose real path is in the extractor's record counts as done using the
                    // size GetGameZipSizeFromUrl derives from the URL, not a file on disk, and is
                    // neither downloaded nor queued for extraction. A null record skips this
                    // check.
                    if (extractedFiles.Contains(GameCommon.GetGameDownloadRealFilePath(item)))
                    {
                        bytesZip += GameCommon.GetGameZipSizeFromUrl(item);
                        continue;
                    }
                }

                //==========已经存在的文件不需要下载，直接跳过
                FileInfo destFile = new(GameCommon.GetGameDownloadRealFilePath(item));
                // A non-empty real file is counted by its length and passed to AddExtractUrl, so
                // it is extracted even though nothing is downloaded for it.
                if (destFile.Exists && destFile.Length > 0)
                {
                    bytesZip += destFile.Length;
                    RennevexLogger.InfoLog("File is exists，skip download " + item);
                    MultiExtractZipWith7zShellByDownloader.GetInstance().AddExtractUrl(item);
                    continue;
                }
                else
                {
                    //本地临时文件是否存在
                    FileInfo tempFile = new(GameCommon.GetGameDownloadTempFilePath(item));
                    // A non-empty temp file counts its bytes as already received; the part is
                    // still downloaded, from the partial group.
                    if (tempFile.Exists && tempFile.Length > 0)
                    {
                        bytesZip += tempFile.Length;
                        partialDownloadUrls.Add(item);
                        continue;
                    }
                    else
                    {
                        newDownloadUrls.Add(item);
                    }
                }
            }
            // Partial parts come first in the queue, so with one task at a time they are fetched
            // before any fresh part.
            needToDownloadUrls!.AddRange(partialDownloadUrls);
            needToDownloadUrls!.AddRange(newDownloadUrls);
            // When nothing needs downloading, parts on disk may already have been queued for
            // extraction above before the finish callback runs.
            if (needToDownloadUrls.Count == 0)
            {
                //没有需要下载的文件，直接通知下载完成
                NotifyDownloadFinish();
                Is_Downloading = false;
                return;
            }

            // Example: packageSize 2,000,000,000 with 500,000,000 bytes already counted starts
            // bytesReceived at 500,000,000, so the first percentage reported is 25.
            downloadTotalCount = needToDownloadUrls.Count;   //总共需要下载的文件数
            bytesLastSecond = bytesZip;  //已经下载的字节数
            bytesReceived = bytesZip;  //已经下载的字节数
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageSize; //总字节数

            //每个任务绑定统一的cts
            _downloadCts = new CancellationTokenSource();
            // StartDownload returns without waiting; the token only keeps the lambda from starting
            // if it is already cancelled, and ProcessDownloadQueue checks it on each pass.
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
            // Built from the list each time, so a retry round queues only the URLs still pending
            // when it starts.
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
                    // Leaving here does not await tasks still in activeTasks; the pause report
                    // after the loop depends on the token, not on Is_Downloading.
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
                    // WhenAny returns the finished task without throwing; the await below rethrows
                    // its exception, which ends ProcessDownloadQueue with the rest of the queue
                    // unstarted.
                    Task completedTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(completedTask);
                    // completedCount only feeds the log; downloadCompleteCount in the callbacks
                    // decides when a round ends.
                    completedCount++;

                    // 处理已完成任务的异常
                    // 这确保了任何未处理的异常会被抛出
                    await completedTask;

                    RennevexLogger.DebugLog($"队列进度：{completedCount}/{totalCount}，队列剩余：{downloadQueue.Count}，活动任务：{activeTasks.Count}");
                }
            }
            RennevexLogger.InfoLog($"All Download task stop or finish，  completedCount：{completedCount}，downloadQueue-Count：{downloadQueue.Count}");
            //处理下载暂停
            if (_downloadCts.Token.IsCancellationRequested)
            {
                RennevexLogger.InfoLog("下载已暂停");
                // A pause in the delay before a retry round stops no download task, so the pause
                // is reported here; DownloadStopCallback reports it once.
                InvokeOnUiThread(() => DownloadStopCallback(string.Empty));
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
                // After the first start of a run, Is_ByteWriteToFile makes this return early,
                // including for retry rounds, which leave the flag set.
                DownloadStartCallback(LauncherUtils.GetFileNameFromUrl(downloadUrl));
            });

            long downloadSpeedLimit = 0;
            if (AppSettings.Instance.DownloadSpeedLimit)
            {
                // Example with the default single task: setting 500 gives 500 * 1024 / 1 =
                // 512,000; with the setting off the limit stays 0.
                downloadSpeedLimit = (AppSettings.Instance.DownloadSpeed * 1024) / Math.Max(1, maxConcurrency - 2);
            }
            FileDownloader fileDownloader = new FileDownloader(downloadUrl, downloadSpeedLimit);
            // The part downloads to its temp path; DownloadCompleteCallback moves it to the real
            // path before it can be queued for extraction.
            string saveFilePath = GameCommon.GetGameDownloadTempFilePath(downloadUrl);
            // Every handler goes through InvokeOnUiThread before touching the shared state, and
            // all tasks, retry rounds included, receive the one token from StartDownload.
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

        #region FileDownload监听方法

        /// <summary>
        /// 下载文件失败
        /// </summary>
        /// <param name="downloadTaskId"></param>
        /// <param name="ex"></param>
        private void DownloadFailedCallback(string downloadTaskId, Exception ex, string downloadUrl)
        {
            RennevexLogger.InfoLog("DownloadFailedCallback downloadTaskId：" + downloadTaskId);
            // The message, exception type and HResult go to a telemetry event before the failure
            // is counted.
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, new Dictionary<string, object>()
            {
                {TrackEvent.EVENT_Result_Msg,$"{ex.Message} - {ex.GetType()}  - {ex.HResult}" },{TrackEvent.Exception_Location,"DownloadFailedCallback-"+downloadTaskId}
            });
            // Counted as a failure through the complete callback, which records the URL in
            // downloadErrorFiles.
            DownloadCompleteCallback(downloadTaskId, "", downloadUrl, 206, ex.Message);
        }

        /// <summary>
        /// 子线程下载结束回调
        /// </summary>
        private void DownloadCompleteCallback(string downloadTaskId, string savePath, string downloadUrl, int errorCode = 200, string errorMsg = "")
        {
            // Counted for success and failure alike; the round ends when this equals
            // downloadTotalCount, which a retry round sets to the number of URLs it re-queues.
            downloadCompleteCount++;
            if (errorCode == 200)
            {
                // A failed move from the temp path to the real path is treated as a download
                // failure. The failure path counts the file again, so this count is taken back.
                if (RenameSavePathFileToRealFile(savePath, downloadUrl) == false)
                {
                    downloadCompleteCount--;
                    DownloadCompleteCallback(downloadTaskId, savePath, downloadUrl, 206, "Rename SavePathFile ToRealFile Fail!");
                    return;
                }
                // Removing successes leaves only failed URLs in the list, which the retry round
                // re-queues.
                needToDownloadUrls?.Remove(downloadUrl);
                RennevexLogger.InfoLog("DownloadComplete downloadTaskId：" + downloadTaskId);
                if (downloadCompleteCount == downloadTotalCount)
                {
                    if (downloadErrorFiles.Count > 0)
                    {
                        foreach (var file in downloadErrorFiles)
                        {
                            RennevexLogger.DebugLog("this is file" + file + " downlaod error!");
                        }
                        // NotifyDownloadError may schedule a retry round instead of reporting, and
                        // this return ends the callback either way.
                        NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                        return;
                    }
                    else
                    {
                        RennevexLogger.InfoLog($"All files downloaded ，total：{downloadCompleteCount}");
                        // Both flags are cleared before the finish callback, so a StartDownload
                        // made from that handler passes its guard.
                        Is_Downloading = false;
                        Is_ByteWriteToFile = false;
                        needToDownloadUrls?.Clear();
                        NotifyDownloadFinish();
                        return;
                    }
                }
                //加入队列立刻解压，如果解压极大可能是文件损坏，先放着，最后继续解压一遍，保证文件没问题=》这个需要放在MultiExtractZipWith7zShellByDownloader中做,
                MultiExtractZipWith7zShellByDownloader.GetInstance().AddExtractUrl(downloadUrl);
            }
            else
            {
                // A failure leaves needToDownloadUrls untouched; the URL is recorded and handled
                // by NotifyDownloadError once the round's last part has come back.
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
            // NotifyDownloadStop clears Is_Downloading, so when several tasks stop, or the queue
            // loop also reports a pause, only the first call sends the pause callback.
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
            // baseline; finish, final error and stop clear Is_ByteWriteToFile.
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
        /// URLs that failed in the current round; NotifyDownloadError empties it before a retry
        /// round, and PreStart at the next StartDownload.
        /// </summary>
        private List<string> downloadErrorFiles = new List<string>();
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
                // Example: 2,000,000 bytes since the last sample over 0.5 seconds gives 4,000,000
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
        /// Number of retry rounds started; only the final-error branch sets it back to 0, and Reset
        /// leaves it as it is.
        /// </summary>
        private int _retryCount = 0;
        /// <summary>
        /// With 3, a run gets at most one first round plus three retry rounds before the error
        /// callback.
        /// </summary>
        private const int MAX_RETRY_COUNT = 3;
        /// <summary>
        /// bytesReceived at the last speed sample; the next sample divides the bytes received since
        /// then by the elapsed seconds.
        /// </summary>
        private long _lastDownloadedBytes = 0;

        /// <summary>
        /// 更新下载完成
        /// </summary>
        private void NotifyDownloadFinish()
        {
            this.downloadFinishCallback!.Invoke();
        }

        /// <summary>
        /// 更新下载错误
        /// </summary>
        private void NotifyDownloadError(string taskId, string msg)
        {
            // 检查是否有下载失败的文件需要重试
            if (_retryCount < MAX_RETRY_COUNT && downloadErrorFiles.Count > 0)
            {
                // Example: five parts with two failing leave two URLs pending; _retryCount becomes
                // 1 and those two run again. After three failing rounds _retryCount is 3, the
                // check fails, and the error callback fires.
                _retryCount++;
                RennevexLogger.InfoLog($"下载错误，准备重试第 {_retryCount} 次，错误信息：{msg}");
                RennevexLogger.InfoLog($"需要重试的文件数量：{downloadErrorFiles.Count}");

                // Cleared so the next round sees only its own failures; Is_Downloading and
                // Is_ByteWriteToFile stay true, so the queue loop runs and no new start callback
                // is sent.
                downloadErrorFiles.Clear();

                // 延迟2秒后重试，避免连续请求
                Task.Delay(2000).ContinueWith(_ =>
                {
                    // 在后台线程中处理重试任务
                    Task.Run(async () =>
                    {
                        // The round's total is the pending list size and the count restarts at 0,
                        // so the equality check in DownloadCompleteCallback applies to this round
                        // alone.
                        downloadTotalCount = needToDownloadUrls!.Count;   //总共需要下载的文件数
                        downloadCompleteCount = 0; //已经下载完成的文件数
                        await ProcessDownloadQueue(needToDownloadUrls!, this.maxConcurrency);
                    });
                });
            }
            else
            {
                // 超过最大重试次数或没有失败文件，通知下载错误
                _retryCount = 0; // 重置重试计数
                RennevexLogger.InfoLog($"下载错误，已达到最大重试次数 {MAX_RETRY_COUNT} 或没有失败的文件需要重试，错误信息：{msg}");
                // Clearing both flags ends the run and lets the next StartDownload pass its guard.
                Is_Downloading = false;
                Is_ByteWriteToFile = false;
                downloadErrorCallback?.Invoke(taskId, msg);
            }
        }

        /// <summary>
        /// 更新下载暂停
        /// </summary>
        private void NotifyDownloadStop()
        {
            Is_Downloading = false;
            Is_ByteWriteToFile = false;
            // Clearing the flags first means later stop calls in the same run find Is_Downloading
            // false and send nothing.
            downloadPauseCallback?.Invoke();
        }

        #endregion 后置处理

        #region 辅助方法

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
        /// 准备开始下载，现在只是清空一下队列
        /// </summary>
        public override void PreStart()
        {
            needToDownloadUrls!.Clear();
            downloadErrorFiles.Clear();
        }

        public override void StopDownload()
        {
            // Cancels the token shared by the queue loop and every file download, including retry
            // rounds. A run that found every part on disk made no token.
            this._downloadCts?.Cancel();
        }

        public override void CloseDownload()
        {
        }
    }

    #endregion 辅助方法
}
