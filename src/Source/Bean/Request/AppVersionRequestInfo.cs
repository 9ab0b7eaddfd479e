/*
 * Request that adds the caller's current version to the inherited device and package info.
 */
using System;

namespace Rennevex.Launcher.Source.Bean.Request
{
    [Serializable]
    class AppVersionRequestInfo : ApiRequestBean
    {
        public string currentVersion;

        public AppVersionRequestInfo(string currentVersion)
        {
            this.currentVersion = currentVersion;
        }
    }
}
