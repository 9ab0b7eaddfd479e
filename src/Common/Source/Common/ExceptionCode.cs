namespace Rennevex.Common.Source.Common
{
    /// <summary>
    /// Error codes shown to the user for a failed operation.
    /// </summary>
    public enum ExceptionCode
    {
        OTHER = 1000,
        DISK_INSUFFICIENT = 1001,
        PERMISSION_DENIED = 1002,
        NETWORK_ERROR = 1003,
        NETWORK_ERROR_NAMEANDPASSWORD_INVALID = 1004,
        NETWORK_ERROR_FORCIBLE_CLOSURE = 1005,
        FILE_OCCUPANCY = 1006
    }
}
