/*
 * Serializable bean with three device and user id strings.
 */
using System;

namespace Rennevex.Common.Bean
{
    [Serializable]
    public class BaseDeviceInfo
    {
        public string distinctId;
        public string anonymousId;
        public string deviceId;
    }
}
