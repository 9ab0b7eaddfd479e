/*
 * Downloads a game package that is split into several zip parts into the launcher's Downloads
 * folder, several parts at a time. StartDownload skips parts whose real file already exists and
 * counts their bytes, along with the bytes of any partial temp files, toward progress. It then
 * starts one task per remaining part, limited by a semaphore. Each part's callbacks run on the UI
 * thread and update shared state: downloadMap, the token map, the failure map and the byte
 * counters. A part leaves downloadMap when it finishes or fails, and once the map is empty the run
 * reports either finish or its first recorded error.
 */
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Source.Game;
using Rennevex.Common.Util;
using Rennevex.Common.Download;
using System.IO;

namespace Rennevex.Launcher.Source.Download
{
    [Serializable]
    class MultiFilesInfo
    {
        public string? dest { get; set; }
        public string? md5 { get; set; } //文件完整性
        public long size { get; set; } //文件大小
        public int id { get; set; } //下载顺序
        /// <summary>
        /// Equality rests on id alone, so two entries with the same id but a different dest, md5 or
        /// size compare equal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            MultiFilesInfo? target = obj as MultiFilesInfo;
            return target != null && this.id == target.id;
        }

        /// <summary>
        /// Hashes only id, which keeps the hash consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(id);
        }
    }
    //多文件zip下载器
    class MultiZipsDownloader : DownloadInterface
    {
        /// <summary>
        /// Start of the current speed-measuring window; it is reset when the first part starts and
        /// after each speed update.
        /// </summary>
        DateTime _lastSpeedCheckTime = DateTime.Now;
        private List<string>? needToDownloadUrls;																		//需要下载的urls
        private Dictionary<string, FileDownloader>? downloadMap;														//taskId与文件下载对象映射
        private Dictionary<string, CancellationTokenSource>? downloadCancleTokenMap;									//taskId与文件下载CancellationTokenSource
        private Dictionary<string, string>? downloadFailMap;															//下载失败 taskId与下载失败信息的映射
        /// <summary>
        /// Counts stop callbacks until the count equals the number of parts still in downloadMap;
        /// it is then set back to zero.
        /// </summary>
        private int stopTaskCount;
        /// <summary>
        /// Value of bytesReceived at the end of the last speed window, so the bytes gained over the
        /// window give the speed.
        /// </summary>
        private long _lastDownloadedBytes;

        public override void StartDownload(GameVersionInfo gameVersionInfo)
        {
            // A second call during a run is ignored, leaving the current tasks and maps untouched.
            if (Is_Downloading)
            {
                RennevexLogger.DebugLog("已经在下载中，无法重复启动");
                return;
            }
            string zipDownloadsDir = Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, "Downloads");

            if (!Directory.Exists(zipDownloadsDir))							    //dir: \Downloads
            {
                Directory.CreateDirectory(zipDownloadsDir);
            }

            this.m_gameVersionInfo = gameVersionInfo;
            Is_Downloading = true;

            // Reset allocates fresh collections first, so the Clear calls in PreStart never run on
            // null fields.
            Reset();
            PreStart();

            this.bytesZip = 0;
            this.bytesReceived = 0;
            GameCommon.UpdateGameVersionInCache(gameVersionInfo.latestVersion);
            GameCommon.UpdateGameStatusInCache((int)TaskStatus.Downing);
            GameCommon.UpdateGameSizeInCache(gameVersionInfo.currentPackageInfo.packageSize);
            GameCommon.UpdateGameUpdateTypeInCache((int)gameVersionInfo.updateType);
            // The package size is the denominator for every percentage reported during this run.
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageSize;

            foreach (string url in gameVersionInfo.currentPackageInfo.packageUrls)
            {
                FileInfo targetDownloadFileInfo = new FileInfo(Path.Combine(zipDownloadsDir, GameCommon.GetGameDownloadRealFilePath(url)));

                // A non-empty real file counts as a finished part, so its URL is never queued
                // again.
                if (targetDownloadFileInfo.Exists && targetDownloadFileInfo.Length > 0)
                {
                    bytesZip += targetDownloadFileInfo.Length;
                    RennevexLogger.DebugLog("文件已经存在，跳过下载 " + url);
                    continue;
                }

                FileInfo tempFileInfo = new FileInfo(Path.Combine(zipDownloadsDir, GameCommon.GetGameDownloadTempFilePath(url)));

                // A partial temp file adds its length, but the URL is still queued. Example: three
                // parts, the first finished at 100 MB, the second with a 40 MB temp file, the
                // third absent; bytesZip becomes 140 MB and two URLs are queued.
                if (tempFileInfo.Exists && tempFileInfo.Length > 0)
                {
                    bytesZip += tempFileInfo.Length;

                }

                needToDownloadUrls.Add(url);
            }

            // Everything is already on disk, so the run finishes at once without starting any
            // task.
            if (needToDownloadUrls.Count == 0)
            {
                GameCommon.UpdateGameStatusInCache((int)TaskStatus.ZipDownloaded);
                NotifyDownloadFinish();
                Is_Downloading = false;
                return;
            }

            // Progress starts from the bytes already on disk rather than from zero.
            bytesLastSecond = this.bytesZip;
            bytesReceived = this.bytesZip;
            // Example: 8 processors allow 8 parts at once, and 16 processors are capped at 10.
            int maxConcurrentDownloads = Math.Min(10, Environment.ProcessorCount);
            SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrentDownloads);
            List<Task> downloadTasks = new List<Task>();
            
            foreach (string url in needToDownloadUrls)
            {
                // Each part has its own token source under its task id, so StopDownload can cancel
                // every part that is still outstanding.
                CancellationTokenSource downloadCts = new CancellationTokenSource();
                FileDownloader fileDownloader = new FileDownloader(url, 0);
                downloadMap.Add(fileDownloader.DownloadTaskId, fileDownloader);
                downloadCancleTokenMap.Add(fileDownloader.DownloadTaskId, downloadCts);

                // The task is not awaited, so StartDownload returns once every part is queued, and
                // results arrive only through the callbacks.
                Task downloadTask = Task.Run(async () =>
                {
                    // At most maxConcurrentDownloads parts download at once; the others wait here.
                    await semaphore.WaitAsync();
                    try
                    {
                        // The part is saved under its temp path and renamed after it completes.
                        // Every callback is sent to the UI thread, so the handlers that change the
                        // maps and counters do not run at the same time.
                        await fileDownloader.DownloadFileAsync(GameCommon.GetGameDownloadTempFilePath(url),
                        (id) => InvokeOnUiThread(() => DownloadStartCallback(id)),
                        (id) => InvokeOnUiThread(() => DownloadStopCallback(id)),
                        null,
                        (id, p, downloadedBytes) => InvokeOnUiThread(() => DownloadProgressChanged(id, p, downloadedBytes)),
                        (id, path) => InvokeOnUiThread(() => DownloadCompleteCallback(id, path)),
                        (id, ex) => InvokeOnUiThread(() => DownloadFailedCallback(id, ex)),
                       downloadCts.Token
                        );
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when the download throws.
                        semaphore.Release();
                    }
                });

                downloadTasks.Add(downloadTask);
            }
        }


        /// <summary>
        /// A failure takes the same path as a completion, with code 206 and the exception message.
        /// </summary>
        private void DownloadFailedCallback(string downloadTaskId, Exception ex)
        {
            DownloadCompleteCallback(downloadTaskId, string.Empty, 206, ex.Message);
        }

        /// <summary>
        /// On success, the temp file is renamed and the part's downloader is closed and removed. On
        /// any other code, the first error message for that task is recorded and the task is
        /// removed. Either way, the run ends once downloadMap is empty.
        /// </summary>
        private void DownloadCompleteCallback(string downloadTaskId, string savePath, int errorCode = 200, string errorMsg = "")
        {
            if (errorCode == 200)
            {
                // A part whose temp file cannot take its real name has failed.
                if (!RenameSavePathFileToRealFile(downloadTaskId, savePath))
                {
                    // The rename failed before the removal below, so this call records the failure
                    // and removes the task itself.
                    DownloadCompleteCallback(downloadTaskId, savePath, 206, "Rename SavePathFile ToRealFile Fail!");
                    return;
                }

                if (downloadMap.ContainsKey(downloadTaskId))
                {
                    downloadMap[downloadTaskId].CloseDownload();
                    downloadMap.Remove(downloadTaskId);

                }
                if (downloadCancleTokenMap.ContainsKey(downloadTaskId))
                {
                    downloadCancleTokenMap.Remove(downloadTaskId);
                }
            }
            else
            {
                RennevexLogger.DebugLog("Download task Fail " + downloadTaskId + " 错误信息： " + errorMsg);
                // A task that fails more than once keeps only its first message.
                if (!downloadFailMap.ContainsKey(downloadTaskId))
                {
                    downloadFailMap.Add(downloadTaskId, errorMsg);
                }
                downloadMap.Remove(downloadTaskId);
                downloadCancleTokenMap.Remove(downloadTaskId);
            }

            // Finished and failed tasks both leave downloadMap, so this runs once no task remains
            // outstanding.
            if (downloadMap.Count == 0)
            {
                if (downloadFailMap.Count == 0)
                {
                    RennevexLogger.DebugLog("All Task Has Finished");
                    GameCommon.UpdateGameStatusInCache((int)TaskStatus.ZipDownloaded);
                    NotifyDownloadFinish();
                }
                else
                {
                    // Only one failure is reported, the first entry the dictionary enumerates,
                    // even when several parts failed.
                    NotifyDownloadError(downloadFailMap.ElementAt(0).Key, downloadFailMap.ElementAt(0).Value);
                }
                Is_Downloading = false;
                Is_ByteWriteToFile = false;
            }
        }

        private void DownloadStopCallback(string downloadTaskId)
        {
            RennevexLogger.DebugLog("Download task stop, downloadTaskId: " + downloadTaskId);
            stopTaskCount++;
            // Example: three parts remain in the map, and the third stop callback raises the pause
            // notification once and resets the counter.
            if (downloadMap.Count() == stopTaskCount)
            {
                RennevexLogger.DebugLog("All Task Has Stoped");
                Is_Downloading = false;
                Is_ByteWriteToFile = false;
                stopTaskCount = 0;
                NotifyDownloadStop();
            }
        }

        private void DownloadStartCallback(string downloadTaskId)
        {
            // The flag lets only the first part to start raise the outer start callback in each
            // run; finish, stop and StopDownload clear it.
            if (Is_ByteWriteToFile)
            {
                return;
            }

            RennevexLogger.DebugLog("Download task start, downloadTaskId:  " + downloadTaskId);
            _lastSpeedCheckTime = DateTime.Now;
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageSize;
            // Example: 140 MB received of a 400 MB package reports 35 at start, with a speed of 0.
            downloadStartCallback?.Invoke(bytesReceived,
                Math.Round((double)bytesReceived * 100 / bytesTotal, 2),
                0,
                bytesTotal);
            Is_ByteWriteToFile = true;
        }

		private Task DownloadProgressChanged(string downloadTaskId, int progress, long downloadedBytes)
		{
			// 累计已下载的字节数
			bytesReceived += downloadedBytes;

			// 检查时间间隔，计算下载速度
			DateTime now = DateTime.Now;
			TimeSpan timeSinceLastCheck = now - _lastSpeedCheckTime;

			// 如果距离上次检查已经超过设定的时间间隔，则更新速度
			if (timeSinceLastCheck.TotalSeconds >= 0.5 || downloadedBytes >= bytesTotal)
			{
				// 计算下载速度：字节数 / 时间（秒）
				double downloadSpeed = (bytesReceived - _lastDownloadedBytes) / timeSinceLastCheck.TotalSeconds;
                _ = RennevexLogger.DebugLogAsyn($"每{timeSinceLastCheck.TotalSeconds}进行一次更新，速度：{downloadSpeed}");

                // The checks on a positive interval and total keep the speed and percentage
                // divisions from using zero.
                if (progressPerSecondCallback != null && timeSinceLastCheck.TotalSeconds > 0 && bytesTotal > 0)
				{
					// 计算已下载的百分比
					double currentProgress = Math.Round((double)bytesReceived * 100 / bytesTotal, 2);

					// 调用回调函数更新UI
					progressPerSecondCallback(bytesReceived, currentProgress, downloadSpeed, bytesTotal);
				}

				// 更新上次检查的时间和下载的字节数
				_lastSpeedCheckTime = now;
				_lastDownloadedBytes = bytesReceived;
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Returns false when the task id is unknown or File.Move throws, and the caller then
		/// treats the part as failed.
		/// </summary>
		private bool RenameSavePathFileToRealFile(string taskId, string savePath)
        {
            if (downloadMap.ContainsKey(taskId))
            {
                try
                {
                    string fullPath = GameCommon.GetGameDownloadRealFilePath(downloadMap[taskId].DownloadUrl);
                    File.Move(savePath, fullPath);
                    return true;
                }
                catch (Exception ex)
                {
                    RennevexLogger.ErrorLog("RenameSavePathFileToRealFile  Temp File Exception: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        private void NotifyDownloadFinish()
        {
            // The queued list is cleared before the callback, so the run ends with no URLs queued.
            needToDownloadUrls.Clear();
            downloadFinishCallback();
        }

        private void NotifyDownloadError(string taskId, string msg)
        {
            downloadErrorCallback?.Invoke(taskId, msg);
        }

        private void NotifyDownloadStop()
        {
            downloadPauseCallback?.Invoke();
        }

        /// <summary>
        /// Allocates new collections instead of clearing them, so StartDownload relies on this
        /// being called before PreStart.
        /// </summary>
        public override void Reset()
        {
            needToDownloadUrls = new List<string>();
            downloadMap = new Dictionary<string, FileDownloader>();
            downloadCancleTokenMap = new Dictionary<string, CancellationTokenSource>();
            downloadFailMap = new Dictionary<string, string>();
        }

        public override void PreStart()
        {
            downloadFailMap.Clear();
            needToDownloadUrls.Clear();
            downloadCancleTokenMap.Clear();
            downloadMap.Clear();
        }

        /// <summary>
        /// The flags are cleared before anything else. With no parts outstanding it returns without
        /// a pause notification; otherwise it cancels every token, and the stop callbacks that
        /// follow raise NotifyDownloadStop.
        /// </summary>
        public override void StopDownload()
        {
            Is_Downloading = false;
            Is_ByteWriteToFile = false;
            if (downloadMap.Count == 0)
            {
                return;
            }

            foreach (var pair in downloadCancleTokenMap)
            {
                // Request cancellation.
                pair.Value.Cancel();
            }
        }

        /// <summary>
        /// Nothing is released here; each part's downloader is closed when that part completes.
        /// </summary>
        public override void CloseDownload()
        {
        }
    }
}
