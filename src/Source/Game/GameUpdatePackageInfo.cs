/*
 * Describes one update package from the server: its shard URLs, two sizes, the packageJson value
 * that GamePlugin uses to locate the download database, and a checksum.
 */
using Rennevex.Common.Bean.Request;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Bean.Request;
using Rennevex.Launcher.Source.Config;
using System.Text.Json;

namespace Rennevex.Launcher.Source.Game
{
    [Serializable]
    internal class GameUpdatePackageInfo
    {
        //协议 0 zip压缩包分片下载，1 update.json包分片下载
        public int downloadType;
        public List<string> packageUrls;
        public long packageRealSize;//完整包下载大小
        public long packageSize;//完整包解压缩大小
        public string packageJson;
        public string packageMd5;

        /// <summary>
        /// Empty when there are no URLs or packageSize is 0; packageRealSize is not checked.
        /// </summary>
        public bool isEmpty()
        {
            return packageUrls == null || packageUrls.Count == 0 || packageSize == 0;
        }

    }
}
