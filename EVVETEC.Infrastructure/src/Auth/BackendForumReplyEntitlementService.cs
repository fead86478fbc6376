/*
 * Asks the backend whether the current account may reply in a game's forum, and shares one HTTP
 * request among concurrent callers with the same authentication revision, lowercased game id and
 * refresh flag. CheckAsync validates the id, then under _gate either answers from a rate-limit
 * cooldown or joins or starts a CheckFlight. CompleteCheckAsync runs SendCheckAsync, records a
 * cooldown on HTTP 429 and completes the flight. SendCheckAsync turns network, timeout, size, JSON
 * and consistency failures into CheckUnavailable results with a reason code, and lets
 * account-access denial propagate. Each caller gets its own copy, and only the first delivery of a
 * flight is not marked as reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Auth;

public sealed class BackendForumReplyEntitlementService(
    EvvetecHttpClientFactory httpFactory,
    TimeProvider? timeProvider = null,
    TimeSpan? checkTimeout = null) : IForumReplyEntitlementService
{
    /// <summary>
    /// Cap of 16 KiB on the response body, checked against Content-Length before reading and
    /// against the read bytes after.
    /// </summary>
    private const int MaximumResponseBytes = 16 * 1024;
    /// <summary>
    /// Guards both dictionaries; a 429 cooldown is stored and its flight completed under the same
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One in-flight request per key; later callers with an equal key await the same flight instead
    /// of sending again.
    /// </summary>
    private readonly Dictionary<(long Revision, string GameId, bool Fresh), CheckFlight> _pending = [];
    /// <summary>
    /// Rate-limit windows keyed by revision and refresh flag but not by game, so one 429 blocks
    /// checks for every game until RetryAfter.
    /// </summary>
    private readonly Dictionary<(long Revision, bool Fresh), (DateTimeOffset RetryAfter, CheckFlight Flight)> _cooldowns = [];

    private sealed class CheckFlight
    {
        private int _delivered;
        public TaskCompletionSource<ForumReplyEntitlementResult> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Returns true for exactly one caller per flight, even across threads; that caller's copy
        /// gets ReusedResponse false.
        /// </summary>
        public bool ClaimDelivery() => Interlocked.CompareExchange(ref _delivered, 1, 0) == 0;
    }

    public async Task<ForumReplyEntitlementResult> CheckAsync(
        string gameId,
        bool forceRefresh = false,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsSafeGameId(gameId))
        {
            return Unavailable(gameId, "FORUM_INVALID_GAME_ID");
        }

        // The id is lowercased so "Game-1" and "game-1" share a flight; the revision keeps answers
        // from separate sign-ins apart.
        var key = (httpFactory.AuthenticationRevision, gameId.ToLowerInvariant(), forceRefresh);
        var startNetwork = false;
        CheckFlight flight;
        ForumReplyEntitlementResult sharedResult;
        lock (_gate)
        {
            var now = timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow;
            // Drops windows from older revisions and expired ones before lookup, so a new sign-in
            // is not blocked by the previous session's 429.
            foreach (var stale in _cooldowns.Keys.Where(k => k.Revision != key.Item1 || _cooldowns[k].RetryAfter <= now).ToArray())
            {
                _cooldowns.Remove(stale);
            }

            if (_cooldowns.TryGetValue((key.Item1, forceRefresh), out var cooldown))
            {
                // The cooldown flight's task has already completed because the cooldown was stored
                // in the same lock that set its result, so GetResult cannot block here.
                var rateLimited = Copy(cooldown.Flight.Completion.Task.GetAwaiter().GetResult(), !cooldown.Flight.ClaimDelivery());
                rateLimited.GameId = gameId;
                // Remaining wait, rounded up: a 30 s window queried 12.4 s in gives ceil(17.6) =
                // 18.
                rateLimited.RetryAfterSeconds = Math.Ceiling((cooldown.RetryAfter - now).TotalSeconds);
                return rateLimited;
            }

            if (!_pending.TryGetValue(key, out flight!))
            {
                startNetwork = true;
                flight = new CheckFlight();
                _pending.Add(key, flight);
            }
        }

        if (startNetwork)
        {
            // Started outside the lock and not awaited here; the result reaches every waiter
            // through the flight's TaskCompletionSource.
            _ = CompleteCheckAsync(key, gameId, forceRefresh, flight);
        }

        // The caller's token only stops this caller's wait; the shared request keeps running for
        // the others.
        sharedResult = await flight.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // A sign-in change during the request makes the shared answer belong to another session,
        // so it is discarded.
        if (key.Item1 != httpFactory.AuthenticationRevision)
        {
            return Unavailable(gameId, "FORUM_SESSION_CHANGED");
        }
        return Copy(sharedResult, reused: !flight.ClaimDelivery());
    }

    private async Task CompleteCheckAsync(
        (long Revision, string GameId, bool Fresh) key,
        string gameId,
        bool forceRefresh,
        CheckFlight flight)
    {
        try
        {
            // No cancellation token is passed, because a cancelled waiter must not abort the
            // request other waiters share.
            var result = await SendCheckAsync(gameId, forceRefresh, CancellationToken.None).ConfigureAwait(false);
            lock (_gate)
            {
                if (result.HttpStatus == (int)HttpStatusCode.TooManyRequests &&
                    key.Revision == httpFactory.AuthenticationRevision)
                {
                    var now = timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow;
                    var seconds = result.RetryAfterSeconds ?? 10;
                    // Clamps the window to DateTimeOffset.MaxValue, since AddSeconds with a huge
                    // backend value would throw.
                    var retryAfter = seconds >= (DateTimeOffset.MaxValue - now).TotalSeconds
                        ? DateTimeOffset.MaxValue
                        : now.AddSeconds(seconds);
                    _cooldowns[(key.Revision, key.Fresh)] = (retryAfter, flight);
                }
                _pending.Remove(key);
                // A result is set only after the pending entry is removed, so a caller arriving
                // afterwards starts a new request and does not join a finished one.
                flight.Completion.TrySetResult(result);
            }
        }
        catch (Exception exception)
        {
            // Account-access errors and other exceptions fault the flight, so every waiter on it
            // sees the same exception.
            flight.Completion.TrySetException(exception);
        }
        finally
        {
            lock (_gate)
            {
                // Removes the entry only if it is still this flight, so a newer flight stored
                // under the same key after success is left alone.
                if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, flight))
                {
                    _pending.Remove(key);
                }
            }
        }
    }

    private static ForumReplyEntitlementResult Copy(
        ForumReplyEntitlementResult result,
        bool reused)
    {
        // A fresh object for each caller, so one caller's changes, such as GameId or
        // RetryAfterSeconds in the cooldown path, do not affect the others.
        return new ForumReplyEntitlementResult
        {
            GameId = result.GameId,
            ForumThreadId = result.ForumThreadId,
            Status = result.Status,
            Verified = result.Verified,
            Cached = result.Cached,
            CheckedAt = result.CheckedAt,
            HttpStatus = result.HttpStatus,
            DiagnosticReasonCode = result.DiagnosticReasonCode,
            DiagnosticCorrelationId = result.DiagnosticCorrelationId,
            RetryAfterSeconds = result.RetryAfterSeconds,
            ReusedResponse = reused,
        };
    }

    private async Task<ForumReplyEntitlementResult> SendCheckAsync(
        string gameId,
        bool forceRefresh,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Defaults to 20 seconds; expiry shows up as an OperationCanceledException that is
        // reported as FORUM_TIMEOUT.
        deadline.CancelAfter(checkTimeout ?? TimeSpan.FromSeconds(20));
        int? httpStatus = null;
        string? correlationId = null;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "games/" + Uri.EscapeDataString(gameId) + "/forum-entitlement?fresh=" + (forceRefresh ? "true" : "false"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await httpFactory.Client.SendAsync(request, deadline.Token);
            httpStatus = (int)response.StatusCode;
            correlationId = ProtectedResponseGuard.ReadCorrelationId(response);

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var unavailable = Unavailable(gameId, "FORUM_HTTP_ERROR", httpStatus, correlationId);
                // Uses the Retry-After delta, else the date minus now, else 10 seconds, rounded up
                // and at least 1: a date 3.2 s ahead gives 4, and a past date gives 1.
                unavailable.RetryAfterSeconds = Math.Max(1, Math.Ceiling(
                    response.Headers.RetryAfter?.Delta?.TotalSeconds
                    ?? response.Headers.RetryAfter?.Date?.Subtract(timeProvider?.GetUtcNow() ?? DateTimeOffset.UtcNow).TotalSeconds
                    ?? 10));
                return unavailable;
            }
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(
                        response,
                        deadline.Token,
                        "games/forum-entitlement");
                }
                catch (AccountAccessException accessException)
                {
                    // Rethrown with the requested game id attached; the catch near the end lets it
                    // pass instead of turning it into an Unavailable result.
                    throw new AccountAccessException(
                        accessException.Status,
                        accessException.ReasonCode,
                        accessException.Diagnostics,
                        gameId);
                }
                return Unavailable(gameId, "FORUM_HTTP_ERROR", httpStatus, correlationId);
            }
            if (response.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                return Unavailable(gameId, "FORUM_RESPONSE_TOO_LARGE", httpStatus, correlationId);
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(deadline.Token);
            if (bytes.Length == 0 || bytes.Length > MaximumResponseBytes)
            {
                return Unavailable(gameId, "FORUM_INVALID_RESPONSE_SIZE", httpStatus, correlationId);
            }
            var parsed = JsonSerializer.Deserialize(
                bytes,
                AppJsonContext.Default.ForumReplyEntitlementResult);
            // The comparison ignores case, so the backend may echo the id in either case but must
            // name the same game.
            if (parsed is null ||
                !string.Equals(parsed.GameId, gameId, StringComparison.OrdinalIgnoreCase))
            {
                return Unavailable(gameId, "FORUM_RESPONSE_GAME_MISMATCH", httpStatus, correlationId);
            }
            // A forced refresh must never be accepted as a cache hit.
            var knownStatus = Enum.IsDefined(parsed.Status);
            var requiresThread =
                parsed.Status is ForumReplyEntitlementStatus.ReplyVerified or ForumReplyEntitlementStatus.ReplyRequired;
            // Verified must be true exactly when Status is ReplyVerified, and ReplyVerified or
            // ReplyRequired need a positive ForumThreadId.
            var consistent = knownStatus
                             && parsed.Verified == (parsed.Status == ForumReplyEntitlementStatus.ReplyVerified)
                             && (!requiresThread || parsed.ForumThreadId is > 0);
            if (!consistent || (forceRefresh && parsed.Cached))
            {
                return Unavailable(gameId, "FORUM_INCONSISTENT_RESPONSE", httpStatus, correlationId);
            }
            parsed.HttpStatus = httpStatus;
            parsed.DiagnosticCorrelationId = correlationId;
            // Only a backend-reported CheckUnavailable keeps a reason code, so a valid answer
            // never carries a stale diagnostic.
            parsed.DiagnosticReasonCode = parsed.Status == ForumReplyEntitlementStatus.CheckUnavailable
                ? "FORUM_BACKEND_UNAVAILABLE"
                : null;
            return parsed;
        }
        catch (AccountAccessException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation not requested through ct, such as the deadline firing, counts as a
            // timeout.
            return Unavailable(gameId, "FORUM_TIMEOUT", httpStatus, correlationId);
        }
        catch (HttpRequestException)
        {
            return Unavailable(gameId, "FORUM_NETWORK_ERROR", httpStatus, correlationId);
        }
        catch (JsonException)
        {
            return Unavailable(gameId, "FORUM_INVALID_JSON", httpStatus, correlationId);
        }
        catch
        {
            return Unavailable(gameId, "FORUM_CHECK_FAILED", httpStatus, correlationId);
        }
    }

    /// <summary>
    /// CheckUnavailable result with Verified and Cached false, for failures that should not throw.
    /// </summary>
    private static ForumReplyEntitlementResult Unavailable(
        string gameId,
        string reason,
        int? httpStatus = null,
        string? correlationId = null) => new()
    {
        HttpStatus = httpStatus,
        DiagnosticReasonCode = reason,
        DiagnosticCorrelationId = correlationId,
        GameId = gameId,
        Status = ForumReplyEntitlementStatus.CheckUnavailable,
        Verified = false,
        Cached = false,
        CheckedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Allows 2 to 80 ASCII letters, digits or hyphens before the id is escaped into the request
    /// path: "my-game-2" passes, while "a" and "game_1" fail.
    /// </summary>
    private static bool IsSafeGameId(string? value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length is >= 2 and <= 80 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-');
}
