/*
 * Builds full request URLs by prefixing a path with one of three host strings: activity, game SDK
 * or hot update. A lazily created single instance reads the running type from LauncherApplication
 * once and loads the matching hosts from the manifest. The first GetInstance call therefore needs
 * both the application and the manifest ready, and later changes to the running type are not seen.
 * Whether primary or backup hosts are used comes from AppSettings, can be toggled at runtime, and
 * is saved for the next start.
 */
using System.Linq;
using System.Text;

namespace Rennevex.Launcher.Source.Config
{
    internal class UrlManager
    {
        private static UrlManager _instance;
        private string actvity_host;
        private string actvity_host_bak;
        private string gamesdk_host;
        private string gamesdk_host_bak;
        private string hotupdate_host;
        private string hotupdate_host_bak;
        /// <summary>
        /// Selects backup over primary hosts in all three getters; it starts from the saved
        /// setting.
        /// </summary>
        private bool use_bak;
        public static UrlManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new UrlManager();
            }
            return _instance;
        }
        private UrlManager()
        {
            use_bak = Rennevex.Launcher.Config.AppSettings.Instance.Use_host_bak;
            GetRunningHost();
        }
        private void GetRunningHost()
        {
            int runningType = Launcher.App.LauncherApplication.GetInstance().GetRunningType();
            // Backup hosts are read only in the RELEASE case; the DEV and TEST cases set just the
            // primary hosts.
            switch (runningType)
            {
                case (int)Launcher.Source.Utils.RunningType.DEV:
                    actvity_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Dev_activity_host"];
                    gamesdk_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Dev_host"];
                    hotupdate_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Dev_hotupdate_host"];
                    break;
                case (int)Launcher.Source.Utils.RunningType.TEST:
                    actvity_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Test_activity_host"];
                    gamesdk_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Test_host"];
                    hotupdate_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Test_hotupdate_host"];
                    break;
                case (int)Launcher.Source.Utils.RunningType.RELEASE:
                    actvity_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_activity_host"];
                    gamesdk_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_host"];
                    hotupdate_host = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_hotupdate_host"];
                    actvity_host_bak = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_activity_host"];
                    gamesdk_host_bak = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_host_bak"];
                    hotupdate_host_bak = Rennevex.Launcher.Config.SettingConfigManager.GetInstance().GetManifest()["Release_hotupdate_host_bak"];
                    break;
            }
        }

        /// <summary>
        /// The path is appended as is, with no separator added. A host without a trailing slash
        /// therefore needs a path that starts with one: host "H" and path "/a" give "H/a". The SDK
        /// and hot update getters build their results the same way.
        /// </summary>
        public string GetActvity_host(string path)
        {
            if (use_bak == true)
            {
                return new StringBuilder(actvity_host_bak).Append(path).ToString();
            }
            else
            {
                return new StringBuilder(actvity_host).Append(path).ToString();
            }
        }
        public string GetGamesdk_host(string path)
        {
            if (use_bak == true)
            {
                return new StringBuilder(gamesdk_host_bak).Append(path).ToString();
            }
            else
            {
                return new StringBuilder(gamesdk_host).Append(path).ToString();
            }
        }
        public string GetHotupdate_host(string path)
        {
            if (use_bak == true)
            {
                return new StringBuilder(hotupdate_host_bak).Append(path).ToString();
            }
            else
            {
                return new StringBuilder(hotupdate_host).Append(path).ToString();
            }
        }
        /// <summary>
        /// Flips between primary and backup hosts for every later call of all three getters and
        /// saves the choice, so the next launch starts on the same host set. Calling it twice
        /// returns to the original set.
        /// </summary>
        public void SwitchToAlternateHost()
        {
            use_bak = !use_bak;
            Rennevex.Launcher.Config.AppSettings.Instance.Use_host_bak = use_bak;
            Rennevex.Launcher.Config.AppSettings.Instance.Save();
        }
    }
}
