/*
 * Serializable pair of an install status code and its download progress.
 */
using Rennevex.Launcher.Source.Download;


namespace Rennevex.Launcher.Source.Game
{
    [Serializable]
    internal class GameStatusInfo
    {
        public int installStatus;
        public DownloadingInfo downloadingInfo;
    }
}
