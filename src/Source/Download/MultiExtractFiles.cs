/*
 * Verifies an installed game against the file list in its JSON manifest. StartExtract loads the
 * manifest and, if it lists any files, passes it to a background task. VerifyFilesIntegrity deals
 * the files round-robin into batches, checks each batch on its own task, waits for all of them,
 * then lets ProcessVerificationResult choose between the finish and error callbacks. The batches
 * share checkedcount, updated with Interlocked, and verifyErrorFile, written under _errorFileLock.
 * IsWorking is read before each file, so StopVerify can end every batch early.
 */
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Download.Data;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Rennevex.Launcher.Source.Download
{
    class MultiExtractFiles : ExtractInterface
    {
        /// <summary>
        /// Counts files whose MD5 matched, across all batch tasks. The final decision compares it
        /// with the manifest's file count.
        /// </summary>
        private int checkedcount;

        /// <summary>
        /// async void, so the caller cannot await it. Control returns at the first await, and every
        /// result is reported only through the callbacks.
        /// </summary>
        public override async void StartExtract(GameVersionInfo gameVersionInfo)
        {
            // Reset per run so that counts and failed entries from an earlier run do not leak into
            // this result.
            checkedcount = 0;
            verifyErrorFile.Clear();
            IsWorking = true;

            string jsonFilePath = GameCommon.GetGameJsonFilePath(gameVersionInfo.currentPackageInfo.packageJson);
            MultiFilesDownloadDirInfo? filesFromJson = await GameCommon.GetDownloadInfoFromJsonFileAsync(jsonFilePath);
            
            // An empty list is treated as a manifest failure. Without this, zero files would give
            // checkedcount == totalFileCount == 0, and success would be reported with nothing
            // verified.
            if (filesFromJson == null || filesFromJson.smallFilesInfo == null || filesFromJson.smallFilesInfo.Count == 0)
            {
                RennevexLogger.ErrorLog("get filesFromJson:" + jsonFilePath + " fail!!!");
                multiUnzipErrorCallback?.Invoke("MultiExtractFiles", "MultiExtractFiles.Error_DownloadGameJson");
                IsWorking = false;
                return;
            }

            multiUnzipStartCallback?.Invoke();

            // The discarded task never reports failures itself, because VerifyFilesIntegrity
            // catches its own exceptions.
            _ = Task.Run(() =>
            {
                VerifyFilesIntegrity(filesFromJson);
            });
        }

        private void VerifyFilesIntegrity(MultiFilesDownloadDirInfo filesFromJson)
        {
            try
            {
                int totalFileCount = filesFromJson.smallFilesInfo.Count;
                // Integer arithmetic, for example 8 processors give 8*3/2 = 12 batches and 1
                // processor gives 3/2 = 1.
                int batchCount = Environment.ProcessorCount * 3 / 2;
                RennevexLogger.InfoLog($"开始文件验证，总文件数：{totalFileCount}，线程数：{batchCount}");

                // SplitFileList always returns batchCount lists, even when there are fewer files,
                // so fileBatches[batchIndex] below stays in range. Empty batches end at once.
                var fileBatches = SplitFileList(filesFromJson.smallFilesInfo, batchCount);
                List<Task> verifyTasks = new List<Task>();
                for (int i = 0; i < batchCount; i++)
                {
                    // The for variable is shared across iterations. A lambda capturing i could run
                    // after the loop ends and read batchCount, which is out of range.
                    int batchIndex = i;
                    verifyTasks.Add(Task.Run(() =>
                    {
                        VerifyFileBatch(fileBatches[batchIndex], totalFileCount);
                    }));
                }

                // Blocks this background thread, not the caller. An exception in any batch arrives
                // here as an AggregateException and is handled by the catch.
                Task.WaitAll(verifyTasks.ToArray());
                ProcessVerificationResult(totalFileCount);
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("VerifyFilesIntegrity Exception: " + ex.Message);
                HandleVerificationError("MultiExtractFiles.Error_VerifyUnknow");
            }
        }

        /// <summary>
        /// File i goes to batch i % batchCount. For example, 5 files in 2 batches put files 0, 2
        /// and 4 in batch 0 and files 1 and 3 in batch 1.
        /// </summary>
        private List<List<MultiFilesInfo>> SplitFileList(List<MultiFilesInfo> fileList, int batchCount)
        {
            var result = new List<List<MultiFilesInfo>>();
            for (int i = 0; i < batchCount; i++)
            {
                result.Add(new List<MultiFilesInfo>());
            }

            for (int i = 0; i < fileList.Count; i++)
            {
                int batchIndex = i % batchCount;
                result[batchIndex].Add(fileList[i]);
            }

            return result;
        }

        private void VerifyFileBatch(List<MultiFilesInfo> fileBatch, int totalFileCount)
        {
            foreach (var downInfo in fileBatch)
            {
                // Once StopVerify clears the flag, the rest of this batch stays unchecked, which
                // leaves checkedcount below the total.
                if (!IsWorking)
                {
                    return; 
                }

                // dest is appended straight to the install directory, with no separator added.
                string outFilePath = GameCommon.GetGameExeInstallDirByDefault() + downInfo.dest;
                
                if (File.Exists(outFilePath))
                {
                    if (FileUtil.GetFileMD5(outFilePath).Equals(downInfo.md5))
                    {
                        int currentCount = Interlocked.Increment(ref checkedcount);

                        // Reports only on every tenth match and on the last one. With 25 files it
                        // reports at 10, 20 and 25. If 3 of them fail, 25 is never reached and the
                        // last report is 20.
                        if (currentCount % 10 == 0 || currentCount == totalFileCount)
                        {
                            // For example, 10 of 25 gives 0.4, which is passed on as 40.
                            double progress = (double)currentCount / totalFileCount;
                            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                            {
                                multiUnZipProgressCallback?.Invoke(Math.Round(progress * 100, 2));
                            });
                        }
                    }
                    else
                    {
                        RennevexLogger.ErrorLog("文件MD5不匹配，文件路径：" + outFilePath + "，期望MD5：" + downInfo.md5);
                        // List<T> is not thread-safe, and several batch tasks may add entries at
                        // once.
                        lock (_errorFileLock)
                        {
                            verifyErrorFile.Add(downInfo);
                        }
                    }
                }
                else
                {
                    RennevexLogger.ErrorLog("文件缺失，文件路径：" + outFilePath);
                    lock (_errorFileLock)
                    {
                        verifyErrorFile.Add(downInfo);
                    }
                }
            }
        }

        private void ProcessVerificationResult(int totalFileCount)
        {
            // Cleared after WaitAll, so no batch is still reading it.
            IsWorking = false;

            if (verifyErrorFile.Count > 0)
            {
                // Deletes the download records matching the missing or mismatched entries. The
                // database path comes from the game version info held by GamePlugin.
                using (var db = new DownloadDbContext(GameCommon.GetDbFilePath(GamePlugin.GetInstance().GetGameVersionInfo().currentPackageInfo.packageJson)))
                {
                    db.Database.EnsureCreated();
                    db.RemoveRange(verifyErrorFile);
                    db.SaveChanges();
                }
                HandleVerificationError("MultiExtractFiles.Error_IllegalFiles");
            }
            else
            {
                // With no failed entries, a gap between the count and the total can only come from
                // batches that stopped on IsWorking.
                if (checkedcount == totalFileCount)
                {
                    LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                    {
                        multiUnZipFinishCallback?.Invoke();
                    });
                }
                else
                {
                    HandleVerificationError("MultiExtractFiles.Error_VerifyUnknow");
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The first failed entry's dest, or the class name if there is
        /// none, is both tracked with the error and passed to the error callback.
        /// </summary>
        private void HandleVerificationError(string errorMsg)
        {
            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
            {
                string firstErrorFile = verifyErrorFile.Count > 0 ? verifyErrorFile[0].dest : "MultiExtractFiles";
                var dic = new Dictionary<string, object>
                {
                    [TrackEvent.EVENT_Result_Msg] = errorMsg,
                    [TrackEvent.Exception_Location] = $"VerifyFilesIntegrity-{firstErrorFile}，Count:{this.verifyErrorFile.Count}"
                };

                ThinkingSDK.PC.ThinkingPCSDKManager.getInstance().TrackEvent(
                    TrackEvent.EVENT_Exception,
                    dic
                );
                multiUnzipErrorCallback?.Invoke(firstErrorFile, errorMsg);
            });
        }

        /// <summary>
        /// Written by batch tasks under _errorFileLock and read once all batches have finished.
        /// </summary>
        private List<MultiFilesInfo> verifyErrorFile = new List<MultiFilesInfo>();
        private readonly object _errorFileLock = new object();

        /// <summary>
        /// Only clears the flag. Files already being hashed still finish, and after WaitAll the
        /// result is reported as an error.
        /// </summary>
        public void StopVerify()
        {
            IsWorking = false;
        }
    }
}
