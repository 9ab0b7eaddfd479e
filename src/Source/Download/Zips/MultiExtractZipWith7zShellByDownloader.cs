/*
 * Unpacks a game package split into several 7z parts, where the work can begin while parts are
 * still downloading. AddExtractUrl starts a background task per finished part, and StartExtract
 * walks every part of the package in order. Both paths take the same one-slot semaphore and
 * consult the record file of unpacked archives, so each part is unpacked only once and never
 * concurrently. ExtractArchive runs 7z.exe and appends to the record on success. The finish path
 * deletes the archives and the record, while the error path resets IsWorking and reports the
 * failure on the UI thread. StopExtract cancels the token that both paths check.
 */
using System.Diagnostics;
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;
using ThinkingSDK.PC;

namespace Rennevex.Launcher.Source.Download.Zips
{
    /// <summary>
    /// Unpacks the package's 7z parts with the 7-Zip command line into the game install folder.
    /// MultiZipsDownloaderToExtract hands over each part as soon as it is downloaded
    /// (AddExtractUrl); StartExtract then unpacks whatever is left and reports the finish. Parts
    /// already unpacked are kept in a record file, so a restart does not download or unpack them
    /// again.
    /// </summary>
    internal class MultiExtractZipWith7zShellByDownloader : ExtractInterface
    {
        /// <summary>
        /// Single shared instance, created on the first GetInstance call.
        /// </summary>
        private static MultiExtractZipWith7zShellByDownloader _instance;
        /// <summary>
        /// Used as the prefix of the exception location sent with tracking events.
        /// </summary>
        private const string ERROR_TAG = "MultiExtractZipError";

        // One 7-Zip process at a time, shared by AddExtractUrl and StartExtract.
        private readonly SemaphoreSlim extractLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards reads, appends and the final delete of the record file, which run on several
        /// background tasks.
        /// </summary>
        private readonly object recordLock = new object();
        /// <summary>
        /// Replaced at each StartExtract. AddExtractUrl captures the current token when it is
        /// called, so a StopExtract cancels every part queued up to that point.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public static MultiExtractZipWith7zShellByDownloader GetInstance()
        {
            if (_instance == null)
            {
                _instance = new MultiExtractZipWith7zShellByDownloader();
            }
            return _instance;
        }

        private MultiExtractZipWith7zShellByDownloader()
        {
        }

        private static string GetRecordFilePath()
        {
            // The record holds one local archive path per line.
            return Path.Combine(AppDir.GetAppCacheDir(), "extracted_files_record.txt");
        }

        /// <summary>
        /// 加载已解压文件记录: the local archive paths already unpacked.
        /// </summary>
        public HashSet<string> LoadExtractedFilesRecord()
        {
            // If reading fails, the error is logged and an empty set is returned, so every part
            // counts as not yet unpacked.
            var extracted = new HashSet<string>();
            try
            {
                lock (recordLock)
                {
                    if (File.Exists(GetRecordFilePath()))
                    {
                        foreach (string line in File.ReadAllLines(GetRecordFilePath()))
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                extracted.Add(line.Trim());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("LoadExtractedFilesRecord error : " + e.Message);
            }
            return extracted;
        }

        private void RecordExtractedFile(string archivePath)
        {
            lock (recordLock)
            {
                // The cache folder is created first because AppendAllLines does not create missing
                // directories.
                Directory.CreateDirectory(AppDir.GetAppCacheDir());
                File.AppendAllLines(GetRecordFilePath(), new[] { archivePath });
            }
        }

        /// <summary>
        /// 下载完一个分包立刻解压. A part that fails here stays out of the record, and StartExtract
        /// tries it again and reports the error.
        /// </summary>
        public void AddExtractUrl(string url)
        {
            // The record stores these local paths, so the lookup here matches the entries written
            // by ExtractArchive.
            string archivePath = GameCommon.GetGameDownloadRealFilePath(url);
            var token = cancellationTokenSource.Token;
            Task.Run(async () =>
            {
                await extractLock.WaitAsync();
                try
                {
                    // The task skips the part if a stop was requested, if the file is not on disk
                    // yet, or if the part is already recorded.
                    if (!token.IsCancellationRequested && File.Exists(archivePath) && !LoadExtractedFilesRecord().Contains(archivePath))
                    {
                        ExtractArchive(archivePath);
                    }
                }
                catch (Exception ex)
                {
                    RennevexLogger.ErrorLog("AddExtractUrl extract fail : " + archivePath + " , " + ex.Message);
                }
                finally
                {
                    extractLock.Release();
                }
            });
        }

        public override void StartExtract(GameVersionInfo gameVersionInfo)
        {
            // A second call while a run is in progress is ignored.
            if (IsWorking)
            {
                return;
            }
            IsWorking = true;
            // A fresh source means an earlier StopExtract does not cancel this run.
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // This callback runs on the calling thread, while the later callbacks go through
            // InvokeOnUiThread.
            multiUnzipStartCallback?.Invoke();

            List<string> packageUrls = gameVersionInfo.currentPackageInfo.packageUrls;
            long filesTotalSize = gameVersionInfo.currentPackageInfo.packageSize;
            Task.Run(async () =>
            {
                long unZipedFileSize = 0;
                foreach (string url in packageUrls)
                {
                    string archivePath = GameCommon.GetGameDownloadRealFilePath(url);
                    // The lock is taken once per part, so pending AddExtractUrl tasks can run
                    // between parts.
                    await extractLock.WaitAsync();
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            RennevexLogger.InfoLog("StartExtract stopped");
                            // Stopping exits without the finish callback. IsWorking was already
                            // cleared by StopExtract.
                            return;
                        }
                        // Recorded parts skip extraction but still add their size to the progress
                        // below.
                        if (!LoadExtractedFilesRecord().Contains(archivePath))
                        {
                            if (!File.Exists(archivePath))
                            {
                                RennevexLogger.ErrorLog("解压文件不存在，无法解压：" + archivePath);
                                NotifyExtractError(archivePath, "ZlibHelper.ExeError");
                                // A missing part ends the whole run with an error, and later parts
                                // are not attempted.
                                return;
                            }
                            ExtractArchive(archivePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        RennevexLogger.ErrorLog("解压失败：" + archivePath + "，错误：" + ex.Message);
                        NotifyExtractError(archivePath, "MultiExtractZip.Error_Unzip");
                        return;
                    }
                    finally
                    {
                        extractLock.Release();
                    }

                    unZipedFileSize += GameCommon.GetGameZipSizeFromUrl(url);
                    // Example: with a total of 300 and three parts of 100, the first part gives
                    // Round(100 * 100 / 300, 2) = 33.33. The result is capped at 100, and a total
                    // of 0 reports 100 straight away.
                    double progress = filesTotalSize > 0 ? Math.Min(100, Math.Round(unZipedFileSize * 100d / filesTotalSize, 2)) : 100;
                    LauncherApplication.GetInstance().InvokeOnUiThread(() => multiUnZipProgressCallback?.Invoke(progress));
                }
                // Reached only after every part was unpacked or already recorded.
                NotifyExtractFinish(packageUrls);
            });
        }

        /// <summary>
        /// Runs "7z x" for one archive into the install folder and records it; throws when 7-Zip
        /// does not end with exit code 0.
        /// </summary>
        private void ExtractArchive(string archivePath)
        {
            string outputDir = GameCommon.GetGameExeInstallDirByDefault();
            Directory.CreateDirectory(outputDir);
            // 7z.exe is taken from an x64 or x86 subfolder of the startup folder, chosen by the
            // process bitness.
            string sevenZip = Path.Combine(Application.StartupPath, LauncherUtils.is64BitProcess() ? "x64" : "x86", "7z.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = sevenZip,
                Arguments = $"x \"{archivePath}\" -o\"{outputDir}\" -y -bso0 -bsp0",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            RennevexLogger.InfoLog("开始解压文件：" + archivePath);
            using (Process process = Process.Start(startInfo))
            {
                // Reading stderr to the end before WaitForExit keeps a full pipe from blocking
                // 7-Zip.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new IOException($"7z exit code {process.ExitCode}: {error.Trim()}");
                }
            }
            // The part is recorded only after a zero exit code, so a failed part is tried again
            // later.
            RecordExtractedFile(archivePath);
            RennevexLogger.InfoLog("解压成功：" + archivePath);
        }

        /// <summary>
        /// All parts are unpacked: the archives and the record are no longer needed.
        /// </summary>
        private void NotifyExtractFinish(List<string> packageUrls)
        {
            foreach (string url in packageUrls)
            {
                FileUtil.RemoveFile(GameCommon.GetGameDownloadRealFilePath(url));
            }
            lock (recordLock)
            {
                // The record is deleted under the lock, so the next install starts with an empty
                // record.
                FileUtil.RemoveFile(GetRecordFilePath());
            }
            IsWorking = false;
            LauncherApplication.GetInstance().InvokeOnUiThread(() => multiUnZipFinishCallback?.Invoke());
        }

        private void NotifyExtractError(string fileName, string msg)
        {
            // Clearing IsWorking lets StartExtract be called again after an error.
            IsWorking = false;
            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
            {
                multiUnzipErrorCallback?.Invoke(fileName, msg);
                ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, new Dictionary<string, object>
                {
                    { TrackEvent.EVENT_Result_Msg, msg },
                    { TrackEvent.Exception_Location, $"{ERROR_TAG}-{fileName}" },
                });
            });
        }

        public override void StopExtract()
        {
            // Cancellation is checked before each part, so a part that is already unpacking runs
            // to its end.
            cancellationTokenSource.Cancel();
            IsWorking = false;
        }
    }
}
