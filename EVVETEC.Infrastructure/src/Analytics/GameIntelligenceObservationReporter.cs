using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Analytics;

/// <summary>
/// Sends consented compatibility observations to "intelligence/observations". Each observation is
/// validated and normalised first; one that could not be delivered waits as a file named by its
/// digest in the outbox directory until a later flush, and an observation already accepted in this
/// session is not sent again.
/// </summary>
public sealed class GameIntelligenceObservationReporter : IGameIntelligenceObservationReporter
{
    private const int MaxPendingFiles = 64;
    private readonly EvvetecHttpClientFactory _http;
    private readonly string _outbox;
    private readonly HashSet<string> _sent = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset _retryAfterUntil = DateTimeOffset.MinValue;

    public GameIntelligenceObservationReporter(EvvetecHttpClientFactory http, string outboxDirectory)
    {
        _http = http;
        _outbox = Path.GetFullPath(outboxDirectory);
    }

    public async Task<GameIntelligenceObservationReportResult> ReportObservationAsync(
        GameIntelligenceObservation observation,
        bool userConsent,
        CancellationToken ct = default)
    {
        // Without consent nothing is stored or sent.
        if (!userConsent) return new(false, false, false, "CONSENT_REQUIRED");
        var (normalized, code, digest) = GameIntelligenceObservationValidator.ValidateAndNormalize(observation);
        if (normalized is null || digest is null) return new(false, false, false, code);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_sent.Contains(digest)) return new(false, true, false, "OBSERVATION_DUPLICATE");
            var result = DateTimeOffset.UtcNow < _retryAfterUntil
                ? new(false, false, true, "OBSERVATION_RATE_LIMITED", null, _retryAfterUntil - DateTimeOffset.UtcNow)
                : await SendAsync(normalized, digest, ct).ConfigureAwait(false);
            if (result.RateLimited || result.ReasonCode == "OBSERVATION_UNAVAILABLE") Store(normalized, digest);
            return result;
        }
        finally { _gate.Release(); }
    }

    public async Task<int> FlushPendingObservationsAsync(bool userConsent, CancellationToken ct = default)
    {
        if (!userConsent) return 0;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (DateTimeOffset.UtcNow < _retryAfterUntil || !Directory.Exists(_outbox)) return 0;
            var sent = 0;
            foreach (var file in Directory.EnumerateFiles(_outbox, "*.json").Order(StringComparer.Ordinal).ToArray())
            {
                GameIntelligenceObservation? stored = null;
                try { stored = JsonSerializer.Deserialize(File.ReadAllBytes(file), AppJsonContext.Default.GameIntelligenceObservation); }
                catch (JsonException) { }
                var (normalized, _, digest) = GameIntelligenceObservationValidator.ValidateAndNormalize(stored);
                if (normalized is not null && digest is not null && !_sent.Contains(digest))
                {
                    var result = await SendAsync(normalized, digest, ct).ConfigureAwait(false);
                    // A rate limit or an unreachable service ends the flush and keeps the file.
                    if (result.RateLimited || result.ReasonCode == "OBSERVATION_UNAVAILABLE") break;
                    if (result.Submitted) sent++;
                }
                TryDelete(file);
            }
            return sent;
        }
        finally { _gate.Release(); }
    }

    private async Task<GameIntelligenceObservationReportResult> SendAsync(GameIntelligenceObservation observation, string digest, CancellationToken ct)
    {
        try
        {
            using var content = JsonContent.Create(observation, AppJsonContext.Default.GameIntelligenceObservation);
            using var response = await _http.Client.PostAsync("intelligence/observations", content, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Without a usable Retry-After the service is left alone for one minute.
                var wait = response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero && delta <= TimeSpan.FromHours(1)
                    ? delta : TimeSpan.FromMinutes(1);
                _retryAfterUntil = DateTimeOffset.UtcNow + wait;
                return new(false, false, true, "OBSERVATION_RATE_LIMITED", null, wait);
            }
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _sent.Add(digest);
                return new(false, true, false, "OBSERVATION_DUPLICATE");
            }
            if ((int)response.StatusCode >= 500) return new(false, false, false, "OBSERVATION_UNAVAILABLE");
            var body = await NativeHttp.ReadAsync(response, 4096, ct).ConfigureAwait(false)
                is { ValueKind: JsonValueKind.Object } element
                ? element.Deserialize<GameIntelligenceObservationResponse>()
                : null;
            if (!response.IsSuccessStatusCode || body is not { Ok: true })
                return new(false, false, false, SafeCode(body?.Code) ?? "OBSERVATION_REJECTED");
            _sent.Add(digest);
            return new(true, false, false, SafeCode(body.Code) ?? "OBSERVATION_ACCEPTED", body.Id);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or InvalidDataException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new(false, false, false, "OBSERVATION_UNAVAILABLE");
        }
    }

    private void Store(GameIntelligenceObservation observation, string digest)
    {
        try
        {
            Directory.CreateDirectory(_outbox);
            var path = Path.Combine(_outbox, digest + ".json");
            // The outbox is bounded; when full, a new observation is dropped instead of an old one.
            if (File.Exists(path) || Directory.EnumerateFiles(_outbox, "*.json").Count() >= MaxPendingFiles) return;
            EVVETEC.Infrastructure.Config.AtomicStateFile.WriteBytes(path,
                JsonSerializer.SerializeToUtf8Bytes(observation, AppJsonContext.Default.GameIntelligenceObservation));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Only short upper-case codes from the service are passed on.</summary>
    private static string? SafeCode(string? code) =>
        code is { Length: >= 2 and <= 80 } && code.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_') ? code : null;
}
