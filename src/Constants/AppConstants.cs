/*
 * Shared constants for the launcher: INI section names, language codes, folder names with path
 * builders, setup executable names, and analytics event names with their property keys and values.
 * The AppDir builders join the application's startup folder with the AppDataDir setting. The first
 * call to any of them therefore creates the AppSettings instance and reads its file.
 */
using System.IO;
using System.Windows.Forms;
using Rennevex.Launcher.Config;

namespace Rennevex.Launcher.Constants
{
    public class ResourcesKey
    {
        public const string GameId = "GameId";

    }

    public static class ConfigKey
    {
        /// <summary>
        /// The sections of config.ini: [Launcher] and [Game].
        /// </summary>
        public enum Config_Group
        {
            Launcher,
            Game
        }
    }

    public static class LanguageHeaderString
    {
        /// <summary>
        /// Five codes at indices 0 to 4, the same range as the keys of the localized dictionaries
        /// in Common.
        /// </summary>
        public static string[] LanguageHeaders = { "zh_CN", "en", "ja_JP", "ko_KR", "zh_TW" };
    }
    public static class AppDir
    {
        public const string Dir_Download = "Downloads";
        public const string Dir_Download_Game = "DownloadGames";
        public const string Dir_Cache = "data";
        public const string Dir_Log = "logs";
        public const string Dir_Images = "Images";
        public const string Dir_Update = "updateProgram";
        public const string Dir_Update2 = "updateProgram2";

        /// <summary>
        /// With the default AppDataDir of "AppData" this yields &lt;startup
        /// folder&gt;\AppData\Downloads; if the setting holds an absolute path, Path.Combine drops
        /// the startup folder and uses that path instead.
        /// </summary>
        public static string GetAppDownloadDir()
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, Dir_Download);
        }
        public static string GetGameDownloadDir()
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, Dir_Download_Game);
        }
        public static string GetAppCacheDir()
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, Dir_Cache);
        }
        public static string GetAppLogDir()
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, Dir_Log);
        }

        public static string GetAppImageDir()
        {
            return Path.Combine(Application.StartupPath, AppSettings.Instance.AppDataDir, Dir_Images);
        }

        /// <summary>
        /// Not under AppDataDir: the result is &lt;startup folder&gt;\runtimes/web\assets\videos,
        /// and Windows accepts the mixed separators.
        /// </summary>
        public static string GetAppVideoDir()
        {
            return Path.Combine(GetAppWebDir(), "assets", "videos");
        }

        public static string GetAppWebDir()
        {
            return Path.Combine(Application.StartupPath, "runtimes/web");
        }


        public static string GetLibDir()
        {
            return Path.Combine(Application.StartupPath, "Lib");
        }
    }

    public static class ReSetUpExeName
    {
        public static string EXE_FILE_EN = "Reverse1999_en_setup.exe";
        public static string EXE_FILE_JP = "Reverse1999_jp_setup.exe";
        public static string EXE_FILE_KR = "Reverse1999_kr_setup.exe";

        /// <summary>
        /// The array copies the three field values when the class is initialized, so assigning one
        /// of those fields later does not change the array.
        /// </summary>
        public static string[] ReSetUpExeFiles = { EXE_FILE_EN, EXE_FILE_JP, EXE_FILE_KR };
    }
    /// <summary>
    /// Event names carry the launcher_ prefix; the remaining fields hold names and values such as
    /// result, success and fail.
    /// </summary>
    public static class TrackEvent
    {
        public static string EVENT_OPEN_LAUNCHER = "launcher_open";
        public static string EVENT_DownloadGame_Start = "launcher_downloadgame_start";
        public static string EVENT_DownloadGame_Finish = "launcher_downloadgame_finish";
        public static string EVENT_Install_Start = "launcher_install_start";
        public static string EVENT_Install_Finish = "launcher_install_finish";
        public static string EVENT_LauncherGame = "launcher_playgame";
        public static string EVENT_WEB_ERROR = "launcher_webview_error";
        public static string EVENT_Exception = "launcher_exception";
        public static string Exception_Location = "exception_location";
        public static string EVENT_Result = "result";
        public static string EVENT_Result_Success = "success";
        public static string EVENT_Result_Fail = "fail";
        public static string EVENT_Result_Msg = "result_msg";

        public static string GameVersion = "game_version";

        public static string GameDwonloadType = "game_download_type";
    }
}
