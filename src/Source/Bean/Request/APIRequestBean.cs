/*
 * Base for request payloads. Its constructor runs before each derived constructor body and stamps
 * on the device and package info held by LauncherApplication.
 */
using Rennevex.Common.Bean;
using Rennevex.Launcher.App;
using System;

namespace Rennevex.Launcher.Source.Bean.Request
{
    [Serializable]
    class ApiRequestBean
    {
        public LauncherDeviceInfo deviceInfo;
        public LauncherAppPackageInfo appPackageInfo;

        public ApiRequestBean()
        {
            this.deviceInfo = LauncherApplication.GetInstance().GetDeviceInfo();
            this.appPackageInfo = LauncherApplication.GetInstance().GetAppPackageInfo();
        }
    }
}
