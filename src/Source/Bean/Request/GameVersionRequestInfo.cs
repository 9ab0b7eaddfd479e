/*
 * Builds the game version check request along with a signature over its fields. The constructor
 * gathers game id, OS type, environment, channel, sub-channel and current version, then signs
 * them.
 */
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Source.Utils;
using System;
using System.Security.Policy;

namespace Rennevex.Launcher.Source.Bean.Request
{
    [Serializable]
    class GameVersionRequestInfo : ApiRequestBean
    {
        public string gameId;
        public int osType;
        public int envType;
        public int channelId;
        public string subChannelId;
        public string currentVersion;
        public string sign;
        public string targetVersion;
        public GameVersionRequestInfo(string currentGameVersion)
        {
            gameId = Resources.GameId;
            osType = (int)OSType.WINDOWS;
            envType = LauncherApplication.GetInstance().GetRunningType();
            if (envType == (int)RunningType.DEV_SC)
            {
                envType = (int)RunningType.RELEASE;
            }
            currentVersion = currentGameVersion;
            // Convert.ToInt16 throws FormatException for non-numeric text and OverflowException
            // for values outside -32768 to 32767.
            channelId = Convert.ToInt16(SettingConfigManager.GetInstance().GetManifest()["channelId"]);
            subChannelId = SettingConfigManager.GetInstance().GetManifest()["subChannelId"];
            // The sign is the lower-case MD5 of
            // gameId_osType_envType_channelId_subChannelId_version. It uses envType after the
            // DEV_SC remap, so the receiver must rebuild the string from those same values.
            sign = StringUtils.GetStringMd5($"{this.gameId}_{osType}_{envType}_{channelId}_{subChannelId}_{currentGameVersion}").ToLower();
        }
    }
}
