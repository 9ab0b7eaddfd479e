/*
 * Carries the version check result and, after a resource request, the chosen package and update
 * type. GamePlugin keeps one instance and overwrites latestVersion with the resource response's
 * targetVersion.
 */
using Rennevex.Common.Bean.Request;
using Rennevex.Launcher.Constants;
using System;

namespace Rennevex.Launcher.Source.Game
{
    [Serializable]
    internal class GameVersionInfo : Common.Bean.Request.ApiRequestBean
    {
        //客户端最新版本号
        public string latestVersion;
        //封测时使用 3.0.0.11 UT 版本更新字段
        public string updateMessage = "";
        //是否强制更新
        public bool forceUpdate;
        public GameUpdatePackageInfo? currentPackageInfo;//当前使用的正式版，full，还是远程diff计算出来的文件列表 
        public long rootDirRoomSize;
        public string gameExeDownloadDir;
        public GameUpdateType updateType;
        /// <summary>
        /// A null or empty latestVersion counts as empty, which GamePlugin reports as the game
        /// being offline.
        /// </summary>
        public bool isEmpty()
        {
            return latestVersion == null || latestVersion.Equals("");
        }
    }
}
