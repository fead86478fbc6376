/*
 * Collects launcher telemetry events, rewrites each one into a bounded, character-restricted copy,
 * and posts them in batches of at most 40 to the "analytics/events" endpoint. Track stamps and
 * sanitizes an event, then either chains a write to the optional durable outbox onto one serial
 * persistence task or puts it in an in-memory queue capped at 256 that drops its oldest events.
 * FlushAsync runs one flush at a time behind a semaphore. It waits for the pending outbox writes,
 * fills a batch from memory first and then from the outbox, posts it, and deletes outbox entries
 * only after a success. Start begins the heartbeat, and Dispose makes one final flush bounded to
 * two seconds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Analytics;

public sealed class HttpAnalyticsClient : IAnalyticsClient
{
    /// <summary>
    /// Caps two things: the in-memory queue, which drops its oldest events beyond this, and the
    /// number of outbox writes waiting in the persistence chain, beyond which Track falls back to
    /// memory.
    /// </summary>
    private const int MaxQueueLength = 256;
    /// <summary>
    /// Upper bound on events in one POST; a batch that reaches it makes FlushAsync run another
    /// pass.
    /// </summary>
    private const int MaxBatchLength = 40;
    private readonly EvvetecHttpClientFactory _httpFactory;
    private readonly string _appVersion;
    /// <summary>
    /// Called again for every batch, so each request carries the patch states current at send time.
    /// </summary>
    private readonly Func<IReadOnlyList<AnalyticsPatchStateReport>>? _patchStateProvider;
    /// <summary>
    /// Null when no outbox path was given; every outbox call below is null-conditional for that
    /// case.
    /// </summary>
    private readonly AnalyticsDurableOutbox? _outbox;
    private readonly ConcurrentQueue<AnalyticsEvent> _queue = new();
    private readonly TimeSpan _heartbeatInterval;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so only the first Start call does anything.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set to 1 by every FlushAsync call and after a full batch; the flush loop repeats while it
    /// can swap it back from 1 to 0.
    /// </summary>
    private int _flushPending;
    private bool _disposed;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly object _persistenceGate = new();
    /// <summary>
    /// Last continuation in the outbox write chain; each new write runs after the previous one, so
    /// writes reach the outbox in Track order.
    /// </summary>
    private Task _persistenceTail = Task.CompletedTask;
    /// <summary>
    /// Outbox writes queued but not yet finished; changed only under _persistenceGate.
    /// </summary>
    private int _pendingPersistence;

    public HttpAnalyticsClient(
        EvvetecHttpClientFactory httpFactory,
        string appVersion,
        TimeSpan? heartbeatInterval = null,
        Func<IReadOnlyList<AnalyticsPatchStateReport>>? patchStateProvider = null,
        string? durableOutboxPath = null)
    {
        _httpFactory = httpFactory;
        // A blank version is sent as "unknown" so the batch always has a version string.
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? "unknown" : appVersion.Trim();
        _patchStateProvider = patchStateProvider;
        _outbox = string.IsNullOrWhiteSpace(durableOutboxPath)
            ? null
            : new AnalyticsDurableOutbox(durableOutboxPath);
        SessionId = Guid.NewGuid().ToString("N");
        // Random.Next excludes its upper bound, so the default interval is a whole number of
        // seconds from 60 to 120, for example 87 seconds.
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(Random.Shared.Next(60, 121));
    }

    public string SessionId { get; }

    public void Start()
    {
        // Only the call that swaps 0 to 1 continues; any later call returns at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        Track(new AnalyticsEvent { EventType = AnalyticsEventType.LauncherSessionStarted });
        // Not awaited, so Start never blocks on the network; the session-started event goes out
        // with this flush or a later one.
        _ = FlushAsync();
        // The first tick comes one interval after Start, then one comes every interval; each tick
        // adds a heartbeat and starts a flush that is not awaited.
        _heartbeatTimer = new Timer(_ =>
        {
            Track(new AnalyticsEvent { EventType = AnalyticsEventType.LauncherHeartbeat });
            _ = FlushAsync();
        }, null, _heartbeatInterval, _heartbeatInterval);
    }

    /// <summary>
    /// Opens the analytics session of one signed-in account: its id must be the same plain
    /// positive number in both forms, otherwise no event could be attributed to it. The session then
    /// starts (heartbeat and LauncherSessionStarted) and its first batch is sent before this returns. The
    /// account kind is not sent, because the batch format has no field for it.
    /// </summary>
    public async Task EstablishSessionAsync(string userId, string id, string? parentKind, CancellationToken ct = default)
    {
        // NumberStyles.None admits digits only, with no sign or spaces, so "42" passes and "+42",
        // " 42", "0" and a userId that differs from id by even one character throw.
        if (string.IsNullOrWhiteSpace(userId) || !string.Equals(userId, id, StringComparison.Ordinal)
            || !long.TryParse(id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var numeric)
            || numeric <= 0)
            throw new OpenRightTokenException("Analitik oturumu için geçerli hesap bağlamı yok.");
        // Checked before Start, so a token that is already cancelled leaves the session unstarted.
        ct.ThrowIfCancellationRequested();
        Start();
        // Start's own flush is not awaited; this one waits on the flush gate behind it and so
        // returns only after a batch attempt has finished.
        await FlushAsync(ct).ConfigureAwait(false);
    }

    public void Track(AnalyticsEvent analyticsEvent)
    {
        // Events tracked after Dispose are dropped without any error.
        if (_disposed)
        {
            return;
        }

        var sanitized = Sanitize(analyticsEvent);
        // Filled only when the caller gave no value, or gave one that failed the token check in
        // Sanitize.
        sanitized.SessionCorrelationId ??= SessionId;
        sanitized.SourceAppVersion ??= _appVersion;

        // Secondary I/O must not block user-visible error/install paths.
        if (_outbox is not null)
        {
            // The count check and the replacement of the tail must happen together, or concurrent
            // callers could exceed the limit or lose a link in the chain.
            lock (_persistenceGate)
            {
                // When 256 writes are already waiting, the event skips the outbox and goes to
                // memory, so Track never builds an unbounded chain of disk work.
                if (_pendingPersistence < MaxQueueLength)
                {
                    _pendingPersistence++;
                    // With TaskContinuationOptions.None each write runs whether the previous one
                    // succeeded or failed, and it runs on the thread pool rather than on the
                    // caller's thread.
                    _persistenceTail = _persistenceTail.ContinueWith(
                        _ =>
                        {
                            try
                            {
                                // An event the outbox does not accept is kept in memory instead.
                                if (!_outbox.TryEnqueue(sanitized))
                                {
                                    EnqueueVolatile(sanitized);
                                }
                            }
                            finally
                            {
                                lock (_persistenceGate)
                                {
                                    // Runs in finally so that an exception from TryEnqueue still
                                    // frees its slot in the count.
                                    _pendingPersistence--;
                                }
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default);
                    // Returning here keeps an event bound for the outbox from also entering the
                    // in-memory queue.
                    return;
                }
            }
        }

        // Reached when there is no outbox or when the write backlog is full.
        EnqueueVolatile(sanitized);
    }

    /// <summary>
    /// Returns the tail at the moment of the call; writes chained by later Track calls are not
    /// covered by it.
    /// </summary>
    public Task FlushPendingPersistenceAsync()
    {
        lock (_persistenceGate)
        {
            return _persistenceTail;
        }
    }

    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (_disposed)
        {
            return;
        }

        // Coalesce concurrent/redundant flush requests. A flush requested while
        // another flush is running is remembered, then handled after
        // persistence has settled.
        Interlocked.Exchange(ref _flushPending, 1);
        // The flag is set before waiting, so a flush that is already running sees it at the end of
        // its pass and runs again. Cancellation during the wait throws before the try, so the
        // gate, never taken, is not released.
        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Dispose may have finished while this call was waiting on the gate.
            if (_disposed)
            {
                return;
            }

            do
            {
                // Cleared at the start of each pass, so only requests made during this pass cause
                // another one.
                Interlocked.Exchange(ref _flushPending, 0);

                var volatileEvents = new List<AnalyticsEvent>(MaxBatchLength);
                IReadOnlyList<AnalyticsDurableOutboxEntry> durableEntries = Array.Empty<AnalyticsDurableOutboxEntry>();
                try
                {
                    // The tail is copied under the lock and awaited outside it, so Track is not
                    // blocked while this pass waits for events tracked earlier to reach the
                    // outbox.
                    Task persistenceSnapshot;
                    lock (_persistenceGate)
                    {
                        persistenceSnapshot = _persistenceTail;
                    }

                    await persistenceSnapshot.WaitAsync(ct).ConfigureAwait(false);
                    // In-memory events fill the batch first.
                    while (volatileEvents.Count < MaxBatchLength && _queue.TryDequeue(out var queued))
                    {
                        volatileEvents.Add(queued);
                    }

                    // The outbox supplies only the remaining room; with 15 events from memory it
                    // is asked for 25. The read runs on the thread pool to keep disk I/O off the
                    // caller.
                    durableEntries = await Task.Run<IReadOnlyList<AnalyticsDurableOutboxEntry>>(
                        () => _outbox?.ReadBatch(MaxBatchLength - volatileEvents.Count) ?? Array.Empty<AnalyticsDurableOutboxEntry>(),
                        ct).ConfigureAwait(false);
                    // Take enforces the 40-event limit even if the outbox returns more than it was
                    // asked for.
                    var events = volatileEvents
                        .Concat(durableEntries.Select(entry => entry.Event))
                        .Take(MaxBatchLength)
                        .ToList();
                    // An empty batch ends the flush without a request.
                    if (events.Count == 0)
                    {
                        return;
                    }

                    var request = new AnalyticsBatchRequest
                    {
                        SessionId = SessionId,
                        AppVersion = _appVersion,
                        Events = events,
                        PatchStates = LoadPatchStateSnapshot()
                    };

                    var json = JsonSerializer.Serialize(request, AppJsonContext.Default.AnalyticsBatchRequest);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = await _httpFactory.Client.PostAsync("analytics/events", content, ct).ConfigureAwait(false);
                    // On failure only the in-memory events are put back. The outbox entries were
                    // not deleted, so they remain in the outbox.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests || !response.IsSuccessStatusCode)
                    {
                        Requeue(volatileEvents);
                        return;
                    }

                    // Outbox entries are deleted only after the server accepted the batch.
                    await Task.Run(() => _outbox?.Delete(durableEntries), ct).ConfigureAwait(false);

                    // When a full batch succeeded, drain without waiting for another
                    // flush request.
                    if (events.Count >= MaxBatchLength)
                    {
                        Interlocked.Exchange(ref _flushPending, 1);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation through the caller's token lands here; any other
                    // OperationCanceledException fails the filter and is handled by the general
                    // catch below.
                    Requeue(volatileEvents);
                    return;
                }
                catch
                {
                    // Intentionally swallow analytics transport failures. The launcher
                    // must never surface telemetry problems to the user. Re-enqueue so
                    // the next flush attempt can retry without blocking current UI work.
                    Requeue(volatileEvents);
                    return;
                }
            }
            while (!_disposed && !ct.IsCancellationRequested && Interlocked.Exchange(ref _flushPending, 0) == 1);
        }
        finally
        {
            // Released on every path that acquired the gate, including the early returns inside
            // the loop.
            _flushGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The timer is stopped first so that no heartbeat is tracked during or after the final
        // flush.
        _heartbeatTimer?.Dispose();
        // Caps the final flush at two seconds so disposal cannot hang on the network.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            // Blocks until the flush ends; any exception from it is swallowed by the empty catch.
            FlushAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch
        {
        }

        // Set only after the final flush, because FlushAsync returns at once once this flag is
        // true.
        _disposed = true;
        _flushGate.Dispose();
    }

    private void Requeue(IEnumerable<AnalyticsEvent> events)
    {
        foreach (var analyticsEvent in events)
        {
            // Requeued events go to the back of the queue, behind events tracked in the meantime,
            // and may push out the oldest ones.
            EnqueueVolatile(analyticsEvent);
        }
    }

    private void EnqueueVolatile(AnalyticsEvent analyticsEvent)
    {
        _queue.Enqueue(analyticsEvent);
        // Drops from the front until the count is back at 256, so adding a 257th event discards
        // the oldest one.
        while (_queue.Count > MaxQueueLength && _queue.TryDequeue(out _))
        {
        }
    }

    private static AnalyticsEvent Sanitize(AnalyticsEvent analyticsEvent)
    {
        // Token fields that are too long or contain characters other than letters, digits, '-',
        // '.' and '_' become null. Text fields are redacted, stripped of control characters and
        // truncated. A blank or invalid EventId becomes a new GUID. A default Timestamp becomes
        // now. Durations are clamped to 86400000 ms, status codes outside 100 to 599 are dropped,
        // and RetryAfterSeconds outside 1 to 3600 is dropped.
        var sanitized = new AnalyticsEvent
        {
            EventId = string.IsNullOrWhiteSpace(analyticsEvent.EventId) ? Guid.NewGuid().ToString("N") : SafeToken(analyticsEvent.EventId, 64),
            EventType = analyticsEvent.EventType,
            Timestamp = analyticsEvent.Timestamp == default ? DateTimeOffset.UtcNow : analyticsEvent.Timestamp.ToUniversalTime(),
            GameId = SafeOptionalToken(analyticsEvent.GameId, 80),
            PatchVersion = SafeOptionalToken(analyticsEvent.PatchVersion, 80),
            CampaignId = SafeOptionalToken(analyticsEvent.CampaignId, 80),
            Placement = analyticsEvent.Placement,
            Result = analyticsEvent.Result,
            DurationMs = analyticsEvent.DurationMs is > 0 ? Math.Min(analyticsEvent.DurationMs.Value, 86400000) : null,
            ErrorId = SafeOptionalToken(analyticsEvent.ErrorId, 32),
            ErrorCode = SafeOptionalToken(analyticsEvent.ErrorCode, 80),
            ErrorClassification = SafeOptionalToken(analyticsEvent.ErrorClassification, 80),
            Operation = SafeOptionalToken(analyticsEvent.Operation, 80),
            Stage = SafeOptionalToken(analyticsEvent.Stage, 80),
            HttpStatus = analyticsEvent.HttpStatus is >= 100 and <= 599 ? analyticsEvent.HttpStatus : null,
            CorrelationId = SafeOptionalToken(analyticsEvent.CorrelationId, 64),
            ExceptionType = SafeOptionalToken(analyticsEvent.ExceptionType, 160),
            SafeExceptionSummary = SafeOptionalText(analyticsEvent.SafeExceptionSummary, 240),
            SafeExceptionType = SafeOptionalToken(analyticsEvent.SafeExceptionType, 160),
            SafeExceptionMessage = SafeOptionalText(analyticsEvent.SafeExceptionMessage, 400),
            OccurrenceCount = analyticsEvent.OccurrenceCount is > 0
                ? Math.Min(analyticsEvent.OccurrenceCount.Value, 1000000)
                : null,
            FirstSeenAt = analyticsEvent.FirstSeenAt?.ToUniversalTime(),
            LastSeenAt = analyticsEvent.LastSeenAt?.ToUniversalTime(),
            GameName = SafeOptionalText(analyticsEvent.GameName, 120),
            DetectedGameVersion = SafeOptionalText(analyticsEvent.DetectedGameVersion, 80),
            DetectedSteamBuildId = SafeOptionalToken(analyticsEvent.DetectedSteamBuildId, 64),
            ExpectedGameVersion = SafeOptionalText(analyticsEvent.ExpectedGameVersion, 80),
            ExpectedSteamBuildId = SafeOptionalToken(analyticsEvent.ExpectedSteamBuildId, 64),
            DetectionSource = SafeOptionalToken(analyticsEvent.DetectionSource, 64),
            DetectionConfidence = SafeOptionalToken(analyticsEvent.DetectionConfidence, 20),
            VersionRelation = SafeOptionalToken(analyticsEvent.VersionRelation, 20),
            SupportedGameVersion = SafeOptionalText(analyticsEvent.SupportedGameVersion, 80),
            Storefront = SafeOptionalToken(analyticsEvent.Storefront, 40),
            TargetHashesChanged = analyticsEvent.TargetHashesChanged,
            TargetMismatchCount = analyticsEvent.TargetMismatchCount is >= 0 ? Math.Min(analyticsEvent.TargetMismatchCount.Value, 20000) : null,
            TargetRelativePath = SafeOptionalText(analyticsEvent.TargetRelativePath, 220),
            ExpectedSourceSha256 = SafeOptionalText(analyticsEvent.ExpectedSourceSha256, 64),
            DetectedSourceSha256 = SafeOptionalToken(analyticsEvent.DetectedSourceSha256, 64),
            CompatibilityClassification = SafeOptionalToken(analyticsEvent.CompatibilityClassification, 80),
            UserDecision = SafeOptionalToken(analyticsEvent.UserDecision, 80),
            RecoveryRecommendation = SafeOptionalToken(analyticsEvent.RecoveryRecommendation, 80),
            AdminTitle = SafeOptionalText(analyticsEvent.AdminTitle, 160),
            AdminMessage = SafeOptionalText(analyticsEvent.AdminMessage, 800),
            FailedRelativePath = SafeOptionalText(analyticsEvent.FailedRelativePath, 220),
            FileOperation = SafeOptionalToken(analyticsEvent.FileOperation, 80),
            HResult = analyticsEvent.HResult,
            Win32ErrorCode = analyticsEvent.Win32ErrorCode,
            BackupStatus = SafeOptionalToken(analyticsEvent.BackupStatus, 80),
            BackupPathIdentifier = SafeOptionalText(analyticsEvent.BackupPathIdentifier, 220),
            FilesPlanned = analyticsEvent.FilesPlanned is > 0 ? Math.Min(analyticsEvent.FilesPlanned.Value, 1000000) : null,
            FilesAppliedBeforeFailure = analyticsEvent.FilesAppliedBeforeFailure is >= 0 ? Math.Min(analyticsEvent.FilesAppliedBeforeFailure.Value, 1000000) : null,
            RollbackAttempted = analyticsEvent.RollbackAttempted,
            RollbackSucceeded = analyticsEvent.RollbackSucceeded,
            RollbackFailureType = SafeOptionalToken(analyticsEvent.RollbackFailureType, 160),
            RollbackFailureMessage = SafeOptionalText(analyticsEvent.RollbackFailureMessage, 400),
            TargetExists = analyticsEvent.TargetExists,
            DirectoryExists = analyticsEvent.DirectoryExists,
            TargetReadOnly = analyticsEvent.TargetReadOnly,
            RetryAttempt = analyticsEvent.RetryAttempt is > 0 ? Math.Min(analyticsEvent.RetryAttempt.Value, 1000000) : null,
            RetryMax = analyticsEvent.RetryMax is > 0 ? Math.Min(analyticsEvent.RetryMax.Value, 1000000) : null,
            RetryExhausted = analyticsEvent.RetryExhausted,
            VerifyStep = SafeOptionalToken(analyticsEvent.VerifyStep, 80),
            PackageFailureCode = SafeOptionalToken(analyticsEvent.PackageFailureCode, 80),
            ExpectedPackageSha = SafeOptionalToken(analyticsEvent.ExpectedPackageSha, 64),
            ObservedPackageSha = SafeOptionalToken(analyticsEvent.ObservedPackageSha, 64),
            ExpectedSize = analyticsEvent.ExpectedSize is >= 0 ? analyticsEvent.ExpectedSize : null,
            ObservedSize = analyticsEvent.ObservedSize is >= 0 ? analyticsEvent.ObservedSize : null,
            PackageIdentityStatus = SafeOptionalToken(analyticsEvent.PackageIdentityStatus, 80),
            ManifestStatus = SafeOptionalToken(analyticsEvent.ManifestStatus, 80),
            GrantStatus = SafeOptionalToken(analyticsEvent.GrantStatus, 80),
            CacheState = SafeOptionalToken(analyticsEvent.CacheState, 80),
            RetryAfterSeconds = analyticsEvent.RetryAfterSeconds is > 0 and <= 3600 ? analyticsEvent.RetryAfterSeconds : null,
            AuthFailureReason = SafeOptionalToken(analyticsEvent.AuthFailureReason, 80),
            SessionCorrelationId = SafeOptionalToken(analyticsEvent.SessionCorrelationId, 64),
            PreviousRunId = SafeOptionalToken(analyticsEvent.PreviousRunId, 64),
            TerminationClassification = SafeOptionalToken(analyticsEvent.TerminationClassification, 80),
            ProcessState = SafeOptionalToken(analyticsEvent.ProcessState, 40),
            PreviousAppVersion = SafeOptionalToken(analyticsEvent.PreviousAppVersion, 32),
            SourceAppVersion = SafeOptionalToken(analyticsEvent.SourceAppVersion, 32),
            SessionState = SafeOptionalToken(analyticsEvent.SessionState, 40),
            ReauthRequired = analyticsEvent.ReauthRequired,
            BackendReasonCode = SafeOptionalToken(analyticsEvent.BackendReasonCode, 80),
            RecentLogLines = SanitizeRecentLogs(analyticsEvent.RecentLogLines),
            RecentLogs = SanitizeRecentLogs(analyticsEvent.RecentLogs)
        };

        return sanitized;
    }

    private static List<string>? SanitizeRecentLogs(List<string>? lines)
    {
        // Null and empty lists both come back as null, so the field is simply omitted.
        if (lines is null || lines.Count == 0)
        {
            return null;
        }

        // Blank lines are removed before the last 25 are taken. With 30 lines of which 2 are
        // blank, the last 25 of the remaining 28 are kept, then masked, cleaned and truncated to
        // 320 characters.
        var clean = lines
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .TakeLast(25)
            .Select(line => SafeOptionalText(EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.MaskUserPaths(line), 320))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line!)
            .ToList();

        // A list that ends up empty after cleaning is reported as null instead of empty.
        return clean.Count == 0 ? null : clean;
    }

    private static string? SafeOptionalToken(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // An invalid token is dropped, not truncated or repaired; "abc def" contains a space and
        // becomes null.
        var safe = value.Trim();
        return IsSafeTokenValue(safe, maxLength) ? safe : null;
    }

    private static string SafeToken(string value, int maxLength)
    {
        var safe = value.Trim();
        // Unlike SafeOptionalToken, an invalid value is replaced with a fresh GUID, so the result
        // is never null.
        return IsSafeTokenValue(safe, maxLength) ? safe : Guid.NewGuid().ToString("N");
    }

    private static bool IsSafeTokenValue(string value, int maxLength)
    {
        // char.IsLetterOrDigit also admits non-ASCII letters and digits.
        return value.Length > 0 &&
               value.Length <= maxLength &&
               value.All(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_');
    }

    private static string? SafeOptionalText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Redaction happens before truncation, so the length limit applies to the redacted text.
        // Tab, newline and carriage return survive; other control characters are removed.
        var safe = new string(EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.RedactText(value.Trim(), false)
            .Where(character => !char.IsControl(character) || character is '\t' or '\n' or '\r')
            .Take(maxLength)
            .ToArray());
        // Text that is only whitespace after cleaning becomes null.
        return string.IsNullOrWhiteSpace(safe) ? null : safe;
    }

    private List<AnalyticsPatchStateReport> LoadPatchStateSnapshot()
    {
        // Without a provider every batch carries an empty list.
        if (_patchStateProvider is null)
        {
            return new List<AnalyticsPatchStateReport>();
        }

        try
        {
            // At most the first 80 reports are used, and reports whose GameId fails the token
            // check are dropped.
            return _patchStateProvider()
                .Take(80)
                .Select(SanitizePatchState)
                .Where(state => !string.IsNullOrWhiteSpace(state.GameId))
                .ToList();
        }
        catch
        {
            // An exception from the provider gives an empty list, so a failing provider does not
            // stop the batch from being sent.
            return new List<AnalyticsPatchStateReport>();
        }
    }

    private static AnalyticsPatchStateReport SanitizePatchState(AnalyticsPatchStateReport state)
    {
        return new AnalyticsPatchStateReport
        {
            GameId = SafeOptionalToken(state.GameId, 80) ?? string.Empty,
            PatchVersion = SafeOptionalToken(state.PatchVersion, 80) ?? string.Empty,
            State = SafePatchState(state.State)
        };
    }

    private static string SafePatchState(string? state)
    {
        // Matching ignores case and surrounding spaces, so " installed " maps to "INSTALLED"; null
        // or any other value maps to "UNKNOWN".
        return state?.Trim().ToUpperInvariant() switch
        {
            "INSTALLED" => "INSTALLED",
            "REMOVED" => "REMOVED",
            "UPDATE_AVAILABLE" => "UPDATE_AVAILABLE",
            "INSTALL_FAILED" => "INSTALL_FAILED",
            "REPAIR_REQUIRED" => "REPAIR_REQUIRED",
            "REMOVED_DUE_TO_ACCOUNT_RESTRICTION" => "REMOVED_DUE_TO_ACCOUNT_RESTRICTION",
            _ => "UNKNOWN"
        };
    }
}
