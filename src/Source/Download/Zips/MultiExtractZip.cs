/*
 * Extracts a game package's downloaded 7z archives into the game install directory on several
 * parallel workers, skipping archives listed in a record file of earlier successful extractions.
 * StartExtract resolves each package URL to a local archive, fails at once if one is missing,
 * queues the rest and hands off to StartMultiThreadUnZip, which runs maxConcurrency workers that
 * drain the shared queue through ProcessUnzipTasks and ExtractorZip. Each extracted archive goes
 * into finishTask and into the record, which is rewritten on disk at once, while each failure goes
 * into failTask with its message. When the workers end, a stopped run just clears IsWorking and
 * makes any kept start; otherwise InstallGameFinish reports the first failure, or deletes the
 * extracted archives and reports completion. IsWorking keeps a second run from starting over the
 * shared queue, counters and maps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rennevex.Common.Util;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using SevenZip;
using ThinkingSDK.PC;

namespace Rennevex.Launcher.Source.Download.Zips
{
    internal class MultiExtractZip : ExtractInterface, IDisposable
    {
        /// <summary>
        /// Local archive paths waiting for a worker; replaced with a fresh queue on each start.
        /// </summary>
        ConcurrentQueue<string> unZipTaskQueue;
        /// <summary>
        /// Archive path to exception message for each archive whose extraction threw; workers write
        /// it under a lock on the map itself.
        /// </summary>
        Dictionary<string, string> failTask;
        /// <summary>
        /// Archives extracted in the current run; only these are deleted on full success, not the
        /// ones skipped through the record.
        /// </summary>
        ConcurrentBag<string> finishTask;
        /// <summary>
        /// Package size used as the denominator of the percentage; unZipedFileSize is the
        /// numerator, seeded with the sizes of skipped archives and raised for each extracted
        /// entry.
        /// </summary>
        long filesTotalSize;
        long unZipedFileSize;
        string outputDir;
        /// <summary>
        /// Serializes progress updates from concurrent FileExtractionFinished handlers so the
        /// shared running total is updated one handler at a time.
        /// </summary>
        private object progressLock = new object();
        private const string ERROR_TAG = "MultiExtractZipError";

        // 添加信号量来控制并发数量
        private SemaphoreSlim semaphore;
        /// <summary>
        /// Created for each run; cancelling it makes workers stop taking archives, though an
        /// archive already being extracted runs to its end.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        // A start made while a stopped run's workers are still ending; it runs once they have.
        private GameVersionInfo? pendingStart;

        // 添加活跃任务计数
        private int activeTasks = 0;

        // 跟踪已解压文件记录
        private HashSet<string> successfullyExtractedFiles;
        /// <summary>
        /// Text file in the app cache dir, one local archive path per line, kept across restarts so
        /// finished archives are skipped next time.
        /// </summary>
        private string extractedFilesRecordPath;

        public MultiExtractZip()
        {
            unZipTaskQueue = new ConcurrentQueue<string>();
            failTask = new Dictionary<string, string>();
            finishTask = new ConcurrentBag<string>();
            // 设置解压库
            string appDir = System.Windows.Forms.Application.StartupPath;
            // Picks the 7z library matching the process bitness from the x64 or x86 folder under
            // the startup path, since a 32-bit process cannot load a 64-bit native DLL.
            SevenZipBase.SetLibraryPath(LauncherUtils.is64BitProcess() 
                ? Path.Combine(appDir, "x64", "7z.dll") 
                : Path.Combine(appDir, "x86", "7z.dll")
            );

            // The install directory is resolved once at construction, so every run of this
            // instance extracts into the same folder.
            outputDir = GameCommon.GetGameExeInstallDirByDefault();
            Directory.CreateDirectory(outputDir);

            // 初始化已解压文件记录
            extractedFilesRecordPath = Path.Combine(Constants.AppDir.GetAppCacheDir(), "extracted_files_record.txt");
            successfullyExtractedFiles = new HashSet<string>();

            // 加载已解压文件记录
            LoadExtractedFilesRecord();
        }

        /// <summary>
        /// 加载已解压文件记录
        /// </summary>
        private void LoadExtractedFilesRecord()
        {
            try
            {
                if (File.Exists(extractedFilesRecordPath))
                {
                    foreach (string line in File.ReadAllLines(extractedFilesRecordPath))
                    {
                        // Blank lines are skipped and paths trimmed, so stray whitespace in the
                        // file does not make a path miss in IsFileAlreadyExtracted.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            successfullyExtractedFiles.Add(line.Trim());
                        }
                    }
                    RennevexLogger.InfoLog($"加载已解压文件记录成功，共 {successfullyExtractedFiles.Count} 个文件", "");
                }
                else
                {
                    RennevexLogger.InfoLog("未找到已解压文件记录，将创建新记录", "");
                }
            }
            catch (Exception e)
            {
                // A failed load leaves the set empty or partly filled, so the affected archives
                // are extracted again instead of blocking the start.
                RennevexLogger.ErrorLog("加载已解压文件记录失败：" + e.Message, "");
            }
        }

        /// <summary>
        /// 保存已解压文件记录到磁盘
        /// </summary>
        private void SaveExtractedFilesRecord()
        {
            try
            {
                // An empty set never overwrites the file, so an empty save does not erase a record
                // already on disk.
                if (successfullyExtractedFiles.Count > 0)
                {
                    File.WriteAllLines(extractedFilesRecordPath, successfullyExtractedFiles);
                    RennevexLogger.InfoLog($"保存已解压文件记录成功，共 {successfullyExtractedFiles.Count} 个文件", "");
                }
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("保存已解压文件记录失败：" + e.Message, "");
            }
        }

        /// <summary>
        /// 检查文件是否已经解压过
        /// </summary>
        private bool IsFileAlreadyExtracted(string archivePath)
        {
            // Matches exact path strings, so the same archive reached through a differently
            // spelled path is not recognized.
            return successfullyExtractedFiles.Contains(archivePath);
        }

        /// <summary>
        /// 开始解压任务
        /// </summary>
        public override void StartExtract(GameVersionInfo gameVersionInfo)
        {
            if (IsWorking)
            {
                // Only a start that arrives after StopExtract is kept; a start during a run that
                // is still active is dropped, and a later kept start replaces an earlier one.
                if (cancellationTokenSource.IsCancellationRequested) pendingStart = gameVersionInfo;
                return;
            }
            IsWorking = true;

            // 初始化
            finishTask.Clear();
            // Drains leftovers from a run that ended early, such as one stopped or aborted on a
            // missing archive, before a fresh queue is used.
            while (unZipTaskQueue.TryDequeue(out _))
            {
            }
            unZipTaskQueue = new ConcurrentQueue<string>();

            filesTotalSize = gameVersionInfo.currentPackageInfo.packageSize;
            unZipedFileSize = 0;
            failTask.Clear();

            // 根据文件数量调整并发数
            int fileCount = gameVersionInfo.currentPackageInfo.packageUrls.Count;
            // The narrowed value stays in the inherited field, so later runs keep it: with 4
            // allowed and 2 URLs it becomes 2 for this and every later start.
            maxConcurrency = Math.Min(maxConcurrency, fileCount);

            // Sized to match the number of workers started later, so each worker can take a slot.
            semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
            cancellationTokenSource = new CancellationTokenSource();

            RennevexLogger.InfoLog($"开始多线程解压，最大并发数：{maxConcurrency}，总文件数：{fileCount}", "");

            // 检查并筛选需要解压的文件
            int skippedFiles = 0;
            int validForProcessFiles = 0;
            foreach (string archivePath in gameVersionInfo.currentPackageInfo.packageUrls)
            {
                string localArchivePath = GameCommon.GetGameDownloadRealFilePath(archivePath);
                if (File.Exists(localArchivePath))
                {
                    // 检查文件是否已经解压过
                    if (IsFileAlreadyExtracted(localArchivePath))
                    {
                        RennevexLogger.InfoLog("文件已解压，跳过：" + localArchivePath, "");
                        // 仍然计入已解压大小用于进度计算
                        unZipedFileSize += GameCommon.GetGameZipSizeFromUrl(archivePath);
                        skippedFiles++;
                    }
                    else
                    {
                        unZipTaskQueue.Enqueue(localArchivePath);
                        validForProcessFiles++;
                    }
                }
                else
                {
                    RennevexLogger.ErrorLog("解压文件不存在，无法解压：" + localArchivePath + "，请重新下载该文件", "");
                    // One missing archive aborts the whole start before any extraction:
                    // notifyErtraError clears IsWorking and raises the error callback, and
                    // anything queued so far is dropped by the next start.
                    notifyErtraError(localArchivePath, "ZlibHelper.ExeError");
                    return;
                }
            }

            RennevexLogger.InfoLog($"需要解压的文件总大小：{filesTotalSize}，跳过 {skippedFiles} 个已解压文件，实际需要解压 {validForProcessFiles} 个文件", "");

            // 如果所有文件都已解压过，直接返回成功
            if (validForProcessFiles == 0)
            {
                RennevexLogger.InfoLog("所有文件均已解压，无需再次解压", "");
                IsWorking = false;
                multiUnZipFinishCallback?.Invoke();
                return;
            }

            // StartMultiThreadUnZip is async void, so StartExtract returns once the workers are
            // launched; the outcome arrives only through the callbacks.
            multiUnzipStartCallback?.Invoke();
            
            // 启动多线程解压
            StartMultiThreadUnZip();
        }

        /// <summary>
        /// 处理解压任务队列中的任务
        /// </summary>
        private async Task ProcessUnzipTasks()
        {
            // Cancellation is checked only before taking the next archive; reading the field works
            // because IsWorking keeps a new run from replacing the source until this loop ends.
            while (!cancellationTokenSource.Token.IsCancellationRequested && unZipTaskQueue.TryDequeue(out string archivePath))
            {
                // Workers and slots are equal in number, so this wait passes at once; the
                // semaphore caps how many extractions run together.
                await semaphore.WaitAsync();

                try
                {
                    // 增加活跃任务计数
                    Interlocked.Increment(ref activeTasks);
                    RennevexLogger.InfoLog($"开始解压文件：{archivePath}，活跃任务数：{activeTasks}", "");

                    await ExtractorZip(archivePath);
                }
                finally
                {
                    // 减少活跃任务计数并释放信号量
                    Interlocked.Decrement(ref activeTasks);
                    semaphore.Release();
                }
            }
        }

        /// <summary>
        /// 解压zip文件的异步方法
        /// </summary>
        private async Task ExtractorZip(string archivePath)
        {
            try
            {
                // Extraction runs on a thread-pool thread, and the archive is opened as 7z format
                // whatever its file name.
                await Task.Run(() =>
                {
                    // 创建SevenZipExtractor实例
                    using (var extractor = new SevenZipExtractor(archivePath, InArchiveFormat.SevenZip))
                    {
                        // 添加进度处理
                        extractor.FileExtractionFinished += (sender, e) =>
                        {
                            lock (progressLock)
                            {
                                // Adds the size of each finished entry: with a 6000 package,
                                // running totals of 1500 then 3000 report 25 and 50.
                                unZipedFileSize += (long)e.FileInfo.Size;
                                // 计算总体进度（所有文件的解压进度）
                                double totalProgress = Math.Round((double)unZipedFileSize / filesTotalSize * 100, 2);
                                
                                // 通过UI线程调用进度回调
                                App.LauncherApplication.GetInstance().InvokeOnUiThread(delegate ()
                                {
                                    // The percentage was captured inside the lock, so each UI
                                    // update shows the total at the moment its entry finished,
                                    // even if the UI runs it later.
                                    multiUnZipProgressCallback?.Invoke(totalProgress);
                                });
                            }
                        };

                        // 解压文件
                        extractor.ExtractArchive(outputDir);
                    }
                });

                // 解压成功
                finishTask.Add(archivePath);
                
                // 记录成功解压的文件
                RecordExtractedFile(archivePath);

                RennevexLogger.InfoLog("解压成功：" + archivePath, "");
            }
            catch (Exception ex)
            {
                // 记录失败
                lock (failTask)
                {
                    // A failed archive stays out of the record, so the next start queues it again.
                    failTask.Add(archivePath, ex.Message);
                }

                RennevexLogger.ErrorLog("解压失败：" + archivePath + "，错误：" + ex.Message, "");
            }
        }

        /// <summary>
        /// 记录成功解压的文件
        /// </summary>
        private void RecordExtractedFile(string archivePath)
        {
            // The lock serializes both the set update and the whole-file rewrite, so concurrent
            // workers never write the record file at the same time.
            lock (successfullyExtractedFiles)
            {
                if (!successfullyExtractedFiles.Contains(archivePath))
                {
                    successfullyExtractedFiles.Add(archivePath);
                    RennevexLogger.InfoLog("记录成功解压文件：" + archivePath, "");
                }
                // 立即保存记录以防止程序意外退出导致记录丢失
                SaveExtractedFilesRecord();
            }
        }

        /// <summary>
        /// 多线程解压机制
        /// </summary>
        private async void StartMultiThreadUnZip()
        {
            try
            {
                // Counted before workers start draining, for the completeness check after they
                // end.
                int initialTaskCount = unZipTaskQueue.Count;
                // This run's own token: a later run replaces the field.
                CancellationToken token = cancellationTokenSource.Token;
                RennevexLogger.InfoLog($"开始多线程解压，初始任务数：{initialTaskCount}", "");

                // 启动多个解压任务
                List<Task> extractTasks = new List<Task>();
                // One worker per slot; each loops over the shared queue until it is empty or the
                // run is stopped, so a worker may handle several archives.
                for (int i = 0; i < maxConcurrency; i++)
                {
                    extractTasks.Add(Task.Run(async () =>
                    {
                        await ProcessUnzipTasks();
                    }));
                }

                // 等待所有任务完成
                await Task.WhenAll(extractTasks);

                RennevexLogger.InfoLog($"所有解压任务已完成，成功：{finishTask.Count}，失败：{failTask.Count}，初始任务数：{initialTaskCount}", "");

                // A stopped run is neither finished nor failed: its archives and record stay for the
                // next start, which may begin now that every worker has ended.
                if (token.IsCancellationRequested)
                {
                    RennevexLogger.InfoLog("解压任务已停止", "");
                    // On the UI thread, where StartExtract is called, so a start kept meanwhile is
                    // made, not lost.
                    App.LauncherApplication.GetInstance().InvokeOnUiThread(delegate ()
                    {
                        IsWorking = false;
                        GameVersionInfo? next = pendingStart;
                        pendingStart = null;
                        if (next != null) StartExtract(next);
                    });
                    return;
                }
                
                // 安全检查
                if (finishTask.Count + failTask.Count == initialTaskCount)
                {
                    // Completion is reported even when the counts disagree, so the caller always
                    // receives a finish or an error callback. A stopped run returned above.
                    InstallGameFinish();
                }
                else
                {
                    RennevexLogger.WarningLog($"任务计数不匹配：完成{finishTask.Count} + 失败{failTask.Count} != 初始任务数{initialTaskCount}", "");
                    // 仍然继续执行完成回调
                    InstallGameFinish();
                }
            }
            catch (Exception ex)
            {
                // An exception escaping the workers ends the run with only a log entry: IsWorking
                // is cleared, but neither the finish nor the error callback is raised.
                RennevexLogger.ErrorLog("多线程解压过程中发生错误：" + ex.Message, "");
                IsWorking = false;
            }
        }

        /// <summary>
        /// 解压安装完成
        /// </summary>
        private void InstallGameFinish()
        {
            RennevexLogger.InfoLog($"解压完成，成功：{finishTask.Count}，失败：{failTask.Count}", "");

            // 检查是否有失败的任务
            if (failTask.Count > 0)
            {
                // 失败时只保存解压记录，不删除已成功解压的文件，以便下次继续解压
                RennevexLogger.InfoLog("存在解压失败的文件，已保存解压记录以便下次继续解压", "");

                // Reports only the first failure; the key and value arrays come from the same
                // enumeration of the map, so the message belongs to that archive.
                notifyErtraError(failTask.Keys.ToArray()[0], failTask.Values.ToArray()[0]);
            }
            else
            {
                // 全部成功才删除压缩文件
                notifyErtraFinish();
            }
        }

        /// <summary>
        /// 解压失败时的通知处理
        /// </summary>
        private void notifyErtraError(string fileName, string msg)
        {
            // IsWorking is cleared before the callback, so a handler that calls StartExtract again
            // is not ignored.
            IsWorking = false;

            // 触发解压失败回调
            multiUnzipErrorCallback?.Invoke(fileName, msg);

            Dictionary<string, object> properties = new Dictionary<string, object> {
                { TrackEvent.EVENT_Result_Msg, msg },
                { TrackEvent.Exception_Location, $"{ERROR_TAG}-{fileName}，Count:{failTask.Count}" },
            };
            // The tracked location joins ERROR_TAG, the file name and the failure count, which is
            // 0 on the missing-archive path because StartExtract cleared the map before checking
            // files.
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, properties);
        }

        /// <summary>
        /// 解压成功时的通知处理
        /// </summary>
        private void notifyErtraFinish()
        {
            // 解压成功后删除压缩文件
            DeleteSuccessfullyExtractedFiles();
            // Archives are deleted before IsWorking is cleared and the finish callback fires, so a
            // handler finds the downloaded files already gone.
            IsWorking = false;
            
            // 触发解压成功回调
            multiUnZipFinishCallback?.Invoke();
        }

        /// <summary>
        /// 删除已成功解压的压缩文件
        /// </summary>
        private void DeleteSuccessfullyExtractedFiles()
        {
            if (finishTask.Count == 0)
            {
                RennevexLogger.InfoLog("没有成功解压的文件需要删除", "");
                return;
            }

            int deletedCount = 0;
            int failedCount = 0;

            // Only archives extracted in this run are deleted; ones skipped through the record
            // stay on disk, and deleted paths also remain in the record file.
            foreach (string archivePath in finishTask)
            {
                try
                {
                    if (File.Exists(archivePath))
                    {
                        File.Delete(archivePath);
                        deletedCount++;
                        RennevexLogger.InfoLog("已删除压缩文件：" + archivePath, "");
                    }
                    else
                    {
                        RennevexLogger.WarningLog("压缩文件不存在，无法删除：" + archivePath, "");
                    }
                }
                catch (Exception e)
                {
                    // A failed delete is counted and logged and the loop goes on, so one locked
                    // file neither stops the other deletes nor the finish callback.
                    failedCount++;
                    RennevexLogger.ErrorLog("删除压缩文件失败：" + archivePath + "，错误：" + e.Message, "");
                }
            }

            RennevexLogger.InfoLog($"压缩文件删除完成：成功删除 {deletedCount} 个文件，失败 {failedCount} 个文件", "");
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only saves the record; a running extraction is not cancelled here.
            SaveExtractedFilesRecord(); // 确保退出时保存记录
        }

        /// <summary>
        /// 停止解压
        /// </summary>
        public override void StopExtract()
        {
            // Cancellation takes effect between archives: an archive already being extracted still
            // finishes and is recorded.
            if (IsWorking)
            {
                // 取消所有任务
                cancellationTokenSource?.Cancel();

                // IsWorking is cleared by the run once its cancelled workers have ended, so a new
                // StartExtract cannot replace the queue, semaphore and failure map under them; such
                // a start is kept and made then.

                // 记录停止日志
                RennevexLogger.InfoLog("解压任务已停止", "");
            }
        }
    }
}
