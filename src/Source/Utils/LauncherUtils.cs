/*
 * Static helpers with no state shared between them. They cover version comparison, per-user
 * autostart through the Windows Run registry key, readable size, speed and time text, and image
 * loading from bytes. Others map video URLs to local files and file names to web asset paths, open
 * a browser, and sort exceptions into ExceptionCode values by their message text.
 * EnumerableExtensions adds Batch, which splits a string sequence into lists of a fixed size.
 */
using Rennevex.Common.Source.Common;
using Rennevex.Common.Util;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rennevex.Launcher.Properties;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Linq;
using Rennevex.Launcher.Constants;
using System.Windows.Forms;
using Rennevex.Launcher.App;

namespace Rennevex.Launcher.Source.Utils
{
    static class EnumerableExtensions
    {
        /// <summary>
        /// Lazy: nothing runs until the result is enumerated. With batch size 2 and items a, b, c,
        /// d, e it yields [a, b], [c, d], then the partial [e]. A negative size makes the List
        /// constructor throw on the first enumeration, and a size of 0 yields one item per batch.
        /// </summary>
        public static IEnumerable<IEnumerable<string>> Batch(this IEnumerable<string> source, int batchSize)
        {
            List<string> batch = new List<string>(batchSize);
            foreach (string item in source)
            {
                batch.Add(item);
                if (batch.Count >= batchSize)
                {
                    yield return batch;
                    // A fresh list each time, because the list just yielded now belongs to the
                    // caller.
                    batch = new List<string>(batchSize); // Start new batch
                }
            }
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }
    }
    public class LauncherUtils
    {
        /// <summary>
        /// 是否是合法的url
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Boolean IsValiadURL(String url) => url != null && url.Length != 0 && (url.Contains("http") || url.Contains("https"));
        /// <summary>
        /// 获取exe的版本
        /// </summary>
        /// <returns></returns>
        public static string GetExeVersion()
        {
            // Version of the assembly that holds this code, as Version.ToString formats it.
            return Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        }
        /// <summary>
        /// 比较版本
        /// </summary>
        /// <param name="serverVersion">更新版</param>
        /// <param name="targetVersion">参考版</param>
        /// <returns>更新版本为true，更老或相同版本为false</returns>
        public static bool VersionContrast(string serverVersion, string targetVersion)
        {
            // 版本号字符串不能为空
            if (string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }

            // 参考版本为空时视为更新版
            if (string.IsNullOrEmpty(targetVersion))
            {
                return true;
            }

            // 03 使用 . 分割版本
            int[] serverParts = SplitVersion(serverVersion);
            int[] targetParts = SplitVersion(targetVersion);
            int maxLength = Math.Max(serverParts.Length, targetParts.Length);

            // 04 循环比较
            for (int i = 0; i < maxLength; i++)
            {
                int valueFirst = i < serverParts.Length ? serverParts[i] : 0;
                int valueSecond = i < targetParts.Length ? targetParts[i] : 0;

                // 版本1较新
                if (valueFirst > valueSecond)
                {
                    return true;
                }

                // 版本2较新
                if (valueFirst < valueSecond)
                {
                    return false;
                }
            }


            // 版本相等
            return false;
        }

        /// <summary>
        /// A part that is not a number becomes 0, so "1.a" compares equal to "1.0", and the empty
        /// part in "1..2" is also 0.
        /// </summary>
        private static int[] SplitVersion(string version)
        {
            return version.Split('.').Select(part =>
            {
                int.TryParse(part, out int result);
                return result;
            }).ToArray();
        }




        /// <summary>
        /// Stores the exe path, unquoted, under appDisplayName; IsAutoStartEnabled later compares
        /// the value with the same ExecutablePath. Any failure is logged and reported as false.
        /// </summary>
        public static bool SetAutoStart(string appDisplayName)
        {
            try
            {
                string exePath = Application.ExecutablePath;

                if (!File.Exists(exePath))
                {
                    RennevexLogger.ErrorLog("自启动失败：EXE 路径不存在");
                    return false;
                }

                const string regPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
                // Per-user Run key, so no admin rights are needed and only this user's logins are
                // affected. CreateSubKey opens it for writing, or creates it if this user has none.
                using var key = Registry.CurrentUser.CreateSubKey(regPath);

                if (key == null)
                {
                    RennevexLogger.ErrorLog("自启动失败：无法打开注册表项");
                    return false;
                }

                key.SetValue(appDisplayName, exePath);
                RennevexLogger.InfoLog("自启动已开启");
                return true;
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("自启动设置失败：" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 取消自启动
        /// </summary>
        public static bool UnsetAutoStart(string appDisplayName)
        {
            try
            {

                const string regPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
                using var key = Registry.CurrentUser.OpenSubKey(regPath, writable: true);
                if (key == null)
                    return false;

                if (key.GetValue(appDisplayName) != null)
                {
                    key.DeleteValue(appDisplayName);
                    RennevexLogger.InfoLog("自启动已关闭");
                    return true;
                }
            }
            catch (Exception ex)
            {
                RennevexLogger.ErrorLog("自启动取消失败：" + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// 检查自启动是否启用
        /// </summary>
        public static bool IsAutoStartEnabled(string appDisplayName)
        {
            const string regPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using var key = Registry.CurrentUser.OpenSubKey(regPath);
            if (key == null)
                return false;

            var expectedPath = Application.ExecutablePath;
            var actualPath = key.GetValue(appDisplayName) as string;

            return expectedPath.Equals(actualPath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// 设置进度条速度文本
        /// </summary>
        /// <param name="speedBytesPerSecond"></param>
        /// <returns></returns>
        public static string ConvertBytesPerSecondToReadable(double speedBytesPerSecond)
        {
            // Units run from largest to smallest, and the first factor not above the value wins.
            // Example: 1536 is below the MB factor but at least 1024, giving "1.50 KB/s". Values
            // under 1, including 0 and negatives, reach the last line, as in "0.00 B/s". The
            // decimal separator follows the current culture.
            var units = new[]
            {
                ("GB/s", 1024.0 * 1024 * 1024),
                ("MB/s", 1024.0 * 1024),
                ("KB/s", 1024.0),
                ("B/s", 1.0)
            };

            foreach (var (unit, factor) in units)
            {
                if (speedBytesPerSecond >= factor)
                {
                    return $"{speedBytesPerSecond / factor:F2} {unit}";
                }
            }

            return $"{speedBytesPerSecond:F2} B/s";
        }

        /// <summary>
        /// 设置进度条大小文本
        /// </summary>
        /// <param name="totalBytes"></param>
        /// <returns></returns>
        public static string ConvertBytesToReadable(double totalBytes)
        {
            // Same powers of 1024 as the speed text. Example: 5368709120 bytes is 5 times 1024
            // cubed, giving "5.00 GB".
            var units = new[]
            {
                ("GB", 1024.0 * 1024 * 1024),
                ("MB", 1024.0 * 1024),
                ("KB", 1024.0),
                ("B", 1.0)
            };

            foreach (var (unit, factor) in units)
            {
                if (totalBytes >= factor)
                {
                    return $"{totalBytes / factor:F2} {unit}";
                }
            }

            return $"{totalBytes:F2} B";
        }


        /// <summary>
        /// 检测当前exe 是否运行在Admin 管理员模式下面
        /// </summary>
        /// <returns></returns>
        public static bool IsRunningAsAdmin()
        {
            try
            {
                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("IsRunningAsAdmin ex ：" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Example: 3725 seconds is 1 hour, 2 minutes and 5 seconds, shown as "1h2m" with the
        /// seconds dropped. A value beyond TimeSpan's range makes FromSeconds throw
        /// OverflowException, which the catch turns into "--:--".
        /// </summary>
        internal static string FormatTimeFromSeconds(long timeRemain)
        {
            try
            {
                TimeSpan ts = TimeSpan.FromSeconds(timeRemain);
                // Whole hours count past a day: 90000 seconds shows "25h0m". Minutes and seconds
                // are not zero-padded, e.g. "5m7s".
                return (int)ts.TotalHours > 0
                    ? $"{(int)ts.TotalHours}h{ts.Minutes}m"
                    : $"{ts.Minutes}m{ts.Seconds}s";
            }
            catch (Exception e)
            {
                RennevexLogger.ErrorLog("FormatTimeFromSeconds ex ：" + e.Message);
                return "--:--";
            }
        }

        /// <summary>
        /// The two true arguments keep the embedded color data and validate the image while
        /// loading. Data that cannot be read as an image throws ArgumentException and gives null; a
        /// null byteArray makes MemoryStream throw before the try, and that exception is not
        /// caught.
        /// </summary>
        public static Image? ByteArrayToImage(byte[] byteArray)
        {
            // A stream-backed Image needs its stream kept open for the image's lifetime, so ms is
            // not disposed here; it holds only managed memory.
            var ms = new MemoryStream(byteArray);
            try
            {
                return Image.FromStream(ms, true, true);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the program's startup folder, a Resources subfolder and the file name held in the
        /// AppIcon resource string.
        /// </summary>
        public static string GetAppIconFilePath()
        {
            return Path.Combine(Application.StartupPath, "Resources", Resources.AppIcon);
        }
        /// <summary>
        /// 获取本地视频文件路径，如果无法从url获取文件名则返回空
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string GetVideoFilePathByUrl(string url)
        {
            string fileName=GetFileNameFromUrl(url);
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            return Path.Combine(AppDir.GetAppVideoDir(), fileName);
        }
        /// <summary>
        /// Built from GetVideoFilePathByUrl's path with ".tmp" appended, and empty when that path
        /// is empty.
        /// </summary>
        public static string GetVideoTempFilePathByUrl(string url)
        {
            string filePath = GetVideoFilePathByUrl(url);
            if (string.IsNullOrEmpty(filePath))
            {
                return string.Empty;
            }
            return Path.Combine(AppDir.GetAppVideoDir(), new StringBuilder(filePath).Append(".tmp").ToString());
        }
        /// <summary>
        /// The Uri constructor throws for a null, relative or malformed URL, and nothing here
        /// catches it, so GetVideoFilePathByUrl throws instead of returning an empty string.
        /// </summary>
        public static string GetFileNameFromUrl(string url)
        {
            Uri uri = new Uri(url);

            // 从 URI 中获取文件名
            return Path.GetFileName(uri.LocalPath);
        }

        /// <summary>
        /// 根据文件路径返回web上的可供软件使用的地址
        /// 如果fileName为空返回空
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetVideoFileInWebByFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            return Path.Combine("assets", "videos", fileName);
        }
        /// <summary>
        /// 是否是64位进程
        /// </summary>
        public static bool is64BitProcess()
        {
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// The quotes keep a URL that contains spaces as one xdg-open argument. On other platforms
        /// UseShellExecute has to be set, because it defaults to false on .NET Core and later, and
        /// only shell execute opens a URL with its default handler.
        /// </summary>
        public static void OpenWebInBrowser(string targetUrl)
        {
            // Mono's shell execute does not hand a URL on to xdg-open (it gives up once the URL
            // itself is not a program), so on Linux xdg-open is started directly.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    Arguments = "\"" + targetUrl + "\"",
                    UseShellExecute = false
                });
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = targetUrl,
                UseShellExecute = true   // 让系统用默认浏览器打开
            });
        }
        /// <summary>
        /// Checks run in order and the first match wins, all on English message text, so a
        /// localized message falls through to OTHER. Only the IOException branch lowercases; the
        /// later checks are case-sensitive. Example: an IOException saying "Unable to read data
        /// from the transport connection", with an inner SocketException and no disk or access
        /// words, returns NETWORK_ERROR before the transport-connection check is reached.
        /// </summary>
        public static ExceptionCode GetExceptionCode(Exception ex)
        {
            //磁盘不足等异常
            if (ex is IOException ioEx)
            {
                string lowerMsg = ioEx.Message.ToLower();

                if (lowerMsg.Contains("disk full") || lowerMsg.Contains("not enough space"))
                    return ExceptionCode.DISK_INSUFFICIENT;

                if (lowerMsg.Contains("access denied"))
                    return ExceptionCode.PERMISSION_DENIED;

                if (ex.InnerException is System.Net.Sockets.SocketException)
                    return ExceptionCode.NETWORK_ERROR;
            }
            
            if (ex.Message.Contains("Unable to read data from the transport connection"))
            {
                return ExceptionCode.NETWORK_ERROR_NAMEANDPASSWORD_INVALID;
            } 
            
            if (ex.Message.Contains("forcibly closed by the remote host"))
            {
                return ExceptionCode.NETWORK_ERROR_FORCIBLE_CLOSURE;
            }
            
            if (ex.Message.Contains("The process cannot access"))
            {
                return ExceptionCode.FILE_OCCUPANCY;
            }

            return ExceptionCode.OTHER;
        }
    }
}
