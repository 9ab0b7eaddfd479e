/*
 * Extracts the downloaded 7z archives of a game package into the default install directory, one
 * after another. StartExtract queues the local path for each package URL, or stops with an error
 * if any file is missing. StartUnZipFiles takes the next path and ExtractorZip extracts it on a
 * worker task. UnzipSuccess, dispatched to the UI thread, then starts the next archive or
 * finishes, while a failure stops the chain. Progress is the sum of the extracted file sizes over
 * a total size taken from the first URL, accumulated across all archives.
 */
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using SevenZip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using File = System.IO.File;

namespace Rennevex.Launcher.Source.Download
{
    class MultiExtractZip : ExtractInterface
    {
        private Queue<string>? unZipTaskQueue;
        private List<String> failTask;
        private List<String> finishTask;

        private long filesTotalSize;
        private ulong unZipedFileSize;
        private string outputDir;
        public MultiExtractZip()
        {
            this.unZipTaskQueue = new Queue<string>();
            this.failTask = new List<String>();
            this.finishTask = new List<String>();
            string mainExecutableDirectory = Application.StartupPath;
            // Picks the 7z.dll matching the process bitness from the x64 or x86 folder beside the
            // executable. It must be set before any SevenZipExtractor is created.
            SevenZipBase.SetLibraryPath(LauncherUtils.is64BitProcess() ? Path.Combine(mainExecutableDirectory, "x64", "7z.dll") : Path.Combine(mainExecutableDirectory, "x86", "7z.dll"));
            outputDir = GameCommon.GetGameExeInstallDirByDefault();
            Directory.CreateDirectory(outputDir);
        }

        public override void StartExtract(GameVersionInfo gameVersionInfo)
        {
            // Prevents a second run while archives from the current one are still being extracted.
            if (IsWorking == true) { return; }
            IsWorking = true;

            finishTask.Clear();
            unZipTaskQueue.Clear();
            // Only the first URL supplies the total. It is the denominator for progress across
            // every archive.
            filesTotalSize = GameCommon.GetGameRealTotalSizeFromUrl(gameVersionInfo.currentPackageInfo.packageUrls[0]);
            unZipedFileSize = 0;
            failTask.Clear();

            foreach (string url in gameVersionInfo.currentPackageInfo.packageUrls)
            {
                // Maps the URL to the local file it was downloaded to.
                string zipFilePath = GameCommon.GetGameDownloadRealFilePath(url);
                if (File.Exists(zipFilePath))
                {
                    unZipTaskQueue.Enqueue(zipFilePath);
                }
                else
                {
                    RennevexLogger.ErrorLog("解压文件不存在，无法解压：" + zipFilePath + "，请重新下载该文件");
                    // A missing archive ends the run with its error: without it the install would
                    // be reported finished with part of the game missing.
                    multiUnzipErrorCallback?.Invoke(zipFilePath, "解压文件不存在，无法解压，请重新下载该文件");
                    IsWorking = false;
                    return;
                }
            }
            
            RennevexLogger.InfoLog("this zippackage size ：" + filesTotalSize);
            multiUnzipStartCallback?.Invoke();
            // Dequeue would throw on an empty queue: with no archive there is nothing to extract.
            if (unZipTaskQueue.Count == 0)
            {
                IsWorking = false;
                return;
            }
            StartUnZipFiles();
        }

        private void StartUnZipFiles()
        {
            // Callers ensure the queue is not empty: StartExtract checks Count, and UnzipSuccess
            // finishes instead of calling this when the queue is empty.
            string zipFilePath = unZipTaskQueue.Dequeue();
            RennevexLogger.InfoLog("Start unzip ：" + zipFilePath + " to dir：" + outputDir);
            ExtractorZip(zipFilePath);
        }

        /// <summary>
        /// async void: exceptions thrown before the first await or inside UnzipFail are not
        /// observed by any caller; an extraction failure is reported through UnzipFail.
        /// </summary>
        private async void ExtractorZip(string archivePath)
        {
            try
            {
                await Task.Run(() =>
                {
                    // The format is fixed to 7z whatever the file extension.
                    using (SevenZipExtractor extractor = new SevenZipExtractor(archivePath, InArchiveFormat.SevenZip))
                    {
                        // Runs on the extraction thread. Archives are extracted one at a time, so
                        // only this handler adds to unZipedFileSize. For example, 250 bytes
                        // extracted of 1000 gives 25.
                        extractor.FileExtractionFinished += (sender, e) =>
                        {
                            // 更新全局已解压大小
                            this.unZipedFileSize += e.FileInfo.Size;

                            // 计算总进度
                            double totalProgress = Math.Round((double)this.unZipedFileSize / filesTotalSize * 100, 2);
                            // Progress is computed on the extraction thread and passed to the UI
                            // thread for the callback.
                            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                            {
                                multiUnZipProgressCallback?.Invoke(totalProgress);
                            });
                        };

                        // 解压整个归档
                        extractor.ExtractArchive(outputDir);
                    }
                });

                // 解压成功后的主线程操作
                LauncherApplication.GetInstance().InvokeOnUiThread(() =>
                {
                    // Runs on the UI thread, so the next archive's extraction also starts from the
                    // UI thread.
                    UnzipSuccess(archivePath);
                });
            }
            catch (Exception ex)
            {
                // 解压失败的处理
                UnzipFail(archivePath, ex);
            }
        }

        private void UnzipSuccess(string archivePath)
        {
            RennevexLogger.InfoLog("Unzip Success : " + archivePath);
            // An empty queue means this was the last archive.
            if (unZipTaskQueue.Count == 0)
            {
                InstallGameFinish();
            }
            else
            {
                StartUnZipFiles();
            }
        }

        private void UnzipFail(string archivePath, Exception ex)
        {
            RennevexLogger.ErrorLog("Unzip " + archivePath + " fail, Exception：" + ex.Message);
            // The remaining archives are not extracted; the run ends here with the error.
            IsWorking = false;
            // The error callback goes through the UI thread like the progress and success paths.
            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
            {
                multiUnzipErrorCallback?.Invoke(archivePath, "MultiExtractZip.Error_Unzip");
            });
        }

        /// <summary>
        /// Reached through UnzipSuccess, so the finish callback runs on the UI thread.
        /// </summary>
        private void InstallGameFinish()
        {
            RennevexLogger.InfoLog("Unzip Finish");
            IsWorking = false;
            multiUnZipFinishCallback?.Invoke();
        }
    }
}
