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
            // The device id is derived from the project group name in the manifest.
            String projectGroupName = SettingConfigManager.GetInstance().GetManifest()["projectgroupname"];
            distinctId = DeviceIdHelper.getDeviceId(projectGroupName);
            // All three ids carry the same value.
            anonymousId = distinctId;
            deviceId = distinctId;
        }
    }
}
