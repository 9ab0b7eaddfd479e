/*
 * Field holder for app version data with no logic; every field starts null.
 */
using Rennevex.Launcher.Config;

namespace Rennevex.Launcher.Source.Bean.Respond
{
    class AppVersionInfo
    {
        public string mainUrl;
        public string downloadUrl;
        public string latestVersion;
        public string updateMessage;
    }
}
