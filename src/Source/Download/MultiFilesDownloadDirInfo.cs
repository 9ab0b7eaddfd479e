/*
 * Manifest returned by GetDownloadInfoFromJsonFileAsync. Verification uses only smallFilesInfo,
 * each entry's dest and md5.
 */
using System;
using System.Collections.Generic;

namespace Rennevex.Launcher.Source.Download
{
    [Serializable]
    class MultiFilesDownloadDirInfo
    {
        public string packedhost;
        public long fileTotalSize;
        public string gameVersion;
        public List<MultiFilesInfo> smallFilesInfo;
    }
}
