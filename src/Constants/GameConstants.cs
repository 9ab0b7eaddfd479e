namespace Rennevex.Launcher.Constants
{
    /// <summary>
    /// Values of AppSettings.GameInstallStatus that GamePlugin names.
    /// </summary>
    public static class GameInstallStatus
    {
        public const int NotInstalled = 0;
        public const int Installed = 2;
    }

    /// <summary>
    /// What the downloaders and the main window write to GameInstallStatus, so that GamePlugin's
    /// switch on the next start reports downloading (1) or asks for unpacking (3).
    /// </summary>
    public enum GameStatus
    {
        GAMING_DOWNLOADING = 1,
        WaitingForUpdate = 1,
        WaitingForUnzip = 3
    }

    /// <summary>
    /// Same values as AppSettings.GameUpdateType: 1 full package, 2 diff package.
    /// </summary>
    public enum GameUpdateType
    {
        FullPackage = 1,
        DiffPackage = 2
    }
}
