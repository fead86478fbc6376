/*
 * Defines the JSON shapes for uploading analytics. AnalyticsBatchRequest wraps a session id, an
 * app version, a list of AnalyticsEvent records and a list of per-patch state reports, and the
 * server answers with AnalyticsBatchResponse. AnalyticsEvent is one flat record shared by every
 * event type: nearly every field is nullable, so a producer fills only the fields that apply to
 * its event. JsonPropertyName fixes each wire name, so renaming a C# property does not change the
 * payload. Only properties marked WhenWritingNull are dropped when null; the other nullable fields
 * are written as null unless the serializer options say otherwise. EventId defaults to a new GUID
 * in "N" form, which is 32 hex digits without hyphens.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class AnalyticsEvent
{
    /// <summary>Stable app-level dedupe key used when a bounded queue is full.</summary>
    [JsonPropertyName("eventId")] public string EventId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// EventType and Result are non-nullable enums. An event that never sets them carries the enum
    /// value 0.
    /// </summary>
    [JsonPropertyName("eventType")] public AnalyticsEventType EventType { get; set; }
    /// <summary>
    /// The timestamp is taken when the object is constructed, not when it is sent, so a queued
    /// event keeps its creation time.
    /// </summary>
    [JsonPropertyName("timestamp")] public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    [JsonPropertyName("gameId")] public string? GameId { get; set; }
    [JsonPropertyName("patchVersion")] public string? PatchVersion { get; set; }
    [JsonPropertyName("campaignId")] public string? CampaignId { get; set; }
    /// <summary>
    /// A nullable enum, so events that are not about a placement can leave it unset.
    /// </summary>
    [JsonPropertyName("placement")] public SponsorPlacement? Placement { get; set; }
    [JsonPropertyName("result")] public AnalyticsResultKind Result { get; set; }
    /// <summary>
    /// Measured in milliseconds. An int holds up to about 24.8 days.
    /// </summary>
    [JsonPropertyName("durationMs")] public int? DurationMs { get; set; }
    [JsonPropertyName("errorId")] public string? ErrorId { get; set; }
    [JsonPropertyName("errorCode")] public string? ErrorCode { get; set; }
    [JsonPropertyName("errorClassification")] public string? ErrorClassification { get; set; }
    [JsonPropertyName("sessionCorrelationId")] public string? SessionCorrelationId { get; set; }
    [JsonPropertyName("previousRunId")] public string? PreviousRunId { get; set; }
    [JsonPropertyName("terminationClassification")] public string? TerminationClassification { get; set; }
    [JsonPropertyName("processState")] public string? ProcessState { get; set; }
    [JsonPropertyName("previousAppVersion")] public string? PreviousAppVersion { get; set; }
    [JsonPropertyName("sourceAppVersion")] public string? SourceAppVersion { get; set; }
    [JsonPropertyName("operation")] public string? Operation { get; set; }
    [JsonPropertyName("stage")] public string? Stage { get; set; }
    [JsonPropertyName("httpStatus")] public int? HttpStatus { get; set; }
    [JsonPropertyName("correlationId")] public string? CorrelationId { get; set; }
    [JsonPropertyName("exceptionType")] public string? ExceptionType { get; set; }
    [JsonPropertyName("safeExceptionSummary")] public string? SafeExceptionSummary { get; set; }
    [JsonPropertyName("safeExceptionType")] public string? SafeExceptionType { get; set; }
    [JsonPropertyName("safeExceptionMessage")] public string? SafeExceptionMessage { get; set; }
    /// <summary>
    /// The occurrence count and the first-seen and last-seen times are independent nullable fields;
    /// nothing here keeps them consistent with each other.
    /// </summary>
    [JsonPropertyName("occurrenceCount")] public int? OccurrenceCount { get; set; }
    [JsonPropertyName("firstSeenAt")] public DateTimeOffset? FirstSeenAt { get; set; }
    [JsonPropertyName("lastSeenAt")] public DateTimeOffset? LastSeenAt { get; set; }
    [JsonPropertyName("gameName")] public string? GameName { get; set; }

    // Compatibility/detection telemetry. Every value must already be an allowlisted,
    // non-PII, non-pirate-source classification by the producing privacy policy.
    [JsonPropertyName("detectedGameVersion")] public string? DetectedGameVersion { get; set; }
    /// <summary>
    /// Unlike DetectedGameVersion, this property is omitted from the JSON when null instead of
    /// being written as null.
    /// </summary>
    [JsonPropertyName("expectedGameVersion")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ExpectedGameVersion { get; set; }
    [JsonPropertyName("detectedSteamBuildId")] public string? DetectedSteamBuildId { get; set; }
    /// <summary>
    /// Omitted when null, like ExpectedGameVersion; DetectedSteamBuildId above it is still written
    /// as null.
    /// </summary>
    [JsonPropertyName("expectedSteamBuildId")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ExpectedSteamBuildId { get; set; }
    /// <summary>
    /// Also omitted when null.
    /// </summary>
    [JsonPropertyName("storefront")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Storefront { get; set; }
    [JsonPropertyName("detectionSource")] public string? DetectionSource { get; set; }
    [JsonPropertyName("detectionConfidence")] public string? DetectionConfidence { get; set; }
    [JsonPropertyName("versionRelation")] public string? VersionRelation { get; set; }
    [JsonPropertyName("supportedGameVersion")] public string? SupportedGameVersion { get; set; }
    /// <summary>
    /// Nullable bool and int let "not checked" be reported apart from false or zero.
    /// </summary>
    [JsonPropertyName("targetHashesChanged")] public bool? TargetHashesChanged { get; set; }
    [JsonPropertyName("targetMismatchCount")] public int? TargetMismatchCount { get; set; }
    [JsonPropertyName("targetRelativePath")] public string? TargetRelativePath { get; set; }
    /// <summary>
    /// Both hashes are plain strings; this class does not check their format or length.
    /// </summary>
    [JsonPropertyName("expectedSourceSha256")] public string? ExpectedSourceSha256 { get; set; }
    [JsonPropertyName("detectedSourceSha256")] public string? DetectedSourceSha256 { get; set; }
    [JsonPropertyName("compatibilityClassification")] public string? CompatibilityClassification { get; set; }
    [JsonPropertyName("userDecision")] public string? UserDecision { get; set; }
    [JsonPropertyName("recoveryRecommendation")] public string? RecoveryRecommendation { get; set; }
    [JsonPropertyName("adminTitle")] public string? AdminTitle { get; set; }
    [JsonPropertyName("adminMessage")] public string? AdminMessage { get; set; }

    // Patch installer / update-check scalar telemetry.
    [JsonPropertyName("failedRelativePath")] public string? FailedRelativePath { get; set; }
    [JsonPropertyName("fileOperation")] public string? FileOperation { get; set; }
    /// <summary>
    /// Both codes are nullable ints, so a failure with no OS error code can leave them unset.
    /// </summary>
    [JsonPropertyName("hResult")] public int? HResult { get; set; }
    [JsonPropertyName("win32ErrorCode")] public int? Win32ErrorCode { get; set; }
    [JsonPropertyName("backupStatus")] public string? BackupStatus { get; set; }
    [JsonPropertyName("backupPathIdentifier")] public string? BackupPathIdentifier { get; set; }
    /// <summary>
    /// Planned and applied counts are independent; nothing here enforces that applied is less than
    /// or equal to planned.
    /// </summary>
    [JsonPropertyName("filesPlanned")] public int? FilesPlanned { get; set; }
    [JsonPropertyName("filesAppliedBeforeFailure")] public int? FilesAppliedBeforeFailure { get; set; }
    /// <summary>
    /// Each rollback flag is nullable on its own, so producers can report an attempt without an
    /// outcome.
    /// </summary>
    [JsonPropertyName("rollbackAttempted")] public bool? RollbackAttempted { get; set; }
    [JsonPropertyName("rollbackSucceeded")] public bool? RollbackSucceeded { get; set; }
    [JsonPropertyName("rollbackFailureType")] public string? RollbackFailureType { get; set; }
    [JsonPropertyName("rollbackFailureMessage")] public string? RollbackFailureMessage { get; set; }
    [JsonPropertyName("targetExists")] public bool? TargetExists { get; set; }
    [JsonPropertyName("directoryExists")] public bool? DirectoryExists { get; set; }
    [JsonPropertyName("targetReadOnly")] public bool? TargetReadOnly { get; set; }
    [JsonPropertyName("retryAttempt")] public int? RetryAttempt { get; set; }
    [JsonPropertyName("retryMax")] public int? RetryMax { get; set; }
    [JsonPropertyName("retryExhausted")] public bool? RetryExhausted { get; set; }
    [JsonPropertyName("verifyStep")] public string? VerifyStep { get; set; }
    [JsonPropertyName("packageFailureCode")] public string? PackageFailureCode { get; set; }
    [JsonPropertyName("expectedPackageSha")] public string? ExpectedPackageSha { get; set; }
    [JsonPropertyName("observedPackageSha")] public string? ObservedPackageSha { get; set; }
    /// <summary>
    /// Sizes use long so files larger than int.MaxValue bytes (about 2 GB) fit.
    /// </summary>
    [JsonPropertyName("expectedSize")] public long? ExpectedSize { get; set; }
    [JsonPropertyName("observedSize")] public long? ObservedSize { get; set; }
    [JsonPropertyName("packageIdentityStatus")] public string? PackageIdentityStatus { get; set; }
    [JsonPropertyName("manifestStatus")] public string? ManifestStatus { get; set; }
    [JsonPropertyName("grantStatus")] public string? GrantStatus { get; set; }
    [JsonPropertyName("cacheState")] public string? CacheState { get; set; }
    /// <summary>
    /// Same type and unit as AccountAccessDiagnostics.RetryAfterSeconds, so the value can be copied
    /// across directly.
    /// </summary>
    [JsonPropertyName("retryAfterSeconds")] public double? RetryAfterSeconds { get; set; }

    /// <summary>
    /// Launcher auth failure sub-reason for the <c>patch.auth_failed</c> event
    /// (<c>AUTH_SESSION_EXPIRED</c>, <c>DOWNLOAD_UNAUTHORIZED</c>, <c>AUTH_FORBIDDEN</c>, <c>AUTH_NOT_LOGGED_IN</c>).
    /// </summary>
    [JsonPropertyName("authFailureReason")] public string? AuthFailureReason { get; set; }

    /// <summary>
    /// Stable category of the patch-attempt auth state for the <c>patch.attempt_auth_state</c>
    /// event (<c>ANONYMOUS</c>, <c>LOCAL_CLEAR</c>, <c>LOCAL_REMEMBER</c>, <c>SESSION_EXPIRED</c>,
    /// <c>ACCOUNT_MISMATCH</c>, <c>REAUTH_STARTED</c>, <c>REAUTH_OK</c>, <c>REAUTH_FAILED</c>,
    /// <c>ENTITLEMENT_DENIED</c>, <c>RATE_LIMITED</c>, <c>BACKEND_UNAVAILABLE</c>). Never contains
    /// raw tokens, passwords, or form-token HTML.
    /// </summary>
    [JsonPropertyName("sessionState")] public string? SessionState { get; set; }
    /// <summary>
    /// Nullable, so events that do not concern reauthentication can leave it unset.
    /// </summary>
    [JsonPropertyName("reauthRequired")] public bool? ReauthRequired { get; set; }

    /// <summary>Distinguishes false ban/forum rejection from backend OpenID validation failure.</summary>
    [JsonPropertyName("backendReasonCode")] public string? BackendReasonCode { get; set; }

    /// <summary>On-demand redacted recent log lines (launcher/app, legacy utility, installer).</summary>
    [JsonPropertyName("recentLogLines")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? RecentLogLines { get; set; }
    /// <summary>
    /// Like RecentLogLines, this list is dropped from the JSON only when it is null. An empty list
    /// is still written as [].
    /// </summary>
    [JsonPropertyName("recentLogs")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? RecentLogs { get; set; }
}

/// <summary>
/// The lists start empty, so a batch with no events or patch states serializes as [] rather than
/// null. SessionId and AppVersion default to empty strings.
/// </summary>
public sealed class AnalyticsBatchRequest
{
    [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = string.Empty;
    [JsonPropertyName("events")] public List<AnalyticsEvent> Events { get; set; } = new();
    /// <summary>
    /// Patch states travel in the same batch as the events rather than inside them.
    /// </summary>
    [JsonPropertyName("patchStates")] public List<AnalyticsPatchStateReport> PatchStates { get; set; } = new();
}

public sealed class AnalyticsPatchStateReport
{
    /// <summary>
    /// GameId and PatchVersion default to empty strings.
    /// </summary>
    [JsonPropertyName("gameId")] public string GameId { get; set; } = string.Empty;
    [JsonPropertyName("patchVersion")] public string PatchVersion { get; set; } = string.Empty;
    /// <summary>
    /// State defaults to "UNKNOWN" when the producer does not set it.
    /// </summary>
    [JsonPropertyName("state")] public string State { get; set; } = "UNKNOWN";
}

public sealed class AnalyticsBatchResponse
{
    /// <summary>
    /// When deserializing, a response without "accepted" leaves this false.
    /// </summary>
    [JsonPropertyName("accepted")] public bool Accepted { get; set; }
    [JsonPropertyName("reasonCode")] public string? ReasonCode { get; set; }
}
