/*
 * Starts the launcher as a single instance. A second start finds the first instance's window by
 * the manifest's display name, restores and focuses it, then exits. The first instance sets DPI
 * awareness and prepares Windows Forms. It then initializes LauncherApplication and runs MainForm
 * until that form closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Utils;

namespace Rennevex.Launcher
{
    internal static class Program
    {
        private static IntPtr _modulePtr;
        /// <summary>
        /// Kept in a static field so the mutex stays referenced while MainForm runs; the name has
        /// no Global\ prefix, so the check covers the current session only.
        /// </summary>
        private static Mutex appMutex;
        public static readonly DateTime StartTime = DateTime.Now;
        private const int SW_RESTORE = 9;
        private const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [STAThread]
        private static void Main()
        {
            appMutex = new Mutex(true, "reverse1999-launcher_Mutex", out var createNew);
            if (!createNew)
            {
                //根据配置文件中的启动器名称，查找启动器窗口，并激活
                string winFindName = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["app_displayname"];

                IntPtr winHandle = FindWindow(null, winFindName);
                // If no window has exactly that title, nothing is activated and this instance
                // still exits.
                if (winHandle != IntPtr.Zero)
                {
                    ShowWindow(winHandle, SW_RESTORE); // 恢复窗口
                    SetForegroundWindow(winHandle); // 将窗口置于前台
                }
                return;
            }

            try
            {
                // Must happen before any window is created; builds from 17763 on get per-monitor
                // v2 awareness (context -4), while older Windows gets system-wide awareness
                // through SetProcessDPIAware.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    if (Environment.OSVersion.Version.Build >= 17763)
                    {
                        SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
                    }
                    else
                    {
                        SetProcessDPIAware();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Set DPI Awareness failed: " + ex.Message);
            }


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LauncherApplication.GetInstance().Init();

            Application.Run(new MainForm());
        }
    }
}
