/*
 * Data types and service contracts for downloading and installing a game patch.
 * IGameDeliveryService fetches a manifest and authorizes the download. With that authorization it
 * can then renew the URL or fetch decryption material, and both of these default to null.
 * DownloadProgress and InstallationProgress report progress, and DownloadResult records either
 * success or a detailed failure. InstallationRequestOptions, InstallationValidationSnapshot and
 * InstallContext carry the caller's choices and the state an install works against.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public sealed class DownloadProgress
{
    public double Percentage { get; set; }
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public double SpeedBytesPerSecond { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Besides success, a result keeps optional diagnostics such as HTTP status, trace id, stage, byte
/// counts and elapsed time.
/// </summary>
public sealed class DownloadResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? ErrorMessage { get; set; }
    public string? FailureReasonCode { get; set; }
    public int? HttpStatusCode { get; set; }
    public string? TraceId { get; set; }
    public string? BackendReasonCode { get; set; }
    public string? FailureStage { get; set; }
    public string? ExceptionType { get; set; }
    public long? BytesReceived { get; set; }
    public long? ExpectedBytes { get; set; }
    /// <summary>
    /// Attempt is one-based and stays 1 unless a factory caller passes another value.
    /// </summary>
    public int Attempt { get; set; } = 1;
    public long? ElapsedMilliseconds { get; set; }
    public bool IsTransient { get; set; }
    public static DownloadResult Ok(string filePath, long? bytesReceived = null, long? expectedBytes = null, int attempt = 1, long? elapsedMilliseconds = null) =>
        new() { Success = true, FilePath = filePath, BytesReceived = bytesReceived, ExpectedBytes = expectedBytes, Attempt = attempt, ElapsedMilliseconds = elapsedMilliseconds };
    /// <summary>
    /// Failures default to non-transient, so a caller must pass isTransient true to mark a failure
    /// worth retrying.
    /// </summary>
    public static DownloadResult Fail(
        string message,
        string? reasonCode = null,
        bool isTransient = false,
        int? httpStatusCode = null,
        string? traceId = null,
        string? exceptionType = null,
        long? bytesReceived = null,
        long? expectedBytes = null,
        int attempt = 1,
        long? elapsedMilliseconds = null) =>
        new()
        {
            Success = false,
            ErrorMessage = message,
            FailureReasonCode = reasonCode,
            IsTransient = isTransient,
            HttpStatusCode = httpStatusCode,
            TraceId = traceId,
            ExceptionType = exceptionType,
            BytesReceived = bytesReceived,
            ExpectedBytes = expectedBytes,
            Attempt = attempt,
            ElapsedMilliseconds = elapsedMilliseconds
        };
}

public interface IGameDeliveryService
{
    Task<PatchManifest?> GetManifestAsync(GameDefinition game, CancellationToken ct = default);
    Task<DownloadAuthorization?> AuthorizeDownloadAsync(
        GameDefinition game,
        PatchManifest manifest,
        CancellationToken ct = default);
    /// <summary>
    /// The default returns null, meaning no renewal is available, so callers must handle a null
    /// result.
    /// </summary>
    Task<(string Url, DateTimeOffset ExpiresAtUtc)?> RenewDownloadUrlAsync(
        GameDefinition game,
        PatchManifest manifest,
        DownloadAuthorization authorization,
        CancellationToken ct = default) => Task.FromResult<(string Url, DateTimeOffset ExpiresAtUtc)?>(null);
    /// <summary>
    /// Like URL renewal, the default yields null, meaning no decryption material.
    /// </summary>
    Task<PackageDecryptionMaterial?> GetDecryptionMaterialAsync(
        GameDefinition game,
        PatchManifest manifest,
        DownloadAuthorization authorization,
        CancellationToken ct = default) => Task.FromResult<PackageDecryptionMaterial?>(null);
}

public interface IGameIntelligenceObservationReporter
{
    Task<GameIntelligenceObservationReportResult> ReportObservationAsync(
        GameIntelligenceObservation observation,
        bool userConsent,
        CancellationToken ct = default);

    /// <summary>
    /// The default reports that zero observations were flushed.
    /// </summary>
    Task<int> FlushPendingObservationsAsync(bool userConsent, CancellationToken ct = default) => Task.FromResult(0);
}

public sealed class InstallationProgress
{
    /// <summary>
    /// The download fields are nullable, so states without a download can leave them unset.
    /// </summary>
    public InstallState State { get; set; }
    public double? DownloadProgress { get; set; }
    public long? DownloadedBytes { get; set; }
    public long? TotalBytes { get; set; }
    public double? SpeedBytesPerSecond { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class InstallationRequestOptions
{
    /// <summary>
    /// Both warning overrides default to false and must be set explicitly.
    /// </summary>
    public bool AllowUnsupportedBuildAfterUserWarning { get; set; }
    public bool AllowTargetHashMismatchAfterUserWarning { get; set; }

    public bool ForceReinstall { get; set; }
    public string? CompatibilityCorrelationId { get; set; }
    public string? CompatibilityUserDecision { get; set; }

    public bool RequireValidationSnapshot { get; set; }
    public InstallationValidationSnapshot? ValidationSnapshot { get; set; }
}

public sealed class InstallationValidationSnapshot
{
    public string GameId { get; set; } = string.Empty;
    public string GameFolderPath { get; set; } = string.Empty;
    public string PatchVersion { get; set; } = string.Empty;
    public string? DetectedGameVersion { get; set; }
    public string? GenerationId { get; set; }
    public IReadOnlyList<TargetFileHashEvidence> TargetFileHashes { get; set; } = [];
}

/// <summary>
/// The primary constructor passes the fixed user message to IOException, so all instances share
/// that message and differ only in the optional RelativePath.
/// </summary>
public sealed class CleanBackupSourceMissingException(string? relativePath = null)
    : IOException(UserMessage)
{
    /// <summary>
    /// A stable reason code callers can report in place of the localized message.
    /// </summary>
    public const string ReasonCodeValue = "CLEAN_BACKUP_SOURCE_MISSING";

    public const string UserMessage =
        "Orijinal oyun dosyası yedeği bulunamadı veya Steam güncellemesiyle değişti. " +
        "Lütfen önce Steam üzerinden oyun dosyalarının bütünlüğünü doğrulayıp tekrar deneyin.";

    public string? RelativePath { get; } = relativePath;
}

public sealed class InstallContext
{
    /// <summary>
    /// Each lookup is null when the caller supplies none, so readers must check it before indexing.
    /// </summary>
    public IReadOnlyDictionary<string, PatchCompatibilityFileRule>? ApprovedFileRules { get; set; }

    /// <summary>Verified clean-game backup source paths for replacement-minimal managed writes.</summary>
    public IReadOnlyDictionary<string, string>? VerifiedCleanBackupSourcePaths { get; set; }

    public IReadOnlyDictionary<string, string>? ExpectedPreInstallTargetHashes { get; set; }

    public string GameFolderPath { get; set; } = string.Empty;
    public string ExtractedPackagePath { get; set; } = string.Empty;
    /// <summary>
    /// Manifest defaults to an empty instance rather than null.
    /// </summary>
    public PatchManifest Manifest { get; set; } = new();
    /// <summary>
    /// Log defaults to a fresh Progress instance, so reporting to it needs no null check, unlike
    /// Progress.
    /// </summary>
    public IProgress<string> Log { get; set; } = new Progress<string>();
    public IProgress<InstallationProgress>? Progress { get; set; }
    public CancellationToken CancellationToken { get; set; }
}
