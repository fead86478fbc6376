using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Outcome of an install or update. Success and ErrorMessage carry the verdict; every other field
/// is optional diagnostics that a caller may leave null.
/// </summary>
public sealed class InstallResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Stable, diagnostic-free classification used by UI/catalog/state logic.
    /// Raw native messages and stack traces stay out of this field.
    /// </summary>
    public string? FailureReasonCode { get; set; }

    /// <summary>
    /// Ok fills this list; Fail leaves it empty rather than null, so callers can enumerate it
    /// without a null check.
    /// </summary>
    public List<string> InstalledFiles { get; set; } = new();

    /// <summary>Selected language/mod version; distinct from game version.</summary>
    public string? RequestedPatchVersion { get; set; }

    /// <summary>Per-output hashes computed after promotion/verification.</summary>
    public Dictionary<string, string>? InstalledOutputHashes { get; set; }

    public List<string> ModifiedFiles { get; set; } = new();

    // ---- Structured install/rollback diagnostics. Values are bounded and
    //      never contain raw payloads, provider responses, account data or
    //      non-support local paths.
    public string? FailedRelativePath { get; set; }
    /// <summary>
    /// All of these are nullable so that null can mean "not measured", which is different from zero
    /// or false.
    /// </summary>
    public string? TargetRelativePath { get; set; }
    public string? ExpectedSourceSha256 { get; set; }
    public string? DetectedSourceSha256 { get; set; }
    public int? TargetMismatchCount { get; set; }
    public string? DetectedSteamBuildId { get; set; }
    public string? ExpectedSteamBuildId { get; set; }
    public string? DetectedGameVersion { get; set; }
    public string? ExpectedGameVersion { get; set; }
    public string? SupportedGameVersion { get; set; }
    public string? Storefront { get; set; }
    public string? FileOperation { get; set; }
    public string? SafeExceptionType { get; set; }
    public string? SafeExceptionMessage { get; set; }
    public int? HResult { get; set; }
    public int? Win32ErrorCode { get; set; }
    public string? BackupStatus { get; set; }
    /// <summary>Support-safe token; never a raw local backup/game path.</summary>
    public string? BackupPathIdentifier { get; set; }
    public int? FilesPlanned { get; set; }
    public int? FilesAppliedBeforeFailure { get; set; }
    public bool? RollbackAttempted { get; set; }
    public bool? RollbackSucceeded { get; set; }
    public string? RollbackFailureType { get; set; }
    public string? RollbackFailureMessage { get; set; }
    public bool? TargetExists { get; set; }
    public bool? DirectoryExists { get; set; }
    public bool? TargetReadOnly { get; set; }
    public int? RetryAttempt { get; set; }
    public int? RetryMax { get; set; }
    public bool? RetryExhausted { get; set; }
    /// <summary>
    /// Diagnostic stage that produced this protected install result,
    /// e.g. "install" or "rollback". Never includes raw paths or messages.
    /// </summary>
    public string? FailureStage { get; set; }

    /// <summary>
    /// Precise verification step that failed, e.g. "verify-output-existence".
    /// Allows diagnostics to distinguish structural, existence, hash and
    /// source-data failures without leaking file contents.
    /// </summary>
    public string? VerifyStep { get; set; }

    // ---- Content-delivery diagnostics. All values are stable
    //      machine tokens or bounded scalars; no raw URLs carrying
    //      grant/download IDs, no non-support local paths.
    public string? PackageFailureCode { get; set; }
    public string? ExpectedPackageSha { get; set; }
    public string? ObservedPackageSha { get; set; }
    public long? ExpectedSize { get; set; }
    public long? ObservedSize { get; set; }
    public string? PackageIdentityStatus { get; set; }
    public string? ManifestStatus { get; set; }
    public string? GrantStatus { get; set; }
    public string? CacheState { get; set; }
    public int? HttpStatus { get; set; }
    public double? RetryAfterSeconds { get; set; }
    public string? DiagnosticCorrelationId { get; set; }
    public string? BackendReasonCode { get; set; }

    /// <summary>
    /// The list passed in is stored as is, not copied.
    /// </summary>
    public static InstallResult Ok(List<string> files) => new()
    {
        Success = true,
        InstalledFiles = files
    };

    /// <summary>
    /// Only the message, the reason code and the stage are set here; callers fill any other
    /// diagnostic fields on the returned object themselves.
    /// </summary>
    public static InstallResult Fail(
        string message,
        string? reasonCode = null,
        string? failureStage = null) => new()
    {
        Success = false,
        ErrorMessage = message,
        FailureReasonCode = reasonCode,
        FailureStage = failureStage
    };
}
