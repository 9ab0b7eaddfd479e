namespace Rennevex.Launcher.Source.Utils
{
    /// <summary>
    /// config.ini's runningtype: which hosts UrlManager uses and which envType requests send.
    /// </summary>
    public enum RunningType
    {
        DEV = 1,
        TEST = 2,
        RELEASE = 3,
        DEV_SC = 4
    }

    public enum OSType
    {
        WINDOWS = 1
    }
}
