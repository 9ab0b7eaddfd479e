/*
 * Holds one snapshot of launcher and game settings in public fields.
 * LauncherApplication.GetAppSettingsInfo sets every field, so these initial values only show when
 * the object is built some other way.
 */
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Source.Utils;
using Rennevex.Launcher.Utils;

namespace Rennevex.Launcher.Bean
{
    internal class AppSettingsInfo
    {
        public string gameId="60001";
        public int launcherLang=1;
        public string langFontFamily="Segoe UI";
        public int runningType=(int)RunningType.RELEASE;
        public string appVersion= "";
        public bool isAutoStart;
        public bool isMinimizednByCloseBtn;
        public bool notifyable;
        public int downloadSpeed;
        public bool downloadSpeedLimit;
        public string gameExeDownloadDir= "";
        public string gameExeInstallDir= "";
        public string gameVersion= "";
        public string bgVideoName= "";
        public AppSettingsInfo() { }

    }
}
