/*
 * Turns failed responses into AccountAccessException before callers parse them. A 401, 403, 429 or
 * any 5xx throws, with a status taken from the HTTP code. For 401 and 403, a recognised reason
 * code from the JSON body can refine that status. Diagnostics include the logical endpoint name,
 * the retry counters given by the caller, a validated correlation id and the Retry-After delay.
 * The helpers that read the reason code and the correlation id are also exposed to other code in
 * the assembly.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Http;

internal static class ProtectedResponseGuard {
    public static async Task ThrowIfAccessDeniedAsync(HttpResponseMessage response,
                                                      CancellationToken ct,
                                                      string logicalEndpoint = "protected-operation",
                                                      int? retryAttempt = null,
                                                      int? retryMax = null,
                                                      bool? retryExhausted = null) {
        bool denied = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ||
                      (int)response.StatusCode == 429 ||
                      (int)response.StatusCode >= 500;
        if (!denied) {
            return;
        }

        int httpStatus = (int)response.StatusCode;
        // 5xx maps to BackendUnavailable and 429 to RateLimited. A 401 or 403 starts as
        // StatusUnknown and may be refined below.
        AccountAccessStatus status = httpStatus >= 500 ? AccountAccessStatus.BackendUnavailable
            : httpStatus == 429 ? AccountAccessStatus.RateLimited
            : AccountAccessStatus.StatusUnknown;
        string? reasonCode = null;
        try {
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reasonCode", out JsonElement reason) &&
                reason.ValueKind == JsonValueKind.String) {
                reasonCode = reason.GetString();
            }
            // The reason code is kept only if it has 1 to 80 characters of uppercase ASCII
            // letters, digits or underscore, so a value like "session-revoked" becomes null.
            if (reasonCode is not { Length: > 0 and <= 80 } ||
                !reasonCode.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')) {
                reasonCode = null;
            }
            AccountAccessStatus classified = AccountAccessResult.FromReasonCode(reasonCode);
            // The classification replaces the status only for 401 and 403. A 429 or 5xx keeps its
            // status, but any valid reason code is still attached.
            if ((response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) &&
                classified != AccountAccessStatus.StatusUnknown && classified != default(AccountAccessStatus)) {
                status = classified;
            }
        }
        catch (JsonException) {}

        throw new AccountAccessException(status, reasonCode, new AccountAccessDiagnostics {
            EndpointLogicalName = logicalEndpoint,
            HttpStatus = httpStatus,
            CorrelationId = ReadCorrelationId(response),
            RetryAfterSeconds = ResolveRetryAfter(response)?.TotalSeconds,
            RetryAttempt = retryAttempt,
            RetryMax = retryMax,
            RetryExhausted = retryExhausted
        });
    }

    /// <summary>
    /// A delta must be positive. A date is turned into the time left from now, for example 30
    /// seconds for a date 30 seconds ahead, and is dropped once it has passed.
    /// </summary>
    private static TimeSpan? ResolveRetryAfter(HttpResponseMessage response) {
        if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero) {
            return delta;
        }
        if (response.Headers.RetryAfter?.Date is { } target) {
            TimeSpan delay = target - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : null;
        }
        return null;
    }

    /// <summary>
    /// Applies the same reasonCode checks as above without throwing, and returns null for
    /// non-object or non-JSON bodies.
    /// </summary>
    internal static async Task<string?> ReadSafeBackendReasonAsync(HttpResponseMessage response, CancellationToken ct) {
        try {
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
            using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reasonCode", out JsonElement reason) &&
                reason.ValueKind == JsonValueKind.String &&
                reason.GetString() is { Length: > 0 and <= 80 } value &&
                value.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')) {
                return value;
            }
        }
        catch (JsonException) {}
        return null;
    }

    /// <summary>
    /// The header names are tried in order, and the first value of 1 to 128 letters, digits, '-',
    /// '_', '.' or ':' wins; an invalid value moves on to the next name.
    /// </summary>
    internal static string? ReadCorrelationId(HttpResponseMessage response) {
        foreach (string name in new[] { "X-Correlation-ID", "X-Request-ID", "Request-Id" }) {
            if (response.Headers.TryGetValues(name, out IEnumerable<string>? values) &&
                values.FirstOrDefault() is { Length: > 0 and <= 128 } value &&
                value.All(character => char.IsLetterOrDigit(character) || character is '-' or '_' or '.' or ':')) {
                return value;
            }
        }
        return null;
    }
}
