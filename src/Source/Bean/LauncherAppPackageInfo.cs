/*
 * Fills the inherited package fields once, at construction. Channel, package name, game code, game
 * name and sub-channel come from the SettingConfigManager manifest; the build code and game id
 * come from resources; the product and exe versions come from the running program. Nothing is
 * refreshed afterwards.
 */
using Rennevex.Common.Bean;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Source.Utils;
using System;
using System.Windows.Forms;

namespace Rennevex.Launcher.Source.Bean
{
    class LauncherAppPackageInfo : BaseAppPackageInfo
    {

        public LauncherAppPackageInfo()
        {
            channelId = SettingConfigManager.GetInstance().GetManifest()["channelId"];
            sdkVersion = Application.ProductVersion;
            channelVersion = "1.0.0";
            appPackageName = SettingConfigManager.GetInstance().GetManifest()["appPackageName"];
            // Convert.ToInt32 throws FormatException if the resource text is not a whole number,
            // which stops construction.
            appVersion = Convert.ToInt32(Resources.AppBuildCode);
            appVersionName = LauncherUtils.GetExeVersion();
            gameId = Convert.ToInt32(Resources.GameId);
            gameCode = SettingConfigManager.GetInstance().GetManifest()["gameCode"];
            gameName = SettingConfigManager.GetInstance().GetManifest()["gameName"];
            subChannelId = SettingConfigManager.GetInstance().GetManifest()["subChannelId"];
        }
    }
}
