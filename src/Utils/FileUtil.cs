/*
 * File-system helpers for the launcher: MD5 hashes, logged file deletion, free-space queries on a
 * path's drive, reading the game version marker, and three ways to remove a directory tree.
 * Several helpers catch errors, log them through RennevexLogger and return a flag, sentinel number
 * or message string. GetFileMD5, DeleteDirectoryOptimized and DeleteDirectoryStreaming let
 * exceptions reach the caller. DeleteDirectoryOptimized deletes files in parallel batches first
 * and then calls DeleteDirectoryWithRetry for each subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Source.Utils;

namespace Rennevex.Launcher.Utils
{
    internal static class FileUtil
    {
        /// <summary>
        /// Returns lowercase hex without dashes, 32 characters for MD5; bytes AB 01 would become
        /// "AB-01" and then "ab01". A missing or locked file throws.
        /// </summary>
        public static string GetFileMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        public static string GetAppDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static bool RemoveFile(string filePath)
        {
            // A file that is already gone counts as removed.
            if (!File.Exists(filePath))
                return true;

            try
            {
                File.Delete(filePath);
                RennevexLogger.InfoLog("RemoveFile delete file : " + filePath);
                return true;
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("RemoveFile delete file error : " + ex.Message);
                return false;
            }
        }

        public static bool RemoveFilesBySuffix(string dir, string fileSuffix)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    RennevexLogger.WarningLog("RemoveFilesBySuffix error : dir not exist " + dir);
                    return false;
                }

                // Only the top folder is searched, and the suffix match ignores case, so ".zip"
                // also matches "A.ZIP", and a suffix without the dot such as "zip" would also
                // match "bzip".
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    if (f.EndsWith(fileSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            File.Delete(f);
                            RennevexLogger.InfoLog("RemoveFilesBySuffix delete file : " + f);
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be deleted is logged and skipped; the method
                            // still returns true.
                            RennevexLogger.ErrorLog("RemoveFilesBySuffix delete file error : " + ex.Message);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("RemoveFilesBySuffix error : " + ex.Message);
                return false;
            }
        }


        public static string GetAppDataDirPath(string dirName)
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, dirName);
        }

        /// <summary>
        /// Returns the free bytes on the drive holding dirPath, -2 when that drive is not ready,
        /// and 0 on any exception, such as a relative path whose root is empty.
        /// </summary>
        public static long ComputerDirRootRoomSize(string dirPath)
        {
            try
            {
                var driveInfo = new DriveInfo(Path.GetPathRoot(dirPath));
                if (!driveInfo.IsReady)
                {
                    return -2;
                }
                return driveInfo.AvailableFreeSpace;

            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog($"获取磁盘空间信息失败: {ex.Message}", "");
                return 0;
            }
        }
        /// <summary>
        /// The version marker written into the install folder once the game is installed.
        /// </summary>
        public const string GameVersionFileName = "reverse1999_version.ini";

        public static string ReadGameVerionInGameExeDir(string dir)
        {
            try
            {
                var versionFile = Path.Combine(dir, GameVersionFileName);
                if (!File.Exists(versionFile))
                {
                    RennevexLogger.WarningLog("ReadGameVerionInGameExeDir version.txt not exist in dir: " + dir);
                    return "";
                }
                // The whole file is taken as the version text, with surrounding whitespace and
                // newlines trimmed; it is not parsed as INI.
                return File.ReadAllText(versionFile).Trim();

            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("ReadGameVerionInGameExeDir Exception: " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Unlike ComputerDirRootRoomSize, the folder itself must exist, and failures come back as
        /// Chinese message strings in place of a size, so callers receive text either way.
        /// </summary>
        public static string ComputerDirRoomSize(string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    return "路径不存在";
                }

                var driveInfo = new DriveInfo(Path.GetPathRoot(dirPath));

                if (!driveInfo.IsReady)
                {
                    return "驱动器未就绪";
                }

                return LauncherUtils.ConvertBytesToReadable(driveInfo.AvailableFreeSpace);
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog($"获取磁盘空间信息失败: {ex.Message}", "");
                return "获取磁盘空间信息失败";
            }
        }

        public class DeleteProgress
        {
            public string CurrentItem { get; set; }
            public int TotalItems { get; set; }
            public bool IsDirectory { get; set; }
            /// <summary>
            /// Percentage from 0 to 100, rounded to two decimals.
            /// </summary>
            public double Processed { get; set; }
        }

        /// <summary>
        /// Throws DirectoryNotFoundException for a missing folder; progress must not be null, since
        /// it is called directly.
        /// </summary>
        public static async Task DeleteDirectoryOptimized(string path, IProgress<DeleteProgress> progress)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException($"Directory not found: {path}");
            }
            // Enumeration runs on the thread pool. A folder is always found before its subfolders,
            // so reversing the list puts children ahead of their parents for the removal pass.
            var entries = await Task.Run(() => new
            {
                Files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList(),
                Directories = Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).Reverse().ToList()
            });

            List<string> allFiles = entries.Files;
            List<string> allDirs = entries.Directories;
            // The extra one counts the root folder; 250 files in 4 subfolders give 255 items, and
            // after the first batch of 100 the report shows 39.22.
            int totalItems = allFiles.Count + allDirs.Count + 1;
            RennevexLogger.DebugLogAsyn($"totalItems : {totalItems}");
            int deleteItems = 0;
            foreach (var subList in EnumerableExtensions.Batch(allFiles, 100))
            {
                // Files in a batch are removed in parallel, so the counter is raised with
                // Interlocked; an exception from any file surfaces as an AggregateException, and
                // files already missing are not counted.
                Parallel.ForEach(subList, file =>
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        Interlocked.Increment(ref deleteItems);
                    }
                });

                progress.Report(new DeleteProgress
                {
                    Processed = Math.Round((deleteItems * 100.0) / totalItems, 2),
                    TotalItems = totalItems,
                    CurrentItem = $"已批量删除{deleteItems}个文件"
                });

            }
            // DeleteDirectoryWithRetry logs errors rather than throwing, so the count rises even
            // for a folder left behind; the non-recursive Directory.Delete below then throws if
            // anything remains.
            foreach (var dir in allDirs)
            {
                DeleteDirectoryWithRetry(dir);
                deleteItems++;
                progress.Report(new DeleteProgress
                {
                    Processed = Math.Round((deleteItems * 100.0) / totalItems, 2),
                    TotalItems = totalItems,
                    CurrentItem = Path.GetFileName(dir)
                });
            }

            Directory.Delete(path);
            // The last report is fixed at 100 even when missing files kept the count below the
            // total.
            progress.Report(new DeleteProgress
            {
                Processed = 100,
                TotalItems = totalItems
            });
        }

        /// <summary>
        /// Deferred, so nothing runs until enumerated; 250 items with size 100 give lists of 100,
        /// 100 and 50, an empty source gives none, and each list is new so callers may keep it. A
        /// size of 0 never fills, so all items come back in one list.
        /// </summary>
        public static IEnumerable<List<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            List<T> list = null;
            foreach (T item in source)
            {
                if (list == null)
                    list = new List<T>(size);

                list.Add(item);
                if (list.Count == size)
                {
                    yield return list;
                    list = null;
                }
            }
            if (list != null && list.Count > 0)
                yield return list;
        }
        /// <summary>
        /// Returns true when the file is absent or deleted, and false for a blank path, a
        /// non-retryable error, or after maxRetries failed attempts; with maxRetries of 0 or less,
        /// an existing file gives false at once.
        /// </summary>
        public static bool DeleteFileWithRetry(string path, int maxRetries = 3, int retryInterval = 100)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                RennevexLogger.ErrorLog($"DeleteFileWithRetry: path is none");
                return false;
            }
            if (!File.Exists(path))
            {
                RennevexLogger.ErrorLog($"DeleteFileWithRetry: !File.Exists: {path}");
                return true; // 文件不存在，无需删除
            }

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    //删除只读属性
                    var info = new FileInfo(path);
                    // File.Delete refuses read-only files, so the flag is cleared first.
                    if (info.IsReadOnly)
                    {
                        info.IsReadOnly = false;
                    }
                    // If the file still exists after Delete, for instance while another handle
                    // keeps it open, the loop tries again without waiting.
                    File.Delete(path);
                    // 删除成功后验证文件是否真的被删除
                    if (!File.Exists(path))
                    {
                        RennevexLogger.InfoLog($"DeleteFileWithRetry: success: {path}，retry: {i}");
                        return true; // 成功删除
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    RennevexLogger.ErrorLog($"DeleteFileWithRetry: 权限不足，无法删除文件: {path}，错误: {ex.Message}");
                    return false; // 权限问题无法通过重试解决，直接返回
                }
                catch (PathTooLongException ex)
                {
                    RennevexLogger.ErrorLog($"DeleteFileWithRetry: 文件路径太长，无法删除: {path}，错误: {ex.Message}");
                    return false; // 路径问题无法通过重试解决
                }
                catch (DirectoryNotFoundException ex)
                {
                    RennevexLogger.ErrorLog($"DeleteFileWithRetry: 目录不存在，无法删除文件: {path}，错误: {ex.Message}");
                    return false; // 目录不存在，不需要重试
                }
                catch (ArgumentException ex)
                {
                    RennevexLogger.ErrorLog($"DeleteFileWithRetry: 参数错误，无法删除文件: {path}，错误: {ex.Message}");
                    return false; // 参数问题无法通过重试解决
                }
                catch (Exception ex)
                {
                    RennevexLogger.InfoLog($"DeleteFileWithRetry: 尝试删除文件失败，将重试: {path}，错误: {ex.Message}，重试次数: {i + 1}/{maxRetries}");
                    // The wait doubles each time: with the defaults it is 100, 200 and 400 ms.
                    Thread.Sleep((int)(retryInterval * Math.Pow(2, i)));
                }
            }

            RennevexLogger.ErrorLog($"DeleteFileWithRetry: retry finish，can not delete: {path}");
            return false;
        }

        /// <summary>
        /// Never throws and returns nothing, so callers cannot tell whether the folder is gone. A
        /// missing folder makes each attempt do nothing, and after an error it waits 100 ms and
        /// starts over. Nested folders are handled by calling itself with the default three
        /// attempts, and read-only files are not cleared here.
        /// </summary>
        public static void DeleteDirectoryWithRetry(string path, int maxRetries = 3)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        Directory.EnumerateFileSystemEntries(path).ToList().ForEach(p =>
                        {
                            if (File.Exists(p))
                            {
                                File.Delete(p);
                            }
                            else
                            {
                                DeleteDirectoryWithRetry(p);
                            }
                        });
                        Directory.Delete(path);
                        break;
                        
                    }
                }
                catch (Exception ex)
                {
                    RennevexLogger.InfoLog("DeleteDirectoryWithRetry--" + path + " Exception : " + ex.Message);
                    Thread.Sleep(100);
                }

            }
        }

        /// <summary>
        /// Files are deleted while the enumeration is still running, and Task.Yield lets other work
        /// run between files; the recursive Directory.Delete then removes the remaining empty
        /// folders, and errors reach the caller.
        /// </summary>
        public static async Task DeleteDirectoryStreaming(string path)
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
                await Task.Yield();
            }
            Directory.Delete(path, true);
        }
    }
}
