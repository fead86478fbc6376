/*
 * Fetches the game catalog and single game definitions over HTTP, checks each response against the
 * session that was active when its request started and against an optional signed proof header
 * tied to a fresh nonce, then parses and validates the JSON. Catalog fetches run one at a time and
 * keep a single cached body tied to the current user id; its ETag goes out as If-None-Match, so a
 * 304 reuses that body after re-verification. The last signed owner and MetadataTrust are shared
 * across calls and updated under the same lock as the cache. Transport, proof and parse failures
 * are logged with sanitized summaries.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Catalog;

/// <summary>
/// Optional dependencies have fallbacks: the proof verifier is built with a null argument, the
/// system clock is used, and unsigned responses stay acceptable unless requireSignedResponses is
/// true or a downgrade is detected.
/// </summary>
public sealed class HttpCatalogService(
    EvvetecHttpClientFactory httpFactory,
    EvvetecLogger? logger = null,
    CatalogResponseProofVerifier? proofVerifier = null,
    bool requireSignedResponses = false,
    TimeProvider? timeProvider = null)
    : ICatalogService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
    private readonly EvvetecHttpClientFactory _httpFactory = httpFactory;
    private readonly EvvetecLogger? _logger = logger;
    /// <summary>
    /// Guards the cache owner, the cached body, _signedOwner and the trust updates in
    /// VerifyResponse.
    /// </summary>
    private readonly object _catalogCacheGate = new();
    /// <summary>
    /// Single slot, so catalog fetches cannot interleave and race on the cache or its ETag;
    /// GetAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private string? _catalogCacheOwnerUserId;
    private CatalogResponseCache? _catalogResponseCache;
    private readonly CatalogResponseProofVerifier _proofVerifier = proofVerifier ?? new(null);
    private readonly bool _requireSignedResponses = requireSignedResponses;
    /// <summary>
    /// Owner id ("" when anonymous) that last passed signed verification, used to reject a later
    /// unsigned response for the same owner.
    /// </summary>
    private string? _signedOwner;
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Stays UNVERIFIED until the first response passes VerifyResponse.
    /// </summary>
    public string MetadataTrust { get; private set; } = "UNVERIFIED";

    public Task<LauncherCatalog?> GetCatalogAsync(CancellationToken ct = default) =>
        FetchAsync(false, ct);

    /// <summary>
    /// Returns null when the server reports no change or sends the same ETag that is already
    /// cached.
    /// </summary>
    public Task<LauncherCatalog?> GetCatalogIfChangedAsync(CancellationToken ct = default) =>
        FetchAsync(true, ct);

    private async Task<LauncherCatalog?> FetchAsync(bool changedOnly, CancellationToken ct)
    {
        // If ct is cancelled while waiting, the exception is thrown before the try, so no Release
        // runs for a slot never taken.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await FetchCoreAsync(changedOnly, ct).ConfigureAwait(false);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private async Task<LauncherCatalog?> FetchCoreAsync(bool changedOnly, CancellationToken ct)
    {
        // Snapshot of the session before sending; VerifyResponse compares it again so a response
        // started under one login is never activated under another.
        var owner = _httpFactory.LastKnownUserId;
        var authRevision = _httpFactory.AuthenticationRevision;
        var hasIdentity = !string.IsNullOrWhiteSpace(owner);
        CatalogResponseCache? cachedResponse = null;
        if (hasIdentity)
        {
            lock (_catalogCacheGate)
            {
                // A different user drops the cached body so one user's ETag is never sent on
                // another user's request.
                if (!string.Equals(_catalogCacheOwnerUserId, owner, StringComparison.Ordinal))
                {
                    _catalogCacheOwnerUserId = owner;
                    _catalogResponseCache = null;
                }
                cachedResponse = _catalogResponseCache;
            }
        }
        else
        {
            // Without an identity nothing is cached, and any earlier cache is discarded.
            lock (_catalogCacheGate)
            {
                _catalogCacheOwnerUserId = null;
                _catalogResponseCache = null;
            }
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, "games");
        var nonce = AddProofRequest(request);
        // An ETag that fails to parse is simply not sent, which forces a full 200 response.
        if (cachedResponse is not null && EntityTagHeaderValue.TryParse(cachedResponse.ETag, out var etag))
            request.Headers.IfNoneMatch.Add(etag);
        var requestStarted = _timeProvider.GetTimestamp();
        using var response = await SendAsync(request, "games", ct).ConfigureAwait(false);
        await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, ct).ConfigureAwait(false);
        // On 304 the cached bytes are verified against the new response's proof and this request's
        // nonce, so a stale proof cannot be replayed.
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            if (cachedResponse is null)
                throw new InvalidDataException("Önceki doğrulanmış katalog olmadan 304 yanıtı alınamaz.");
            VerifyResponse(response, cachedResponse.Json, "games", owner, nonce, authRevision, requestStarted);
            return changedOnly ? null : Parse<LauncherCatalog>(cachedResponse.Json, "games", response);
        }
        // Access-denied statuses were already handled by the guard; any other non-success status
        // throws here.
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        VerifyResponse(response, json, "games", owner, nonce, authRevision, requestStarted);
        var result = Parse<LauncherCatalog>(json, "games", response);
        _logger?.Info($"Katalog doğrulandı endpoint=games stage=ready games={result?.Games.Count ?? 0} metadata_trust={MetadataTrust}");
        if (result is not null && hasIdentity)
        {
            // Without a server ETag, the quoted lowercase SHA-256 hex of the body is used, e.g.
            // "\"" + 64 hex chars + "\"".
            var etagText = response.Headers.ETag is { Tag.Length: > 0 } serverEtag
                ? serverEtag.ToString()
                : $"\"{Convert.ToHexString(SHA256.HashData(json)).ToLowerInvariant()}\"";
            // The body was already verified and parsed, but an unchanged ETag yields null and
            // leaves the cache as it is.
            if (changedOnly && cachedResponse?.ETag == etagText)
                return null;
            lock (_catalogCacheGate)
            {
                // Stores only if the cache still belongs to the owner captured at the start.
                if (string.Equals(_catalogCacheOwnerUserId, owner, StringComparison.Ordinal))
                    _catalogResponseCache = new CatalogResponseCache(etagText, json);
            }
        }
        return result;
    }

    /// <summary>
    /// 200 yanıtında doğrulamadan geçen katalog önbelleğe alınır. 304 yanıtı
    /// önbellekteki 200 gövdesini yeni bir istek üzerinden yeniden doğrular.
    /// Eksik ETag için yanıt gövdesinin SHA-256 özeti kullanılır; opak
    /// sunucu ETag değeri gövde bütünlüğü yerine kabul edilmez.
    /// </summary>
    private sealed record CatalogResponseCache(string ETag, byte[] Json);

    /// <summary>
    /// Rejects a payload whose root is not an object with a games array instead of showing it as an
    /// empty catalog, then normalizes and rejects blank or duplicate GameIds; e.g. ids "a","a" give
    /// one distinct id against a count of two and throw.
    /// </summary>
    private static LauncherCatalog? DeserializeCatalog(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("games", out var gamesProperty) ||
            gamesProperty.ValueKind != JsonValueKind.Array)
            throw new JsonException("Katalog yanıtında games dizisi bulunamadı; boş katalog olarak gösterilmedi.");
        var catalog = JsonSerializer.Deserialize<LauncherCatalog>(json, JsonOptions);
        if (catalog is not null) CatalogMetadataNormalizer.Normalize(catalog);
        if (catalog is not null &&
            (catalog.Games.Any(g => string.IsNullOrWhiteSpace(g.GameId)) ||
             catalog.Games.Select(g => g.GameId).Distinct(StringComparer.Ordinal).Count() != catalog.Games.Count))
            throw new JsonException("Katalog oyun kimlikleri tekil değil; geçerli cache korunur.");
        return catalog;
    }

    /// <summary>
    /// A blank id returns null without any request; other ids are URI-escaped into the path.
    /// </summary>
    public Task<GameDefinition?> GetGameDefinitionAsync(string gameId, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(gameId) ? Task.FromResult<GameDefinition?>(null) : GetAsync<GameDefinition>($"games/{Uri.EscapeDataString(gameId)}", ct);

    private async Task<T?> GetAsync<T>(string relativePath, CancellationToken ct) where T : class
    {
        var owner = _httpFactory.LastKnownUserId;
        var authRevision = _httpFactory.AuthenticationRevision;
        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath);
        var nonce = AddProofRequest(request);
        // Detail requests bypass caching entirely, unlike the catalog path.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        var requestStarted = _timeProvider.GetTimestamp();
        using var response = await SendAsync(request, "games/detail", ct).ConfigureAwait(false);
        await ProtectedResponseGuard.ThrowIfAccessDeniedAsync(response, ct).ConfigureAwait(false);
        // A 404 maps to GameNotFoundException only for game definitions.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && typeof(T) == typeof(GameDefinition))
            throw new GameNotFoundException();
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The full relative path, e.g. "games/abc", is the route given to the proof verifier,
        // while logs use the fixed label "games/detail".
        VerifyResponse(response, json, relativePath, owner, nonce, authRevision, requestStarted);
        var parsed = Parse<T>(json, "games/detail", response);
        if (parsed is LauncherCatalog parsedCatalog)
            CatalogMetadataNormalizer.Normalize(parsedCatalog);
        else if (parsed is GameDefinition definition)
        {
            CatalogMetadataNormalizer.Normalize(definition);
            // The escaped GameId in the body must rebuild the requested path exactly; asking for
            // games/x and getting GameId "y" throws.
            if (relativePath != $"games/{Uri.EscapeDataString(definition.GameId)}")
                throw new JsonException("Oyun yanıtının kimliği istekle eşleşmiyor.");
        }
        return parsed;
    }

    private static string AddProofRequest(HttpRequestMessage request)
    {
        // 16 random bytes give a 32-character uppercase hex nonce, unique per request.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        request.Headers.Add("X-EVVETEC-Catalog-Protocol", "1");
        request.Headers.Add("X-EVVETEC-Catalog-Nonce", nonce);
        return nonce;
    }

    private void VerifyResponse(HttpResponseMessage response, byte[] json, string route, string? owner,
        string nonce, long authRevision, long requestStarted)
    {
        // A session change during the request is checked before any proof handling.
        if (_httpFactory.AuthenticationRevision != authRevision ||
            _httpFactory.LastKnownUserId != owner)
            throw new InvalidDataException("Katalog isteği sırasında oturum değişti; yanıt etkinleştirilmedi.");
        lock (_catalogCacheGate)
        {
            // A present proof header must occur exactly once and pass the verifier for this body,
            // route, owner, nonce and time; a CryptographicException from these steps becomes a
            // CatalogProofException carrying the verification step when one is available.
            if (response.Headers.TryGetValues("X-EVVETEC-Catalog-Proof", out var values))
            {
                try
                {
                    var headerValues = values.ToArray();
                    if (headerValues.Length != 1)
                        throw new CatalogProofValidationException("HEADER_COUNT");
                    _proofVerifier.VerifyForRequest(headerValues[0], json, route,
                        owner ?? "", nonce, _timeProvider.GetUtcNow(), _timeProvider, requestStarted);
                }
                catch (CryptographicException exception)
                {
                    throw ProofFailure("CATALOG_PROOF_INVALID", response, json, route,
                        (exception as CatalogProofValidationException)?.VerificationStep);
                }
                // Remembering the signed owner arms the downgrade check below.
                _signedOwner = owner ?? "";
                MetadataTrust = "SIGNED_RESPONSE_V1";
                return;
            }
            // With no proof header, strict mode rejects outright; otherwise an owner that has seen
            // a signed response is refused an unsigned one, e.g. user u1 signed once, then
            // unsigned gives CATALOG_PROOF_DOWNGRADE.
            if (_requireSignedResponses)
                throw ProofFailure("CATALOG_PROOF_MISSING", response, json, route);
            if (_signedOwner == (owner ?? ""))
                throw ProofFailure("CATALOG_PROOF_DOWNGRADE", response, json, route);
            MetadataTrust = "AUTHENTICATED_LEGACY_RESPONSE";
        }
    }

    /// <summary>
    /// Builds and logs the exception but returns it, so each caller writes throw; routes are
    /// collapsed to games or games/detail for logging.
    /// </summary>
    private CatalogProofException ProofFailure(string code, HttpResponseMessage response, byte[] json, string route,
        string? verificationStep = null)
    {
        var endpoint = route == "games" ? "games" : "games/detail";
        var exception = new CatalogProofException(code, (int)response.StatusCode,
            ProtectedResponseGuard.ReadCorrelationId(response),
            verificationStep);
        // Only the body length and its SHA-256 are logged, never the body itself.
        _logger?.Error($"Katalog imzası reddedildi {ResponseSummary(endpoint, response)} stage={exception.Stage} reason_code={code} verify_step={exception.VerificationStep ?? "UNAVAILABLE"} bytes={json.Length} body_sha256={Convert.ToHexString(SHA256.HashData(json))}");
        return exception;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string endpoint, CancellationToken ct)
    {
        try
        {
            var response = await _httpFactory.Client.SendAsync(request, ct).ConfigureAwait(false);
            // Declared length comes from Content-Length and is UNKNOWN when absent.
            _logger?.Info($"Katalog yanıtı {ResponseSummary(endpoint, response)} declared_bytes={response.Content.Headers.ContentLength?.ToString() ?? "UNKNOWN"}");
            return response;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            _logger?.Warning($"Katalog isteği başarısız endpoint={endpoint} stage=transport exception={exception.GetType().Name}");
            throw;
        }
    }

    private T? Parse<T>(byte[] json, string endpoint, HttpResponseMessage response) where T : class
    {
        try
        {
            // Catalogs go through DeserializeCatalog for its structure and id checks; other types
            // deserialize directly.
            return typeof(T) == typeof(LauncherCatalog) ? DeserializeCatalog(json) as T :
                JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            // The JSON path is logged only if it is at most 160 characters of letters, digits and
            // $._[]; otherwise UNAVAILABLE.
            var path = exception.Path is { Length: <= 160 } value &&
                       value.All(c => char.IsAsciiLetterOrDigit(c) || "$._[]".Contains(c))
                ? value
                : "UNAVAILABLE";
            _logger?.Error($"Katalog ayrıştırılamadı {ResponseSummary(endpoint, response)} bytes={json.Length} " +
                $"body_sha256={Convert.ToHexString(SHA256.HashData(json))} stage=deserialize exception=JsonException " +
                $"json_path={path} line={exception.LineNumber} byte_position={exception.BytePositionInLine}");
            throw;
        }
    }

    /// <summary>
    /// Correlation id (at most 128 of letters, digits, -_.) and media type (at most 80 of letters,
    /// digits, /.+-) are logged only when they fit these limits, otherwise NONE or UNKNOWN.
    /// </summary>
    private static string ResponseSummary(string endpoint, HttpResponseMessage response)
    {
        var requestId = ProtectedResponseGuard.ReadCorrelationId(response);
        var requestIdText = requestId is { Length: <= 128 } &&
                            requestId.All(c => char.IsAsciiLetterOrDigit(c) || "-_.".Contains(c))
            ? requestId
            : "NONE";
        var mediaType = response.Content.Headers.ContentType?.MediaType;
        var mediaTypeText = mediaType is { Length: <= 80 } &&
                            mediaType.All(c => char.IsAsciiLetterOrDigit(c) || "/.+-".Contains(c))
            ? mediaType
            : "UNKNOWN";
        return $"endpoint={endpoint} http_status={(int)response.StatusCode} content_type={mediaTypeText} " +
            $"correlation_id={requestIdText}";
    }
}

/// <summary>
/// Thrown by GetAsync for a 404 on a game definition; it derives from IOException.
/// </summary>
public sealed class GameNotFoundException : IOException
{
    public GameNotFoundException() : base("Bu oyun EVVETEC kataloğunda bulunamadı.")
    {
    }
}
