/*
 * Request carrying the resource game id and the current running type. DEV_SC is reported as
 * RELEASE, so the server sees the same environment as a release build.
 */
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Source.Utils;

namespace Rennevex.Launcher.Source.Bean.Request
{
    class AppBaseInfoRequestInfo : ApiRequestBean
    {
        public string gameId;
        public int envType;
        public AppBaseInfoRequestInfo()
        {
            gameId = Resources.GameId;
            envType = LauncherApplication.GetInstance().GetRunningType();
            if (envType == (int)RunningType.DEV_SC)
            {
                envType = (int)RunningType.RELEASE;
            }
        }
    }
}
