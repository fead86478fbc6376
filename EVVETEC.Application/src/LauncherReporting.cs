/*
 * Reports launcher telemetry for one active user at a time. ActivateAsync builds a per-user Actor
 * that bundles an HTTP client, two analytics clients, an observation reporter, a state directory
 * and a process marker, and StopCoreAsync tears it down. Track and the failure, install and verify
 * helpers build redacted events and drop them unless the actor's user still matches the factory's
 * last known user; failures start a detached, time-bounded flush. ObserveAsync compares detected
 * game state and file fingerprints with persisted baselines and, with consent, emits deduplicated
 * technical events and observations. Each process writes a marker file, and on activation every
 * earlier marker left without a clean exit yields one recovery event.
 */
using EVVETEC.Infrastructure.Analytics;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVVETEC.Application;

public sealed partial class LauncherReporting : IAsyncDisposable
{
    private readonly EvvetecHttpClientFactory _httpFactory;
    private readonly string _stateRoot;
    private readonly EvvetecLogger? _logger;
    /// <summary>
    /// One-slot gate serializing ActivateAsync, ObserveAsync, FlushAsync and DeactivateAsync;
    /// Track, Failure and PersistPendingAsync read _actor with Volatile.Read and never take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Hex SHA-256 keys of technical events already emitted for the current actor. ObserveAsync
    /// caps the set near 512 entries and writes it to technical-event-ids.json, and StopCoreAsync
    /// clears it.
    /// </summary>
    private readonly HashSet<string> _versionEvents = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest reported patch state per game id; a later SetPatchState for the same id overwrites
    /// the earlier one. Every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, AnalyticsPatchStateReport> _patchStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Null while no user is active. It is assigned only under _gate and swapped to null atomically
    /// in StopCoreAsync, so lock-free readers see either a whole actor or none.
    /// </summary>
    private Actor? _actor;
    /// <summary>
    /// Only stores dependencies; no actor exists and every Track call is dropped until
    /// ActivateAsync succeeds.
    /// </summary>
    public LauncherReporting(EvvetecHttpClientFactory transport, string stateRoot, EvvetecLogger? logger = null)
    {
        _httpFactory = transport;
        _stateRoot = stateRoot;
        _logger = logger;
    }

    /// <summary>
    /// Switches reporting to the given user. Callers must pass a non-blank EVVETECUserId and a
    /// positive numeric Id, or the method throws before any state changes.
    /// </summary>
    public async Task ActivateAsync(UserInfo user, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentException.ThrowIfNullOrWhiteSpace(user.EVVETECUserId);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Activating the user who is already active is a no-op, so the existing session,
            // marker and dedupe sets stay intact.
            if (_actor?.UserId == user.EVVETECUserId) return;
            // The previous actor is stopped first, which marks its process marker as cleanly
            // exited and persists its buffers before a new identity takes over.
            await StopCoreAsync().ConfigureAwait(false);
            // A non-positive Id throws before BuildActor runs, so no actor resources are created
            // for an invalid context.
            Actor actor = user.Id <= 0 ? throw new OpenRightTokenException("Geçerli veli JWT bağlamı seçilmedi.") : BuildActor(user);
            try
            {
                // The session must be established before the actor is published. On failure the
                // half-built actor's lifetime is cancelled and its clients disposed, the exception
                // is rethrown, and _actor stays null.
                await actor.Analytics.EstablishSessionAsync(user.EVVETECUserId, user.Id.ToString(), user.ParentKind, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { await actor.Lifetime.CancelAsync().ConfigureAwait(false); actor.Analytics.Dispose(); actor.TechnicalAnalytics.Dispose(); actor.Http.Dispose(); throw; }
            catch when (!ct.IsCancellationRequested) { await actor.Lifetime.CancelAsync().ConfigureAwait(false); actor.Analytics.Dispose(); actor.TechnicalAnalytics.Dispose(); actor.Http.Dispose(); throw; }
            // The actor is published only after its session exists, so Track never queues events
            // into a session that was never opened.
            _actor = actor;
            await actor.Analytics.FlushPendingPersistenceAsync().ConfigureAwait(false);
            await actor.TechnicalAnalytics.FlushPendingPersistenceAsync().ConfigureAwait(false);
            // Runs after publishing and persisting, so the marker for this process is written and
            // recovered events for earlier processes land in the new actor's outbox.
            RecoverTerminatedProcesses(actor);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Events are dropped unless the active user is still the
    /// factory's current user; they are never replayed under a later
    /// identity.</summary>
    public void Track(AnalyticsEvent value)
    {
        // Read without the gate, so Track can be called from any thread without waiting on
        // activation or observation work.
        Actor? actor = Volatile.Read(ref _actor);
        // Events are dropped when no actor exists, when the factory has switched users since
        // activation, or when the actor is shutting down.
        if (actor is null || actor.UserId != _httpFactory.LastKnownUserId || actor.Lifetime.IsCancellationRequested) return;
        actor.Analytics.Track(value);
    }

    /// <summary>
    /// Convenience overload; a null game leaves GameId and PatchVersion null.
    /// </summary>
    public void Track(AnalyticsEventType type, GameDefinition? game = null, AnalyticsResultKind result = AnalyticsResultKind.Success) =>
        Track(new AnalyticsEvent { EventType = type, GameId = game?.GameId, PatchVersion = game?.PatchVersion, Result = result });

    /// <summary>
    /// Emits one failure event per exception object and returns a correlation id. A second call
    /// with the same exception emits nothing and returns the id stored on the exception, so callers
    /// at several layers can report the same error safely.
    /// </summary>
    public string Failure(Exception error, string operation, GameDefinition? game = null, bool fatal = false)
    {
        // Maps the operation to a diagnostics phase: "patch-verify" becomes Verify, "patch-remove"
        // becomes Uninstall, install, update and repair become Authorize, and any other operation,
        // including an unknown one, becomes Runtime.
        string phase = operation switch
        {
            "patch-verify" => "Verify",
            "patch-remove" => "Uninstall",
            "patch-repair" or "patch-update" or "patch-install" => "Authorize",
            _ => "Runtime"
        };
        NativeFailureCapture capture = NativeDeliveryDiagnostics.Extract(error, phase);
        // Locking error.Data makes the check-and-mark atomic, so two threads reporting the same
        // exception cannot both emit an event.
        lock (error.Data)
        {
            if (error.Data["EVVETEC.Reporting.CorrelationId"] is string id) return id;
            // The marker is present without a string id, so nothing is emitted and the freshly
            // captured id is returned instead.
            if (error.Data.Contains("EVVETEC.Reporting")) return capture.CorrelationId;
            error.Data["EVVETEC.Reporting"] = true;
            error.Data["EVVETEC.Reporting.CorrelationId"] = capture.CorrelationId;
        }
        string eventId = Guid.NewGuid().ToString("N");
        CatalogProofException? source = null;
        // Descends only through CatalogLoadException inner exceptions and stops at the first
        // proof. For example, a load exception wrapping a proof exception finds the proof, while
        // any other wrapper type ends the walk after its first step.
        for (Exception? cursor = error; cursor is not null; cursor = cursor is CatalogLoadException load ? load.InnerException : null)
            if (cursor is CatalogProofException proof)
            {
                source = proof;
                break;
            }
        // Proof fields take precedence over the generic capture. Status uses the proof's value
        // even when it is null and does not fall back to the capture in that case.
        string stage = source?.Stage ?? capture.Stage;
        string code = source?.ReasonCode ?? capture.ReasonCode;
        int? status = source is not null ? source.HttpStatus : capture.HttpStatus;
        string correlation = source?.CorrelationId ?? capture.CorrelationId;
        string exceptionType = source?.GetType().Name ?? error.GetType().Name;
        List<string>? logTail = CaptureMaskedLogTail();
        // Fatal telemetry and its marker update must share the same event id.
        if (fatal)
        {
            // Recording the event id on the actor lets PersistPendingAsync find this event's
            // outbox file and then mark the process marker as reported.
            Actor? fatalActor = Volatile.Read(ref _actor);
            if (fatalActor is not null)
                fatalActor.FatalEventId = eventId;
        }
        // ErrorId keeps the correlation id when it is at most 32 characters and otherwise falls
        // back to the 32-character event id. For example, a 40-character id is replaced by the
        // event id.
        Track(new AnalyticsEvent
        {
            EventType = AnalyticsEventType.LauncherOperationFailed,
            GameId = game?.GameId,
            PatchVersion = game?.PatchVersion,
            EventId = eventId,
            Result = AnalyticsResultKind.Failed,
            Operation = operation,
            Stage = stage,
            ErrorId = correlation.Length <= 32 ? correlation : eventId,
            ErrorCode = code,
            // Never ship managed stack traces, local paths or secrets.
            ExceptionType = exceptionType,
            HResult = error.HResult,
            CorrelationId = correlation,
            BackendReasonCode = capture.BackendReasonCode,
            HttpStatus = status,
            RetryAttempt = capture.RetryAttempt,
            RetryMax = capture.RetryMax,
            RetryAfterSeconds = capture.RetryAfterSeconds,
            SafeExceptionType = exceptionType,
            SafeExceptionSummary = code,
            SafeExceptionMessage = Truncate(
                $"stage={stage};http={status?.ToString() ?? "none"};code={code};backend={capture.BackendReasonCode}", 500),
            SessionCorrelationId = Volatile.Read(ref _actor)?.Analytics.SessionId,
            ProcessState = fatal ? "TERMINATING" : "RUNNING",
            ErrorClassification = fatal ? "FATAL_PROCESS_ERROR" : "RECOVERABLE_OPERATION_ERROR",
            TerminationClassification = fatal ? "UNHANDLED_EXCEPTION_OBSERVED" : null,
            SupportedGameVersion = game?.SupportedGameVersions is { Count: > 0 } ?
                Truncate(string.Join(", ", game.SupportedGameVersions), 80) : null,
            VerifyStep = source?.VerificationStep,
            RecentLogLines = logTail,
            RecentLogs = logTail
        });
        // Only recoverable failures flush immediately; a fatal failure is left for
        // PersistPendingAsync to write to the outbox while the process ends.
        if (!fatal) TriggerImmediateFlush();
        // Returns the proof's correlation id when a proof was found, otherwise the captured one.
        return correlation;
    }

    /// <summary>Sends one typed, secret-free install, update or repair
    /// outcome.</summary>
    public void InstallationResult(
        GameDefinition game,
        InstallResult result,
        bool updating,
        bool repairing = false)
    {
        // Fills the result's failure diagnostics in place before any of its fields are read below,
        // using the requested patch version or, if none, the catalog version.
        if (!result.Success)
            NativeDeliveryDiagnostics.PopulateInstallFailure(
                result,
                null,
                fallbackStage: result.FailureStage ?? "Install",
                fallbackCorrelationId: result.DiagnosticCorrelationId,
                requestedPatchVersion: result.RequestedPatchVersion ?? game.PatchVersion);
        // Repair takes precedence over update, and update over install, when choosing the
        // operation name.
        string operation = repairing ? "patch-repair" : updating ? "patch-update" : "patch-install";
        // Failed operations carry a redacted local tail; successful operations do not need it.
        List<string>? logTail = result.Success ? null : CaptureMaskedLogTail();
        // Result-scoped supported versions take precedence over the catalog list.
        string? versionHint = result.SupportedGameVersion
            ?? (game.SupportedGameVersions.Count > 0 ? string.Join(", ", game.SupportedGameVersions) : null);
        // Each path falls back to the other, so a result that knows only one path reports it in
        // both fields, each sanitized and rejected when unsafe.
        string? target = SanitizeRelativePathOrNull(result.TargetRelativePath ?? result.FailedRelativePath);
        string? failed = SanitizeRelativePathOrNull(result.FailedRelativePath ?? result.TargetRelativePath);
        // A successful repair is reported as update-completed or install-completed depending on
        // updating; every failure maps to PatchInstallFailed.
        Track(new AnalyticsEvent
        {
            EventType = result.Success
                ? (updating ? AnalyticsEventType.PatchUpdateCompleted : AnalyticsEventType.PatchInstallCompleted)
                : AnalyticsEventType.PatchInstallFailed,
            GameId = game.GameId,
            PatchVersion = result.RequestedPatchVersion ?? game.PatchVersion,
            Result = result.Success ? AnalyticsResultKind.Success : AnalyticsResultKind.Failed,
            Operation = operation,
            ErrorId = result.Success ? null : (result.DiagnosticCorrelationId is { Length: <= 32 } id ? id : null),
            ErrorCode = result.FailureReasonCode,
            Stage = result.FailureStage,
            ErrorClassification = result.Success ? null : "RECOVERABLE_OPERATION_ERROR",
            HttpStatus = result.HttpStatus,
            CorrelationId = result.DiagnosticCorrelationId,
            BackendReasonCode = result.BackendReasonCode,
            SafeExceptionType = result.SafeExceptionType,
            SafeExceptionSummary = result.Success ? null : BuildEnrichedSummary(result),
            SafeExceptionMessage = result.Success
                ? null
                : Truncate(LauncherDiagnostics.MaskUserPaths(result.SafeExceptionMessage ?? NativeDeliveryDiagnostics.BuildSafeTechnicalSummary(result)), 500),
            DetectedSteamBuildId = Truncate(result.DetectedSteamBuildId, 64),
            ExpectedSteamBuildId = Truncate(result.ExpectedSteamBuildId, 64),
            DetectedGameVersion = Truncate(result.DetectedGameVersion, 80),
            ExpectedGameVersion = Truncate(result.ExpectedGameVersion ?? versionHint, 80),
            SupportedGameVersion = Truncate(versionHint, 80),
            Storefront = Truncate(result.Storefront, 40),
            TargetRelativePath = target,
            FailedRelativePath = failed,
            ExpectedSourceSha256 = NormalizeHashOrNull(result.ExpectedSourceSha256),
            DetectedSourceSha256 = NormalizeHashOrNull(result.DetectedSourceSha256),
            TargetMismatchCount = result.TargetMismatchCount,
            TargetHashesChanged = result.TargetMismatchCount is > 0 ? true : null,
            FileOperation = Truncate(result.FileOperation, 64),
            VerifyStep = result.VerifyStep,
            RetryAttempt = result.RetryAttempt,
            RetryMax = result.RetryMax,
            RetryExhausted = result.RetryExhausted,
            RetryAfterSeconds = result.RetryAfterSeconds,
            ManifestStatus = result.ManifestStatus,
            HResult = result.HResult,
            Win32ErrorCode = result.Win32ErrorCode,
            FilesPlanned = result.FilesPlanned,
            FilesAppliedBeforeFailure = result.FilesAppliedBeforeFailure,
            RollbackAttempted = result.RollbackAttempted,
            RollbackSucceeded = result.RollbackSucceeded,
            BackupStatus = result.BackupStatus,
            PackageFailureCode = result.PackageFailureCode,
            ExpectedPackageSha = NormalizeHashOrNull(result.ExpectedPackageSha),
            ObservedPackageSha = NormalizeHashOrNull(result.ObservedPackageSha),
            ExpectedSize = result.ExpectedSize,
            ObservedSize = result.ObservedSize,
            RecentLogLines = logTail,
            RecentLogs = logTail
        });
        // Success records the catalog patch version, while failure records the requested version
        // when one is present, so the state shows what was attempted.
        if (result.Success) SetPatchState(game.GameId, game.PatchVersion, "INSTALLED");
        else
        {
            SetPatchState(game.GameId, result.RequestedPatchVersion ?? game.PatchVersion, "INSTALL_FAILED");
            TriggerImmediateFlush();
        }
    }

    /// <summary>
    /// Reports a local verification mismatch with the same event shape as a launcher failure and
    /// always flushes immediately. Optional arguments that are blank or malformed are omitted from
    /// the event.
    /// </summary>
    public void TrackVerifyFailure(
        GameDefinition game,
        string patchVersion,
        string errorCode,
        string correlationId,
        string? detectedSteamBuildId = null,
        string? expectedSteamBuildId = null,
        string? targetRelativePath = null,
        string? expectedSha256 = null,
        string? detectedSha256 = null)
    {
        // The tail is always captured because this method only ever reports failures.
        List<string>? logTail = CaptureMaskedLogTail();
        string? versionHint = game.SupportedGameVersions.Count > 0
            ? Truncate(string.Join(", ", game.SupportedGameVersions), 80)
            : null;
        Track(new AnalyticsEvent
        {
            EventType = AnalyticsEventType.PatchVerifyFailed,
            GameId = game.GameId,
            PatchVersion = patchVersion ?? game.PatchVersion,
            Result = AnalyticsResultKind.Failed,
            Operation = "patch-verify",
            Stage = "Verify",
            ErrorId = correlationId.Length <= 32 ? correlationId : null,
            ErrorCode = errorCode,
            ErrorClassification = "RECOVERABLE_OPERATION_ERROR",
            CorrelationId = correlationId,
            // Local companion failure: the apply backend never made this decision.
            BackendReasonCode = "LOCAL_VERIFY_MISMATCH",
            // Not a .NET runtime crash — this is an expected recoverable business flow.
            SafeExceptionType = "VerificationMismatch",
            SafeExceptionSummary = errorCode,
            // Same shape as the launcher failure message.
            SafeExceptionMessage = $"stage=Verify;http=none;code={errorCode};backend=LOCAL_VERIFY_MISMATCH",
            DetectedSteamBuildId = Truncate(detectedSteamBuildId, 64),
            ExpectedSteamBuildId = Truncate(expectedSteamBuildId, 64),
            ExpectedGameVersion = versionHint,
            SupportedGameVersion = versionHint,
            TargetRelativePath = SanitizeRelativePathOrNull(targetRelativePath),
            ExpectedSourceSha256 = NormalizeHashOrNull(expectedSha256),
            DetectedSourceSha256 = NormalizeHashOrNull(detectedSha256),
            RecentLogLines = logTail,
            RecentLogs = logTail
        });
        TriggerImmediateFlush();
    }

    /// <summary>
    /// Returns null when there is no logger or it returns no lines, so events omit the log fields
    /// instead of carrying an empty list.
    /// </summary>
    private List<string>? CaptureMaskedLogTail(int maxLines = 25)
    {
        List<string>? lines = _logger?.GetMaskedTailLines(maxLines);
        return lines is { Count: > 0 } ? lines : null;
    }

    /// <summary>Bounded, non-secret diagnostic line for dashboards while raw
    /// fields stay available. Contains no user paths, JWTs or URLs with query
    /// strings.</summary>
    private static string? BuildEnrichedSummary(InstallResult result)
    {
        // Parts are added in a fixed order: reason code, stage, build pair, path and hash pair. An
        // example result is "HASH_MISMATCH | stage=Verify | sha=<12 hex>!=?" when only the
        // expected hash is known.
        var parts = new List<string>(6);
        if (!string.IsNullOrWhiteSpace(result.FailureReasonCode)) parts.Add(result.FailureReasonCode!);
        if (!string.IsNullOrWhiteSpace(result.FailureStage)) parts.Add("stage=" + result.FailureStage);
        // Either build id alone is enough; the missing side is shown as "?".
        if (!string.IsNullOrWhiteSpace(result.DetectedSteamBuildId) || !string.IsNullOrWhiteSpace(result.ExpectedSteamBuildId))
            parts.Add("build=" + (result.DetectedSteamBuildId ?? "?") + "/" + (result.ExpectedSteamBuildId ?? "?"));
        string? target = SanitizeRelativePathOrNull(result.TargetRelativePath ?? result.FailedRelativePath);
        if (!string.IsNullOrWhiteSpace(target)) parts.Add("path=" + target);
        string? exp = NormalizeHashOrNull(result.ExpectedSourceSha256 ?? result.ExpectedPackageSha);
        string? det = NormalizeHashOrNull(result.DetectedSourceSha256 ?? result.ObservedPackageSha);
        // Only normalized 64-character hashes reach this point, so taking the first 12 characters
        // cannot go out of range.
        if (exp is not null || det is not null)
            parts.Add("sha=" + (exp is not null ? exp[..12] : "?") + "!=" + (det is not null ? det[..12] : "?"));
        // Returns null rather than an empty string when no part applies; otherwise the joined text
        // is cut to 500 characters.
        return parts.Count == 0 ? null : Truncate(string.Join(" | ", parts), 500);
    }

    /// <summary>
    /// Turns a path into a masked, forward-slash relative form, or null. For example "\Data\a.pak"
    /// becomes "Data/a.pak", while any path containing ".." or ":" (such as a drive letter) is
    /// rejected entirely.
    /// </summary>
    private static string? SanitizeRelativePathOrNull(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string sanitized = LauncherDiagnostics.MaskUserPaths(path).Replace('\\', '/').TrimStart('/');
        if (sanitized.Contains(':', StringComparison.Ordinal) || sanitized.Contains("..", StringComparison.Ordinal)) return null;
        return Truncate(sanitized, 260);
    }

    /// <summary>
    /// Accepts exactly 64 ASCII hex characters and returns them lowercased; any other length or
    /// character yields null, so partial or malformed hashes are never reported.
    /// </summary>
    private static string? NormalizeHashOrNull(string? hash) =>
        hash is { Length: 64 } && hash.All(char.IsAsciiHexDigit) ? hash.ToLowerInvariant() : null;

    /// <summary>
    /// Null or whitespace yields null. Longer values are cut to the first maxLen characters, so a
    /// 600-character message with a limit of 500 keeps 500.
    /// </summary>
    private static string? Truncate(string? value, int maxLen) =>
        string.IsNullOrWhiteSpace(value) ? null : (value.Length > maxLen ? value[..maxLen] : value);

    // Launcher diagnostics must not be delayed until shutdown; the flush is
    // bounded to ten seconds and the actor lifetime.
    public async Task FlushImmediateAsync(CancellationToken ct = default)
    {
        // Applies the same guards as Track, so a flush never runs on behalf of a user who is no
        // longer current.
        Actor? actor = Volatile.Read(ref _actor);
        if (actor is null || actor.UserId != _httpFactory.LastKnownUserId || actor.Lifetime.IsCancellationRequested) return;
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, actor.Lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            await actor.Analytics.FlushAsync(deadline.Token).ConfigureAwait(false);
        }
        catch { }
    }

    private void TriggerImmediateFlush()
    {
        // Observability must never throw into business flows. Run detached.
        _ = FlushImmediateAsync();
    }

    public void SetPatchState(string id, string version, string state)
    {
        lock (_patchStates) _patchStates[id] = new AnalyticsPatchStateReport { GameId = id, PatchVersion = version, State = state };
    }

    /// <summary>
    /// Runs only with consent, and the consent check comes before the gate is taken. Deadline
    /// cancellation and HTTP or file errors end the method quietly, but cancellation of the
    /// caller's own token propagates.
    /// </summary>
    public async Task ObserveAsync(GameDefinition game, StoreLocatorResult result, bool consent, CancellationToken ct, bool knownInstalledPatch = false)
    {
        if (!consent) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Actor? actor = _actor;
            // Skips the observation when no actor exists or the factory has switched users since
            // activation.
            if (actor is null || actor.UserId != _httpFactory.LastKnownUserId) return;
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, actor.Lifetime.Token);
            // A 15-second cap that also ends when the actor shuts down; the caller's token still
            // cancels it earlier.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            FolderValidationResult? validation = result.ValidationResult;
            // Only identity-verified installations are observed.
            if (validation is null || (!validation.IsIdentityVerified && !result.IsIdentityVerified)) return;
            string? version = result.DetectedGameVersion ?? validation.DetectedGameVersion;
            string? versionSource = result.DetectedGameVersionSource ?? validation.DetectedGameVersionSource;
            // The version is dropped unless it passes the safe-version check within 80 characters
            // and is unchanged by redaction, so a version string that contains anything redactable
            // is never sent.
            if (!GameIntelligenceObservationValidator.IsSafeTechnicalVersion(version, 80) || !string.Equals(version, LauncherDiagnostics.RedactText(version ?? "", true), StringComparison.Ordinal)) version = null;
            // Unrecognized detection sources are replaced by "UNKNOWN" rather than passed through.
            if (!GameIntelligenceObservationValidator.IsSafeDetectionSource(versionSource)) versionSource = "UNKNOWN";
            string? build = result.DetectedSteamBuildId;
            string? appId = result.SteamAppId;
            // Known installed patches skip the fingerprint comparison.
            string? changedFingerprint = knownInstalledPatch
                ? null
                : await RememberFingerprintsAsync(actor, game, result, deadline.Token).ConfigureAwait(false);
            // Steam metadata is built only for a verified Steam provider with a valid app id and a
            // non-blank build id.
            var steam = result.VerifiedStoreProvider == StoreProvider.Steam &&
                SteamInstallationMetadataReader.IsAppId(appId) && !string.IsNullOrWhiteSpace(build)
                    ? new SteamInstallationMetadata(appId!, build!, result.InstallPath) : null;
            // Without Steam metadata the build id is cleared, so it is neither reported nor used
            // in the dedupe key.
            if (steam is null) build = null;
            // Analytics follow the already-proven installation state rather
            // than launching a second independent scan after Play.
            if (!knownInstalledPatch)
            {
                // Emits when a detected version is unsupported, a target file hash mismatched, or
                // a fingerprint changed since the last observation.
                if ((!string.IsNullOrWhiteSpace(version) && !validation.IsVersionSupported) ||
                    validation.HasTargetFileHashMismatch || changedFingerprint is not null)
                {
                    // File drift takes priority: any hash mismatch or fingerprint change is
                    // reported as target files changed, even when the version is also unsupported.
                    bool targetDrift = validation.HasTargetFileHashMismatch || changedFingerprint is not null;
                    AnalyticsEventType type = targetDrift ? AnalyticsEventType.GameUpdateTargetFilesChanged : AnalyticsEventType.GameNewVersionDetected;
                    TargetFileHashMismatch? firstMismatch = validation.TargetFileHashMismatches.FirstOrDefault();
                    // The key is a SHA-256 over the game identity, detected state and every
                    // mismatch path with its hash, so the same installation state always produces
                    // the same key, which also serves as the EventId.
                    string key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                        $"{game.GameId}|{game.PatchVersion}|{game.PackageSha256}|{version}|{build}|{versionSource}|{changedFingerprint}|" +
                        string.Join('|', validation.TargetFileHashMismatches.Select(x => x.RelativePath + ":" + x.DetectedSha256)))));
                    // Add returns false for a state already reported under this actor, so repeats
                    // are not tracked again, though persistence and the id file below still run.
                    if (_versionEvents.Add(key))
                    {
                        actor.TechnicalAnalytics.Track(new AnalyticsEvent
                        {
                            EventId = key,
                            EventType = type,
                            GameId = game.GameId,
                            PatchVersion = game.PatchVersion,
                            GameName = game.DisplayName,
                            DetectedGameVersion = version,
                            DetectedSteamBuildId = build,
                            DetectionSource = build is null ? versionSource : "STEAM_APPMANIFEST",
                            DetectionConfidence = result.DetectionConfidence ?? validation.DetectionConfidence,
                            SupportedGameVersion = string.Join(", ", game.SupportedGameVersions),
                            TargetHashesChanged = targetDrift,
                            TargetMismatchCount = validation.TargetFileHashMismatches.Count,
                            DetectedSourceSha256 = firstMismatch?.DetectedSha256 ?? changedFingerprint,
                            CompatibilityClassification = "REQUIRES_REVIEW"
                        });
                    }
                    // Version telemetry is persisted to its outbox before the
                    // reported event ids are written.
                    await actor.TechnicalAnalytics.FlushPendingPersistenceAsync().ConfigureAwait(false);
                    // Past 512 keys, one key other than the current one is removed so the set
                    // stays bounded and the new key survives.
                    if (_versionEvents.Count > 512) _versionEvents.Remove(_versionEvents.First(id => id != key));
                    // Written only after the outbox flush, so the id file never lists an event
                    // that was not persisted.
                    await AtomicStateFile.WriteTextAsync(
                        Path.Combine(actor.Directory, "technical-event-ids.json"),
                        JsonSerializer.Serialize(_versionEvents)).ConfigureAwait(false);
                }
            }
            // Known installed patches report a reduced validation without
            // analysis results or fingerprints.
            FolderValidationResult? playValidation = knownInstalledPatch
                ? new FolderValidationResult
                {
                    DetectedGameVersion = validation.DetectedGameVersion,
                    DetectedEngineVersion = validation.DetectedEngineVersion,
                    DetectedGameEngine = validation.DetectedGameEngine,
                    DetectedGameVersionSource = validation.DetectedGameVersionSource,
                    DetectionConfidence = validation.DetectionConfidence
                }
                : validation;
            // An observation needs Steam metadata and a valid package SHA-256, otherwise none is
            // created.
            if (steam is not null && GameIntelligenceObservationValidator.IsHexSha256(game.PackageSha256))
            {
                IReadOnlyList<GameIntelligenceFingerprint> observationFingerprints = knownInstalledPatch
                    ? Array.Empty<GameIntelligenceFingerprint>()
                    : result.ObservationFingerprints;
                // TryCreate returns a tuple whose first item is the observation; a null
                // observation means nothing is reported.
                Shared.Models.GameIntelligenceObservation? observation = GameIntelligenceObservationFactory.TryCreate(
                    game,
                    game.PackageSha256,
                    steam,
                    knownInstalledPatch ? null : result.AnalysisResult,
                    operationInspection: null,
                    playValidation,
                    observationFingerprints,
                    LauncherServices.Version).Item1;
                if (observation is not null)
                    await actor.Observations.ReportObservationAsync(observation, true, deadline.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException) { return; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stores the current file fingerprints as the baseline for this game and provider and returns
    /// the first new hash whose id already had a different hash; returns null on first sight or
    /// when nothing changed.
    /// </summary>
    private static async Task<string?> RememberFingerprintsAsync(
        Actor actor,
        GameDefinition game,
        StoreLocatorResult result,
        CancellationToken ct)
    {
        // Takes at most 16 fingerprints with valid hashes, then keeps the first hash for each id.
        // The limit applies before grouping, so duplicate ids can leave fewer than 16 entries.
        Dictionary<string, string> current = (result.ObservationFingerprints ?? result.ValidationResult?.ObservationFingerprints ?? [])
            .Where(fp => fp is not null && GameIntelligenceObservationValidator.IsHexSha256(fp.Sha256))
            .Take(16)
            .GroupBy(fp => fp.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Sha256, StringComparer.Ordinal);
        // With no usable fingerprints neither a comparison nor a file write happens.
        if (current.Count == 0) return null;
        string path = Path.Combine(actor.Directory, "fingerprint-baselines.json");
        Dictionary<string, Dictionary<string, string>> states = new(StringComparer.Ordinal);
        try
        {
            // A missing file, a file over 128 KiB, unreadable content or invalid JSON all start
            // from an empty baseline rather than failing.
            if (File.Exists(path) && new FileInfo(path).Length <= 128 * 1024)
                states = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
                    await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)) ?? new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        // Baselines are keyed per game and numeric store provider, so the same game found through
        // two stores keeps two baselines.
        string key = game.GameId + ":" + ((int)result.Provider);
        states.TryGetValue(key, out Dictionary<string, string>? before);
        // Only ids present in both sets count, and hash case is ignored. For example, a baseline
        // of {exe: aa…} and a current set of {exe: bb…} returns bb…, while a newly added id
        // returns null.
        string? changed = before is null ? null :
            current.FirstOrDefault(fp =>
                before.TryGetValue(fp.Key, out string? previous) &&
                !string.Equals(previous, fp.Value, StringComparison.OrdinalIgnoreCase)).Value;
        // The baseline is replaced even when a change was found, so the same change is reported at
        // most once.
        states[key] = current;
        // Past 100 entries one other baseline is removed, so the file stays bounded and the
        // current game's baseline is kept.
        if (states.Count > 100) states.Remove(states.Keys.First(k => k != key));
        await AtomicStateFile.WriteTextAsync(path, JsonSerializer.Serialize(states)).ConfigureAwait(false);
        return changed;
    }

    /// <summary>
    /// Flushes the actor's queues within 15 seconds. Product analytics are always flushed, while
    /// technical analytics and pending observations are flushed only with consent; unlike Track,
    /// there is no check that the user is still current.
    /// </summary>
    public async Task FlushAsync(bool consent, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Actor? actor = _actor;
            // Without an active actor there is nothing to flush.
            if (actor is null) return;
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, actor.Lifetime.Token);
            // Timeout is set before awaiting so it bounds every flush below.
            deadline.CancelAfter(TimeSpan.FromSeconds(15)); await actor.Analytics.FlushAsync(deadline.Token).ConfigureAwait(false);
            // Technical analytics and observations are flushed only with consent.
            if (consent) await actor.TechnicalAnalytics.FlushAsync(deadline.Token).ConfigureAwait(false);
            // Runs after the technical flush and shares the same 15-second deadline.
            if (consent) await actor.Observations.FlushPendingObservationsAsync(true, deadline.Token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Submits one consented support report, retrying up to three
    /// times on 503 with the same payload. Returns the server's report id,
    /// or the local one when the receipt carries none.</summary>
    public async Task<string> SubmitSupportReportAsync(SupportDiagnosticReport report, CancellationToken ct)
    {
        // The submitted payload always carries consent, whatever the report held before.
        var consented = report.WithConsent(true);
        string json = JsonSerializer.Serialize(consented, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Reports are limited to 32 KiB.
        if (Encoding.UTF8.GetByteCount(json) > 32 * 1024) throw new InvalidDataException("Destek raporu boyut sınırı aşıldı.");
        // Uses the active actor's client when one exists, otherwise the factory's shared client.
        HttpClient client = Volatile.Read(ref _actor)?.Http.Client ?? _httpFactory.Client;
        // Attempts 0 to 3 give up to four POSTs, with a 1250 ms wait after each 503; a fourth 503
        // falls through and throws.
        for (int attempt = 0; ; attempt++)
        {
            // New content is created for every attempt because each one is disposed with its
            // request scope.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await client.PostAsync("support-reports", content, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable && attempt < 3)
            {
                await Task.Delay(1250, ct).ConfigureAwait(false);
                continue;
            }
            // Any non-success status other than a retried 503 throws here, and nothing is
            // returned.
            response.EnsureSuccessStatusCode();
            JsonElement receipt = await NativeHttp.ReadAsync(response, 8192, ct).ConfigureAwait(false);
            // Returns the server id when it is a non-blank string, otherwise the consented
            // report's local id.
            return receipt.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(id.GetString()) ? id.GetString()! : consented.ReportId;
        }
    }

    /// <summary>
    /// Takes no token, so it waits for any gated operation in progress before stopping the actor.
    /// </summary>
    public async Task DeactivateAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Writes pending events of both analytics clients to disk without taking the gate, then marks
    /// the marker as reported for a recorded fatal event whose outbox file now exists.
    /// </summary>
    public async Task PersistPendingAsync()
    {
        Actor? actor = Volatile.Read(ref _actor);
        if (actor is null) return;
        await Task.WhenAll(
            actor.Analytics.FlushPendingPersistenceAsync(),
            actor.TechnicalAnalytics.FlushPendingPersistenceAsync()).ConfigureAwait(false);
        // Mark a fatal failure as reported only after its outbox record exists.
        string? fatalEventId = actor.FatalEventId;
        // Only runs after Failure recorded a fatal event on this actor.
        if (fatalEventId is not null)
        {
            try
            {
                // Outbox files are matched by a name ending in "-<eventId>.json". A missing outbox
                // directory throws an IOException, which is swallowed below.
                if (Directory.EnumerateFiles(
                    Path.Combine(actor.Directory, "AnalyticsOutbox"), "*-" + fatalEventId + ".json").Any())
                {
                    // The marker is rewritten with only Reported set, leaving CleanExit false so
                    // the record still reflects an unclean end.
                    ProcessRecord? marker = JsonSerializer.Deserialize<ProcessRecord>(
                await File.ReadAllTextAsync(actor.MarkerPath).ConfigureAwait(false));
                    if (marker is not null)
                        AtomicStateFile.WriteText(actor.MarkerPath, JsonSerializer.Serialize(marker with { Reported = true }));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Writes this process's marker, then reports each earlier
    /// process that ended without a clean exit once. This is not a crash-dump
    /// parser: only a process's own marker can produce this event.</summary>
    private static void RecoverTerminatedProcesses(Actor actor)
    {
        using Process current = Process.GetCurrentProcess();
        // Writes this process's marker with CleanExit and Reported both false and the process
        // start time, so a later run can tell a reused process id from this process.
        string marker = actor.MarkerPath;
        string eventId = Guid.NewGuid().ToString("N");
        int pid = Environment.ProcessId;
        AtomicStateFile.WriteText(marker, JsonSerializer.Serialize(new ProcessRecord(
            eventId, pid, current.StartTime.ToUniversalTime().Ticks, false, false,
            actor.Analytics.SessionId, LauncherServices.Version)));
        FileStream? recoveryLock;
        try
        {
            // An exclusive lock on a shared file; when another process already holds it, recovery
            // is skipped for this activation.
            recoveryLock = new FileStream(
                Path.Combine(actor.Directory, "process-recovery.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return; }
        using (recoveryLock)
        {
            // Markers are scanned newest first, each in its own try block, so one unreadable file
            // does not stop the rest.
            foreach (string file in Directory.EnumerateFiles(actor.Directory, "active-process-*.json")
                .OrderByDescending(File.GetLastWriteTimeUtc))
            try
            {
                // Files over 2 KiB are skipped without being parsed.
                if (new FileInfo(file).Length > 2048) continue;
                ProcessRecord? record = JsonSerializer.Deserialize<ProcessRecord>(File.ReadAllText(file));
                // Skips clean exits, records already reported and any marker with a malformed
                // 32-hex event id, process id or start time.
                if (record is null || record.CleanExit || record.Reported ||
                    record.EventId.Length != 32 || !record.EventId.All(Uri.IsHexDigit) || record.ProcessId <= 0 || record.StartTimeUtcTicks <= 0) continue;
                bool alive = false;
                try
                {
                    // A missing process throws ArgumentException and is treated as dead. A
                    // Win32Exception means its state cannot be read, so the record is left for a
                    // later run.
                    using var process = Process.GetProcessById(record.ProcessId);
                    // A live process with a different start time is a reused process id and
                    // therefore counts as dead. This process's own marker matches both checks and
                    // is skipped.
                    alive = !process.HasExited && process.StartTime.ToUniversalTime().Ticks == record.StartTimeUtcTicks;
                }
                catch (ArgumentException) { }
                catch (Win32Exception) { continue; }
                if (alive) continue;
                // The marker's event id is reused, so reporting the same marker again produces the
                // same outbox key rather than a second event.
                actor.Analytics.Track(new AnalyticsEvent
                {
                    EventId = record.EventId,
                    EventType = AnalyticsEventType.LauncherOperationFailed,
                    Result = AnalyticsResultKind.Failed,
                    Operation = "previous-process-termination",
                    Stage = "next-startup-recovery",
                    ErrorCode = "PROCESS_ENDED_WITHOUT_CLEAN_EXIT",
                    ErrorClassification = "UNKNOWN_PROCESS_TERMINATION",
                    SessionCorrelationId = actor.Analytics.SessionId,
                    PreviousRunId = record.EventId,
                    PreviousAppVersion = record.AppVersion,
                    ProcessState = "NOT_RUNNING",
                    TerminationClassification = record.ShutdownReason is not null
                        ? "SHUTDOWN_INTERRUPTED" : "UNCLEAN_EXIT_CAUSE_UNKNOWN",
                    SessionState = record.ShutdownReason ?? "UNKNOWN",
                    SafeExceptionSummary = "NO_VERIFIED_CRASH_EVIDENCE"
                });
                // Blocks until the event is persisted, because the outbox check below depends on
                // the file existing.
                actor.Analytics.FlushPendingPersistenceAsync().GetAwaiter().GetResult();
                // The marker is marked reported only when its outbox file exists; otherwise it is
                // picked up again on the next activation.
                if (Directory.Exists(Path.Combine(actor.Directory, "AnalyticsOutbox")) &&
                    Directory.EnumerateFiles(Path.Combine(actor.Directory, "AnalyticsOutbox"), "*-" + record.EventId + ".json").Any())
                {
                    AtomicStateFile.WriteText(file, JsonSerializer.Serialize(record with { Reported = true }));
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Callers must hold _gate. The actor is detached first, its marker marked as cleanly exited,
    /// its lifetime cancelled and its clients disposed, and the per-actor dedupe and patch state
    /// cleared.
    /// </summary>
    private async Task StopCoreAsync()
    {
        // The atomic swap lets lock-free readers see null immediately and ensures only one caller
        // tears down a given actor.
        Actor? actor = Interlocked.Exchange(ref _actor, null);
        if (actor is null) return;
        try
        {
            ProcessRecord? record = JsonSerializer.Deserialize<ProcessRecord>(
                await File.ReadAllTextAsync(actor.MarkerPath).ConfigureAwait(false));
            // The marker is marked clean only when it belongs to this process id.
            if (record is not null && record.ProcessId == Environment.ProcessId)
                AtomicStateFile.WriteText(actor.MarkerPath, JsonSerializer.Serialize(record with { CleanExit = true }));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        actor.Lifetime.Cancel();
        actor.Analytics.Dispose();
        actor.TechnicalAnalytics.Dispose();
        // Final shutdown remains bounded by the already-cancelled lifetime.
        await actor.Analytics.FlushPendingPersistenceAsync().ConfigureAwait(false);
        await actor.TechnicalAnalytics.FlushPendingPersistenceAsync().ConfigureAwait(false);
        actor.Http.Dispose(); actor.Lifetime.Dispose();
        // Both sets belong to the departing user and must not carry over to the next actor.
        _versionEvents.Clear();
        lock (_patchStates) _patchStates.Clear();
    }

    /// <summary>
    /// Stops any active actor before disposing the gate; gated methods called afterwards throw
    /// ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DeactivateAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    private IReadOnlyList<AnalyticsPatchStateReport> PatchStates()
    { lock (_patchStates) return [.. _patchStates.Values]; }

    /// <summary>
    /// Per-user resources. FatalEventId is the only mutable member: Failure sets it and
    /// PersistPendingAsync reads it.
    /// </summary>
    private sealed record Actor(
        string UserId,
        CancellationTokenSource Lifetime,
        EvvetecHttpClientFactory Http,
        HttpAnalyticsClient Analytics,
        HttpAnalyticsClient TechnicalAnalytics,
        GameIntelligenceObservationReporter Observations,
        string Directory,
        string MarkerPath)
    { public string? FatalEventId { get; set; } }
    // Per-process marker; its event id doubles as the outbox dedupe key.
    private sealed record ProcessRecord(string EventId, int ProcessId, long StartTimeUtcTicks, bool CleanExit, bool Reported,
        string? SessionId = null, string? AppVersion = null, string? ShutdownReason = null);
    // Forwards requests through the factory client only while the actor's
    // user is still current. It never exposes the factory token.
    private sealed class ActorTransport(EvvetecHttpClientFactory source, string userId, CancellationToken lifetime) : HttpMessageHandler
    {
        /// <summary>
        /// Sends through the factory's shared client using its current authorization header and
        /// tags each request with this transport's user id.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime, ct);
            // Throws when either the actor lifetime or the caller's token is already cancelled.
            linked.Token.ThrowIfCancellationRequested();
            var authorization = source.Client.DefaultRequestHeaders.Authorization;
            // Refuse to send once the factory has moved to another user or
            // has no authorization header.
            if (source.LastKnownUserId != userId || authorization is null) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            using HttpRequestMessage forwarded = new(request.Method, request.RequestUri) { Content = request.Content };
            // Request headers are copied without validation, and the authorization is then set
            // from the factory.
            foreach (var header in request.Headers) forwarded.Headers.TryAddWithoutValidation(header.Key, header.Value);
            forwarded.Headers.Authorization = authorization;  // Copied only on one send
            // Removing before adding leaves exactly one user-id header carrying this transport's
            // user, replacing any value the request already had.
            forwarded.Headers.Remove("X-EVVETEC-Last-User-ID");
            forwarded.Headers.TryAddWithoutValidation("X-EVVETEC-Last-User-ID", userId);
            // Sent with the linked token, so actor shutdown cancels requests already in flight.
            return await source.Client.SendAsync(forwarded, linked.Token).ConfigureAwait(false);
        }
    }
}
