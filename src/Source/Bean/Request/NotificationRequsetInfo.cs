/*
 * Request that adds the resource game id to the inherited device and package info.
 */
using Rennevex.Common.Bean;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Properties;

namespace Rennevex.Launcher.Source.Bean.Request
{
    class NotificationRequsetInfo : ApiRequestBean
    {
        public string gameId;
        public NotificationRequsetInfo()
        {
            gameId = Resources.GameId;
        }
    }
}
