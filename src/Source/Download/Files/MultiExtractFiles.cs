/*
 * Checks an installed game's small files against a JSON manifest by comparing each file's MD5 with
 * the expected value. StartExtract loads the manifest and hands it to a background task. That task
 * splits the list round-robin into maxConcurrency batches and checks each batch on its own task.
 * Batches share a matched-file counter (updated with Interlocked) and a failure list (guarded by a
 * lock), and they poll IsWorking so StopVerify can end them early. Afterwards, the code either
 * fires the finish callback or removes the failed entries from the download database and reports
 * an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Download.Data;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Utils;
using Newtonsoft.Json; // 添加Newtonsoft.Json命名空间
using ThinkingSDK.PC; // 添加ThinkingSDK.PC命名空间的引用

namespace Rennevex.Launcher.Source.Download.Files;

class MultiExtractFiles : ExtractInterface
{
    /// <summary>
    /// Missing or MD5-mismatched entries collected by all batch tasks; written only under
    /// _errorFileLock and cleared at each StartExtract.
    /// </summary>
    private List<MultiFilesInfo> verifyErrorFile = new List<MultiFilesInfo>();
    /// <summary>
    /// Count of files whose MD5 matched; success requires it to equal the manifest's file count.
    /// </summary>
    private int checkedcount;

    // 线程安全的错误文件列表
    private readonly object _errorFileLock = new object();

    public override async void StartExtract(GameVersionInfo gameVersionInfo)
    {
        checkedcount = 0;
        verifyErrorFile.Clear();
        IsWorking = true;

        var jsonFilePath = GameCommon.GetGameJsonFilePath(gameVersionInfo.currentPackageInfo.packageJson);
        var filesFromJson =
            await GameCommon.GetDownloadInfoFromJsonFileAsync(jsonFilePath);
        // A null manifest or an empty file list counts as a failure, so verification never starts
        // with nothing to check.
        if (filesFromJson == null || filesFromJson.smallFilesInfo == null || filesFromJson.smallFilesInfo.Count == 0)
        {
            RennevexLogger.ErrorLog("get filesFromJson:" + jsonFilePath + " fail!!!");
            multiUnzipErrorCallback?.Invoke("MultiExtractFiles", "MultiExtractFiles.Error_DownloadGameJson");
            IsWorking = false;
            return;
        }

        multiUnzipStartCallback?.Invoke();

        // 开启多线程验证
        Task.Run(() => VerifyFilesIntegrity(filesFromJson));
    }

    /// <summary>
    /// 多线程验证文件完整性
    /// </summary>
    private void VerifyFilesIntegrity(MultiFilesDownloadDirInfo filesFromJson)
    {
        try
        {
            int totalFileCount = filesFromJson.smallFilesInfo.Count;
            RennevexLogger.InfoLog($"开始文件验证，总文件数：{totalFileCount}，线程数：{maxConcurrency}");

            // 将文件列表分成maxConcurrency份
            var fileBatches = SplitFileList(filesFromJson.smallFilesInfo, maxConcurrency);
            var tasks = new List<Task>();

            // 为每个批次创建一个任务
            for (int i = 0; i < maxConcurrency; i++)
            {
                int batchIndex = i;
                // Copying i into batchIndex gives each lambda its own index rather than the loop
                // variable's final value.
                tasks.Add(Task.Run(() => VerifyFileBatch(fileBatches[batchIndex], totalFileCount)));
            }

            // 等待所有验证任务完成
            Task.WaitAll(tasks.ToArray());
            
            // 处理验证结果
            ProcessVerificationResult(totalFileCount);
        }
        catch (Exception ex)
        {
            RennevexLogger.ErrorLog("VerifyFilesIntegrity Exception: " + ex.Message);
            IsWorking = false;
            // Exceptions from splitting, from any batch task (wrapped in an AggregateException by
            // WaitAll) or from result handling all end up here.
            HandleVerificationError("MultiExtractFiles.Error_VerifyUnknow");
        }
    }

    /// <summary>
    /// 将文件列表分成指定份数
    /// </summary>
    private List<List<MultiFilesInfo>> SplitFileList(List<MultiFilesInfo> fileList, int batchCount)
    {
        var batches = new List<List<MultiFilesInfo>>();
        
        // 初始化批次列表
        for (int i = 0; i < batchCount; i++)
        {
            batches.Add(new List<MultiFilesInfo>());
        }
        
        // 平均分配文件到各个批次
        for (int i = 0; i < fileList.Count; i++)
        {
            // Round-robin: with 7 files and 3 batches, batch 0 gets files 0, 3 and 6, batch 1 gets
            // 1 and 4, and batch 2 gets 2 and 5.
            batches[i % batchCount].Add(fileList[i]);
        }
        
        return batches;
    }

    /// <summary>
    /// 验证文件批次
    /// </summary>
    private void VerifyFileBatch(List<MultiFilesInfo> fileBatch, int totalFileCount)
    {
        foreach (var file in fileBatch)
        {
            // Checked before each file, so StopVerify takes effect between files and leaves
            // checkedcount short of the total.
            if (!IsWorking) break; // 如果停止验证，退出循环

            // No separator is inserted between the install directory and dest.
            string filePath = GameCommon.GetGameExeInstallDirByDefault() + file.dest;
            
            if (File.Exists(filePath))
            {
                if (FileUtil.GetFileMD5(filePath).Equals(file.md5))
                {
                    int currentCount = Interlocked.Increment(ref checkedcount);
                    
                    // 更新进度（减少回调频率，避免过度刷新UI）
                    if (currentCount % 10 == 0 || currentCount == totalFileCount)
                    {
                        double progress = (double)currentCount / totalFileCount;
                        LauncherApplication.GetInstance().InvokeOnUiThread(() => 
                            multiUnZipProgressCallback?.Invoke(Math.Round(progress * 100, 2)));
                    }
                }
                else
                {
                    RennevexLogger.ErrorLog("文件MD5不匹配，文件路径：" + filePath + "，期望MD5：" + file.md5);
                    lock (_errorFileLock)
                    {
                        verifyErrorFile.Add(file);
                    }
                }
            }
            else
            {
                RennevexLogger.ErrorLog("文件缺失，文件路径：" + filePath);
                lock (_errorFileLock)
                {
                    verifyErrorFile.Add(file);
                }
            }
        }
    }

    /// <summary>
    /// 处理验证结果
    /// </summary>
    private void ProcessVerificationResult(int totalFileCount)
    {
        IsWorking = false;

        if (verifyErrorFile.Count > 0)
        {
            using (var dbContext =
                   new DownloadDbContext(GameCommon.GetDbFilePath(GamePlugin.GetInstance().GetGameVersionInfo()
                       .currentPackageInfo.packageJson)))
            {
                dbContext.Database.EnsureCreated();
                // Deletes the download records that match the failed entries before
                // Error_IllegalFiles is reported.
                dbContext.RemoveRange(verifyErrorFile);
                dbContext.SaveChanges();
            }

            HandleVerificationError("MultiExtractFiles.Error_IllegalFiles");
        }
        else if (checkedcount == totalFileCount)
        {
            // 验证成功
            LauncherApplication.GetInstance().InvokeOnUiThread(() => multiUnZipFinishCallback?.Invoke());
        }
        else
        {
            // 验证未完成或其他错误
            HandleVerificationError("MultiExtractFiles.Error_VerifyUnknow");
        }
    }

    /// <summary>
    /// 处理验证错误
    /// </summary>
    private void HandleVerificationError(string errorMsg)
    {
        // Runs on the UI thread and sends an analytics event with the first failed file's dest and
        // the failure count. It then passes that dest, or "MultiExtractFiles" when there are no
        // failures, to the error callback.
        LauncherApplication.GetInstance().InvokeOnUiThread(() =>
        {
            ThinkingPCSDKManager.getInstance().TrackEvent(TrackEvent.EVENT_Exception, new()
            {
                { TrackEvent.EVENT_Result_Msg, errorMsg },
                { TrackEvent.Exception_Location, $"VerifyFilesIntegrity-{(verifyErrorFile.Count > 0 ? verifyErrorFile[0].dest : "")}，Count:{verifyErrorFile.Count}" }
            });
            multiUnzipErrorCallback?.Invoke(verifyErrorFile.Count > 0 ? verifyErrorFile[0].dest : "MultiExtractFiles", errorMsg);
        });
    }

    public void StopVerify()
    {
        IsWorking = false;
    }

    public override void StopExtract()
    {
    }
}
