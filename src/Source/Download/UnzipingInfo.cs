/*
 * A serializable holder for one extraction progress value, set through its constructor.
 */
using System;

namespace Rennevex.Launcher.Source.Download
{
    [Serializable]
    class UnzipingInfo
    {
        public double percent = 0;
        public UnzipingInfo(double percent)
        {
            this.percent = percent;
        }
    }
}
