namespace Rennevex.Launcher.Core.Config
{
    /// <summary>
    /// Launcher ids by region; the build's Resources.GameId holds one of them.
    /// </summary>
    public enum AppId
    {
        CN = 50001,
        EN = 60001,
        JP = 70001,
        KO = 90001
    }
}
