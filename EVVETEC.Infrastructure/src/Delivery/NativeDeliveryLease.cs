/*
 * Checks a signed delivery lease against a signed release document, then downloads the ciphertext
 * the lease points to. The verifier opens both envelopes and requires the lease to match the
 * caller's identity and the release's ids, hashes, sizes and revision. It also restricts the
 * download URL, then builds a NativeCiphertextLease whose transfer window may run past the short
 * lease expiry, based on the URL's signature parameters. DownloadAsync streams the object into a
 * new file while keeping a running SHA-256. After an interruption it resumes with Range requests,
 * backs off while the window lasts and asks the renew callback for a fresh lease near its end. On
 * any failure it deletes the file it created and attaches diagnostics before rethrowing.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Download failure carrying a reason code, a correlation id, a backend code and retry counters.
/// The reason code also serves as the base message, and the optional status flows into
/// HttpRequestException.StatusCode.
/// </summary>
public sealed class ManifestDownloadException : HttpRequestException
{
    public ManifestDownloadException(string reasonCode, HttpStatusCode? status = null, string? correlationId = null,
        string? backendReasonCode = null, string? safeExceptionType = null, int retryAttempt = 1, int retryMax = 1)
        : base(reasonCode, null, status)
    {
        ReasonCode = reasonCode; CorrelationId = correlationId; BackendReasonCode = backendReasonCode;
        SafeExceptionType = safeExceptionType; RetryAttempt = retryAttempt; RetryMax = retryMax;
    }
    public string ReasonCode { get; }
    public string? CorrelationId { get; }
    public string? BackendReasonCode { get; }
    public string? SafeExceptionType { get; }
    public int RetryAttempt { get; }
    public int RetryMax { get; }
}

public sealed class NativeCiphertextLease
{
    /// <summary>
    /// 1800 seconds, the longest signed URL lifetime TransferExpiry accepts; it also sets the
    /// ceiling it measures from lease issue.
    /// </summary>
    internal const int MaximumTransferSeconds = 30 * 60;
    /// <summary>
    /// With no separate transfer expiry, the transfer window ends exactly when the lease does.
    /// </summary>
    internal NativeCiphertextLease(Uri url, string sha, long size, DateTimeOffset expires, string keyRelease)
        : this(url, sha, size, expires, keyRelease, expires)
    {
    }
    internal NativeCiphertextLease(Uri url, string sha, long size, DateTimeOffset expires, string keyRelease,
        DateTimeOffset transferExpires)
    {
        // The transfer window never closes before the lease expires; for example, a transfer
        // expiry of 12:00:10 with a lease expiry of 12:00:30 becomes 12:00:30.
        var transfer = transferExpires < expires ? expires : transferExpires;
        Url = url; Sha256 = sha; Size = size; ExpiresAt = expires; KeyReleaseId = keyRelease;
        TransferExpiresAt = transfer;
    }
    internal Uri Url { get; }
    public string Sha256 { get; }
    public long Size { get; }
    public DateTimeOffset ExpiresAt { get; }
    public DateTimeOffset TransferExpiresAt { get; }
    /// <summary>
    /// Derives the transfer end as signing time plus signed lifetime, clamped between lease expiry
    /// and issue time plus 1805 seconds. Example: issued 12:00:00, lease expiry 12:01:00, signed
    /// 12:00:00 for 900 seconds gives 12:15:00. Signed 12:00:10 for 1800 gives 12:30:10, which is
    /// cut to 12:30:05. Signed 11:59:00 for 30 gives 11:59:30, which is raised to 12:01:00.
    /// </summary>
    internal static DateTimeOffset TransferExpiry(Uri url, DateTimeOffset leaseIssued, DateTimeOffset leaseExpires)
    {
        try
        {
            var query = HttpUtility.ParseQueryString(url.Query);
            var date = query["X-Amz-Date"];
            var seconds = query["X-Amz-Expires"];
            // A missing parameter, a lifetime with any sign, space or other non-digit, a lifetime
            // of zero or over 1800, or a date not in exact compact UTC form all fall back to the
            // lease expiry.
            if (date is null || seconds is null
                || !int.TryParse(seconds, NumberStyles.None, CultureInfo.InvariantCulture, out var duration)
                || duration <= 0
                || duration > MaximumTransferSeconds
                || !DateTimeOffset.TryParseExact(date, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var signedAt))
                return leaseExpires;
            var expires = signedAt.AddSeconds(duration);
            var ceiling = leaseIssued.AddSeconds(MaximumTransferSeconds + 5);
            return expires > ceiling ? ceiling : expires < leaseExpires ? leaseExpires : expires;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return leaseExpires;
        }
    }
    public string KeyReleaseId { get; }
    public override string ToString() => "Doğrulanmış özel paket teslimi";
}

public static class NativeDeliveryLeaseVerifier
{
    /// <summary>
    /// Verifies the release envelope with the catalog pins and the delivery envelope with the
    /// delivery pins, then cross-checks them field by field. A failed rule throws
    /// InvalidDataException through Require. A missing property or one of the wrong JSON kind
    /// throws from System.Text.Json instead.
    /// </summary>
    public static NativeCiphertextLease Verify(byte[] signedLease, byte[] signedRelease, NativeClientOptions options,
        string subject, long xfId, long sessionExpiry, string nonce, DateTimeOffset now)
    {
        void Require(bool condition)
        {
            if (!condition) throw new InvalidDataException("Teslim kimliği veya süresi doğrulanamadı.");
        }

        var document = NativeEnvelopeVerifier.Verify(signedRelease, "release", options.CatalogPins, now);
        var envelope = NativeEnvelopeVerifier.Verify(signedLease, "delivery", options.DeliveryPins, now);
        var lease = envelope.GetProperty("data");
        var release = document.GetProperty("data");
        var package = release.GetProperty("package");
        // Caller inputs are checked first: the subject must be a hyphenated GUID, xfId positive
        // and the nonce 64 lowercase hex digits. The lease must then echo all three, name the
        // fixed policy and carry GUID grant and key-release ids.
        Require(Guid.TryParseExact(subject, "D", out _) && xfId > 0 && Regex.IsMatch(nonce, "^[a-f0-9]{64}$")
            && lease.GetProperty("sub").GetString() == subject
            && lease.GetProperty("xfId").GetInt64() == xfId
            && lease.GetProperty("nonce").GetString() == nonce
            && lease.GetProperty("policy").GetString() == "FREE_FORUM_REPLY_V1"
            && Guid.TryParseExact(lease.GetProperty("grantId").GetString(), "D", out _)
            && Guid.TryParseExact(lease.GetProperty("keyReleaseId").GetString(), "D", out _));
        // The lease must name the same release and game as the signed release document.
        foreach (var field in new[] { "releaseId", "gameId" })
            Require(lease.GetProperty(field).GetString() == release.GetProperty(field).GetString());
        // Every package hash the lease states must equal the release package's value, so the lease
        // cannot point at different content.
        foreach (var field in new[] { "packageId", "transportSha256", "contentSha256",
                     "ciphertextSha256", "sourceProfileSha256", "manifestPayloadSha256" })
            Require(lease.GetProperty(field).GetString() == package.GetProperty(field).GetString());
        foreach (var field in new[] { "transportSize", "contentSize", "ciphertextSize" })
            Require(lease.GetProperty(field).GetInt64() == package.GetProperty(field).GetInt64());
        Require(lease.GetProperty("revision").GetInt32() == release.GetProperty("revision").GetInt32());
        var expires = envelope.GetProperty("expiresAt").GetInt64();
        // Times are Unix seconds. The lease may not outlive the session or the release document,
        // and may live at most 60 seconds; issued at 1000, an expiry of 1060 passes and 1061
        // fails.
        Require(expires <= sessionExpiry && expires <= document.GetProperty("expiresAt").GetInt64()
            && expires - envelope.GetProperty("issuedAt").GetInt64() <= 60);
        var sha = lease.GetProperty("ciphertextSha256").GetString()!;
        var size = lease.GetProperty("ciphertextSize").GetInt64();
        // The ciphertext hash must be 64 lowercase hex digits and the size positive and no larger
        // than the fixed cap.
        Require(Regex.IsMatch(sha, "^[a-f0-9]{64}$") && size is > 0 and <= 3_223_322_624L);
        var urlText = lease.GetProperty("url").GetString();
        // The URL must be absolute HTTPS on the default port, with no user info or fragment. Its
        // host must be a name rather than an IP literal and must appear in DeliveryHosts.
        Require(Uri.TryCreate(urlText, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps && url.IsDefaultPort
            && url.UserInfo.Length == 0 && url.Fragment.Length == 0
            && !IPAddress.TryParse(url.Host, out _) && options.DeliveryHosts.Contains(url.Host));
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expires);
        var leaseIssued = DateTimeOffset.FromUnixTimeSeconds(envelope.GetProperty("issuedAt").GetInt64());
        // url is non-null here because Require passed on Uri.TryCreate.
        return new NativeCiphertextLease(url!, sha, size, expiresAt,
            lease.GetProperty("keyReleaseId").GetString()!,
            NativeCiphertextLease.TransferExpiry(url!, leaseIssued, expiresAt));
    }
}

/// <summary>
/// Marks a recoverable break in the transfer; DownloadAsync retries on this type alone.
/// </summary>
public sealed class NativeTransferInterruptedException : IOException
{
    public NativeTransferInterruptedException() : base("Paket aktarımı kesildi.") { }
}

public static class NativeCiphertextTransfer
{
    /// <summary>
    /// Total attempts per download, counting retries on the same lease and those after renewal.
    /// </summary>
    internal const int MaximumAuthorizationWindows = 256;
    /// <summary>
    /// When less than this remains in the transfer window, a retry renews the lease instead of
    /// reusing it.
    /// </summary>
    private static readonly TimeSpan TransferRenewMargin = TimeSpan.FromSeconds(5);
    public const int MaximumStalledRetries = 5;

    /// <summary>
    /// Attempt is clamped to 0..4, giving ceilings of 250, 500, 1000, 2000 and 4000 ms; the delay
    /// is uniform between half the ceiling and the ceiling. For example, attempt 2 waits 500 to
    /// 1000 ms.
    /// </summary>
    internal static TimeSpan Backoff(int attempt)
    {
        var ceiling = Math.Min(4000, 250 * (1 << Math.Clamp(attempt, 0, 4)));
        return TimeSpan.FromMilliseconds(ceiling / 2 + Random.Shared.Next(0, ceiling / 2 + 1));
    }

    /// <summary>
    /// The destination must not exist yet, because the file is opened with CreateNew. The lease
    /// variable is replaced by each renewed lease, so later checks and requests use the newest one.
    /// </summary>
    public static async Task DownloadAsync(EvvetecHttpClientFactory transport, NativeCiphertextLease lease,
        string destination, CancellationToken ct = default, TimeProvider? timeProvider = null,
        Func<CancellationToken, Task<NativeCiphertextLease>>? renew = null,
        IProgress<InstallationProgress>? progress = null, long maximumBytesPerSecond = 0)
    {
        var clock = timeProvider ?? ServerClock.TimeProvider;
        var anonymousTransport = transport.ObjectStoreClient;
        long total = 0;
        // Holds the latest HTTP status seen, for the diagnostics attached when the download fails.
        int? lastHttpStatus = null;

        // Reads the captured lease, so after a renewal it checks the new window.
        void EnsureWindow()
        {
            if (clock.GetUtcNow() >= lease.TransferExpiresAt)
                throw new NativeTransferInterruptedException();
        }

        // Transport errors, and timeouts not caused by the caller's token, become interruptions so
        // the loop can retry. Cancellation through the caller's token passes through unchanged.
        async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            try
            {
                return await anonymousTransport.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                if (ex.StatusCode is { } status)
                    lastHttpStatus = (int)status;
                throw new NativeTransferInterruptedException();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new NativeTransferInterruptedException();
            }
        }

        // Same translation as SendAsync, for failures while reading the response body.
        async Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken token)
        {
            try
            {
                return await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            }
            catch (IOException)
            {
                throw new NativeTransferInterruptedException();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new NativeTransferInterruptedException();
            }
        }

        EnsureWindow();
        // The object store client must carry no default Authorization or Cookie header. Otherwise
        // the call throws before any file is created.
        if (anonymousTransport.DefaultRequestHeaders.Authorization is not null
            || anonymousTransport.DefaultRequestHeaders.Contains("Cookie"))
            throw new InvalidOperationException("Nesne taşımasına kimlik bilgisi eklenemez.");

        // Set only after CreateNew succeeds, so the cleanup never deletes a file that already
        // existed and made the open fail.
        var created = false;
        try
        {
            // Opened ReadWrite because a retry reads the file back from the start to check it
            // against the running hash.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 131072, true);
            created = true;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[131072];
            // Start time for both the speed limit and the reported average speed.
            var startedTicks = Stopwatch.GetTimestamp();
            long lastReportTicks = 0;
            progress?.Report(new InstallationProgress
            {
                State = InstallState.Downloading,
                Message = "Yama paketi indiriliyor...",
                DownloadedBytes = 0,
                TotalBytes = lease.Size,
                DownloadProgress = 0d
            });
            // Bytes held at the start of the current attempt; comparing total with it shows
            // whether the attempt made progress.
            long windowStart = 0;
            var stalledRetries = 0;
            for (var attempt = 0; attempt < MaximumAuthorizationWindows; attempt++)
            {
                try
                {
                    EnsureWindow();
                    windowStart = total;
                    // All bytes may already be present after an earlier attempt, for example one
                    // interrupted just after its final read. The hash is then checked without
                    // another request.
                    if (total == lease.Size)
                    {
                        if (Convert.ToHexStringLower(sha.GetHashAndReset()) != lease.Sha256)
                            throw new CryptographicException("Teslim SHA-256 eşleşmedi.");
                        return;
                    }

                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Cancels the request and body reads when the transfer window ends; since the
                    // caller's token is not cancelled, the helpers turn this into an interruption.
                    deadline.CancelAfter(lease.TransferExpiresAt - clock.GetUtcNow());
                    using var request = new HttpRequestMessage(HttpMethod.Get, lease.Url);
                    // A resume asks for every byte from total onward with an open-ended range.
                    if (total > 0)
                        request.Headers.Range = new RangeHeaderValue(total, null);
                    using var response = await SendAsync(request, deadline.Token).ConfigureAwait(false);
                    lastHttpStatus = (int)response.StatusCode;
                    var range = response.Content.Headers.ContentRange;
                    // The first request must return 200 and a resume 206. Any other status throws
                    // a non-retried InvalidDataException tagged with the status code.
                    var expectedStatus = total == 0 ? HttpStatusCode.OK : HttpStatusCode.PartialContent;
                    if (response.StatusCode != expectedStatus)
                    {
                        var code = (int)response.StatusCode;
                        throw NativeDeliveryDiagnostics.Attach(
                            new InvalidDataException("Teslim boyutu veya tam yanıt doğrulanamadı."),
                            "R2Download", $"R2_DOWNLOAD_HTTP_{code}", code, $"R2_HTTP_{code}",
                            null, null, null, null, lease.Size, total, true);
                    }

                    var contentLength = response.Content.Headers.ContentLength;
                    // The body must not be content-encoded, and any Content-Length must equal the
                    // bytes still missing. A first response must have no Content-Range. For a
                    // resume with Size 1000 and total 400, it must be Content-Length 600 with
                    // range bytes 400-999/1000.
                    var valid = response.Content.Headers.ContentEncoding.Count == 0
                        && (contentLength is null || contentLength == lease.Size - total)
                        && (total == 0
                            ? range is null
                            : range is not null && range.Unit == "bytes" && range.From == total
                              && range.To == lease.Size - 1 && range.Length == lease.Size);
                    if (!valid)
                        throw new InvalidDataException("Teslim boyutu veya tam yanıt doğrulanamadı.");

                    await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token)
                                     .ConfigureAwait(false))
                    {
                        int read;
                        while ((read = await ReadAsync(input, buffer, deadline.Token).ConfigureAwait(false)) > 0)
                        {
                            EnsureWindow();
                            // Checked before writing, so the file never grows past the leased
                            // size.
                            if (total + read > lease.Size)
                                throw new InvalidDataException("Teslim boyutu aşıldı.");
                            // The file write and the hash update happen together, keeping the file
                            // and the running hash in step for the retry check.
                            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            sha.AppendData(buffer, 0, read);
                            total += read;
                            // The settings' speed limit holds the transfer to total / limit seconds since it started.
                            if (maximumBytesPerSecond > 0 && TimeSpan.FromSeconds((double)total / maximumBytesPerSecond)
                                    - Stopwatch.GetElapsedTime(startedTicks) is { Ticks: > 0 } due)
                                await Task.Delay(due, ct).ConfigureAwait(false);
                            // Progress reports at most every 100 ms, but the final byte is always
                            // reported.
                            if (progress is null)
                                continue;
                            var nowTicks = Stopwatch.GetTimestamp();
                            if (total != lease.Size
                                && Stopwatch.GetElapsedTime(lastReportTicks, nowTicks).TotalMilliseconds < 100)
                                continue;
                            lastReportTicks = nowTicks;
                            // Average speed since the start, left null during the first
                            // millisecond to avoid a huge figure.
                            var seconds = Stopwatch.GetElapsedTime(startedTicks, nowTicks).TotalSeconds;
                            progress.Report(new InstallationProgress
                            {
                                State = InstallState.Downloading,
                                Message = "Yama paketi indiriliyor...",
                                DownloadedBytes = total,
                                TotalBytes = lease.Size,
                                DownloadProgress = lease.Size > 0
                                    ? Math.Clamp(total * 100d / lease.Size, 0d, 100d)
                                    : 0d,
                                SpeedBytesPerSecond = seconds > 0.001 ? total / seconds : (double?)null
                            });
                        }

                        // A body that ends early counts as an interruption, and the next attempt
                        // resumes from total.
                        if (total != lease.Size)
                            throw new NativeTransferInterruptedException();
                        EnsureWindow();
                        if (Convert.ToHexStringLower(sha.GetHashAndReset()) != lease.Sha256)
                            throw new CryptographicException("Teslim SHA-256 eşleşmedi.");
                        return;
                    }
                }
                catch (NativeTransferInterruptedException) when (!ct.IsCancellationRequested
                    && attempt + 1 < MaximumAuthorizationWindows
                    && (attempt == 0 || total > windowStart || stalledRetries < MaximumStalledRetries))
                {
                    // Reached only if the caller has not cancelled, an attempt remains, and the
                    // attempt is the first, made progress or follows fewer than five stalls in a
                    // row. The file is flushed, its length checked and its full hash compared with
                    // the running hash, which GetCurrentHash does not reset.
                    await output.FlushAsync(ct).ConfigureAwait(false);
                    if (output.Length != total)
                        throw new InvalidDataException("Kısmi paket uzunluğu değişti.");
                    output.Position = 0;
                    var partialHash = await SHA256.HashDataAsync(output, ct).ConfigureAwait(false);
                    if (!CryptographicOperations.FixedTimeEquals(partialHash, sha.GetCurrentHash()))
                        throw new CryptographicException("Kısmi paket SHA-256 eşleşmedi.");
                    output.Position = total;
                    // Progress resets the stall count, and the count also drives the backoff.
                    // Three stalled attempts in a row give a ceiling of 2000 ms, so a wait of 1000
                    // to 2000 ms.
                    stalledRetries = total > windowStart ? 0 : stalledRetries + 1;
                    // With more than five seconds left, the same lease is retried after backoff;
                    // otherwise a fresh lease is needed.
                    if (clock.GetUtcNow() < lease.TransferExpiresAt - TransferRenewMargin)
                    {
                        await Task.Delay(Backoff(stalledRetries), ct).ConfigureAwait(false);
                        continue;
                    }

                    // Without a renew callback the interruption propagates to the cleanup below.
                    if (renew is null) throw;
                    var fresh = await renew(ct).ConfigureAwait(false);
                    // A renewed lease must describe the same bytes, same hash and size, under a
                    // different key release id.
                    if (fresh.Sha256 != lease.Sha256 || fresh.Size != lease.Size
                        || fresh.KeyReleaseId == lease.KeyReleaseId)
                        throw new InvalidDataException("Yeniden yetkilendirilen paket kimliği değişti.");
                    lease = fresh;
                    EnsureWindow();
                }
            }

            // Reached after every attempt has been used.
            throw new NativeTransferInterruptedException();
        }
        catch (Exception ex)
        {
            // Removes the partial file whatever the error. Diagnostics are added except on
            // cancellation, and the status is kept only when it is 400 or above.
            if (created)
                File.Delete(destination);
            if (ex is not OperationCanceledException)
                NativeDeliveryDiagnostics.Attach(ex, "R2Download", null,
                    lastHttpStatus >= 400 ? lastHttpStatus : null, null,
                    null, null, null, null, lease.Size, total, false);
            throw;
        }
    }
}
