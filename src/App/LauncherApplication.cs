/*
 * Keeps the launcher's process-wide startup state in one lazily created instance and prepares it
 * in Init. Init reads the log level, device and package info, running type, debug flag, language,
 * analytics SDK and local folders, in that order. Most values come from SettingConfigManager,
 * whose first use here also loads the embedded manifest and the outer config file, before the
 * logger is initialized. The language index lives in AppSettings, and GetLangIndex and
 * GetFontStyle read it from there rather than from the langIndex field. GetAppSettingsInfo gathers
 * these values, the registry autostart state and the game install data into one AppSettingsInfo
 * snapshot.
 */
using Rennevex.Launcher.Bean;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Core.Config;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Source.Bean;
using Rennevex.Launcher.Source.Game;
using Rennevex.Launcher.Source.Utils;
using System;
using ThinkingSDK.PC;

namespace Rennevex.Launcher.App
{
    internal class LauncherApplication
    {
        /// <summary>
        /// Created on the first GetInstance call and kept for the rest of the process; the
        /// constructor is private, so GetInstance is the only way to make one.
        /// </summary>
        private static LauncherApplication _instance = null;
        /// <summary>
        /// Ordered to match the language index that InitLangIndexAndFont assigns: 0 for zh-cn, 1
        /// for English, 2 for Japanese, 3 for Korean and 4 for the zh-tw, zh-hk and zh-mo cultures.
        /// </summary>
        private static string[] FontStyleList = new string[]
        {Resources.Font_Name_Cn,Resources.Font_Name_En,Resources.Font_Name_Jp,Resources.Font_Name_Kr,Resources.Font_Name_CnTW};

        private LauncherDeviceInfo deviceInfo;
        private LauncherAppPackageInfo appPackageInfo;
        /// <summary>
        /// Overwritten in Init from the runningtype config entry; this initial value only holds
        /// until Init runs.
        /// </summary>
        private int runningType = (int)RunningType.RELEASE;
        private int langIndex = 1;
        private bool isDebugMode;

        public static LauncherApplication GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LauncherApplication();
            }
            return _instance;
        }

        private LauncherApplication()
        {
        }

        /// <summary>
        /// Must run once before the getters are useful: until then deviceInfo and appPackageInfo
        /// are null. A non-numeric loglevel or runningtype, or a debugmode value other than true or
        /// false in any letter case, makes Convert throw out of Init.
        /// </summary>
        public void Init()
        {
            // Log level must be read before RennevexLogger.Init so that startup logging uses it; the
            // default "2" is cast straight to the enum.
            RennevexLogger.RennevexLoggerLevel logLevel = (RennevexLogger.RennevexLoggerLevel)Convert.ToInt32(
                                SettingConfigManager.GetInstance().GetValueFromConfig(
                                "Launcher",
                                "loglevel",
                                "2"
                                )
                                );
            RennevexLogger.Init("logs/app-.log", logLevel);
            RennevexLogger.InfoLog($"Application Version : {LauncherUtils.GetExeVersion()}");



            // Created before the start log line below, because that line prints
            // deviceInfo.deviceId.
            deviceInfo = new LauncherDeviceInfo();
            appPackageInfo = new LauncherAppPackageInfo();
            // With no config file or no runningtype key, this reads "3"; Convert.ToInt16 then
            // widens into the int field.
            runningType = Convert.ToInt16(
                SettingConfigManager.GetInstance().
                GetValueFromConfig("Launcher",
                "runningtype",
                "3")
                );
            isDebugMode = Convert.ToBoolean(
                SettingConfigManager.GetInstance().
                GetValueFromConfig("Launcher",
                "debugmode",
                "false")
                );
            RennevexLogger.InfoLog($"Application Strat Running - {runningType} {logLevel} {isDebugMode} {deviceInfo.deviceId}");
            // Runs after the config reads and saves its result into AppSettings, where
            // GetLangIndex and GetFontStyle later read it.
            InitLangIndexAndFont();
            InitDataTrackSDK();
            CreateNecessaryDir();
        }

        /// <summary>
        /// Only RunningType.TEST uses the test app id and host; every other running type goes to
        /// production. Each manifest entry is read with the dictionary indexer, so a missing key
        /// throws KeyNotFoundException out of Init.
        /// </summary>
        private void InitDataTrackSDK()
        {
            ThinkingPCSDKManager sdkManager = ThinkingPCSDKManager.getInstance();
            if (runningType == (int)RunningType.TEST)
            {
                sdkManager.InitThinkingPCSDK(
                SettingConfigManager.GetInstance().GetManifest()["Datasdk_appid_test"],
                SettingConfigManager.GetInstance().GetManifest()["Data_Test_host"],
                SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], true);
            }
            else
            {
                sdkManager.InitThinkingPCSDK(
                SettingConfigManager.GetInstance().GetManifest()["Datasdk_appid_prod"],
                SettingConfigManager.GetInstance().GetManifest()["Data_Release_host"],
                SettingConfigManager.GetInstance().GetManifest()["projectgroupname"], true);
            }

            // Common properties are set after initialization: the game id and build code come from
            // resources, the exe version from the assembly, and the rest from the manifest.
            ThinkingSDK.PC.ProppertiesBuild properties = new ThinkingSDK.PC.ProppertiesBuild();
            properties.GameId(Resources.GameId)
                .GameName(SettingConfigManager.GetInstance().GetManifest()["gameName"])
                 .GameCode(SettingConfigManager.GetInstance().GetManifest()["gameCode"])
                 .AppVersion(LauncherUtils.GetExeVersion())
                 .PackageName(SettingConfigManager.GetInstance().GetManifest()["appPackageName"])
                 .ChannelId(SettingConfigManager.GetInstance().GetManifest()["channelId"])
                 .SubChannelId(SettingConfigManager.GetInstance().GetManifest()["subChannelId"])
                 .BuildCode(Resources.AppBuildCode);
            sdkManager.SetSuperPropperties(properties);
        }
        /// <summary>
        /// A game id equal to AppId.KO always forces index 3 and saves it, overriding any stored
        /// choice. Otherwise a stored index other than -1 is kept as it is; -1 means no choice yet,
        /// and the OS culture picks one.
        /// </summary>
        private void InitLangIndexAndFont()
        {
            if (Convert.ToInt32((Resources.GameId ?? "-1")) == (int)AppId.KO)
            {
                langIndex = 3;
                Launcher.Config.AppSettings.Instance.Language_index = langIndex;
                Launcher.Config.AppSettings.Instance.Save();
                return;
            }
            langIndex = Launcher.Config.AppSettings.Instance.Language_index;
            if (langIndex == -1)
            {
                // InstalledUICulture is the culture the OS was installed with, not the user's
                // current UI language. Example: "ja-JP" lowercases to "ja-jp", starts with "ja"
                // and gives 2, which selects Font_Name_Jp.
                string CultureName = System.Globalization.CultureInfo.InstalledUICulture.Name.ToLowerInvariant();
                if (CultureName.Equals("zh-cn"))
                {
                    langIndex = 0;
                }
                else if (CultureName.Equals("zh-tw") || CultureName.Equals("zh-hk") 
                    || CultureName.Equals("zh_tw") || CultureName.Equals("zh_hk")
                    || CultureName.Equals("zh-mo") || CultureName.Equals("zh-mo")
                    )
                {
                    langIndex = 4;
                    
                }
                else if (CultureName.StartsWith("en"))
                {
                    langIndex = 1;
                }
                else if (CultureName.StartsWith("ja"))
                {
                    langIndex = 2;
                }
                else if (CultureName.StartsWith("ko"))
                {
                    langIndex = 3;
                }
                else
                {
                    langIndex = 1;
                }
                // Saved so that detection runs again only if the stored index is -1.
                Launcher.Config.AppSettings.Instance.Language_index = langIndex;
                Launcher.Config.AppSettings.Instance.Save();
            }

        }


        public LauncherDeviceInfo GetDeviceInfo()
        {
            return deviceInfo;
        }
        public LauncherAppPackageInfo GetAppPackageInfo()
        {
            return appPackageInfo;
        }

        public int GetRunningType()
        {
            return runningType;
        }
        public bool IsDebugMode()
        {
            return isDebugMode;
        }
        /// <summary>
        /// Reads AppSettings, not the langIndex field, so it reflects later changes such as those
        /// from ReSetAppSettingByOutConfig.
        /// </summary>
        public int GetLangIndex()
        {
            return Launcher.Config.AppSettings.Instance.Language_index;
        }
        /// <summary>
        /// Language_index must be 0 to 4; the five-entry array throws IndexOutOfRangeException for
        /// any other value, including -1.
        /// </summary>
        public string GetFontStyle()
        {
            return FontStyleList[Launcher.Config.AppSettings.Instance.Language_index];
        }


        /// <summary>
        /// Builds a new snapshot on each call from the registry, AppSettings and the game install
        /// state at that moment.
        /// </summary>
        public AppSettingsInfo GetAppSettingsInfo()
        {
            // SetAutoStart writes its registry value under this same display name, so isAutoStart
            // is true only if that value holds this exe's path.
            string appDisplayName = SettingConfigManager.GetInstance().GetManifest()["app_displayname"];
            // isMinimizednByCloseBtn is true only when Close_tpye is 2, and bgVideoName is empty
            // when the named video is not in the web folder.
            return new AppSettingsInfo
            {
                gameId = Resources.GameId,
                runningType = LauncherApplication.GetInstance().GetRunningType(),
                launcherLang = LauncherApplication.GetInstance().GetLangIndex(),
                appVersion = Source.Utils.LauncherUtils.GetExeVersion(),
                isAutoStart = LauncherUtils.IsAutoStartEnabled(appDisplayName),
                isMinimizednByCloseBtn = Launcher.Config.AppSettings.Instance.Close_tpye == 2,
                notifyable = Launcher.Config.AppSettings.Instance.NotificationsEnabled,
                downloadSpeed = Launcher.Config.AppSettings.Instance.DownloadSpeed,
                downloadSpeedLimit = Launcher.Config.AppSettings.Instance.DownloadSpeedLimit,
                gameExeDownloadDir = GameCommon.GetGameExeInstallDirByDefault(),
                gameExeInstallDir = GameCommon.GetGameExeInstalledDir(),
                gameVersion= GameCommon.GetGameInstallVersion(),
                langFontFamily = LauncherApplication.GetInstance().GetFontStyle(),
                bgVideoName =LauncherApplication.GetInstance().GetVideoForWeb(Launcher.Config.AppSettings.Instance.BgVideoName)
        };
        }
        /// <summary>
        /// All four folders share one try, so a failure on one skips the folders after it and is
        /// only logged; Init carries on.
        /// </summary>
        private void CreateNecessaryDir()
        {
            try
            {
                string cacheDir = AppDir.GetAppCacheDir();
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }
                string downloadDir = AppDir.GetAppDownloadDir();
                if (!Directory.Exists(downloadDir))
                {
                    Directory.CreateDirectory(downloadDir);
                }
                string imgDir = AppDir.GetAppImageDir();
                if (!Directory.Exists(imgDir))
                {
                    Directory.CreateDirectory(imgDir);
                }
                string videoDir = AppDir.GetAppVideoDir();
                if (!Directory.Exists(videoDir))
                {
                    Directory.CreateDirectory(videoDir);
                }
            
            }
            catch (Exception e)
            {

                RennevexLogger.ErrorLog($"CreateNecessaryDir error : {e}");
            }

           
        }
        /// <summary>
        /// Control.Invoke runs the action on the first open form's thread, blocks the caller until
        /// it finishes and rethrows its exception there. With no form open, the action runs at once
        /// on the calling thread.
        /// </summary>
        public void InvokeOnUiThread(Action action)
        {
            if (System.Windows.Forms.Application.OpenForms.Count > 0)
            {
                System.Windows.Forms.Application.OpenForms[0].Invoke(action);
            }
            else
            {
                action();
            }
        }
        public string GetIndexHtmlPath()
        {
            return Path.Combine(AppDir.GetAppWebDir(), "index.html");
        }

        /// <summary>
        /// 获取文件名
        /// 如果获取失败或文件不存在返回空字符串
        /// </summary>
        /// <param name="nameFromSettings"></param>
        /// <returns></returns>
        public string GetVideoForWeb(string nameFromSettings)
        {
            // 检查文件名是否为空
            if (string.IsNullOrEmpty(nameFromSettings))
            {
                return string.Empty;
            }
            // The existence check uses the web folder plus assets/videos/<name>, but only the bare
            // name is returned: "bg.mp4" comes back as "bg.mp4" when that file is present.
            string localFile = LauncherUtils.GetVideoFileInWebByFileName(nameFromSettings);
            if (File.Exists(Path.Combine(AppDir.GetAppWebDir(), localFile)))
            {
                return nameFromSettings;

            }
            return string.Empty;
        }

    }
}
