using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Http;

/// <summary>
/// Only the byte-rate cap changes after construction, and it is read and written through
/// Interlocked; every other piece of an attempt's state lives in locals.
/// </summary>
public sealed class DownloadService : IDownloadService
{
    /// <summary>
    /// Base of the linear back-off in RetryDelay: 250 ms after attempt 1 and 500 ms after attempt
    /// 2.
    /// </summary>
    private static readonly TimeSpan RetryBaseDelay = TimeSpan.FromMilliseconds(250);
    private readonly EvvetecHttpClientFactory _httpFactory;
    private readonly string? _localDataRoot;
    /// <summary>
    /// Host allow-list compared ignoring case. When it is null or empty, any HTTPS host passes, and
    /// that includes the case where every supplied entry was blank and got filtered out.
    /// </summary>
    private readonly HashSet<string>? _allowedHosts;

    /// <summary>
    /// Bytes-per-second cap for HTTP transfers; 0 means no throttling.
    /// </summary>
    private long _maximumBytesPerSecond;
    /// <summary>
    /// Counts all attempts, not retries after the first: three tries in total.
    /// </summary>
    private const int MaxRetries = 3;
    private const int BufferSize = 128 * 1024;

    public long MaximumBytesPerSecond
    {
        get => Interlocked.Read(ref _maximumBytesPerSecond);
        // The value is clamped to 0..1,073,741,824 (1 GiB), so a negative value becomes 0 and
        // turns throttling off. TryDownloadAsync reads it once per attempt, so a change takes
        // effect from the next attempt.
        set => Interlocked.Exchange(ref _maximumBytesPerSecond, Math.Clamp(value, 0, 1L * 1024 * 1024 * 1024));
    }
    /// <summary>
    /// Clock used to decide whether a signed URL is close to expiry; it can be replaced through
    /// init.
    /// </summary>
    internal TimeProvider TransferClock { get; init; } = TimeProvider.System;
    internal Func<TimeSpan, CancellationToken, Task> TransferDelay { get; init; } = Task.Delay;
    internal TimeSpan TransferIdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public DownloadService(EvvetecHttpClientFactory httpFactory, string? localDataRoot = null, IEnumerable<string>? allowedHosts = null)
    {
        _httpFactory = httpFactory;
        // Blank roots become null; any other root is made absolute once here so later prefix
        // checks compare full paths.
        _localDataRoot = string.IsNullOrWhiteSpace(localDataRoot) ? null : Path.GetFullPath(localDataRoot);
        _allowedHosts = allowedHosts is null
            ? null
            : new HashSet<string>(allowedHosts.Where(host => !string.IsNullOrWhiteSpace(host)), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No byte ceiling and no resume: the attempt writes to .tmp and starts from zero every time.
    /// </summary>
    public Task<DownloadResult> DownloadAsync(string url, string destinationPath, IProgress<DownloadProgress> progress, CancellationToken ct = default)
        => DownloadAsync(url, destinationPath, progress, maximumBytes: null, allowRangeResume: false, ct);

    /// <summary>
    /// A byte ceiling without resume; a body that grows past maximumBytes fails the attempt and is
    /// not retried.
    /// </summary>
    public Task<DownloadResult> DownloadAsync(string url, string destinationPath, IProgress<DownloadProgress> progress, long? maximumBytes, CancellationToken ct = default)
        => DownloadAsync(url, destinationPath, progress, maximumBytes, allowRangeResume: false, ct);

    public async Task<DownloadResult> DownloadAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        long? maximumBytes,
        bool allowRangeResume,
        CancellationToken ct = default)
    {
        // Keeps the latest attempt's result so it can be returned after the loop.
        DownloadResult? lastResult = null;
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                var result = await TryDownloadAsync(url, destinationPath, progress, maximumBytes, allowRangeResume, attempt, ct);
                lastResult = result;
                // The loop stops on success, on a result flagged non-transient, or after the third
                // attempt. Only a transient failure before the last attempt goes round again.
                if (result.Success || result.IsTransient is false || attempt >= MaxRetries)
                {
                    return result;
                }

                progress.Report(new DownloadProgress { Status = $"İndirme kesildi ({attempt}/{MaxRetries}). Kaldığı yerden devam ediliyor..." });
                // The wait takes ct, so a cancellation during the pause lands in the catch below
                // just like one during a transfer.
                await Task.Delay(RetryDelay(attempt), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the destination and both temporary names, because either
                // mode may have been in use. The result is non-transient and carries the attempt
                // in progress.
                TryDeleteFile(destinationPath);
                TryDeleteFile(destinationPath + ".tmp");
                TryDeleteFile(destinationPath + ".part");
                return DownloadResult.Fail("İndirme iptal edildi.", "PACKAGE_STREAM_INTERRUPTED", false, attempt: attempt);
            }
        }

        return lastResult ?? DownloadResult.Fail(
            "Maksimum yeniden deneme sayısına ulaşıldı.",
            "PACKAGE_STREAM_INTERRUPTED",
            true,
            attempt: MaxRetries);
    }

    /// <summary>
    /// Downloads a granted package with Range resume. Before an attempt whose signed URL is within
    /// five seconds of expiry, or after the storage refused the URL, renewUrl is asked for a fresh
    /// URL to the same object; no renewal ends the download as an expired grant. The finished file
    /// must have the grant's transfer size and SHA-256, otherwise it is deleted.
    /// </summary>
    public async Task<DownloadResult> DownloadAuthorizedPackageAsync(
        DownloadAuthorization authorization,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        Func<CancellationToken, Task<(string Url, DateTimeOffset ExpiresAtUtc)?>> renewUrl,
        CancellationToken ct = default)
    {
        // Local copies of the URL and expiry; a renewal replaces both for every later attempt.
        var url = authorization.Url;
        var expiresAt = authorization.ExpiresAt;
        DownloadResult? lastResult = null;
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            try
            {
                // Renewal happens when fewer than 5 s remain before expiry (4 s left renews, 6 s
                // left does not) or when the previous attempt ended with 401/403. On the first
                // attempt lastResult is null, so only the expiry test applies.
                if (expiresAt <= TransferClock.GetUtcNow().AddSeconds(5) || lastResult?.FailureReasonCode == "PACKAGE_GRANT_FAILED")
                {
                    var renewed = await renewUrl(ct);
                    if (renewed is null)
                    {
                        // Without a fresh URL the partial is dropped. The result repeats the
                        // previous attempt's HTTP status, if there was one.
                        TryDeleteFile(destinationPath + ".part");
                        return DownloadResult.Fail("İndirme bağlantısı yenilenemedi.", "PACKAGE_GRANT_EXPIRED", false,
                            lastResult?.HttpStatusCode, attempt: attempt);
                    }
                    (url, expiresAt) = renewed.Value;
                }

                // TransferSize acts as the byte ceiling and resume is always on, so a .part left
                // on disk, even by an earlier call, is continued rather than restarted.
                var result = await TryDownloadAsync(url, destinationPath, progress, authorization.TransferSize, true, attempt, ct);
                lastResult = result;
                if (result.Success)
                {
                    // Runs only after the file has been moved to its final path; any mismatch
                    // deletes it.
                    return await VerifyTransferAsync(result, authorization, destinationPath, ct);
                }
                // A refused URL is retried once renewed; other failures follow the transient rule
                // of DownloadAsync.
                if (!result.IsTransient && result.FailureReasonCode != "PACKAGE_GRANT_FAILED" || attempt >= MaxRetries)
                {
                    // && binds before ||, so this returns either a non-transient failure other
                    // than a refused URL, or any failure on the third attempt. A 401/403 is
                    // non-transient inside TryDownloadAsync, so its partial was already deleted
                    // and the renewed URL downloads from zero.
                    return result;
                }

                progress.Report(new DownloadProgress { Status = $"İndirme kesildi ({attempt}/{MaxRetries}). Kaldığı yerden devam ediliyor..." });
                await Task.Delay(RetryDelay(attempt), ct);
            }
            catch (OperationCanceledException)
            {
                // This path always uses .part, so only that name and the destination need
                // removing.
                TryDeleteFile(destinationPath);
                TryDeleteFile(destinationPath + ".part");
                return DownloadResult.Fail("İndirme iptal edildi.", "PACKAGE_STREAM_INTERRUPTED", false, attempt: attempt);
            }
        }

        return lastResult ?? DownloadResult.Fail(
            "Maksimum yeniden deneme sayısına ulaşıldı.",
            "PACKAGE_STREAM_INTERRUPTED",
            true,
            attempt: MaxRetries);
    }

    /// <summary>
    /// Checks the finished file against the grant and returns the original success result unchanged
    /// when both checks pass. Every failure here is non-transient and leaves no file behind.
    /// </summary>
    private static async Task<DownloadResult> VerifyTransferAsync(DownloadResult result, DownloadAuthorization authorization, string path, CancellationToken ct)
    {
        string? failure;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            // Size is compared first, and the hash is computed only when the length matches.
            // Convert.ToHexString gives uppercase hex, so the comparison with the grant's digest
            // ignores case.
            failure = stream.Length != authorization.TransferSize ? "PACKAGE_SIZE_MISMATCH"
                : !string.Equals(Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct)),
                    authorization.TransferSha256, StringComparison.OrdinalIgnoreCase) ? "PACKAGE_SHA_MISMATCH"
                : null;
        }
        catch (Exception exception) when (IsLocalWriteException(exception))
        {
            // A file that cannot be reopened or read is deleted and reported as a local write
            // failure, keeping the attempt and elapsed time of the download.
            TryDeleteFile(path);
            return DownloadResult.Fail("İndirilen paket okunamadı.", "PACKAGE_LOCAL_WRITE_FAILED", false,
                exceptionType: SafeExceptionType(exception), attempt: result.Attempt, elapsedMilliseconds: result.ElapsedMilliseconds);
        }
        if (failure is null) return result;
        TryDeleteFile(path);
        return DownloadResult.Fail("İndirilen paket doğrulanamadı.", failure, false,
            bytesReceived: result.BytesReceived, expectedBytes: authorization.TransferSize,
            attempt: result.Attempt, elapsedMilliseconds: result.ElapsedMilliseconds);
    }

    /// <summary>
    /// Runs one attempt and never throws for transport, HTTP or disk errors; each of those becomes
    /// a DownloadResult whose IsTransient flag drives the caller's retry loop. Caller cancellation
    /// is rethrown. In resume mode it continues .part from its current length with a Range request.
    /// Otherwise it streams a fresh .tmp. The temporary file is then moved onto destinationPath.
    /// maximumBytes caps the body; expectedBytes of -1 means the length is unknown.
    /// </summary>
    private async Task<DownloadResult> TryDownloadAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        long? maximumBytes,
        bool allowRangeResume,
        int attempt,
        CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        // Read once so the whole attempt is throttled against one value.
        var transferCeiling = MaximumBytesPerSecond;
        // The name depends on the mode, so resumable and one-shot downloads of the same
        // destination never share a temporary file.
        var tempPath = destinationPath + (allowRangeResume ? ".part" : ".tmp");
        var receivedBytes = 0L;
        var expectedBytes = -1L;
        var completed = false;
        // Decides in the finally whether a failed attempt leaves its partial file behind. It
        // starts true only in resume mode and is cleared after failures whose partial must not be
        // continued.
        var preserveResume = allowRangeResume;

        if (url.StartsWith("local://", StringComparison.OrdinalIgnoreCase))
        {
            return await CopyLocalAsync(url, destinationPath, progress, attempt, ct);
        }

        Uri? packageUri;
        // Anything that is not an absolute https URL fails non-transiently, so the retry loop
        // stops at once.
        if (!Uri.TryCreate(url, UriKind.Absolute, out packageUri)
            || !string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            preserveResume = false;
            return DownloadResult.Fail(
                "Paket indirme adresi yalnızca HTTPS olabilir.",
                "PACKAGE_HTTP_FAILED",
                false,
                attempt: attempt,
                elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
        }

        // The host is compared without the port, ignoring case.
        if (_allowedHosts is { Count: > 0 } && !_allowedHosts.Contains(packageUri.Host))
        {
            preserveResume = false;
            return DownloadResult.Fail(
                "Paket indirme hostu izinli listede değil.",
                "PACKAGE_HTTP_FAILED",
                false,
                attempt: attempt,
                elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
        }

        // Without resume, a .tmp left by an earlier run is removed before anything is written.
        if (!allowRangeResume)
        {
            TryDeleteFile(tempPath);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            var resumeOffset = 0L;
            if (allowRangeResume && File.Exists(tempPath))
            {
                // The partial file's length becomes the resume offset.
                resumeOffset = new FileInfo(tempPath).Length;
                // A partial already at or past the ceiling is restarted. For example, with
                // maximumBytes 1,000 a 1,000-byte .part is deleted and the offset is reset to 0.
                if (maximumBytes.HasValue && resumeOffset >= maximumBytes.Value)
                {
                    TryDeleteFile(tempPath);
                    resumeOffset = 0;
                }
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumeOffset > 0)
            {
                // Produces an open-ended range such as bytes=4000-, asking for everything from the
                // offset on.
                request.Headers.Range = new RangeHeaderValue(resumeOffset, null);
            }
            // One fixed host is served by the factory's ObjectStoreClient and every other host by
            // Client. ResponseHeadersRead lets status and headers be checked before the body is
            // streamed.
            var sendTask = (packageUri.Host.Equals("download.example", StringComparison.OrdinalIgnoreCase)
                ? _httpFactory.ObjectStoreClient
                : _httpFactory.Client).SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct);

            using var response = await sendTask;
            // Read once and attached to every result of this attempt; null when no acceptable
            // header is present.
            var downloadTraceId = SafeTraceId(response);
            // A 416 to a resume request means the stored partial cannot be continued. It is
            // deleted, and the transient result makes the next attempt start from zero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resumeOffset > 0)
            {
                TryDeleteFile(tempPath);
                return DownloadResult.Fail("Kısmi indirme aralığı geçersiz; yeniden başlatılıyor.", "PACKAGE_STREAM_INTERRUPTED", true, 416, downloadTraceId, attempt: attempt, elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
            }
            if (!response.IsSuccessStatusCode)
            {
                var statusCode = (int)response.StatusCode;
                // 401 and 403 map to PACKAGE_GRANT_FAILED, which DownloadAuthorizedPackageAsync
                // answers by renewing the URL; every other error status is PACKAGE_HTTP_FAILED.
                var errorCode = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "PACKAGE_GRANT_FAILED" : "PACKAGE_HTTP_FAILED";
                // Only 500 and 502–504 are transient. For any other error status the finally
                // deletes the partial, so a 404 or a 403 leaves no .part behind.
                if (!IsTransientHttpStatus(response.StatusCode))
                {
                    preserveResume = false;
                }
                var failure = DownloadResult.Fail(
                    $"HTTP {statusCode}: {response.ReasonPhrase}",
                    errorCode,
                    IsTransientHttpStatus(response.StatusCode),
                    statusCode,
                    downloadTraceId,
                    bytesReceived: receivedBytes,
                    attempt: attempt,
                    elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
                // Attached before returning so the failure carries what ProtectedResponseGuard
                // reads from the error response.
                failure.BackendReasonCode = await ProtectedResponseGuard.ReadSafeBackendReasonAsync(response, ct);
                return failure;
            }

            var resuming = false;
            // A 200 to a Range request carries the whole body, so resuming stays false, the stored
            // partial is discarded and the file below is opened with CreateNew.
            if (resumeOffset > 0 && response.StatusCode == HttpStatusCode.PartialContent)
            {
                var contentRange = response.Content.Headers.ContentRange;
                // The range start must equal the offset. For example, offset 4,000 with "bytes
                // 4000-9999/10000" resumes with receivedBytes 4,000 and expected 10,000. If the
                // total is "*", the expected size is the offset plus Content-Length (4,000 + 6,000
                // = 10,000). With neither value, the length is unknown (-1).
                if (contentRange?.From == resumeOffset)
                {
                    resuming = true;
                    receivedBytes = resumeOffset;
                    expectedBytes = contentRange.Length
                        ?? (response.Content.Headers.ContentLength is long partialLength
                            ? resumeOffset + partialLength
                            : -1);
                }
                else
                {
                    // A range starting elsewhere cannot be appended, so the partial is deleted and
                    // the next attempt restarts from zero.
                    TryDeleteFile(tempPath);
                    return DownloadResult.Fail(
                        "Sunucu kısmi aralık başlangıcını doğrulamadı.",
                        "PACKAGE_STREAM_INTERRUPTED",
                        true,
                        httpStatusCode: 206,
                        traceId: downloadTraceId,
                        attempt: attempt,
                        elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
                }
            }
            else
            {
                // A full body: any stored partial is deleted so CreateNew below can open the file.
                // A missing Content-Length gives -1, which skips the completeness check after the
                // loop.
                TryDeleteFile(tempPath);
                expectedBytes = response.Content.Headers.ContentLength ?? -1;
            }

            // Failures while opening the body come back from OpenResponseStreamAsync as a
            // DownloadAttemptException carrying a finished result, caught near the end of this
            // method.
            using var source = await OpenResponseStreamAsync(
                response,
                attempt,
                receivedBytes,
                expectedBytes,
                downloadTraceId,
                stopwatch,
                ct);
            // Uses the expected size as the total, so for an unknown length the reported
            // percentage stays 0.
            var updates = new TransferProgress(
                progress,
                expectedBytes,
                resuming ? "İndirme kaldığı yerden sürdürülüyor..." : "İndiriliyor...");
            // Append continues the partial; CreateNew depends on the deletes above having removed
            // any old file. The block closes the handle before the move below.
            await using (var target = new FileStream(
                tempPath,
                resuming ? FileMode.Append : FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: BufferSize,
                options: FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // One buffer per attempt, zeroed in the finally however the loop ends.
                var buffer = new byte[BufferSize];
                try
                {
                    while (true)
                    {
                        int read;
                        try
                        {
                            read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            return TimeoutFailure(attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
                        }
                        catch (Exception exception) when (IsConnectionReset(exception))
                        {
                            return ConnectionResetFailure(exception, attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
                        }
                        catch (Exception exception) when (IsTransportReadException(exception))
                        {
                            return StreamInterruptedFailure(exception, attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
                        }
                        if (read == 0)
                        {
                            break;
                        }

                        // Written as received > ceiling − read so the sum cannot overflow. With a
                        // ceiling of 1,000, 900 received and a 200-byte read, 900 > 800 and the
                        // attempt fails.
                        if (maximumBytes is { } declaredCeiling
                            && receivedBytes > declaredCeiling - read)
                        {
                            // Exceeding the ceiling is non-transient and clears preserveResume, so
                            // the oversize partial is deleted instead of resumed.
                            preserveResume = false;
                            return DownloadResult.Fail(
                                "İndirilen veri imzalı paket boyutunu aştı.",
                                "PACKAGE_STREAM_INTERRUPTED",
                                false,
                                bytesReceived: receivedBytes,
                                expectedBytes: declaredCeiling,
                                attempt: attempt,
                                elapsedMilliseconds: stopwatch.ElapsedMilliseconds);
                        }

                        try
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        }
                        catch (Exception exception) when (IsLocalWriteException(exception))
                        {
                            // A failed write is non-transient. preserveResume is left as it is, so
                            // in resume mode the partial written so far stays on disk.
                            return LocalWriteFailure(exception, attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
                        }

                        // The count includes the resume offset, so it is the file's total length,
                        // not this attempt's share.
                        receivedBytes += read;
                        if (transferCeiling > 0)
                        {
                            // Throttle by schedule, not per chunk: the bytes received in this
                            // attempt are due at that count / ceiling seconds since it began.
                            // Example: a 1,048,576 B/s ceiling and 2,097,152 bytes received after
                            // 1.5 s gives a 0.5 s delay. On a resumed attempt the resume offset is
                            // left out of the count.
                            var due = TimeSpan.FromSeconds((double)(receivedBytes - (resuming ? resumeOffset : 0)) / transferCeiling) - stopwatch.Elapsed;
                            if (due > TimeSpan.Zero)
                            {
                                await Task.Delay(due, ct);
                            }
                        }

                        // Reported after any throttling delay, so progress follows the rate
                        // actually achieved.
                        updates.Report(receivedBytes);
                    }
                }
                finally
                {
                    Array.Clear(buffer);
                }

                // A body shorter or longer than the known length is a transient failure. In resume
                // mode the partial stays, so if the stream ends at 7,000 of 10,000 bytes, the next
                // attempt asks for bytes=7000-.
                if (expectedBytes >= 0 && receivedBytes != expectedBytes)
                {
                    return DownloadResult.Fail(
                        "Paket indirme akışı tamamlanmadan kesildi.",
                        "PACKAGE_STREAM_INTERRUPTED",
                        true,
                        (int)response.StatusCode,
                        downloadTraceId,
                        null,
                        receivedBytes,
                        expectedBytes,
                        attempt,
                        stopwatch.ElapsedMilliseconds);
                }

                try
                {
                    // Flushed before the handle closes so write errors surface here. The final
                    // report then publishes the last count even if it falls inside the 100 ms
                    // limit.
                    await target.FlushAsync(ct);
                    updates.Report(receivedBytes, final: true);
                }
                catch (Exception exception) when (IsLocalWriteException(exception))
                {
                    return LocalWriteFailure(exception, attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
                }
            }

            try
            {
                // Any existing destination is replaced, and the temporary name no longer exists
                // afterwards.
                MoveOverwrite(tempPath, destinationPath);
                // Runs on the finished file; an IO or access error from it is reported as a local
                // write failure.
                EVVETEC.Infrastructure.Updates.ZoneIdentifierCleaner.Strip(destinationPath);
            }
            catch (Exception exception) when (IsLocalWriteException(exception))
            {
                preserveResume = false;
                return LocalWriteFailure(exception, attempt, receivedBytes, expectedBytes, downloadTraceId, stopwatch);
            }

            // Marks success so the finally does not touch the temporary path, which has already
            // been moved.
            completed = true;
            return DownloadResult.Ok(destinationPath, receivedBytes, expectedBytes, attempt, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return TimeoutFailure(attempt, receivedBytes, expectedBytes, traceId: null, stopwatch);
        }
        catch (DownloadAttemptException failure)
        {
            return failure.Result;
        }
        catch (Exception exception) when (IsConnectionReset(exception))
        {
            return ConnectionResetFailure(exception, attempt, receivedBytes, expectedBytes, traceId: null, stopwatch);
        }
        catch (HttpRequestException exception)
        {
            // HttpRequestExceptions not classed as resets, such as failures raised by SendAsync,
            // become a transient stream interruption.
            return StreamInterruptedFailure(exception, attempt, receivedBytes, expectedBytes, traceId: null, stopwatch);
        }
        catch (Exception exception) when (IsLocalWriteException(exception))
        {
            // Disk errors outside the loop, such as creating the directory or opening the file,
            // are non-transient and also drop the partial.
            preserveResume = false;
            return LocalWriteFailure(exception, attempt, receivedBytes, expectedBytes, traceId: null, stopwatch);
        }
        finally
        {
            // The temporary file survives only a failed attempt that still allows resume. Caller
            // cancellation also passes through here before reaching the retry loop's cleanup.
            if (!completed && !preserveResume)
            {
                TryDeleteFile(tempPath);
            }
        }
    }

    /// <summary>
    /// Copies a file under _localDataRoot to the destination through .tmp, with progress reports
    /// but no throttle or resume. Address problems and disk errors become non-transient results.
    /// Cancellation is rethrown so the caller's cleanup runs.
    /// </summary>
    private async Task<DownloadResult> CopyLocalAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        int attempt,
        CancellationToken ct)
    {
        if (_localDataRoot is null)
        {
            return DownloadResult.Fail(
                "Local paket kökü yapılandırılmadı.",
                "PACKAGE_HTTP_FAILED",
                false,
                attempt: attempt);
        }

        // The part after the prefix is a relative path; forward slashes become the platform
        // separator.
        var relativePath = url["local://".Length..].Replace('/', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(relativePath)
            || Path.IsPathRooted(relativePath)
            || relativePath.Split(Path.DirectorySeparatorChar).Any(segment => segment == ".."))
        {
            return DownloadResult.Fail(
                "Güvenli olmayan local paket yolu.",
                "PACKAGE_HTTP_FAILED",
                false,
                attempt: attempt);
        }

        // The root gets exactly one trailing separator, so the prefix test cannot match a sibling
        // folder: a root "data" would otherwise accept "data2/x".
        var root = Path.GetFullPath(_localDataRoot).TrimEnd(Path.DirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        var sourcePath = Path.GetFullPath(Path.Combine(root, relativePath));
        // The resolved path must stay under the root, compared ignoring case, and must name an
        // existing file.
        if (!sourcePath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(sourcePath))
        {
            return DownloadResult.Fail(
                "Local paket bulunamadı.",
                "PACKAGE_HTTP_FAILED",
                false,
                attempt: attempt);
        }

        // Always .tmp: any stale copy is removed first, and the copy starts from zero.
        var tempPath = destinationPath + ".tmp";
        TryDeleteFile(tempPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        var stopwatch = Stopwatch.StartNew();
        var totalBytes = new FileInfo(sourcePath).Length;
        var updates = new TransferProgress(progress, totalBytes, "Local paket kopyalanıyor...");
        long copiedBytes = 0;
        var buffer = new byte[BufferSize];
        var completed = false;
        try
        {
            await using (var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: BufferSize,
                useAsync: true))
            await using (var target = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: BufferSize,
                useAsync: true))
            {
                // Copies until ReadAsync returns 0; each chunk is written, counted, and reported
                // in order.
                while (await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct) is var read and > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    copiedBytes += read;
                    updates.Report(copiedBytes);
                }
                await target.FlushAsync(ct);
                updates.Report(copiedBytes, final: true);
            }

            // Moves only after both streams are disposed; the destination is replaced if present.
            MoveOverwrite(tempPath, destinationPath);
            completed = true;
            return DownloadResult.Ok(destinationPath, copiedBytes, totalBytes, attempt, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the retry loop's cancellation cleanup runs; the finally below still
            // removes .tmp.
            throw;
        }
        catch (Exception exception) when (IsLocalWriteException(exception))
        {
            return LocalWriteFailure(exception, attempt, copiedBytes, totalBytes, null, stopwatch);
        }
        finally
        {
            Array.Clear(buffer);
            if (!completed)
            {
                // Any unfinished copy is removed, whether it failed or was cancelled.
                TryDeleteFile(tempPath);
            }
        }
    }

    /// <summary>
    /// Opens the response body. Timeout, reset and transport failures are wrapped in
    /// DownloadAttemptException with a ready result, so TryDownloadAsync can return that result
    /// unchanged. Caller cancellation passes through untouched.
    /// </summary>
    private static async Task<Stream> OpenResponseStreamAsync(
        HttpResponseMessage response,
        int attempt,
        long downloadedBytes,
        long expectedBytes,
        string? traceId,
        Stopwatch stopwatch,
        CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new DownloadAttemptException(TimeoutFailure(attempt, downloadedBytes, expectedBytes, traceId, stopwatch));
        }
        catch (Exception exception) when (IsConnectionReset(exception))
        {
            throw new DownloadAttemptException(ConnectionResetFailure(exception, attempt, downloadedBytes, expectedBytes, traceId, stopwatch));
        }
        catch (Exception exception) when (IsTransportReadException(exception))
        {
            throw new DownloadAttemptException(StreamInterruptedFailure(exception, attempt, downloadedBytes, expectedBytes, traceId, stopwatch));
        }
    }

    /// <summary>
    /// Best-effort removal: IO and access errors are only traced by exception type, so cleanup
    /// never turns into a new failure.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Download temp cleanup failed: " + exception.GetType().FullName);
        }
    }

    /// <summary>
    /// Deletes an existing destination before File.Move so the move can take its name.
    /// </summary>
    private static void MoveOverwrite(string sourcePath, string destinationPath)
    {
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(sourcePath, destinationPath);
    }

    /// <summary>
    /// Linear: 250 ms × attempt, with Math.Max making attempt values below 1 wait 250 ms.
    /// </summary>
    private static TimeSpan RetryDelay(int attempt)
        => TimeSpan.FromMilliseconds(RetryBaseDelay.TotalMilliseconds * Math.Max(1, attempt));

    /// <summary>
    /// Only 500, 502, 503 and 504 count as transient; 501 and every 4xx are final.
    /// </summary>
    private static bool IsTransientHttpStatus(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.InternalServerError ||
               statusCode >= HttpStatusCode.BadGateway &&
               statusCode <= HttpStatusCode.GatewayTimeout;
    }

    /// <summary>
    /// The timeout, reset and stream-interruption builders mark their result transient and map an
    /// unknown length of -1 to null.
    /// </summary>
    private static DownloadResult TimeoutFailure(int attempt, long bytesReceived, long expectedBytes, string? traceId, Stopwatch stopwatch) => DownloadResult.Fail(
        "Paket indirme zaman aşımına uğradı.",
        "PACKAGE_DOWNLOAD_TIMEOUT",
        true,
        traceId: traceId,
        bytesReceived: bytesReceived,
        expectedBytes: NormalizeExpectedBytes(expectedBytes),
        attempt: attempt,
        elapsedMilliseconds: stopwatch.ElapsedMilliseconds);

    private static DownloadResult ConnectionResetFailure(
        Exception exception,
        int attempt,
        long bytesReceived,
        long expectedBytes,
        string? traceId,
        Stopwatch stopwatch) => DownloadResult.Fail(
        "Paket indirme bağlantısı sıfırlandı.",
        "PACKAGE_CONNECTION_RESET",
        true,
        traceId: traceId,
        exceptionType: SafeExceptionType(exception),
        bytesReceived: bytesReceived,
        expectedBytes: NormalizeExpectedBytes(expectedBytes),
        attempt: attempt,
        elapsedMilliseconds: stopwatch.ElapsedMilliseconds);

    private static DownloadResult StreamInterruptedFailure(
        Exception exception,
        int attempt,
        long bytesReceived,
        long expectedBytes,
        string? traceId,
        Stopwatch stopwatch) => DownloadResult.Fail(
        "Paket indirme akışı kesildi.",
        "PACKAGE_STREAM_INTERRUPTED",
        true,
        traceId: traceId,
        exceptionType: SafeExceptionType(exception),
        bytesReceived: bytesReceived,
        expectedBytes: NormalizeExpectedBytes(expectedBytes),
        attempt: attempt,
        elapsedMilliseconds: stopwatch.ElapsedMilliseconds);

    /// <summary>
    /// Unlike the other builders, this result is non-transient, so the retry loops stop on disk
    /// errors.
    /// </summary>
    private static DownloadResult LocalWriteFailure(
        Exception exception,
        int attempt,
        long bytesReceived,
        long expectedBytes,
        string? traceId,
        Stopwatch stopwatch) => DownloadResult.Fail(
        "Paket yerel diske güvenli şekilde yazılamadı.",
        "PACKAGE_LOCAL_WRITE_FAILED",
        false,
        traceId: traceId,
        exceptionType: SafeExceptionType(exception),
        bytesReceived: bytesReceived,
        expectedBytes: NormalizeExpectedBytes(expectedBytes),
        attempt: attempt,
        elapsedMilliseconds: stopwatch.ElapsedMilliseconds);

    private static long? NormalizeExpectedBytes(long expectedBytes) => expectedBytes >= 0 ? expectedBytes : null;

    /// <summary>
    /// IOException here includes its subclasses, such as FileNotFoundException and
    /// DirectoryNotFoundException.
    /// </summary>
    private static bool IsLocalWriteException(Exception exception)
        => exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// IOException overlaps with IsLocalWriteException; inside the read loop it means a broken
    /// response stream, because only reads happen there.
    /// </summary>
    private static bool IsTransportReadException(Exception exception)
        => exception is HttpRequestException or IOException or SocketException;

    private static bool IsConnectionReset(Exception exception)
    {
        // Walks the exception and every InnerException, so a reset wrapped in HttpRequestException
        // or IOException is still found.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket
                && socket.SocketErrorCode is SocketError.NetworkReset or SocketError.ConnectionAborted or SocketError.ConnectionReset)
            {
                return true;
            }

            // The message test catches resets reported without a SocketException; it ignores case.
            var message = current.Message;
            if (message.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
                || message.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase)
                || message.Contains("connection aborted", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Records only the short type name, never the message.
    /// </summary>
    private static string SafeExceptionType(Exception exception) => exception.GetType().Name;

    /// <summary>
    /// Returns the first acceptable value among four trace headers, trying response headers before
    /// content headers. A header that is present but rejected moves the search on to the next name.
    /// </summary>
    private static string? SafeTraceId(HttpResponseMessage response)
    {
        string[] names = ["X-EVVETEC-Trace-Id", "X-Request-Id", "X-Correlation-ID", "traceparent"];
        foreach (var name in names)
        {
            if (!response.Headers.TryGetValues(name, out var values)
                && !response.Content.Headers.TryGetValues(name, out values))
            {
                continue;
            }

            var value = values.FirstOrDefault()?.Trim();
            // The first value is accepted when it has at most 128 characters drawn from ASCII
            // letters, digits and - _ . :. For example "abc-123" passes, while a value with a
            // space or slash falls through to the next header.
            if (!string.IsNullOrWhiteSpace(value)
                && value.Length <= 128
                && !value.Any(character => !char.IsAsciiLetterOrDigit(character)
                    && character is not ('-' or '_' or '.' or ':')))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Rate-limits progress callbacks for one transfer. It computes percentage and average speed
    /// from the byte count passed in and the time since this object was created.
    /// </summary>
    private sealed class TransferProgress(
        IProgress<DownloadProgress> progress,
        long total,
        string status)
    {
        private readonly Stopwatch _elapsed = Stopwatch.StartNew();
        private long _lastAt = -1;
        private long _lastBytes = -1;

        public void Report(long bytes, bool final = false)
        {
            // Redraws are limited to one per 100 ms; a final report with a
            // new byte count is always published.
            var now = _elapsed.ElapsedMilliseconds;
            // For example, reports at 0 ms and 120 ms publish, while one at 50 ms is skipped. A
            // final report within 100 ms is skipped only when its count equals the last published
            // count.
            if (_lastAt >= 0 && (!final || bytes == _lastBytes) && now - _lastAt < 100)
            {
                return;
            }

            _lastAt = now;
            _lastBytes = bytes;
            progress.Report(new DownloadProgress
            {
                Percentage = total > 0 ? bytes * 100.0 / total : 0,
                DownloadedBytes = bytes,
                TotalBytes = total,
                SpeedBytesPerSecond = bytes / Math.Max(_elapsed.Elapsed.TotalSeconds, 0.001),
                Status = status,
            });
        }
    }

    /// <summary>
    /// Carries a finished DownloadResult out of OpenResponseStreamAsync to TryDownloadAsync's
    /// catch, which returns it as the attempt's result.
    /// </summary>
    private sealed class DownloadAttemptException(DownloadResult result) : Exception
    {
        public DownloadResult Result { get; } = result;
    }
}
