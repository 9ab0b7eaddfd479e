/*
 * A serializable snapshot of one download: percent, byte counts, and display strings for speed,
 * remaining time, sizes and URL.
 */
using System;

namespace Rennevex.Launcher.Source.Download
{
    [Serializable]
    class DownloadingInfo
    {
        public double percent = 0;
        public long bytesTotal = 0;
        public long bytesReceived = 0;
        public string strSpeed = "";
        public string timeRemain = "";
        public string totleSize = "";
        public string currentSize = "";
        public string downloadUrl = "";
    }
}
