/*
 * Holds the server's answer to a download resource request: the versions involved, the force flag,
 * and a full and a diff package. LoadCurrentPackageInfo must run after deserialization to pick one
 * package and set updateType, and GamePlugin then copies both into its version info.
 */
using Rennevex.Common.Bean.Request;
using Rennevex.Launcher.Constants;

namespace Rennevex.Launcher.Source.Game
{
    [Serializable]
    internal class GameFileDownloadInfo
    {
        public string localgameVersion;
        public string latestGameVersion;
        public string targetVersion;

        public bool forceUpdate;

        /// <summary>
        /// 全量更新包
        /// </summary>
        public GameUpdatePackageInfo fullPackage;

        /// <summary>
        /// 差分更新包
        /// </summary>
        public GameUpdatePackageInfo diffPackage;


        /// <summary>
        /// Filled by LoadCurrentPackageInfo; it refers to either diffPackage or fullPackage.
        /// </summary>
        public GameUpdatePackageInfo currentPackageInfo;

        /// <summary>
        /// 本次更新类型是全量更新还是差分
        /// </summary>
        public GameUpdateType updateType;


        public void LoadCurrentPackageInfo()
        {
            // The diff package wins only when it has at least one URL; otherwise the full package
            // is chosen, even if fullPackage is null.
            if (diffPackage != null && diffPackage.packageUrls.Count() > 0)
            {
                currentPackageInfo = diffPackage;
                updateType = GameUpdateType.DiffPackage;
            }
            else
            {
                currentPackageInfo = fullPackage;
                updateType = GameUpdateType.FullPackage;
            }
        }


        /// <summary>
        /// True only when both packages are null; a diff package with an empty URL list still
        /// counts as not empty.
        /// </summary>
        public bool isEmpty()
        {
            return fullPackage == null && diffPackage == null;
        }
    }
}
