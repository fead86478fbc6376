/*
 * Turns delivery and install failures into a small set of diagnostic fields reduced to short ASCII
 * tokens. Attach and ThrowForResponseAsync store those fields in an exception's Data dictionary
 * under fixed keys. Extract later walks the exception and its inner chain to read them back, fills
 * gaps from HTTP and manifest exception properties, and derives defaults. PopulateInstallFailure
 * merges that capture into an InstallResult without replacing values the result already holds.
 * Text values pass through CleanToken before they are stored or returned.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Native teslimat/kurulum hataları için güvenli, kısa ve otomatik arşivlenebilir tanı şeması.
/// </summary>
public static class NativeDeliveryDiagnostics
{
    /// <summary>
    /// These are the keys under which the diagnostic values live in Exception.Data. Attach writes
    /// them and Extract reads them back by the same names and CLR types (string, int, double,
    /// long), so changing a key or a stored type silently breaks the round trip.
    /// </summary>
    private const string StageKey = "EVVETEC.Diag.Stage";
    private const string ReasonKey = "EVVETEC.Diag.ReasonCode";
    private const string HttpStatusKey = "EVVETEC.Diag.HttpStatus";
    private const string BackendReasonKey = "EVVETEC.Diag.BackendReasonCode";
    private const string CorrelationKey = "EVVETEC.Diag.CorrelationId";
    private const string RetryAttemptKey = "EVVETEC.Diag.RetryAttempt";
    private const string RetryMaxKey = "EVVETEC.Diag.RetryMax";
    private const string RetryAfterKey = "EVVETEC.Diag.RetryAfterSeconds";
    private const string ExpectedSizeKey = "EVVETEC.Diag.ExpectedSize";
    private const string ObservedSizeKey = "EVVETEC.Diag.ObservedSize";

    /// <summary>
    /// Each supplied value is written only when it passes its filter: strings must survive
    /// CleanToken, HTTP status must be 100–599, retry counts must be positive, Retry-After must be
    /// in (0, 3600] seconds and sizes must be non-negative. Anything else is skipped rather than
    /// stored. Without overwrite the first writer of a key wins, so a value set by an inner layer
    /// is kept when outer layers attach again. Returns the same exception so it can be used inline
    /// in a throw.
    /// </summary>
    public static T Attach<T>(T exception,
        string? stage = null,
        string? reasonCode = null,
        int? httpStatus = null,
        string? backendReasonCode = null,
        string? correlationId = null,
        int? retryAttempt = null,
        int? retryMax = null,
        double? retryAfterSeconds = null,
        long? expectedSize = null,
        long? observedSize = null,
        bool overwrite = false) where T : Exception
    {
        // Locks the Data dictionary, the same object Extract locks, so a concurrent read does not
        // see a half-written set.
        lock (exception.Data)
        {
            SetIfPresent(exception, StageKey, CleanToken(stage, 64), overwrite);
            SetIfPresent(exception, ReasonKey, CleanToken(reasonCode, 80), overwrite);
            if (httpStatus is >= 100 and <= 599 && (overwrite || !exception.Data.Contains(HttpStatusKey)))
                exception.Data[HttpStatusKey] = httpStatus.Value;
            SetIfPresent(exception, BackendReasonKey, CleanToken(backendReasonCode, 80), overwrite);
            SetIfPresent(exception, CorrelationKey, CleanToken(correlationId, 64), overwrite);
            if (retryAttempt is > 0 && (overwrite || !exception.Data.Contains(RetryAttemptKey)))
                exception.Data[RetryAttemptKey] = retryAttempt.Value;
            if (retryMax is > 0 && (overwrite || !exception.Data.Contains(RetryMaxKey)))
                exception.Data[RetryMaxKey] = retryMax.Value;
            if (retryAfterSeconds is > 0 and <= 3600 && (overwrite || !exception.Data.Contains(RetryAfterKey)))
                exception.Data[RetryAfterKey] = retryAfterSeconds.Value;
            if (expectedSize is >= 0 && (overwrite || !exception.Data.Contains(ExpectedSizeKey)))
                exception.Data[ExpectedSizeKey] = expectedSize.Value;
            if (observedSize is >= 0 && (overwrite || !exception.Data.Contains(ObservedSizeKey)))
                exception.Data[ObservedSizeKey] = observedSize.Value;
        }
        return exception;
    }

    /// <summary>
    /// Converts Retry-After to seconds clamped to [0.25, 3600]: a delta of 0.1 s becomes 0.25 and
    /// 7200 s becomes 3600. The date form is measured against the current UTC time. A zero delta, a
    /// date already passed or no header gives null.
    /// </summary>
    public static double? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        System.Net.Http.Headers.RetryConditionHeaderValue? value = response.Headers.RetryAfter;
        if (value?.Delta is { TotalSeconds: > 0 } delta)
            return Math.Clamp(delta.TotalSeconds, .25, 3600);
        if (value?.Date is { } date)
        {
            double seconds = (date - DateTimeOffset.UtcNow).TotalSeconds;
            if (seconds > 0) return Math.Clamp(seconds, .25, 3600);
        }
        return null;
    }

    /// <summary>
    /// Returns at once for a success status. Otherwise it gathers the backend code, correlation id
    /// and Retry-After, then rethrows the HttpRequestException from EnsureSuccessStatusCode with
    /// those values attached, overwriting any that are already there.
    /// </summary>
    public static async Task ThrowForResponseAsync(HttpResponseMessage response,
        string stage, string reasonPrefix, int attempt, int maxAttempts, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        int status = (int)response.StatusCode;
        string? backendCode = TryHeader(response, "X-Error-Code");
        // The correlation id comes from the first of these headers that is present and still
        // non-empty after cleaning.
        string? correlationId = TryHeader(response, "X-Correlation-ID")
            ?? TryHeader(response, "X-Request-Id") ?? TryHeader(response, "CF-RAY");
        double? retryAfter = ReadRetryAfterSeconds(response);

        // 2 saniyelik üst sınır ve en fazla 4 KB gövde okuma.
        try
        {
            // The linked source ends the body read after two seconds or when the caller cancels,
            // whichever comes first.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(TimeSpan.FromSeconds(2));
            await using System.IO.Stream stream = await response.Content.ReadAsStreamAsync(readCts.Token).ConfigureAwait(false);
            byte[] buffer = new byte[4096];
            int total = 0;
            // Reads at most 4096 bytes. A longer body is cut off, which usually leaves invalid
            // JSON that the parser rejects and the catch ignores, so only the header values
            // remain.
            while (total < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(total), readCts.Token).ConfigureAwait(false);
                if (n <= 0) break;
                total += n;
            }
            if (total > 0)
            {
                using JsonDocument doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(buffer, 0, total));
                JsonElement root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // Header values were assigned first and ??= keeps them, so body fields only
                    // fill gaps. Within the body, the nested error object is checked before the
                    // top-level code and correlationId.
                    if (root.TryGetProperty("error", out JsonElement err)
                        && err.ValueKind == JsonValueKind.Object)
                    {
                        if (err.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String)
                            backendCode ??= CleanToken(c.GetString(), 80);
                        if (err.TryGetProperty("correlation_id", out JsonElement cid) && cid.ValueKind == JsonValueKind.String)
                            correlationId ??= CleanToken(cid.GetString(), 64);
                    }
                    if (root.TryGetProperty("code", out JsonElement code) && code.ValueKind == JsonValueKind.String)
                        backendCode ??= CleanToken(code.GetString(), 80);
                    if (root.TryGetProperty("correlationId", out JsonElement camel) && camel.ValueKind == JsonValueKind.String)
                        correlationId ??= CleanToken(camel.GetString(), 64);
                }
            }
        }
        catch
        {
            // Gövde okunamıyorsa HTTP durum + correlation + retry metadata yeterli.
        }

        // The reason is the cleaned prefix plus the status. For example, prefix "r2-download" with
        // 503 gives "R2DOWNLOAD_HTTP_503".
        string reason = $"{CleanPrefix(reasonPrefix)}_HTTP_{status}";
        // These defaults mean the thrown exception always carries a backend code and a correlation
        // id, even when neither headers nor body supplied one.
        backendCode ??= $"HTTP_{status}";
        correlationId ??= NewShortCorrelationId();
        try
        {
            // Called only to get the framework's HttpRequestException, with its StatusCode, for a
            // response already known to be unsuccessful. The catch decorates it and uses a bare
            // throw so its stack is kept.
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            Attach(ex, stage, reason, status, backendCode, correlationId,
                attempt, maxAttempts, retryAfter, overwrite: true);
            throw;
        }
    }

    /// <summary>
    /// Walks from the outer exception inward and keeps the first value found for each field, so
    /// outer data overrides inner data. Stage then falls back to fallbackStage and then "Install".
    /// Reason falls back to DeriveReasonCode. Backend falls back to "HTTP_{status}", then
    /// "NETWORK_TRANSPORT_ERROR" when the outer exception is an HttpRequestException, else
    /// "LOCAL_CLIENT_FAILURE". Correlation falls back to the fallback id or a new one.
    /// </summary>
    public static NativeFailureCapture Extract(Exception exception, string fallbackStage,
        string? fallbackCorrelationId = null)
    {
        string? stage = null, reason = null, backend = null, correlation = null;
        int? status = null, retryAttempt = null, retryMax = null;
        double? retryAfter = null;
        long? expected = null, observed = null;
        for (Exception? cur = exception; cur != null; cur = cur.InnerException)
        {
            lock (cur.Data)
            {
                // A missing key reads as null and a value of another type fails the pattern.
                // Either way the field stays open for inner exceptions.
                stage ??= cur.Data[StageKey] as string;
                reason ??= cur.Data[ReasonKey] as string;
                if (status == null && cur.Data[HttpStatusKey] is int s) status = s;
                backend ??= cur.Data[BackendReasonKey] as string;
                correlation ??= cur.Data[CorrelationKey] as string;
                if (retryAttempt == null && cur.Data[RetryAttemptKey] is int ra) retryAttempt = ra;
                if (retryMax == null && cur.Data[RetryMaxKey] is int rm) retryMax = rm;
                if (retryAfter == null && cur.Data[RetryAfterKey] is double rs) retryAfter = rs;
                if (expected == null && cur.Data[ExpectedSizeKey] is long es) expected = es;
                if (observed == null && cur.Data[ObservedSizeKey] is long os) observed = os;
            }
            // The status carried by an HttpRequestException itself fills the gap when no Data
            // entry gave one.
            if (status == null && cur is HttpRequestException http && http.StatusCode is { } hs)
                status = (int)hs;
            // Manifest exceptions fill only fields that are still empty, and their stage defaults
            // to "ManifestFetch".
            if (cur is ManifestDownloadException manifest)
            {
                stage ??= "ManifestFetch";
                reason ??= manifest.ReasonCode;
                if (status == null && manifest.StatusCode is { } ms) status = (int)ms;
                backend ??= manifest.BackendReasonCode;
                correlation ??= manifest.CorrelationId;
                retryAttempt ??= manifest.RetryAttempt;
                retryMax ??= manifest.RetryMax;
            }
        }

        string derivedStage = CleanToken(stage, 64) ?? CleanToken(fallbackStage, 64) ?? "Install";
        string prefix = StageToReasonPrefix(derivedStage);
        // DeriveReasonCode looks only at the outer exception's type, paired with the prefix of the
        // derived stage.
        string derivedReason = CleanToken(reason, 80) ?? DeriveReasonCode(exception, prefix, status);
        string derivedBackend = CleanToken(backend, 80)
            ?? (status != null ? $"HTTP_{status}"
                : exception is HttpRequestException ? "NETWORK_TRANSPORT_ERROR" : "LOCAL_CLIENT_FAILURE");
        string derivedCorrelation = CleanToken(correlation, 64) ?? CleanToken(fallbackCorrelationId, 64) ?? NewShortCorrelationId();
        return new NativeFailureCapture(
            derivedStage,
            derivedReason,
            status,
            derivedBackend,
            derivedCorrelation,
            exception?.GetType().Name ?? "InstallFailure",
            retryAttempt,
            retryMax,
            retryAfter,
            expected,
            observed);
    }

    /// <summary>
    /// Successful results are returned untouched. For a failure, values the result already holds
    /// are re-cleaned and kept, and only empty fields are filled from Extract, which receives the
    /// result's own stage and correlation id as fallbacks. The same instance is mutated and
    /// returned.
    /// </summary>
    public static InstallResult PopulateInstallFailure(InstallResult result, Exception? exception,
        string fallbackStage, string? fallbackCorrelationId, string? requestedPatchVersion)
    {
        if (result.Success) return result;
        NativeFailureCapture capture = Extract(exception!, result.FailureStage ?? fallbackStage,
            result.DiagnosticCorrelationId ?? fallbackCorrelationId);
        result.RequestedPatchVersion ??= requestedPatchVersion;
        result.FailureStage = CleanToken(result.FailureStage, 64) ?? capture.Stage;
        result.HttpStatus ??= capture.HttpStatus;
        // When an HTTP status is known and an exception is present, the reason is rebuilt from the
        // result's stage; for example, stage "KeyRelease" with 403 gives "KEY_RELEASE_HTTP_403".
        // Otherwise the capture's reason is used.
        result.FailureReasonCode = CleanToken(result.FailureReasonCode, 80)
            ?? (result.HttpStatus is int st && exception != null
                ? $"{StageToReasonPrefix(result.FailureStage)}_HTTP_{st}"
                : capture.ReasonCode);
        result.BackendReasonCode = CleanToken(result.BackendReasonCode, 80) ?? capture.BackendReasonCode;
        result.DiagnosticCorrelationId = CleanToken(result.DiagnosticCorrelationId, 64) ?? capture.CorrelationId;
        result.SafeExceptionType = CleanToken(result.SafeExceptionType, 120)
            ?? exception?.GetType().Name ?? "InstallFailure";
        // Built after stage, status, reason and backend are settled, so the summary shows the
        // merged values. Moving it earlier would record missing or stale fields.
        result.SafeExceptionMessage ??= BuildSafeTechnicalSummary(result);
        if (exception != null) result.HResult ??= exception.HResult;
        result.RetryAttempt ??= capture.RetryAttempt;
        result.RetryMax ??= capture.RetryMax;
        // Exhaustion is set only when both counts are known and it is not already set: attempt 3
        // of max 3 gives true, 2 of 3 gives false.
        if (result.RetryAttempt is int attempt && result.RetryMax is int max)
            result.RetryExhausted ??= attempt >= max;
        result.RetryAfterSeconds ??= capture.RetryAfterSeconds;
        result.ExpectedSize ??= capture.ExpectedSize;
        result.ObservedSize ??= capture.ObservedSize;
        return result;
    }

    /// <summary>
    /// Produces one fixed key=value line such as
    /// "stage=KeyRelease;http=403;code=KEY_RELEASE_HTTP_403;backend=HTTP_403", with "unknown" or
    /// "none" for missing parts.
    /// </summary>
    public static string BuildSafeTechnicalSummary(InstallResult result)
        => $"stage={result.FailureStage ?? "unknown"};http={result.HttpStatus?.ToString() ?? "none"};code={result.FailureReasonCode ?? "unknown"};backend={result.BackendReasonCode ?? "none"}";

    /// <summary>
    /// Takes the first 16 of the 32 hex digits of a new GUID.
    /// </summary>
    public static string NewShortCorrelationId()
        => Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// A known status always wins over the exception type. Otherwise the arms are tested top to
    /// bottom and the first match decides, so a type deriving from a listed base must stay above
    /// that base. Stream interruption returns a fixed code without the stage prefix.
    /// </summary>
    private static string DeriveReasonCode(Exception exception, string prefix, int? httpStatus)
    {
        if (httpStatus is int status) return $"{prefix}_HTTP_{status}";
        return exception switch
        {
            HttpRequestException => prefix + "_NETWORK_ERROR",
            NativeTransferInterruptedException => "R2_STREAM_INTERRUPTED",
            System.Security.Cryptography.CryptographicException => prefix + "_CRYPTO_VERIFY_FAILED",
            InvalidDataException => prefix + "_CONTRACT_INVALID",
            UnauthorizedAccessException => prefix + "_ACCESS_DENIED",
            IOException => prefix + "_IO_ERROR",
            _ => prefix + "_FAILED"
        };
    }

    /// <summary>
    /// Paired aliases map to the same prefix, and an unknown or null stage gives "INSTALL".
    /// </summary>
    private static string StageToReasonPrefix(string? stage) => stage switch
    {
        // ReleaseSelection: yayın seçimi/sürüm denetimi — R2 indirmesi değildir.
        "ManifestFetch" or "Manifest" => "MANIFEST_FETCH",
        "KeyRelease" => "KEY_RELEASE",
        "R2Download" or "PackageDownload" => "R2_DOWNLOAD",
        "PackageVerify" => "PACKAGE_VERIFY",
        "PackageDecrypt" => "PACKAGE_DECRYPT",
        "PackageExtract" => "PACKAGE_EXTRACT",
        "GameFolderValidation" => "FOLDER_VALIDATION",
        "ReleaseSelection" => "RELEASE_SELECTION",
        "Backup" => "BACKUP",
        "FileApply" => "FILE_APPLY",
        "Verify" => "PATCH_VERIFY",
        "Uninstall" => "PATCH_REMOVE",
        _ => "INSTALL"
    };

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, upper-cased. Input with none of them
    /// becomes "NATIVE".
    /// </summary>
    private static string CleanPrefix(string value)
    {
        StringBuilder sb = new(value.Length);
        foreach (char ch in value)
            if (char.IsAsciiLetterOrDigit(ch) || ch == '_') sb.Append(char.ToUpperInvariant(ch));
        return sb.Length == 0 ? "NATIVE" : sb.ToString();
    }

    /// <summary>
    /// Blank values are skipped, so they never erase or occupy a key.
    /// </summary>
    private static void SetIfPresent(Exception exception, string key, string? value, bool overwrite)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (overwrite || !exception.Data.Contains(key)) exception.Data[key] = value;
    }

    /// <summary>
    /// Only the first value of the header is used, cleaned to 64 characters.
    /// </summary>
    private static string? TryHeader(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out IEnumerable<string>? values)
            ? CleanToken(values.FirstOrDefault(), 64) : null;

    /// <summary>
    /// Keeps ASCII letters, digits, '-', '.' and '_', turns space, '/' and ':' into '_', and drops
    /// everything else. It stops once maxLength characters are kept, then trims leading and
    /// trailing '_', '-' and '.'. For example, " abc/def: x " with maxLength 10 gives "abc_def__x".
    /// An empty result becomes null.
    /// </summary>
    public static string? CleanToken(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        StringBuilder sb = new(Math.Min(trimmed.Length, maxLength));
        foreach (char ch in trimmed)
        {
            if (sb.Length >= maxLength) break;
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_') sb.Append(ch);
            else if (ch is ' ' or '/' or ':') sb.Append('_');
        }
        string clean = sb.ToString().Trim('_', '-', '.');
        // A result of exactly 64 hex characters is shortened to its first 24.
        if (clean.Length == 64 && clean.All(Uri.IsHexDigit)) clean = clean[..24];
        return clean.Length == 0 ? null : clean;
    }
}
