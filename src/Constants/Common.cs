/*
 * Maps a numeric game id to the INI file name for its region. Also holds localized texts for the
 * WebView2 runtime prompt and for dialog titles, keyed by index 0 to 4.
 */
using System.Collections.Generic;
using Rennevex.Launcher.Core.Config;

namespace Rennevex.Launcher.Constants
{
    public static class Common
    {
        public const string Config_File_EN = "config.ini";
        public const string Config_File_CN = "config_cn.ini";
        public const string Config_File_JP = "config_jp.ini";
        public const string Config_File_KR = "config_kr.ini";

        /// <summary>
        /// Compares against AppId values cast to int; an id matching none of the four cases falls
        /// back to config.ini, the same file EN uses.
        /// </summary>
        public static string GetConfigFileByGameId(int gameId)
        {
            switch (gameId)
            {
                case (int)AppId.CN:
                    return Config_File_CN;
                case (int)AppId.EN:
                    return Config_File_EN;
                case (int)AppId.JP:
                    return Config_File_JP;
                case (int)AppId.KO:
                    return Config_File_KR;
                default:
                    return Config_File_EN;
            }
        }

        /// <summary>
        /// Keys 1, 3 and 4 share the same English text; both dictionaries are mutable static
        /// fields, so any code can change them.
        /// </summary>
        public static Dictionary<int, string> WebView2RuntimeTips = new Dictionary<int, string>
        {
                [0] = "需要安装WebView2 Runtime以正常运行启动器。点击确认前往",
                [1] = "Webview 2 Runtime is required to start the launcher. Proceed to Install",
                [2] = "ランチャーの起動にはWebView2\u00A0Runtimeをインストールすることが必要です。「確認」をクリックして、WebView2\u00A0Runtimeをインストールしてください。",
                [3] = "Webview 2 Runtime is required to start the launcher. Proceed to Install",
                [4] = "Webview 2 Runtime is required to start the launcher. Proceed to Install",
        };
        public static Dictionary<int, string> LocalDialogTitle = new Dictionary<int, string>
        {
                [0] = "提示",
                [1] = "Notice",
                [2] = "ヒント",
                [3] = "Notice",
                [4] = "Notice",
        };
    }
}
