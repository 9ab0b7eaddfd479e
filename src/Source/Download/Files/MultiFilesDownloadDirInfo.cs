/*
 * Manifest read from the game JSON, holding packedhost, total size in bytes, gameVersion and
 * per-file entries.
 */
namespace Rennevex.Launcher.Source.Download.Files;

using System;
using System.Collections.Generic;

[Serializable]
class MultiFilesDownloadDirInfo
{
    public string packedhost;
    public long fileTotalSize;//单位字节Byte
    public string gameVersion;
    public List<MultiFilesInfo> smallFilesInfo;
}
