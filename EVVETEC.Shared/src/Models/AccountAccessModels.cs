/*
 * Turns account status and reason codes into one access decision that callers can test per
 * operation. AccountAccessResult holds a status, a reason code and per-capability flags. The
 * Active factory sets every flag to true, while Denied leaves every flag false, so a denied result
 * allows nothing. ToReasonCode and FromReasonCode translate between the enum and string codes, and
 * ResolveResponseStatus chooses which of two response strings decides the status.
 * AccountAccessDiagnostics carries HTTP and retry details for failures, and AccountAccessException
 * carries the same status, reason code and diagnostics through service code as an exception.
 */
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Shared.Models;

/// <summary>
/// Normalized access decision used by launcher UI service calls.
/// Transport failures must stay distinct from account/entitlement denial.
/// </summary>
public sealed class AccountAccessResult
{
    /// <summary>
    /// All three conditions must hold. A result built by Denied with Active passed as its status
    /// still has CanUseLauncher false, so IsActive is false.
    /// </summary>
    public bool IsActive => Status == AccountAccessStatus.Active && Authenticated && CanUseLauncher;
    public bool Authenticated { get; init; }
    public AccountAccessStatus Status { get; init; } = AccountAccessStatus.StatusUnknown;
    public string ReasonCode { get; init; } = "STATUS_UNKNOWN";
    public bool CanUseLauncher { get; init; }
    public bool CanViewCatalog { get; init; }
    public bool CanDownload { get; init; }
    public bool CanInstall { get; init; }
    public bool IsLauncherAdmin { get; init; }
    public string? Message { get; init; }
    public UserInfo? User { get; init; }
    public AccountAccessDiagnostics? Diagnostics { get; init; }

    /// <summary>
    /// Every operation first requires IsActive. Install and PatchUpdate need both CanDownload and
    /// CanInstall. Operations that are not listed fall back to CanUseLauncher.
    /// </summary>
    public bool Allows(AccountAccessOperation operation) => IsActive && operation switch
    {
        AccountAccessOperation.Catalog => CanViewCatalog,
        AccountAccessOperation.GameDetail => CanViewCatalog,
        AccountAccessOperation.LanguageFiles => CanViewCatalog,
        AccountAccessOperation.DownloadAuthorization => CanDownload,
        AccountAccessOperation.Install => CanDownload && CanInstall,
        AccountAccessOperation.PatchUpdate => CanDownload && CanInstall,
        _ => CanUseLauncher
    };

    /// <summary>
    /// Grants every capability. Admin status is the only option and is off unless requested.
    /// </summary>
    public static AccountAccessResult Active(UserInfo user, bool isLauncherAdmin = false) => new()
    {
        Authenticated = true,
        Status = AccountAccessStatus.Active,
        CanUseLauncher = true,
        CanViewCatalog = true,
        CanDownload = true,
        CanInstall = true,
        IsLauncherAdmin = isLauncherAdmin,
        ReasonCode = "ACTIVE",
        User = user
    };

    /// <summary>
    /// Capability flags are not set here, so they keep their false defaults. A null reasonCode is
    /// derived from the status: Denied(RateLimited, true) gets "RATE_LIMITED".
    /// </summary>
    public static AccountAccessResult Denied(
        AccountAccessStatus status,
        bool authenticated,
        UserInfo? user = null,
        string? message = null,
        string? reasonCode = null,
        AccountAccessDiagnostics? diagnostics = null,
        bool isLauncherAdmin = false) => new()
        {
            Authenticated = authenticated,
            Status = status,
            ReasonCode = reasonCode ?? ToReasonCode(status),
            Message = message,
            User = user,
            Diagnostics = diagnostics,
            IsLauncherAdmin = isLauncherAdmin
        };

    /// <summary>
    /// BackendUnavailable maps to "ACCOUNT_STATUS_UNAVAILABLE", and FromReasonCode maps that code
    /// back, so the round trip holds. StatusUnknown and any undefined value give "STATUS_UNKNOWN".
    /// </summary>
    public static string ToReasonCode(AccountAccessStatus status) => status switch
    {
        AccountAccessStatus.Active => "ACTIVE",
        AccountAccessStatus.AccountBanned => "ACCOUNT_BANNED",
        AccountAccessStatus.AccountInvalid => "ACCOUNT_INVALID",
        AccountAccessStatus.AccountRestricted => "ACCOUNT_RESTRICTED",
        AccountAccessStatus.EntitlementDenied => "ENTITLEMENT_DENIED",
        AccountAccessStatus.ForumReplyRequired => "FORUM_REPLY_REQUIRED",
        AccountAccessStatus.SessionExpired => "SESSION_EXPIRED",
        AccountAccessStatus.RateLimited => "RATE_LIMITED",
        AccountAccessStatus.BackendUnavailable => "ACCOUNT_STATUS_UNAVAILABLE",
        _ => "STATUS_UNKNOWN"
    };

    /// <summary>
    /// Input is trimmed and upper-cased, so " active " gives Active. Null or unrecognised codes
    /// give StatusUnknown. The not-found and deleted aliases map to SessionExpired, not
    /// AccountInvalid.
    /// </summary>
    public static AccountAccessStatus FromReasonCode(string? reasonCode) => reasonCode?.Trim().ToUpperInvariant() switch
    {
        "ACTIVE" => AccountAccessStatus.Active,
        "ACCOUNT_BANNED" => AccountAccessStatus.AccountBanned,
        "ACCOUNT_INVALID" => AccountAccessStatus.AccountInvalid,
        "ACCOUNT_NOT_VALID" => AccountAccessStatus.AccountInvalid,
        "ACCOUNT_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "ACCOUNT_DELETED" => AccountAccessStatus.SessionExpired,
        "ACCOUNT_RESTRICTED" => AccountAccessStatus.AccountRestricted,
        "ACCOUNT_SUSPENDED" => AccountAccessStatus.AccountRestricted,
        "ENTITLEMENT_DENIED" => AccountAccessStatus.EntitlementDenied,
        "FORUM_REPLY_REQUIRED" => AccountAccessStatus.ForumReplyRequired,
        "FORUM_REPLY_NOT_FOUND" => AccountAccessStatus.ForumReplyRequired,
        "SESSION_EXPIRED" => AccountAccessStatus.SessionExpired,
        "SESSION_INVALID" => AccountAccessStatus.SessionExpired,
        "USER_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "USER_DELETED" => AccountAccessStatus.SessionExpired,
        "XF_USER_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "XENFORO_USER_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "TOKEN_USER_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "MEMBER_NOT_FOUND" => AccountAccessStatus.SessionExpired,
        "RATE_LIMITED" => AccountAccessStatus.RateLimited,
        "BACKEND_UNAVAILABLE" => AccountAccessStatus.BackendUnavailable,
        "ACCOUNT_STATUS_UNAVAILABLE" => AccountAccessStatus.BackendUnavailable,
        var value when value is "BACKEND_TIMEOUT" or "BACKEND_NETWORK_ERROR" or "FORUM_CHECK_UNAVAILABLE" or "FORUM_TIMEOUT" => AccountAccessStatus.BackendUnavailable,
        _ => AccountAccessStatus.StatusUnknown
    };

    public static AccountAccessStatus ResolveResponseStatus(string? accountStatus, string? reasonCode)
    {
        // A non-blank reason code other than exactly "ACTIVE" overrides the account status. For
        // example, accountStatus "ACTIVE" with reasonCode "RATE_LIMITED" resolves to RateLimited.
        if (!string.IsNullOrWhiteSpace(reasonCode) && reasonCode != "ACTIVE")
            return FromReasonCode(reasonCode);
        // The reason code is used only when accountStatus is null. An empty accountStatus is not
        // null, so it resolves to StatusUnknown.
        return FromReasonCode(accountStatus ?? reasonCode);
    }
}

/// <summary>Privacy-reviewed diagnostics for account access failures.</summary>
public sealed class AccountAccessDiagnostics
{
    /// <summary>
    /// Defaults to a logical endpoint name rather than a URL.
    /// </summary>
    public string EndpointLogicalName { get; init; } = "account/access";
    public int? HttpStatus { get; init; }
    public string? CorrelationId { get; init; }
    public double? RetryAfterSeconds { get; init; }
    public int? RetryAttempt { get; init; }
    public int? RetryMax { get; init; }
    public bool? RetryExhausted { get; init; }
}

/// <summary>Typed exception used at app services before UI reads Result.Message.</summary>
public sealed class AccountAccessException : Exception
{
    /// <summary>
    /// The base message and ReasonCode are computed the same way, so Message always equals
    /// ReasonCode.
    /// </summary>
    public AccountAccessException(
        AccountAccessStatus status,
        string? reasonCode = null,
        AccountAccessDiagnostics? diagnostics = null,
        string? gameId = null)
        : base(reasonCode ?? AccountAccessResult.ToReasonCode(status))
    {
        Status = status;
        ReasonCode = reasonCode ?? AccountAccessResult.ToReasonCode(status);
        Diagnostics = diagnostics;
        GameId = gameId;
    }

    public AccountAccessStatus Status { get; }
    public string ReasonCode { get; }
    public AccountAccessDiagnostics? Diagnostics { get; }
    public string? GameId { get; }
}
