/*
 * Serializable bean holding package and channel fields, such as the app version, the SDK and
 * channel versions, and the game id, code and name.
 */
using System;

namespace Rennevex.Common.Bean
{
    [Serializable]
    public class BaseAppPackageInfo
    {
        public string channelId;
        public string sdkVersion;
        public string channelVersion;
        public string appPackageName;
        public int appVersion;
        public string appVersionName;
        public int gameId;
        public string gameCode;
        public string gameName;
        public string subChannelId;
    }
}
