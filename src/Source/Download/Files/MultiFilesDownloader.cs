/*
 * Downloads a game package made of many small files and resumes it across runs. StartDownload
 * fetches the package's JSON manifest, checks it against the MD5 in its own file name and parses
 * it. MixDBAndJsonFileData then compares the manifest with the records in a DownloadDbContext to
 * build the list of files still needed. ProcessDownloadQueue works through that list on a
 * background task, with at most maxConcurrency downloads at once. Each per-file callback is
 * marshalled to the UI thread, where it updates the shared byte and count fields, renames the .tmp
 * file, records the file in the database and removes it from the pending list. Is_Downloading and
 * the cancellation token are the switches that stop the queue, and the last counted file decides
 * between a finish and an error notification.
 */
using Rennevex.Common.Download;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Download.Data;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Utils;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using ThinkingSDK.PC;

namespace Rennevex.Launcher.Source.Download.Files
{
    /// <summary>
    /// One instance keeps its parsed manifest and its pending list between runs. Calling
    /// StartDownload again with the same package JSON therefore resumes without fetching the
    /// manifest again.
    /// </summary>
    internal class MultiFilesDownloader : DownloadInterface
    {
        /// <summary>
        /// Parsed manifest: smallFilesInfo is the full file list, and packedhost is the URL prefix
        /// that each file's dest is appended to.
        /// </summary>
        private MultiFilesDownloadDirInfo filesFromJson;
        /// <summary>
        /// Files still to fetch. DownloadCompleteCallback removes each file that succeeds, so after
        /// a run the list holds only the unfinished files, and StartDownload reuses it on a
        /// restart.
        /// </summary>
        private List<MultiFilesInfo> needToDownloadFileInfo;
        /// <summary>
        /// Failures of the current run only. StartDownloadMultiFiles clears it, and no database
        /// record is written for these files.
        /// </summary>
        private  List<MultiFilesInfo> downloadErrorFiles = new();
        /// <summary>
        /// Reassigned by each using block, so outside those blocks it holds the most recently
        /// created context, already disposed.
        /// </summary>
        DownloadDbContext downloadDbContext;
        /// <summary>
        /// When failures in one run exceed this count while downloading, the run is stopped and
        /// reported as an error.
        /// </summary>
        private static int MaxErrorFilesCount = 300;

        /// <summary>
        /// Byte count at the last speed sample; DownloadProgressChanged derives speed from the
        /// growth since this value.
        /// </summary>
        long _lastDownloadedBytes = 0;
        /// <summary>
        /// Time of the last speed sample; it is reset whenever a run announces its start.
        /// </summary>
        private DateTime _lastSpeedCheckTime = DateTime.Now;

        public MultiFilesDownloader() { }

        /// <summary>
        /// Drops the cached manifest, pending list and counters, so the next StartDownload fetches
        /// the manifest again. Exceptions are tracked and logged, not thrown. When no context was
        /// ever created, the Dispose call throws after the fields above are cleared, and the catch
        /// handles it.
        /// </summary>
        public override void CloseDownload()
        {
            try
            {
                needToDownloadFileInfo?.Clear();
                filesFromJson = null;
                downloadCompleteCount = 0;
                downloadTotalCount = 0;
                downloadDbContext.Dispose();
                downloadDbContext = null;
            }
            catch (Exception ex)
            {
                // Tracking payload: the exception message plus where it happened.
                Dictionary<string, object> event_properties = new Dictionary<string, object>
                {
                    { TrackEvent.EVENT_Result_Msg, ex.Message },
                    { TrackEvent.Exception_Location, "CloseDownload" },
                };
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, event_properties);
                RennevexLogger.ErrorLog("CloseDownload - ex : $" + ex.Message, "");
            }
        }

        public override void PreStart() { }

        /// <summary>
        /// Clears only the two flags; counters, byte totals and cached lists keep their values.
        /// </summary>
        public override void Reset()
        {
            Is_ByteWriteToFile = false;
            Is_Downloading = false;
        }

        public override void StartDownload(GameVersionInfo gameVersionInfo)
        {
            // A second call during a running download is ignored, not queued.
            if (Is_Downloading)
            {
                RennevexLogger.DebugLog("已经在下载中，无法重复启动");
                return;
            }

            // Reuse path, taken only when the previous run used the same package JSON. For
            // example, a paused run that left 40 files restarts those 40 directly. With an empty
            // list but a loaded manifest, the list is rebuilt from the database instead. Any other
            // case falls through to a fresh manifest download.
            if (m_gameVersionInfo != null && needToDownloadFileInfo != null && m_gameVersionInfo.currentPackageInfo.packageJson.Equals(gameVersionInfo.currentPackageInfo.packageJson))
            {
                if (needToDownloadFileInfo.Count > 0)
                {
                    RennevexLogger.DebugLog("use [needToDownloadFileInfo] mc data，start to download");
                    StartDownloadMultiFiles(needToDownloadFileInfo);
                    return;
                }
                else if (filesFromJson != null && filesFromJson.smallFilesInfo.Count > 0)
                {
                    RennevexLogger.DebugLog("use [filesFromJson] mc data，start to download");
                    MixDBAndJsonFileData();
                    return;
                }
            }

            // Fresh path: clear the flags, remember the new version, then fetch the manifest on
            // the thread pool.
            Reset();
            PreStart();
            m_gameVersionInfo = gameVersionInfo;

            // packageJson serves here as the manifest's URL, and below as the key for the local
            // JSON and database paths.
            var jsonFileDownloader = new FileDownloader(m_gameVersionInfo.currentPackageInfo.packageJson);
            Task.Run(async () =>
            {
                try
                {
                    // Only the completion and failure handlers are supplied, and both run on the
                    // UI thread.
                    await jsonFileDownloader.DownloadFileAsync(GameCommon.GetGameJsonFilePath(m_gameVersionInfo.currentPackageInfo.packageJson), null, null, null, null,

                        (id, path) => { InvokeOnUiThread(async () => await JsonFileDownloadCompleteCallback(id, path)); },

                        (id, ex) => { InvokeOnUiThread(() => JsonFileDownloadFailedCallback(id, ex)); });
                }
                catch (Exception ex)
                {
                    // An exception thrown by the call itself goes to the same failure handler as a
                    // reported failure.
                    InvokeOnUiThread(() => JsonFileDownloadFailedCallback(jsonFileDownloader.DownloadTaskId, ex));
                }
            });
        }

        /// <summary>
        /// Reports the manifest failure through the error callback with a message key, and tracks
        /// the exception's message, type and HResult.
        /// </summary>
        private void JsonFileDownloadFailedCallback(string downloadTaskId, Exception ex)
        {
            RennevexLogger.DebugLog("Json file get fail , Please Contact us! " + ex.Message);
            NotifyDownloadError(downloadTaskId, "MultiFilesDownloader.Error_GameJson");
            Dictionary<string, object> event_properties = new Dictionary<string, object>
            {
                { TrackEvent.EVENT_Result_Msg, $"{ex.Message} - {ex.GetType()} - {ex.HResult}" },
                { TrackEvent.Exception_Location, "JsonFileDownloadFailedCallback" },
            };
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, event_properties);
        }

        /// <summary>
        /// Validates the fetched manifest before anything is queued. Each failure notifies the same
        /// error key and returns without touching the pending list.
        /// </summary>
        private async Task JsonFileDownloadCompleteCallback(string downloadTaskId, string savePath, int errorCode = 200, string errorMsg = "")
        {
            var jsonFilePath = GameCommon.GetGameJsonFilePath(m_gameVersionInfo.currentPackageInfo.packageJson);
            if (!File.Exists(jsonFilePath))
            {
                RennevexLogger.DebugLog("Json file is not here " + jsonFilePath + ", Please Contact us!");
                NotifyDownloadError(downloadTaskId, "MultiFilesDownloader.Error_GameJson");
                return;
            }
            try
            {
                // The expected MD5 is the last underscore-separated part of the file name, cut at
                // its first dot. For example, "pkg_v2_abc123.json" splits into "pkg", "v2" and
                // "abc123.json", giving "abc123". The comparison is ordinal, so the case must
                // match what FileUtil.GetFileMD5 returns.
                var nameParts = Path.GetFileName(savePath).Split('_');
                var jsonMD5 = nameParts[nameParts.Length - 1].Split('.')[0];
                RennevexLogger.InfoLog($"jsonFile md5 : {jsonMD5}");
                var realMD5 = FileUtil.GetFileMD5(savePath);
                if (!jsonMD5.Equals(realMD5))
                {
                    RennevexLogger.DebugLog("Json file md5 is not match " + jsonFilePath + ", Please Contact us!");
                    NotifyDownloadError(downloadTaskId, "MultiFilesDownloader.Error_GameJson");
                    return;
                }
                // A manifest that parses to null or lists no files is treated as bad.
                filesFromJson = await GameCommon.GetDownloadInfoFromJsonFileAsync(jsonFilePath);
                if (filesFromJson == null || filesFromJson.smallFilesInfo.Count == 0)
                {
                    RennevexLogger.DebugLog("Json file is not good " + jsonFilePath + ", Please Contact us!");
                    NotifyDownloadError(downloadTaskId, "MultiFilesDownloader.Error_GameJson");
                    return;
                }
            }
            catch (Exception ex)
            {
                // 异常处理：记录异常信息或进行其他相应处理
                RennevexLogger.DebugLog($"Json file download complete callback Exception: {ex.Message}");
                NotifyDownloadError(downloadTaskId, "MultiFilesDownloader.Error_GameJson");
                return;
            }

            // Reached only after the manifest passed every check above.
            MixDBAndJsonFileData();
        }

        /// <summary>
        /// Neither caller awaits this, so a failure of the record database is reported here.
        /// </summary>
        private async Task MixDBAndJsonFileData()
        {
            // Zeroed here because the counters are recomputed from the database below, and the
            // reuse path in StartDownload also comes through here.
            bytesReceived = 0;
            try
            {
                // The using block disposes the context when it ends, so every later database
                // access opens a new one.
                using (downloadDbContext = new DownloadDbContext(GameCommon.GetDbFilePath(m_gameVersionInfo.currentPackageInfo.packageJson)))
                {
                    // On a first run this creates the schema, so the table below starts empty.
                    downloadDbContext.Database.EnsureCreated(); // 确保数据库表格已创建

                    // Records of files finished in earlier runs.
                    var allDBFileInfo = await downloadDbContext.multiFilesInfo.ToListAsync();
                    // Only the counts are compared here. For example, 500 records against 500
                    // manifest entries queue nothing, and the run finishes at once.
                    if (allDBFileInfo.Count == filesFromJson.smallFilesInfo.Count)
                    {
                        RennevexLogger.InfoLog("数据库中已经存在相同的数据，且数量一致，证明可能已经下载过了");
                        needToDownloadFileInfo = new List<MultiFilesInfo>();
                    }
                    else
                    {
                        // Set difference under MultiFilesInfo's equality; Except also collapses
                        // duplicate manifest entries into one.
                        needToDownloadFileInfo = ComputerNotDownloadFileInfo(filesFromJson.smallFilesInfo, allDBFileInfo);
                        // An empty difference with unequal counts falls back to the whole
                        // manifest. For example, 510 records against 500 entries queue all 500,
                        // and CreateDownloadTask then completes each intact file by its MD5
                        // without fetching it.
                        if (needToDownloadFileInfo == null || needToDownloadFileInfo.Count == 0)
                        {
                            RennevexLogger.InfoLog($"[needToDownloadFileInfo] compare error!");
                            needToDownloadFileInfo = filesFromJson.smallFilesInfo;
                        }
                    }

                    // Empty only when the counts matched above.
                    if (needToDownloadFileInfo == null || needToDownloadFileInfo.Count == 0)
                    {
                        // Finished without starting a queue; the flag is cleared so a later
                        // StartDownload is not refused.
                        NotifyDownloadFinish();
                        Is_Downloading = false;
                    }
                    else
                    {
                        RennevexLogger.InfoLog($"need to download fils count：{needToDownloadFileInfo.Count}");
                        // Progress resumes from what the database already records. The byte counters
                        // start at the total size of recorded files that are not queued again (a queued
                        // file adds its size when it is found intact or downloaded), and the package's
                        // real size is the denominator.
                        bytesLastSecond = allDBFileInfo.Except(needToDownloadFileInfo).Sum(f => f.size);
                        bytesReceived = bytesLastSecond;
                        bytesTotal = m_gameVersionInfo.currentPackageInfo.packageRealSize;

                        StartDownloadMultiFiles(needToDownloadFileInfo);
                    }
                    // Releases the loaded records before the context is disposed.
                    allDBFileInfo.Clear();
                }
            }
            catch (Exception ex)
            {
                // Database or query failures end here and are reported as a file download error.
                RennevexLogger.ErrorLog("MixDBAndJsonFileData Exception: " + ex.Message);
                NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
            }
        }

        /// <summary>
        /// Records the target version and state in the cache, then starts the queue on a background
        /// task and returns without waiting for it.
        /// </summary>
        private void StartDownloadMultiFiles(List<MultiFilesInfo> notDownloadFileInfo)
        {
            Is_Downloading = true;
            downloadCompleteCount = 0;
            // Both callers pass needToDownloadFileInfo itself, so this equals the parameter's
            // count. DownloadCompleteCallback compares its completion count with this value to
            // detect the end of the run.
            downloadTotalCount = needToDownloadFileInfo.Count;
            // The cache is marked WaitingForUpdate with the new version, size and update type
            // before any file arrives.
            GameCommon.UpdateGameVersionInCache(m_gameVersionInfo.latestVersion);
            GameCommon.UpdateGameStatusInCache((int)GameStatus.WaitingForUpdate);
            GameCommon.UpdateGameSizeInCache(m_gameVersionInfo.currentPackageInfo.packageRealSize);
            GameCommon.UpdateGameUpdateTypeInCache((int)m_gameVersionInfo.updateType);

            SemaphoreSlim semaphore = new SemaphoreSlim(maxConcurrency);
            List<Task> downloadTasks = new List<Task>();

            RennevexLogger.InfoLog($"Start to download files，totalCount：{notDownloadFileInfo.Count}，bytesReceived：{bytesReceived}，threadCount：{maxConcurrency}");

            // 创建取消令牌源
            _downloadCts = new CancellationTokenSource();
            // Failures from an earlier run must not count toward this run's limit or its final
            // error report.
            downloadErrorFiles.Clear();

            //开始下载
            Task.Run(async () =>
            {
                // The token given to Task.Run only prevents a start that was already cancelled;
                // the loop checks the token and Is_Downloading itself.
                await ProcessDownloadQueue(notDownloadFileInfo, maxConcurrency);
            }, _downloadCts.Token);
        }

        /// <summary>
        /// 处理下载队列的核心方法
        /// </summary>
        private async Task ProcessDownloadQueue(List<MultiFilesInfo> fileInfos, int maxConcurrency)
        {
            // 创建任务队列
            var downloadQueue = new Queue<MultiFilesInfo>(fileInfos);
            // Tasks started and not yet finished; their count is held at or below maxConcurrency.
            var activeTasks = new List<Task>();
            // Counts finished tasks, whether the file succeeded, failed or was cancelled.
            int completedCount = 0;
            int totalCount = fileInfos.Count;

            RennevexLogger.DebugLog($"开始处理下载队列，总文件数：{totalCount}，最大并发数：{maxConcurrency}");

            // 持续处理队列中的任务
            while (downloadQueue.Count > 0 || activeTasks.Count > 0)
            {
                // Checked once per finished task. Breaking leaves tasks still in activeTasks
                // unawaited, though each of them received the same token.
                if (_downloadCts.Token.IsCancellationRequested || !Is_Downloading) // 暂停或取消了
                {
                    RennevexLogger.DebugLog("下载已暂停，停止处理队列");
                    break;
                }

                // 启动新任务直到达到最大并发数或队列为空
                while (activeTasks.Count < maxConcurrency && downloadQueue.Count > 0)
                {
                    // Also checked between starts, so a stop halts a partly filled batch.
                    if (_downloadCts.Token.IsCancellationRequested || !Is_Downloading) // 暂停或取消了
                    {
                        RennevexLogger.DebugLog($"下载已暂停，停止启动新任务,活动任务：{activeTasks.Count}");
                        break;
                    }
                    // Dequeued files are gone from this local queue; removing files from
                    // needToDownloadFileInfo later does not affect it.
                    var fileInfo = downloadQueue.Dequeue();
                    var task = CreateDownloadTask(fileInfo);
                    activeTasks.Add(task);
                    // Starts are spaced 10 ms apart, so six free slots take about 60 ms to fill.
                    await Task.Delay(10); //这里得设置个延时
                }

                // 等待任意一个任务完成
                if (activeTasks.Count > 0)
                {
                    // WhenAny returns the finished task itself and does not throw its exception.
                    var completedTask = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(completedTask);
                    completedCount++;

                    // 处理可能的异常
                    try
                    {
                        // Awaiting the finished task rethrows its exception. Cancellation is
                        // swallowed; any other exception is reported and the queue goes on.
                        await completedTask; // 传播任务异常
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation comes from StopDownload and is not reported as an error.
                        RennevexLogger.DebugLog("下载任务被取消"); // 正常取消，不视为错误
                    }
                    catch (Exception ex)
                    {
                        // Logged and reported, then the loop continues with the remaining files.
                        RennevexLogger.ErrorLog("下载任务异常：" + ex.Message);
                        // Notifications are raised on the UI thread, like every other callback
                        // here.
                        InvokeOnUiThread(() => NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles"));
                    }
                    RennevexLogger.DebugLog($"队列进度：{completedCount}/{totalCount}，队列剩余：{downloadQueue.Count}，活动任务：{activeTasks.Count}");
                }
            }

            // Cleared on both exits, completed or stopped.
            Is_Downloading = false;
            // 所有任务完成后更新状态
            if (completedCount == totalCount)
            {
                RennevexLogger.InfoLog($"download tasks completed , total tasks count : {completedCount}");
                // All tasks finished, yet some files never succeeded. Each one's size is taken off
                // bytesReceived, and the run is reported as paused so it can be started again. For
                // example, two leftover files of 1000 and 3000 bytes lower bytesReceived by 4000.
                if (needToDownloadFileInfo?.Count > 0)
                {
                    foreach (var it in needToDownloadFileInfo)
                    {
                        RennevexLogger.InfoLog(" Not finish file ：" + it.dest + "，need to recreate download task.");
                        bytesReceived = bytesReceived - it.size;
                    }
                    // 切换到UI线程更新下载状态
                    InvokeOnUiThread(() => NotifyDownloadStop());
                }
            }
            else
            {
                // The loop broke early, so the run is reported as paused and the unfinished files
                // stay in needToDownloadFileInfo.
                RennevexLogger.DebugLog($"下载队列处理完成，总完成数：{completedCount} 此时下载已暂停");
                // 切换到UI线程更新下载状态
                InvokeOnUiThread(() => NotifyDownloadStop());
            }
        }

        /// <summary>
        /// 创建单个文件下载任务
        /// </summary>
        private async Task CreateDownloadTask(MultiFilesInfo fileInfo)
        {
            // 切换到UI线程更新下载状态
            InvokeOnUiThread(() => DownloadStartCallback(fileInfo.dest));
            // Plain concatenation with no separator added.
            var downloadUrl = filesFromJson.packedhost + fileInfo.dest;

            long downloadSpeedLimit = 0;
            // With a limit on, the configured speed in KB is turned into bytes per second for each
            // file, divided across maxConcurrency - 2 shares (at least one). For example, 2048 KB with
            // maxConcurrency 6 gives 2048 * 1024 / 4 = 524288 bytes per second per file, and 0
            // means no limit.
            if (AppSettings.Instance.DownloadSpeedLimit) downloadSpeedLimit = AppSettings.Instance.DownloadSpeed * 1024 / Math.Max(1, maxConcurrency - 2);
            // A limit of 0 means unlimited.
            var fileDownloader = new FileDownloader(downloadUrl, downloadSpeedLimit);

            //先判断是否已经下载过  已经下载过且正确就不需要开始下载
            if (!TryGetInstallPath(fileInfo.dest, out var finalPath))
            {
                // A destination outside the install directory is sent down the failure path
                // without any download.
                InvokeOnUiThread(() => DownloadFailedCallback(fileDownloader.DownloadTaskId, fileInfo, new IOException("Invalid file destination: " + fileInfo.dest)));
                return;
            }
            // An intact file is reported at 100% with its full size and completed with fileExists
            // set, so no rename is attempted.
            if (File.Exists(finalPath))
            {
                if (FileUtil.GetFileMD5(finalPath).Equals(fileInfo.md5))
                {
                    InvokeOnUiThread(() => DownloadProgressChanged(fileDownloader.DownloadTaskId, fileInfo, 100, fileInfo.size));
                    InvokeOnUiThread(() => DownloadCompleteCallback(fileDownloader.DownloadTaskId, fileInfo, "", 200, "", true));
                    return;
                }
                else
                {
                    // A mismatched file is removed before it is downloaded again.
                    File.Delete(finalPath);
                    RennevexLogger.DebugLog("文件MD5校验失败，删除已存在的文件，重新下载：" + fileInfo.dest);
                }
            }


            // Downloads into a .tmp file next to the target; RenameSavePathFileToRealFile moves it
            // into place after completion.
            var tempPath = finalPath + ".tmp";
            // Stop, progress, completion and failure are each forwarded to the UI thread; the
            // token lets StopDownload cancel a transfer in progress.
            await fileDownloader.DownloadFileAsync(tempPath, null,
                (id) => { InvokeOnUiThread(() => DownloadStopCallback(id)); },
                null,
                (id, p, downloadedBytes) => { InvokeOnUiThread(() => DownloadProgressChanged(id, fileInfo, p, downloadedBytes)); },
                (id, path) => InvokeOnUiThread(() => DownloadCompleteCallback(id, fileInfo, path)),
                (id, ex) => InvokeOnUiThread(() => DownloadFailedCallback(id, fileInfo, ex)),
                _downloadCts.Token);

        }

        /// <summary>
        /// 单个文件下载失败回调
        /// </summary>
        private void DownloadFailedCallback(string downloadTaskId, MultiFilesInfo multiFilesInfo, Exception ex)
        {
            // Tracks the failure, then sends it through DownloadCompleteCallback with code 206, so
            // every outcome is counted in one place.
            Dictionary<string, object> event_properties = new Dictionary<string, object>
            {
                { TrackEvent.EVENT_Result_Msg, $"{ex.Message} - {ex.GetType()}  - {ex.HResult}" },
                { TrackEvent.Exception_Location, "DownloadFailedCallback-" + downloadTaskId },
            };
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, event_properties);
            DownloadCompleteCallback(downloadTaskId, multiFilesInfo, string.Empty, 206, ex.Message);
        }

        /// <summary>
        /// 单个文件下载完成回调
        /// </summary>
        private void DownloadCompleteCallback(string downloadTaskId, MultiFilesInfo multiFilesInfo, string savePath = "", int errorCode = 200, string errorMsg = "", bool fileExists = false)
        {
            // Every outcome is counted here, success or failure, and both branches below compare
            // the count with downloadTotalCount to detect the end of the run.
            downloadCompleteCount++;
            if (errorCode == 200)
            {
                //先处理  下载完成但是文件已经存在的情况
                if (!fileExists && !RenameSavePathFileToRealFile(multiFilesInfo))
                {
                    // The failure path counts this file again.
                    downloadCompleteCount--;
                    // For example, with 10 of 10 counted, the decrement to 9 and this call's
                    // increment back to 10 mean the end-of-run check runs once, in the failure
                    // branch.
                    DownloadCompleteCallback(downloadTaskId, multiFilesInfo, string.Empty, 206, "Rename SavePathFile ToRealFile Fail!");
                    return;
                }

                // A new context is opened for each finished file.
                using (downloadDbContext = new DownloadDbContext(GameCommon.GetDbFilePath(m_gameVersionInfo.currentPackageInfo.packageJson)))
                {
                    //再添加或修改数据库数据
                    var existingFile = downloadDbContext.multiFilesInfo.FirstOrDefault(m => m.id == multiFilesInfo.id);
                    // Upsert by id: an existing record is overwritten, otherwise the file's entry
                    // is added.
                    if (existingFile != null)
                    {
                        // 更新现有记录
                        existingFile.dest = multiFilesInfo.dest;
                        existingFile.md5 = multiFilesInfo.md5;
                        existingFile.size = multiFilesInfo.size;
                        RennevexLogger.DebugLog($"更新数据库记录：id={multiFilesInfo.id}");
                    }
                    else
                    {
                        // 添加新记录
                        downloadDbContext.multiFilesInfo.Add(multiFilesInfo);
                    }
                    // Saved before the file leaves the pending list, because the database is what
                    // MixDBAndJsonFileData reads on a later run to skip finished files.
                    downloadDbContext.SaveChanges();

                    // Removal from this list is what marks the file done for a restart of this
                    // run.
                    needToDownloadFileInfo?.Remove(multiFilesInfo);
                    // Last file of the run.
                    if (downloadCompleteCount == downloadTotalCount)
                    {
                        // Any earlier failure turns the end of the run into an error instead of a
                        // finish.
                        if (downloadErrorFiles.Count > 0)
                        {
                            // Logs each failed destination before the single error notification.
                            foreach (var it in downloadErrorFiles)
                            {
                                RennevexLogger.InfoLog("this is file" + it.dest + " downlaod error!");
                            }
                            NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                        }
                        else
                        {
                            RennevexLogger.InfoLog($"All files downloaded ，total：{downloadCompleteCount}");

                            // Both flags are cleared so the next run announces its start again and
                            // is not refused.
                            Is_Downloading = false;
                            Is_ByteWriteToFile = false;
                            // Emptied so the checks in ProcessDownloadQueue and StartDownload see
                            // nothing left to do.
                            needToDownloadFileInfo?.Clear();

                            NotifyDownloadFinish();
                        }
                    }
                }
            }
            else
            {
                // A failed file gets no database record and stays in needToDownloadFileInfo, so a
                // later start retries it.
                downloadErrorFiles.Add(multiFilesInfo);
                // The check triggers on the 301st failure. StopDownload clears Is_Downloading, so
                // the failures that follow do not stop or notify again.
                if (downloadErrorFiles.Count > MaxErrorFilesCount)
                {
                    if (Is_Downloading)
                    {
                        StopDownload();
                        RennevexLogger.InfoLog("Game File downlaod error is too much!");
                        NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                    }
                }
                else if (downloadCompleteCount == downloadTotalCount)
                {
                    // Last file of the run, with failures within the limit: each failed file is
                    // logged and one error is reported.
                    foreach (var it in downloadErrorFiles)
                    {
                        RennevexLogger.InfoLog("this is file" + it.dest + " downlaod error!");
                    }
                    NotifyDownloadError(string.Empty, "MultiFilesDownloader.Error_DownloadFiles");
                }
            }
        }

        /// <summary>
        /// 单个文件下载成功后，移除保存文件尾缀修改为正确的文件名称
        /// </summary>
        private bool RenameSavePathFileToRealFile(MultiFilesInfo multiFilesInfo)
        {
            // Returns false when the .tmp file is missing, when the target already exists or when
            // the destination is rejected. Any exception is tracked and logged, and also returns
            // false.
            try
            {
                if (!TryGetInstallPath(multiFilesInfo.dest, out var realPath))
                {
                    return false;
                }
                var tempFilePath = realPath + ".tmp";

                // 检查源文件是否存在，目标文件是否不存在
                if (File.Exists(tempFilePath) && !File.Exists(realPath))
                {
                    // Reached only when the target does not exist, so no existing file is
                    // replaced.
                    File.Move(tempFilePath, realPath);
                    return true; //成功重命名
                }
                return false;
            }
            catch (Exception ex)
            {
                Dictionary<string, object> event_properties = new Dictionary<string, object>
                {
                    { TrackEvent.EVENT_Result_Msg, ex.Message },
                    { TrackEvent.Exception_Location, "RenameSavePathFileToRealFile-"+ multiFilesInfo.dest },
                };
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, event_properties);
                RennevexLogger.ErrorLog("RenameSavePathFileToRealFile  Temp File Exception: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// 获取文件在安装目录下的路径，路径不在安装目录内时返回 false
        /// </summary>
        private static bool TryGetInstallPath(string dest, out string path)
        {
            // The path is a plain concatenation, so dest must continue the install directory
            // string.
            var baseDir = GameCommon.GetGameExeInstallDirByDefault();
            path = baseDir + dest;
            try
            {
                // An empty install directory is measured against the current directory.
                var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                var relative = Path.GetRelativePath(fullBase, Path.GetFullPath(path));
                // Rejects the base itself, its parent, any path on another root and anything that
                // climbs out with "..". For example, with base C:\Game\, dest "data/a.pak" gives
                // relative "data\a.pak" and is accepted, while "..\x.dll" gives "..\x.dll" and is
                // rejected.
                return relative != "."
                    && relative != ".."
                    && !Path.IsPathRooted(relative)
                    && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
                    && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar);
            }
            catch (Exception)
            {
                // Malformed paths that make GetFullPath throw count as outside.
                return false;
            }
        }

        /// <summary>
        /// 单个文件更新进度回调
        /// </summary>
        private void DownloadProgressChanged(string downloadTaskId, MultiFilesInfo filesInfo, int progress, long downloadedBytes)
        {
            // Adds each reported value; the speed sample below is taken at most every half second.
            bytesReceived += downloadedBytes;
            //效率太低 需要隔一段时间计算一次
            DateTime now = DateTime.Now;
            TimeSpan timeSinceLastCheck = now - _lastSpeedCheckTime;
            // Samples at most every 0.5 s. For example, 1,048,576 new bytes over 0.5 s give
            // 2,097,152 bytes per second.
            if (timeSinceLastCheck.TotalSeconds >= 0.5)
            {
                double speed = (this.bytesReceived - _lastDownloadedBytes) / timeSinceLastCheck.TotalSeconds;
                // Reports with no new bytes skip the callback, but the baseline below still
                // advances.
                if (progressPerSecondCallback != null && timeSinceLastCheck.TotalSeconds > 0 && downloadedBytes > 0)
                {
                    // Percent of the package's real size, rounded to two decimals.
                    var percent = Math.Round(bytesReceived * 100.0 / bytesTotal, 2);
                    progressPerSecondCallback.Invoke(bytesReceived, percent, speed, bytesTotal);
                }
                // Resets the baseline so the next speed covers only the following interval.
                _lastSpeedCheckTime = now;
                _lastDownloadedBytes = bytesReceived;

            }
        }

        /// <summary>
        /// 单个文件下载开始回调
        /// </summary>
        private void DownloadStartCallback(string fileDest)
        {
            // Only the first file start of a run announces it; the flag is cleared again by Reset,
            // DownloadStopCallback and a successful finish.
            if (Is_ByteWriteToFile)
                return;
            // Resets the speed baseline so the first sample does not include bytes counted before
            // this start.
            _lastSpeedCheckTime = DateTime.Now;
            _lastDownloadedBytes = bytesReceived;
            bytesTotal = m_gameVersionInfo.currentPackageInfo.packageRealSize;
            // Reports the resumed position, for example 250 of 1000 MB as 25%, with zero speed.
            downloadStartCallback?.Invoke(bytesReceived, Math.Round(bytesReceived * 100.0 / bytesTotal, 2), 0, bytesTotal);
            Is_ByteWriteToFile = true;
        }

        /// <summary>
        /// 单个文件下载停止回调
        /// </summary>
        private void DownloadStopCallback(string downloadTaskId)
        {
            // A stopped transfer clears the flag so the next file start announces the run again.
            RennevexLogger.DebugLog("下载任务停止 " + downloadTaskId);
            Is_ByteWriteToFile = false;
        }

        /// <summary>
        /// 通知下载错误
        /// </summary>
        private void NotifyDownloadError(string taskId, string msg) => downloadErrorCallback?.Invoke(taskId, msg);

        /// <summary>
        /// 通知下载暂停
        /// </summary>
        private void NotifyDownloadStop() => downloadPauseCallback?.Invoke();

        /// <summary>
        /// 通知下载完成
        /// </summary>
        private void NotifyDownloadFinish() => downloadFinishCallback();

        /// <summary>
        /// 计算未下载的文件
        /// </summary>
        private List<MultiFilesInfo> ComputerNotDownloadFileInfo(List<MultiFilesInfo> jsonFileInfos, List<MultiFilesInfo> dbFileInfos)
        {
            // Returns the manifest entries that have no equal among the database records, without
            // duplicates.
            return jsonFileInfos.Except(dbFileInfos).ToList();
        }

        /// <summary>
        /// Has no effect before a queue has started. Otherwise it cancels in-flight transfers and
        /// clears the flag that ProcessDownloadQueue checks before starting more.
        /// </summary>
        public override void StopDownload()
        {
            if (_downloadCts != null)
            {
                _downloadCts.Cancel();
                Is_Downloading = false;
            }
        }
    }
}
