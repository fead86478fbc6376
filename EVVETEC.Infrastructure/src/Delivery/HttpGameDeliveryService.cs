/*
 * Talks to the delivery backend over HTTP in four steps: fetch the patch manifest, get a download
 * authorization for its package, renew the signed package URL, and fetch the package decryption
 * key. Each later step checks the earlier step's output again. The authorization must match the
 * manifest's size and hash and carry an encrypted-package descriptor whose signature verifies
 * against the configured key. Renewal and key retrieval stop once the factory's authentication
 * revision differs from the one stamped on the authorization. Each method runs under a 25-second
 * deadline linked to the caller's token.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Manifest failures throw coded ManifestDownloadException, authorization failures throw
/// PackageAuthorizationException, and renewal and key retrieval return null.
/// </summary>
public sealed class HttpGameDeliveryService : IGameDeliveryService
{
    /// <summary>
    /// Chains to the internal constructor with the built-in descriptor public key and key id. The
    /// internal overload lets code inside the assembly supply a different signing key.
    /// </summary>
    public HttpGameDeliveryService(
        EvvetecHttpClientFactory httpFactory,
        string launcherVersion,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        TimeProvider? clock = null)
        : this(httpFactory, launcherVersion, HttpGameDeliveryService.ProductionDescriptorPublicKey,
            HttpGameDeliveryService.ProductionDescriptorKeyId, delayAsync, clock) { }

    internal HttpGameDeliveryService(
        EvvetecHttpClientFactory httpFactory,
        string launcherVersion,
        string descriptorPublicKey,
        string descriptorKeyId,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        TimeProvider? clock = null)
    {
        _http = httpFactory;
        // The version only has to parse as System.Version: "1.2.3" is accepted and "1.2-beta"
        // throws. The raw string, not the parsed value, is stored and later sent in the manifest
        // query and the authorization body.
        if (!Version.TryParse(launcherVersion, out _)) throw new ArgumentException("Sürüm geçersiz.");
        _version = launcherVersion;
        _clock = clock ?? TimeProvider.System;
        // Every retry wait goes through this delegate, so injecting one replaces real sleeping; by
        // default it is Task.Delay.
        _delay = delayAsync ?? Task.Delay;
        _descriptorPublicKey = descriptorPublicKey;
        _descriptorKeyId = descriptorKeyId;
    }

    public async Task<PatchManifest> GetManifestAsync(
        GameDefinition game,
        CancellationToken ct = default)
    {
        // With PreferFullPackage only the encrypted-package capability is advertised; otherwise
        // the VCDIFF delta capability is added.
        var capabilities = game.PreferFullPackage
            ? "R2_ENCRYPTED_PACKAGE_3"
            : "R2_ENCRYPTED_PACKAGE_3,XDELTA3_VCDIFF_1";
        // The path is relative to the shared client's base address; game id and patch version are
        // URI-escaped.
        var path = $"games/{Uri.EscapeDataString(game.GameId)}/manifest?version={Uri.EscapeDataString(game.PatchVersion)}&launcherVersion={_version}&capabilities={capabilities}";
        // One deadline covers all three attempts and the waits between them, not each attempt
        // separately.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = await _http.Client.GetAsync(
                    path,
                    deadline.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ManifestDownloadException("MANIFEST_TIMEOUT", safeExceptionType: nameof(OperationCanceledException), retryAttempt: attempt, retryMax: maxAttempts);
            }
            catch (HttpRequestException exception)
            {
                var reasonCode = exception.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "MANIFEST_DNS_FAILED",
                    HttpRequestError.SecureConnectionError => "MANIFEST_TLS_FAILED",
                    _ => "MANIFEST_TRANSPORT_FAILED"
                };
                throw new ManifestDownloadException(
                    reasonCode,
                    safeExceptionType: nameof(HttpRequestException),
                    retryAttempt: attempt,
                    retryMax: maxAttempts);
            }
            // Disposes each attempt's response, including responses abandoned by the retry
            // continue below.
            using (response)
            {
            // Only 429 and 5xx statuses retry, and only when the computed wait is positive and at
            // most 5 seconds.
            if ((int)response.StatusCode is 429 or >= 500)
            {
                if (attempt < maxAttempts)
                {
                    // The wait comes from the Retry-After delta, else from its date minus the
                    // injected clock, else attempt seconds. With no header, attempt 1 waits 1s and
                    // attempt 2 waits 2s. Retry-After: 30 or a past date skips the wait and falls
                    // through to the status checks.
                    var delay = response.Headers.RetryAfter?.Delta
                        ?? (response.Headers.RetryAfter?.Date is { } at
                            ? at - _clock.GetUtcNow()
                            : TimeSpan.FromSeconds(attempt));
                    if (delay > TimeSpan.Zero && delay <= TimeSpan.FromSeconds(5))
                    {
                        try { await _delay(delay, deadline.Token); continue; }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            throw new ManifestDownloadException("MANIFEST_TIMEOUT", response.StatusCode, ProtectedResponseGuard.ReadCorrelationId(response), safeExceptionType: nameof(OperationCanceledException), retryAttempt: attempt, retryMax: maxAttempts);
                        }
                    }
                }
            }
            // Receives the attempt counters and whether this is the final attempt; a throttled
            // response that was not retried also reaches this point.
            await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, ct, "games/manifest", attempt, maxAttempts, attempt == maxAttempts);
            if (!response.IsSuccessStatusCode)
            {
                var code = response.StatusCode; var correlationId = ProtectedResponseGuard.ReadCorrelationId(response);
                var backendReason = await ProtectedResponseGuard.ReadSafeBackendReasonAsync(response, ct);
                throw new ManifestDownloadException("MANIFEST_DOWNLOAD_FAILED", code, correlationId, backendReason, retryAttempt: attempt, retryMax: maxAttempts);
            }
            try
            {
                // Uses the web-default options (camelCase names, case-insensitive matching) rather
                // than the source-generated context used elsewhere.
                var manifest = await response.Content.ReadFromJsonAsync<PatchManifest>(Json, deadline.Token);
                // The manifest must pass ValidManifest and carry exactly the requested patch
                // version (ordinal string comparison). Otherwise MANIFEST_INVALID is thrown, which
                // the catches below do not intercept.
                if (!ValidManifest(manifest, game.GameId)
                    || manifest!.PatchVersion != game.PatchVersion)
                    throw new ManifestDownloadException(
                        "MANIFEST_INVALID",
                        response.StatusCode,
                        ProtectedResponseGuard.ReadCorrelationId(response),
                        retryAttempt: attempt,
                        retryMax: maxAttempts);
                return manifest;
            }
            catch (JsonException)
            {
                // Malformed JSON is reported with the status and correlation id of the response
                // that carried it.
                throw new ManifestDownloadException("MANIFEST_JSON_INVALID", response.StatusCode, ProtectedResponseGuard.ReadCorrelationId(response), safeExceptionType: nameof(JsonException), retryAttempt: attempt, retryMax: maxAttempts);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ManifestDownloadException("MANIFEST_TIMEOUT", response.StatusCode, ProtectedResponseGuard.ReadCorrelationId(response), safeExceptionType: nameof(OperationCanceledException), retryAttempt: attempt, retryMax: maxAttempts);
            }
            }
        }
        throw new InvalidOperationException("Manifest deneme sınırı aşıldı.");
    }

    public async Task<DownloadAuthorization?> AuthorizeDownloadAsync(
        GameDefinition game,
        PatchManifest manifest,
        CancellationToken ct = default)
    {
        // Rejects a malformed manifest before any network call.
        if (!ValidManifest(manifest, game.GameId)) return null;
        // The revision is captured before sending. If the factory's revision changes while the
        // request is in flight, the returned grant is rejected.
        var revision = _http.AuthenticationRevision;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        // Two attempts. Only a 429 on the first attempt whose Retry-After delta lies in (0, 2]
        // seconds retries. Retry-After: 2 waits and resends; 3 seconds, a date form or a second
        // 429 falls through to the guard and Failure.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"games/{Uri.EscapeDataString(game.GameId)}/download")
            {
                Content = JsonContent.Create(
                    new DownloadAuthorizationRequest
                    {
                        PatchVersion = manifest.PatchVersion,
                        PackageSha256 = manifest.PackageSha256,
                        LauncherVersion = _version,
                        Capabilities = ["R2_ENCRYPTED_PACKAGE_3", "XDELTA3_VCDIFF_1"]
                    },
                    AppJsonContext.Default.DownloadAuthorizationRequest)
            };
            using var response = await _http.Client.SendAsync(request, deadline.Token);
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt == 0 &&
                response.Headers.RetryAfter?.Delta is { } retry)
            {
                var seconds = retry.TotalSeconds;
                if (seconds is > 0 and <= 2)
                {
                    await _delay(retry, deadline.Token);
                    continue;
                }
            }
            await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, deadline.Token, "games/download");
            if (!response.IsSuccessStatusCode)
                throw Failure(response);
            try
            {
                var authorization = await response.Content.ReadFromJsonAsync<DownloadAuthorization>(
                    AppJsonContext.Default.DownloadAuthorization,
                    deadline.Token);
                // A grant is accepted only when the revision is unchanged, the signed descriptor
                // binds to the manifest, size and hash (case-insensitive) match, and the URL
                // passes the package URL policy for the object key and expiry.
                if (authorization is null || revision != _http.AuthenticationRevision
                    || !VerifiedEncryptedBinding(authorization, manifest)
                    || authorization.PackageSize != manifest.PackageSize
                    || !authorization.PackageSha256.Equals(manifest.PackageSha256, StringComparison.OrdinalIgnoreCase)
                    || !R2PackageUrlPolicy.IsValid(
                        authorization.Url,
                        authorization.ObjectKey,
                        _clock.GetUtcNow(),
                        authorization.ExpiresAt))
                {
                    throw Failure(response);
                }
                // Stamps the captured revision, status and correlation id onto the grant. Renewal
                // and key retrieval later compare that revision against the factory's current one.
                authorization.AuthenticationRevision = revision;
                authorization.ResponseHttpStatus = (int)response.StatusCode;
                authorization.ResponseCorrelationId = ProtectedResponseGuard.ReadCorrelationId(response);
                return authorization;
            }
            catch (JsonException)
            {
                // Malformed JSON maps to the same PACKAGE_GRANT_RESPONSE_INVALID failure as a
                // rejected grant.
                throw Failure(response);
            }
        }
        return null;
    }

    public async Task<(string Url, DateTimeOffset ExpiresAtUtc)?> RenewDownloadUrlAsync(
        GameDefinition game,
        PatchManifest manifest,
        DownloadAuthorization auth,
        CancellationToken ct = default)
    {
        // Re-validates the grant against the manifest and game locally before sending, and keeps
        // the original URL so its host can be passed to the URL policy for the renewed URL.
        if (!VerifiedEncryptedBinding(auth, manifest)
            || !Uri.TryCreate(auth.Url, UriKind.Absolute, out var originalUrl)
            || auth.AuthenticationRevision != _http.AuthenticationRevision
            || !ValidManifest(manifest, game.GameId)
            || auth.PackageSize != manifest.PackageSize
            || !auth.PackageSha256.Equals(manifest.PackageSha256, StringComparison.OrdinalIgnoreCase)
            || auth.EncryptedPackage!.GameId != game.GameId)
        {
            return null;
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
        // Three attempts. A 429 or 503 waits for the Retry-After delta, or 2 seconds when absent,
        // and gives up on any wait outside (0, 10] seconds. A throttled third attempt returns
        // null.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Checked on every attempt, so a revision change during a retry wait ends renewal with
            // null.
            if (auth.AuthenticationRevision != _http.AuthenticationRevision) return null;
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"games/{Uri.EscapeDataString(game.GameId)}/download/renew");
            // The grant token travels in a header; the body repeats the grant's fields so the
            // server can match them.
            request.Headers.Add("X-EVVETEC-Download-Grant", auth.GrantToken);
            request.Content = JsonContent.Create(
                new DownloadUrlRenewalRequest
                {
                    GrantId = auth.GrantId,
                    PatchVersion = manifest.PatchVersion,
                    PackageSha256 = auth.PackageSha256,
                    PackageSize = auth.PackageSize,
                    ObjectKey = auth.ObjectKey,
                    DeliveryVariant = auth.DeliveryVariant
                },
                AppJsonContext.Default.DownloadUrlRenewalRequest);
            using var response = await _http.Client.SendAsync(request, deadline.Token);
            if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
            {
                if (attempt == 2) return null;
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (delay <= TimeSpan.Zero || delay > TimeSpan.FromSeconds(10)) return null;
                await _delay(delay, deadline.Token);
                continue;
            }
            await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, deadline.Token, "games/download-renewal");
            if (!response.IsSuccessStatusCode) return null;
            var renewal = await response.Content.ReadFromJsonAsync<DownloadUrlRenewalResponse>(
                AppJsonContext.Default.DownloadUrlRenewalResponse,
                deadline.Token);
            // The renewal must echo every grant field unchanged, with only the hash compared
            // case-insensitively. The new URL must pass the policy for the same object key and its
            // new expiry.
            return renewal is null || auth.AuthenticationRevision != _http.AuthenticationRevision
                || renewal.GrantId != auth.GrantId
                || renewal.PatchVersion != manifest.PatchVersion
                || renewal.PackageSize != auth.PackageSize
                || renewal.ObjectKey != auth.ObjectKey
                || renewal.DeliveryVariant != auth.DeliveryVariant
                || !string.Equals(renewal.PackageSha256, auth.PackageSha256, StringComparison.OrdinalIgnoreCase)
                || !R2PackageUrlPolicy.IsValid(
                    renewal.Url,
                    auth.ObjectKey,
                    _clock.GetUtcNow(),
                    renewal.ExpiresAt,
                    originalUrl.Host)
                ? null
                : (renewal.Url, renewal.ExpiresAt);
        }
        return null;
        }
        catch (Exception exception) when (exception is JsonException or HttpRequestException)
        {
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// A single request with no retry. Any failed check yields null.
    /// </summary>
    public async Task<PackageDecryptionMaterial?> GetDecryptionMaterialAsync(
        GameDefinition game,
        PatchManifest manifest,
        DownloadAuthorization auth,
        CancellationToken ct = default)
    {
        // The game id is compared with the manifest directly instead of running the full manifest
        // validation.
        if (!VerifiedEncryptedBinding(auth, manifest)
            || auth.AuthenticationRevision != _http.AuthenticationRevision
            || game.GameId != manifest.GameId) return null;
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"games/{Uri.EscapeDataString(game.GameId)}/download/key");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        request.Headers.Add("X-EVVETEC-Download-Grant", auth.GrantToken);
        request.Content = JsonContent.Create(
            new DownloadUrlRenewalRequest
            {
                GrantId = auth.GrantId,
                PatchVersion = manifest.PatchVersion,
                PackageSha256 = auth.PackageSha256,
                PackageSize = auth.PackageSize,
                ObjectKey = auth.ObjectKey,
                DeliveryVariant = auth.DeliveryVariant
            },
            AppJsonContext.Default.DownloadUrlRenewalRequest);
        // ResponseHeadersRead leaves the body unread, so it can be read below under a size cap
        // instead of being buffered whole.
        using var response = await _http.Client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, deadline.Token, "games/download-key");
        if (!response.IsSuccessStatusCode) return null;
        // A declared Content-Length above 4096 is rejected unread. When the header is absent the
        // comparison is false and the loop's cap applies.
        if (response.Content.Headers.ContentLength > 4096) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var buffer = new MemoryStream();
        var bytes = new byte[1024];
        DownloadKeyResponse? material;
        // The finally block zeroes the read chunk and the memory stream's backing array, so the
        // key JSON does not stay in those buffers after success, rejection or an exception.
        try
        {
            int read;
            while ((read = await stream.ReadAsync(bytes, deadline.Token)) > 0)
            {
                // Stops before the accumulated body would exceed 4096 bytes.
                if (buffer.Length + read > 4096) return null;
                buffer.Write(bytes, 0, read);
            }
            // GetBuffer may return an array longer than the data, so the span is cut to Length.
            material = JsonSerializer.Deserialize<DownloadKeyResponse>(buffer.GetBuffer().AsSpan(0, checked((int)buffer.Length)), AppJsonContext.Default.DownloadKeyResponse);
        }
        catch (Exception exception) when (exception is JsonException or FormatException) { return null; }
        finally { CryptographicOperations.ZeroMemory(bytes); if (buffer.TryGetBuffer(out var raw)) CryptographicOperations.ZeroMemory(raw); }
        // The key must match the grant, descriptor key id, object key and ciphertext hash. It must
        // expire after now and within the next 60 seconds, and the revision must be unchanged.
        // Forty-four characters is the padded Base64 length of 32 bytes: 32 bytes form 11
        // three-byte groups of 4 characters each.
        if (material is null || material.GrantId != auth.GrantId
            || material.KeyId != auth.EncryptedPackage!.KeyId
            || material.ObjectKey != auth.ObjectKey
            || material.CiphertextSha256 != auth.EncryptedPackage.CiphertextSha256
            || material.ExpiresAt <= _clock.GetUtcNow() || material.ExpiresAt > _clock.GetUtcNow().AddSeconds(60)
            || auth.AuthenticationRevision != _http.AuthenticationRevision
            || material.DecryptionKey.Length != 44) return null;
        byte[] key;
        try { key = Convert.FromBase64String(material.DecryptionKey); }
        catch (FormatException) { return null; }
        // Drops the material object's reference to the encoded key.
        material.DecryptionKey = "";
        // A 44-character string ending in "==" decodes to only 31 bytes, so the decoded length is
        // checked again; the rejected array is zeroed first.
        if (key.Length != 32) { CryptographicOperations.ZeroMemory(key); return null; }
        // The decoded array is handed over without a copy here.
        return new PackageDecryptionMaterial(key);
    }

    /// <summary>
    /// Used by the public constructor to verify encrypted-package descriptor signatures.
    /// </summary>
    private const string ProductionDescriptorPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==";
    private const string ProductionDescriptorKeyId = "package-release-2026-01";
    private readonly EvvetecHttpClientFactory _http;
    private readonly string _version;
    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly string _descriptorPublicKey;
    private readonly string _descriptorKeyId;
    /// <summary>
    /// Requires an encrypted package whose descriptor matches the manifest and delivery variant,
    /// then a signature that verifies with the configured key and key id. The three listed
    /// exception types give false; any other exception propagates.
    /// </summary>
    private bool VerifiedEncryptedBinding(DownloadAuthorization authorization, PatchManifest manifest)
    {
        if (!authorization.IsEncryptedR2Package || !authorization.EncryptedPackage!.Matches(manifest, authorization.DeliveryVariant)) return false;
        try
        {
            authorization.EncryptedPackage.VerifySignature(_descriptorPublicKey, _descriptorKeyId);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or InvalidDataException) { return false; }
    }
    /// <summary>
    /// A manifest is valid for a game when its id matches and its size is in 1..3221225472 (3 ×
    /// 1024³). Its hash must be exactly 64 ASCII hex characters of either case, and it must list at
    /// least one file; a null file list counts as empty.
    /// </summary>
    private static bool ValidManifest(PatchManifest? m, string id)
        => m is not null && m.GameId == id && m.PackageSize is > 0 and <= 3221225472
           && m.PackageSha256 is { Length: 64 } && m.PackageSha256.All(char.IsAsciiHexDigit)
           && (m.Files?.Count ?? 0) > 0;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Builds the grant failure from the response's status code and correlation id.
    /// </summary>
    private static PackageAuthorizationException Failure(HttpResponseMessage r)
        => new("PACKAGE_GRANT_RESPONSE_INVALID", (int)r.StatusCode, ProtectedResponseGuard.ReadCorrelationId(r));
}
