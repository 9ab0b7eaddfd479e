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
            int temEnvType = LauncherApplication.GetInstance().GetRunningType();
            // DEV_SC is sent to the server as the release environment.
            if (temEnvType == (int)RunningType.DEV_SC)
            {
                temEnvType = (int)RunningType.RELEASE;
            }
            envType = temEnvType;
        }
    }
}
