/*
 * Field holder in which isShowBgVideo starts true and the string fields start null.
 */
namespace Rennevex.Launcher.Source.Bean.Respond
{
    class PosterVideoInfo
    {
        public string versionVideoUrl;
        public bool isShowBgVideo = true;
        public string h5eventUrl;
    }
}
