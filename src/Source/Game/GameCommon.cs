/*
 * Static helpers that find the game's install directory, build download, temp, JSON and database
 * paths from URLs, read size numbers embedded in package file names, and save install state. State
 * lives in two stores: the registry, under a key named by the manifest's projectgroupname entry,
 * and the AppSettings singleton, saved after each setter. GetGameExeInstallDirByDefault resolves
 * the install directory by trying settings, then the registry, then a folder under the startup
 * path, and most path helpers build on it. Methods with try/catch log the error and return an
 * empty string, false or null instead of throwing.
 */
using System.Collections.Generic;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Download.Files;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rennevex.Launcher.Source.Game
{
    internal class GameCommon
    {
        // 本地游戏exe下载的版本，用于对比服务器是否更新
        public static string GetGameInstallVersion()
        {
            // Returns the value stored by RecordInstallVersion under game_exe_install_version; an
            // empty string covers both a missing value and a failed read, and the two cannot be
            // told apart.
            try
            {
                return Regeditmgr.ReadValue(SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], "game_exe_install_version", "");
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("GetGameInstallVersion Exception: " + e.Message);
                return "";
            }
        }

        /**
         * 游戏下载完以后记录安装的游戏版本
         * @param gameVersion
         */
        public static bool RecordInstallVersion(string gameVersion)
        {
            // Writes the same registry key and name that GetGameInstallVersion reads; returns
            // false rather than throwing when the write or manifest lookup fails.
            try
            {
                Regeditmgr.SetValue(SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], "game_exe_install_version", gameVersion);
                return true;
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("RecordInstallVersion Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 记录安装路径
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool RecordInstallPath(string dir)
        {
            // The registry value written here is the second fallback in
            // GetGameExeInstallDirByDefault and is what GetGameExeInstalledDir returns.
            try
            {
                Regeditmgr.SetValue(SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], "game_exe_install_dir", dir);
                return true;
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("RecordInstallPath Exception: " + e.Message);
                return false;
            }
        }

        public static string GetGameVersionInSettingFile()
        {
            // Reads the settings copy of the version, written by UpdateGameVersionInCache and
            // reset to empty by ClearDownloadGameSettingCache; it is separate from the registry
            // value of GetGameInstallVersion.
            return AppSettings.Instance.GameExeVersion;
        }

        //下载的默认地址
        public static string GetGameExeDefaultInstallDir()
        {
            // Combines the launcher's startup folder with the manifest's gameExeDir entry; this is
            // the last fallback for the install directory.
            return Path.Combine(Application.StartupPath, SettingConfigManager.GetInstance().GetManifest()["gameExeDir"]);
        }

        // 获取安装的目录
        public static string GetGameExeInstalledDir()
        {
            // Unlike GetGameExeInstallDirByDefault, this returns only the registry value, so it is
            // empty when RecordInstallPath never succeeded.
            return Regeditmgr.ReadValue(SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], "game_exe_install_dir", "");
        }

        // 游戏下载目录，有两个地方会缓存这个目录，优先从 settings.ini 缓存获取
        public static string GetGameExeInstallDirByDefault()
        {
            // First choice is the path saved by UpdateGameDirPathInCache; a null or empty value
            // falls through to the registry.
            var gameExePath = AppSettings.Instance.GameExePath;
            if (string.IsNullOrEmpty(gameExePath))
            {
                gameExePath = Regeditmgr.ReadValue(SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], "game_exe_install_dir", "");
            }

            // With neither store set, the default folder under the startup path is used, so a
            // missing install record still yields a directory.
            if (string.IsNullOrEmpty(gameExePath))
            {
                gameExePath = GetGameExeDefaultInstallDir();
            }

            return gameExePath;
        }

        // 游戏下载目录，有两个地方会缓存这个目录，下载 game.exe 或者修改 game.exe 会缓存在 settings.ini，如果在注册表中存在，说明安装过游戏
        public static void UpdateGameDirPathInCache(string exeDirPath)
        {
            // Each Update...InCache method sets one AppSettings field and saves at once, so a
            // sequence of these calls writes the settings after every step.
            AppSettings.Instance.GameExePath = exeDirPath;
            AppSettings.Instance.Save();
        }

        // 游戏版本 1.0.0 这个版本是游戏编译的版本
        public static void UpdateGameVersionInCache(string gameVersion)
        {
            AppSettings.Instance.GameExeVersion = gameVersion;
            AppSettings.Instance.Save();
        }

        // 下载状态
        public static void UpdateGameStatusInCache(int status)
        {
            AppSettings.Instance.GameInstallStatus = status;
            AppSettings.Instance.Save();
        }

        // 下载的文件总的大小
        public static void UpdateGameSizeInCache(long size)
        {
            AppSettings.Instance.GameZipsTotalSize = size;
            AppSettings.Instance.Save();
        }

        /// <summary>
        /// 玩家下载类型，安装还是更新
        /// </summary>
        /// <param name="type"></param>
        public static void UpdateGameUpdateTypeInCache(int type)
        {
            AppSettings.Instance.GameUpdateType = type;
            AppSettings.Instance.Save();
        }

        /// <summary>
        /// 下载类型 0为自动，1为手动
        /// </summary>
        /// <param name="type"></param>
        public static void UpdateGameDownloadTypeInCache(int type)
        {
            AppSettings.Instance.GameDownloadType = type;
            AppSettings.Instance.Save();
        }

        /// <summary>
        /// 下载临时文件路径
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetGameDownloadTempFilePath(string url)
        {
            try
            {
                var realFilePath = GetGameDownloadRealFilePath(url);
                if (string.IsNullOrEmpty(realFilePath))
                {
                    return string.Empty;
                }

                //拼接.tmp
                return new StringBuilder(realFilePath).Append(".tmp").ToString();
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("GetGameDownloadTempFilePath error: " + e.Message + " url=" + url);
                return string.Empty;
            }
        }


        /// <summary>
        /// 获取游戏zip下载的总size值
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static long ComputerDownloadZipFileSize(string url)
        {
            // Reports how many bytes are on disk for this URL: the finished file if present and
            // non-empty, else the partial .tmp file, else 0.
            long fileSize = 0;

            // 拼接文件名和目录，路径
            var gameExeInstallDir = GetGameExeInstallDirByDefault();

            // 先判断文件是否存在，文件存在则返回
            var realZipFileInfo = new FileInfo(Path.Combine(gameExeInstallDir, GetGameDownloadRealFilePath(url)));
            if (realZipFileInfo.Exists && realZipFileInfo.Length > 0)
            {
                fileSize += realZipFileInfo.Length;
                return fileSize;
            }

            // 文件不存在，则临时下载文件存在，则返回对应的长度
            var tempZipFileInfo = new FileInfo(Path.Combine(gameExeInstallDir, GetGameDownloadTempFilePath(url)));
            if (tempZipFileInfo.Exists && tempZipFileInfo.Length > 0)
            {
                fileSize += tempZipFileInfo.Length;
                return fileSize;
            }

            return fileSize;
        }

        /// <summary>
        /// 根据 文件名匹配 url
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="urls"></param>
        /// <returns></returns>
        public static string? GetUrlFromFilePath(string filepath, List<string> urls)
        {
            // Matching is a plain substring test in list order, so the first URL containing the
            // name wins; an empty name matches the first URL, and null means no match.
            var fileName = Path.GetFileName(filepath);
            foreach (string url in urls)
            {
                if (url.Contains(fileName))
                {
                    return url;
                }
            }

            return null;
        }

        //根据下载链接的动态文件名
        public static string GetGameDownloadRealFilePath(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return string.Empty;
                }

                Uri uri = new Uri(url);
                var fileName = Path.GetFileName(uri.LocalPath);
                // A URL whose path ends in a slash has no file name and yields an empty string.
                if (string.IsNullOrEmpty(fileName))
                {
                    return string.Empty;
                }

                //拼接下载的文件路径
                return Path.Combine(GetGameExeInstallDirByDefault(), fileName);
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("GetFileNameFromUrl error: " + e.Message + " url=" + url);
                return string.Empty;
            }
        }

        /// <summary>
        /// 通过包名获取包解压的长度
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static long GetGameZipUnPackSizeFromPath(string path)
        {
            // Reads the digits after origin_ in the file name, e.g. pkg_origin_2048_size_512.zip
            // gives 2048; no match gives 0. A digit run too large for a long makes Convert.ToInt64
            // throw, uncaught here.
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            Match match = Regex.Match(fileName, @"origin_(\d+)");

            if (match.Success)
            {
                return Convert.ToInt64(match.Groups[1].Value);
            }

            return 0;
        }

        /// <summary>
        /// 通过url获取包解压的长度
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static long GetGameZipUnPackSizeFromUrl(string url)
        {
            // No try/catch: a URL the Uri constructor rejects throws to the caller. The file name
            // is only checked for emptiness; origin_ is then matched against the whole URL, so
            // digits in the host, path or query can match.
            Uri uri = new Uri(url);
            string fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            Match match = Regex.Match(url, @"origin_(\d+)");

            if (match.Success)
            {
                return Convert.ToInt64(match.Groups[1].Value);
            }

            return 0;
        }


        /// <summary>
        /// 通过包名结合长度正则匹配文件长度
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static long GetGameZipSizeFromUrl(string url)
        {
            Uri uri = new Uri(url);
            string fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            // Same scheme as the origin_ helpers but for size_, matched on the file name only:
            // pkg_origin_2048_size_512.zip gives 512.
            Match match = Regex.Match(fileName, @"size_(\d+)");

            if (match.Success)
            {
                return Convert.ToInt64(match.Groups[1].Value);
            }

            return 0;
        }

        /// <summary>
        /// 游戏的真实总长度
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static long GetGameRealTotalSizeFromUrl(string url)
        {
            Uri uri = new Uri(url);
            string fileName = Path.GetFileName(uri.LocalPath);
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            // Like GetGameZipUnPackSizeFromUrl, this matches total_ against the full URL rather
            // than the extracted file name.
            Match match = Regex.Match(url, @"total_(\d+)");

            if (match.Success)
            {
                return Convert.ToInt64(match.Groups[1].Value);
            }

            return 0;
        }

        /// <summary>
        /// 获取游戏 exe 的 exe 文件目录
        /// </summary>
        /// <returns></returns>
        public static string GetGameExeFilePath()
        {
            // 拼接文件名和目录
            return Path.Combine(GetGameExeInstallDirByDefault(), SettingConfigManager.GetInstance().GetManifest()["gameExeFile"]);
        }

        /// <summary>
        /// Returns null both when reading or parsing fails, after logging, and when the file holds
        /// the JSON literal null.
        /// </summary>
        public static async Task<MultiFilesDownloadDirInfo> GetDownloadInfoFromJsonFileAsync(string jsonStringFilePath)
        {
            try
            {
                // 使用 File.ReadAllTextAsync 异步读取文件中的所有内容
                string content = await File.ReadAllTextAsync(jsonStringFilePath);

                // 使用 Newtonsoft.Json 反序列化 JSON 内容
                return JsonConvert.DeserializeObject<MultiFilesDownloadDirInfo>(content);
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("GetDownloadInfoFromJsonFileAsync error: " + e.Message);
                return null;
            }
        }


        /// <summary>
        /// The JSON is placed in the launcher's download folder under the URL's file name, query
        /// excluded.
        /// </summary>
        public static string GetGameJsonFilePath(string jsonUrl)
        {
            //下载到最终的目录
            return Path.Combine(AppDir.GetAppDownloadDir(), Path.GetFileName(new Uri(jsonUrl).LocalPath));
        }

        public static string GetDbFilePath(string gameFileJsonUrl)
        {
            // Replace removes every .json occurrence, so files.json becomes files and the database
            // path is files.db in the cache folder.
            var fileName = Path.GetFileName(new Uri(gameFileJsonUrl).LocalPath).Replace(".json", "");
            //下载到最终的目录
            return Path.Combine(AppDir.GetAppCacheDir(), fileName + ".db");
        }

        public static void ClearDownloadGameSettingCache()
        {
            // Resets the download-related settings with a single save; GameExePath is not touched,
            // so the chosen install directory survives the reset.
            AppSettings.Instance.GameExeVersion = "";
            AppSettings.Instance.GameInstallStatus = GameInstallStatus.NotInstalled;
            AppSettings.Instance.GameZipsTotalSize = 0;
            AppSettings.Instance.GameUpdateType = (int)GameUpdateType.FullPackage;
            AppSettings.Instance.GameDownloadType = 0;

            AppSettings.Instance.Save();
        }
    }
}
