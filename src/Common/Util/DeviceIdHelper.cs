using System;

namespace Rennevex.Common.Util
{
    public static class DeviceIdHelper
    {
        private const string DeviceIdName = "device_id";

        /// <summary>
        /// Returns the id stored for this user and group, creating and storing one on first use.
        /// </summary>
        public static string getDeviceId(string projectgroupname)
        {
            string deviceId = Regeditmgr.ReadValue(projectgroupname, DeviceIdName, "");
            if (string.IsNullOrEmpty(deviceId))
            {
                deviceId = Guid.NewGuid().ToString("N");
                Regeditmgr.SetValue(projectgroupname, DeviceIdName, deviceId);
                RennevexLogger.InfoLog("New device id created");
            }
            return deviceId;
        }
    }
}
