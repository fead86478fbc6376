namespace EVVETEC.Shared.Models;

/// <summary>Authorization-neutral account status for the current Forum user.</summary>
public enum AccountAccessStatus
{
    Active,
    AccountBanned,
    AccountInvalid,
    AccountRestricted,
    EntitlementDenied,
    ForumReplyRequired,
    SessionExpired,
    RateLimited,
    BackendUnavailable,
    /// <summary>
    /// StatusUnknown is distinct from BackendUnavailable: one means the status could not be
    /// classified, the other that the service could not be reached.
    /// </summary>
    StatusUnknown,
    Unauthorized,
    Forbidden,
    SessionCapacity,
    ForumConfigurationError,
    Pending,
    TransportSecurityFailure
}

/// <summary>Protected operation category used during account-status resolution.</summary>
public enum AccountAccessOperation
{
    Startup,
    Login,
    ManualRecheck,
    Catalog,
    GameDetail,
    DownloadAuthorization,
    Install,
    PatchUpdate,
    LanguageFiles,
    SessionHeartbeat
}
