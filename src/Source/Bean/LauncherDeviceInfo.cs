using Rennevex.Common.Bean;
using Rennevex.Common.Util;
using Rennevex.Launcher.Config;
using System;
using System.Security.Cryptography;

namespace Rennevex.Launcher.Source.Bean
{
    [Serializable]
    class LauncherDeviceInfo : BaseDeviceInfo
    {
        public LauncherDeviceInfo()
        {
            // The device id is derived from the project group name in the manifest, not the game
            // code key, despite the variable name.
            String gameCode = SettingConfigManager.GetInstance().GetManifest()["projectgroupname"];
            distinctId = DeviceIdHelper.getDeviceId(gameCode);
            // All three ids carry the same value.
            anonymousId = distinctId;
            deviceId = distinctId;
        }
    }
}
