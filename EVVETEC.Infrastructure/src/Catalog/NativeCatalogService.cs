/*
 * Downloads signed native-v1 catalog and release documents, checks them against the configured
 * catalog pins, and turns the catalog into launcher game entries and per-game installation
 * definitions. LoadCatalogWithExtrasAsync is the central path: it gets verified catalog bytes,
 * validates release and game rows, works out each game's availability state, then lays live
 * metrics and bootstrap data over the result. GetGameDefinitionForReleaseAsync builds on that
 * result and merges it into a signed definition when it can, or into a catalog-only one when it
 * can't. Cached catalog and metrics bytes, the status ETag and the last platform status are
 * instance state shared across these calls.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Branding;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Catalog;

/// <summary>
/// Native-v1 katalog/sürüm okuyucu. Katalog ve sürüm belgeleri imzalı zarf
/// doğrulamasından geçtikten sonra tüketilir.
/// </summary>
public sealed class NativeCatalogService : ICatalogService
{
    /// <summary>
    /// Supplies the HttpClient and an authentication revision number; cached bytes are reused only
    /// while that revision is unchanged.
    /// </summary>
    private readonly EvvetecHttpClientFactory _http;
    private readonly NativeClientOptions _options;
    /// <summary>
    /// Fallback source of a signed installation definition that takes only the game ID; it is tried
    /// last, after the two richer delegates.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<GameDefinition?>>? _installationMetadata;
    /// <summary>
    /// Takes the verified catalog bytes along with the game ID. Its presence is also a precondition
    /// for reusing recent catalog bytes in LoadCatalogWithExtrasAsync.
    /// </summary>
    private readonly Func<string, byte[], CancellationToken, Task<GameDefinition>>? _installationMetadataWithCatalog;
    /// <summary>
    /// Highest-priority metadata delegate; it also receives the release ID chosen in
    /// GetGameDefinitionForReleaseAsync, which may be null.
    /// </summary>
    private readonly Func<string, byte[], string?, CancellationToken, Task<GameDefinition>>? _installationMetadataForRelease;
    /// <summary>
    /// Last freshly downloaded catalog envelope, written on every successful catalog fetch,
    /// including the catalog fetch made while loading a release document.
    /// </summary>
    private byte[]? _recentCatalogBytes;
    private DateTimeOffset _recentCatalogAt;
    /// <summary>
    /// Starts at -1 as the "nothing stored yet" marker; the reuse check also requires the byte
    /// array itself to be non-null.
    /// </summary>
    private long _recentCatalogAuthRevision = -1;
    /// <summary>
    /// Raw community-metrics response, reused for 20 seconds per authentication revision by
    /// OverlayLiveCommunityMetricsAsync.
    /// </summary>
    private byte[]? _cachedMetricsBytes;
    private DateTimeOffset _cachedMetricsAt;
    private long _cachedMetricsAuthRevision = -1;
    /// <summary>
    /// ETag of the last parsed status response, sent back as If-None-Match; it is only updated
    /// after a body parses successfully.
    /// </summary>
    private string? _statusEtag;
    /// <summary>
    /// Written both by GetPlatformStatusAsync and by the bootstrap fallback in
    /// OverlayLiveCommunityMetricsAsync, so either path can supply the last known status.
    /// </summary>
    private NativePlatformStatusSnapshot? _lastPlatformStatus;

    /// <summary>
    /// Any of the three metadata delegates may be left null; when all are null,
    /// GetGameDefinitionForReleaseAsync always builds catalog-only definitions.
    /// </summary>
    public NativeCatalogService(
        EvvetecHttpClientFactory api,
        NativeClientOptions options,
        Func<string, CancellationToken, Task<GameDefinition?>>? installationMetadata = null,
        Func<string, byte[], CancellationToken, Task<GameDefinition>>? installationMetadataWithCatalog = null,
        Func<string, byte[], string?, CancellationToken, Task<GameDefinition>>? installationMetadataForRelease = null)
    {
        _http = api;
        _options = options;
        _installationMetadata = installationMetadata;
        _installationMetadataWithCatalog = installationMetadataWithCatalog;
        _installationMetadataForRelease = installationMetadataForRelease;
    }

    // Son başarılı platform durumu (henüz okunmadıysa null).
    public NativePlatformStatusSnapshot? LastPlatformStatus => _lastPlatformStatus;

    /// <summary>
    /// Public entry that discards the raw bytes and returns only the verified document element.
    /// </summary>
    public async Task<JsonElement> DocumentAsync(string kind, string? id = null, CancellationToken ct = default) =>
        (await DocumentWithBytesAsync(kind, id, ct).ConfigureAwait(false)).Document;

    /// <summary>
    /// Accepts only the kinds "catalog" and "release". For a release, the release must first be
    /// located in a freshly fetched catalog so that its signed identity can be compared with the
    /// catalog row. The bytes are returned alongside the document so callers can hand the exact
    /// verified envelope on to the installation-metadata delegates.
    /// </summary>
    private async Task<(JsonElement Document, byte[] Bytes)> DocumentWithBytesAsync(string kind, string? id = null, CancellationToken ct = default)
    {
        // Throws before any network call when the catalog endpoint is not configured.
        _options.RequireCatalogConfiguration();
        // A release ID must parse as a GUID in "D" form, the 36-character hyphenated layout; a
        // null, braced or bare-hex ID is rejected here, so no request is built from it.
        if (kind is not ("catalog" or "release") || (kind == "release" && !Guid.TryParseExact(id, "D", out _)))
            throw new InvalidDataException("Native belge kimliği geçersiz.");
        JsonElement? expectedRelease = null;
        JsonElement? activeCatalog = null;
        if (kind == "release")
        {
            // Goes through DocumentAsync again with kind "catalog", so the catalog is itself
            // downloaded, verified and recorded in the recent-catalog cache before the release is
            // requested.
            var catalogResponse = await DocumentAsync("catalog", null, ct).ConfigureAwait(false);
            activeCatalog = catalogResponse;
            var data = catalogResponse.GetProperty("data");
            var rows = data.GetProperty("releases");
            // The same 5000-row ceiling is enforced on the catalog's release list in
            // LoadCatalogWithExtrasAsync.
            if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 5000) throw new InvalidDataException("Native release listesi geçersiz.");
            var matches = rows.EnumerateArray().Where(value => value.GetProperty("releaseId").GetString() == id).ToArray();
            // Zero matches means the catalog does not list this release; more than one means the
            // catalog has duplicate IDs. Both cases are rejected.
            if (matches.Length != 1) throw new InvalidDataException("Release katalogda tek bir kimlikle bulunmalıdır.");
            expectedRelease = matches[0];
        }
        var relative = kind == "catalog" ? "catalog" : $"releases/{id}";
        // Both documents are requested with schema_version=1; a 503 response is retried by
        // GetWithTransientRetryAsync before the status check below.
        using var response = await GetWithTransientRetryAsync(relative + "?schema_version=1", ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Reads the body with the verifier's own size ceiling, so an oversized body fails before
        // verification.
        var bytes = await NativeHttp.BytesAsync(response, NativeEnvelopeVerifier.MaximumBytes, ct).ConfigureAwait(false);
        // Verification uses the server-aligned clock, not the local one, so local clock skew does
        // not change whether a document is treated as current.
        var verified = NativeEnvelopeVerifier.Verify(bytes.AsMemory(), kind, _options.CatalogPins, ServerClock.UtcNow);
        // Only catalog bytes are cached; release documents are always downloaded again.
        if (kind == "catalog")
        {
            _recentCatalogBytes = bytes;
            _recentCatalogAt = DateTimeOffset.UtcNow;
            _recentCatalogAuthRevision = _http.AuthenticationRevision;
        }
        if (expectedRelease is { } expected)
        {
            // The raw envelope is parsed separately because payloadSha256 is read from the
            // envelope root rather than from the verified element.
            using var doc = JsonDocument.Parse(bytes);
            // Sürüm belgesi, imzalı katalogdaki girdisiyle kimlik ve hash üzerinden
            // eşleştirilir; katalog süresi dolmuşsa reddedilir.
            if (verified.GetProperty("data").GetProperty("releaseId").GetString() != id ||
                verified.GetProperty("data").GetProperty("gameId").GetString() != expected.GetProperty("gameId").GetString() ||
                verified.GetProperty("documentId").GetString() != expected.GetProperty("documentId").GetString() ||
                doc.RootElement.GetProperty("payloadSha256").GetString() != expected.GetProperty("payloadSha256").GetString() ||
                activeCatalog!.Value.GetProperty("expiresAt").GetInt64() <= ServerClock.UtcNow.ToUnixTimeSeconds())
                throw new InvalidDataException("Release katalog imzasının kimlik/hash bağıyla eşleşmiyor.");
        }
        // For a catalog, both items come from the same download, so the bytes handed on later are
        // exactly those that were verified.
        return (verified, bytes);
    }

    /// <summary>
    /// Retries only on 503 Service Unavailable. With four attempts, attempts 0, 1 and 2 that return
    /// 503 are disposed and followed by a 1250 ms wait; the fourth response is returned whatever
    /// its status. That adds at most 3 × 1.25 = 3.75 s of waiting, and cancellation of ct ends the
    /// wait early.
    /// </summary>
    private async Task<HttpResponseMessage> GetWithTransientRetryAsync(string relativeUrl, CancellationToken ct)
    {
        const int maximumAttempts = 4;
        for (var attempt = 0; ; attempt++)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
            // later, through the size-capped NativeHttp.BytesAsync.
            var response = await _http.Client.GetAsync(relativeUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.ServiceUnavailable || attempt >= maximumAttempts - 1)
                return response;

            // The discarded 503 response is disposed before retrying so its connection is
            // released.
            response.Dispose();
            await Task.Delay(1250, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Public catalog reads never reuse recent bytes; only the definition path passes true.
    /// </summary>
    public async Task<LauncherCatalog> GetCatalogAsync(CancellationToken ct = default)
    {
        var (catalog, _, _) = await LoadCatalogWithExtrasAsync(ct, false).ConfigureAwait(false);
        return catalog;
    }

    /// <summary>
    /// Builds the full catalog and, per game ID, the extra editorial data that only definitions
    /// use. The verified catalog bytes are returned too, for the metadata delegates. Any row that
    /// breaks a validation rule throws InvalidDataException and aborts the whole load rather than
    /// dropping that row.
    /// </summary>
    private async Task<(LauncherCatalog Catalog, Dictionary<string, RichExtras> Extras, byte[]? CatalogBytes)> LoadCatalogWithExtrasAsync(
        CancellationToken ct, bool allowRecentCatalogReuse)
    {
        // Game IDs already accepted; it is used both to reject duplicate games and to check
        // afterwards that every release points at a listed game.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        JsonElement root;
        byte[]? catalogBytes;
        // Reuse needs all of the following: the caller allows it, the catalog-taking delegate
        // exists, delivery is configured, bytes are cached under the current authentication
        // revision, and they are less than 25 seconds old. For example, bytes stored 10 s ago
        // under the same revision are re-verified here instead of being downloaded again.
        if (allowRecentCatalogReuse && _installationMetadataWithCatalog is not null && _options.IsDeliveryConfigured &&
            _recentCatalogBytes is { } recent && _recentCatalogAuthRevision == _http.AuthenticationRevision &&
            DateTimeOffset.UtcNow - _recentCatalogAt < TimeSpan.FromSeconds(25))
        {
            // Reuse the recently downloaded catalog bytes, verified again,
            // instead of reading the full catalog a second time.
            try
            {
                // Re-verification against the current server time means a catalog that expired
                // within the 25-second window is still rejected.
                root = NativeEnvelopeVerifier.Verify(recent.AsMemory(), "catalog", _options.CatalogPins, ServerClock.UtcNow);
                catalogBytes = recent;
            }
            catch (InvalidDataException)
            {
                (root, catalogBytes) = await DocumentWithBytesAsync("catalog", null, ct).ConfigureAwait(false);
            }
        }
        else
        {
            (root, catalogBytes) = await DocumentWithBytesAsync("catalog", null, ct).ConfigureAwait(false);
        }
        var games = root.GetProperty("data").GetProperty("games");
        var releases = root.GetProperty("data").GetProperty("releases");
        // A release list that is missing its array type, or has more than 5000 rows, rejects the
        // whole catalog.
        if (releases.ValueKind != JsonValueKind.Array || releases.GetArrayLength() > 5000)
            throw new InvalidDataException("Native release listesi geçersiz.");
        var releaseIds = new HashSet<string>(StringComparer.Ordinal);
        var releaseGameIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var release in releases.EnumerateArray())
        {
            var releaseGameId = release.GetProperty("gameId").GetString();
            var releaseId = release.GetProperty("releaseId").GetString();
            // Each release row needs GUID game, release and document IDs, plus a payloadSha256
            // made of exactly 64 lowercase hex characters; uppercase hex fails. A releaseId seen
            // twice also fails, through the HashSet Add.
            if (!Guid.TryParseExact(releaseGameId, "D", out _) ||
                !Guid.TryParseExact(releaseId, "D", out _) ||
                !Guid.TryParseExact(release.GetProperty("documentId").GetString(), "D", out _) ||
                !Regex.IsMatch(release.GetProperty("payloadSha256").GetString() ?? "", "^[a-f0-9]{64}$") ||
                !releaseIds.Add(releaseId!))
                throw new InvalidDataException("Native release bağı geçersiz.");
            // Collects which games have at least one release, which later decides the release
            // branch of the availability logic.
            releaseGameIds.Add(releaseGameId!);
        }
        // The games list is checked only after all release rows have passed.
        if (games.ValueKind != JsonValueKind.Array || games.GetArrayLength() > 5000) throw new InvalidDataException("Native katalog sınırı geçersiz.");
        var catalogData = root.GetProperty("data");
        // The catalog's version is its signed documentId, and its generation time is the signed
        // issuedAt Unix timestamp in seconds.
        var catalog = new LauncherCatalog
        {
            Version = root.GetProperty("documentId").GetString(),
            GeneratedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issuedAt").GetInt64()),
            Announcements = ParseAnnouncements(catalogData),
            SponsorCampaigns = ParseSponsorCampaigns(catalogData, null)
        };

        var extras = new Dictionary<string, RichExtras>(StringComparer.Ordinal);
        foreach (var game in games.EnumerateArray())
        {
            var gameId = game.GetProperty("gameId").GetString();
            var name = game.GetProperty("name").GetString();
            var slug = game.GetProperty("slug").GetString();
            // A game is rejected for a non-GUID or repeated gameId, a blank name or one over 255
            // characters, or a slug that isn't lowercase words joined by single hyphens. For
            // example, "my-game-2" passes, while "My-Game" and "a--b" throw.
            if (!Guid.TryParseExact(gameId, "D", out _) || !seen.Add(gameId!) || string.IsNullOrWhiteSpace(name) || name!.Length > 255 ||
                slug is null || !Regex.IsMatch(slug, "^[a-z0-9]+(?:-[a-z0-9]+)*$"))
                throw new InvalidDataException("Oyun kimliği geçersiz.");
            // Every entry starts as not downloadable and coming soon; only the branches below can
            // upgrade it.
            var entry = new GameCatalogEntry
            {
                GameId = gameId!,
                Slug = slug,
                DisplayName = name,
                // Fail closed until a signed row proves availability.
                ClientPatchState = CatalogPatchState.UnsafeDownload,
                Description = Text(game, "description", 20000),
                SteamAppId = ReadSteamAppId(game),
                EpicCatalogItemId = OptionalText(game, "epicCatalogItemId", 80),
                EpicAppName = OptionalText(game, "epicAppName", 80),
                GogProductId = OptionalText(game, "gogProductId", 40),
                DownloadAvailable = false,
                AvailabilityStatus = "COMING_SOON",
                AvailabilityLabel = "Hazırlanıyor",
                AvailabilityReason = "Bu oyunun Türkçe yaması hazırlanıyor, yayımlandığında buradan kurabilirsiniz."
            };
            // The store label follows a fixed precedence: the first store with an ID wins, and
            // MANUAL applies when none of the three store IDs is present.
            entry.Store = entry.SteamAppId is not null ? "STEAM"
                : !string.IsNullOrWhiteSpace(entry.EpicCatalogItemId) || !string.IsNullOrWhiteSpace(entry.EpicAppName) ? "EPIC"
                : !string.IsNullOrWhiteSpace(entry.GogProductId) ? "GOG" : "MANUAL";
            entry.ForumUrl = OptionalText(game, "forumUrl", 300);
            // The forum link must be an absolute https URL on one of two fixed hosts, with the
            // default port and no user info; anything else rejects the whole catalog.
            if (entry.ForumUrl is not null &&
                (!Uri.TryCreate(entry.ForumUrl, UriKind.Absolute, out var forum) || forum.Scheme != "https" ||
                 forum.Host is not ("forum.example" or "www.forum.example") || !forum.IsDefaultPort || !string.IsNullOrEmpty(forum.UserInfo)))
                throw new InvalidDataException("Forum bağlantısı geçersiz.");
            // An explicit forumThreadId wins even when it is unusable. For example, a string "42",
            // a zero or a negative number gives null without falling back to the URL; only a
            // missing property falls back to parsing the forum URL.
            entry.ForumThreadId = game.TryGetProperty("forumThreadId", out var thread)
                ? thread.ValueKind == JsonValueKind.Number && thread.TryGetInt32(out var parsedThread) && parsedThread > 0 ? parsedThread : null
                : ParseForumThreadId(entry.ForumUrl);
            // The game's own ID becomes the default campaign game ID, so per-game sponsor rows
            // without a placement become detail-page sponsors.
            entry.SponsorCampaigns = ParseSponsorCampaigns(game, gameId);
            entry.Variants = ParseVariants(game);
            // Presentation is optional; when it is absent, the patch name, tags and artwork keep
            // the entry's defaults.
            if (game.TryGetProperty("presentation", out var presentation) && presentation.ValueKind == JsonValueKind.Object)
            {
                entry.PatchName = Text(presentation, "patch_name", 160);
                entry.Tags = ReadTags(presentation);
                (entry.CatalogCoverUrl, entry.CatalogCoverSha256) = Artwork(presentation, "cover");
                (entry.CoverImageUrl, entry.CoverImageSha256) = Artwork(presentation, "poster");
            }

            if (game.TryGetProperty("runtime", out var runtime) && runtime.ValueKind == JsonValueKind.Object)
            {
                var runtimePatchVersion = OptionalText(runtime, "patchVersion", 64);
                // A blank runtime patchVersion is ignored, so it does not overwrite the entry's
                // existing value.
                if (runtimePatchVersion is { Length: > 0 })
                    entry.PatchVersion = runtimePatchVersion;
                entry.SupportedGameVersions = StringList(runtime, "supportedGameVersions", 64, 80);
            }

            var lastPublishedAt = ParseTimestamp(OptionalText(game, "lastPublishedAt", 64));
            // Top-level order and timestamps fill Discovery only where it is still null. A
            // discovery block applied after them can overwrite them: with top-level catalogOrderId
            // 7 and discovery catalogOrderId 9, the entry keeps 7 while Discovery ends up with 9.
            if (TryLong(game, "catalogOrderId", out var parsedOrder) && parsedOrder > 0)
            {
                entry.CatalogOrderId = parsedOrder;
                entry.Discovery.CatalogOrderId ??= parsedOrder;
            }
            // createdAt is read only when addedAt is missing or null.
            var addedAt = ParseTimestamp(OptionalText(game, "addedAt", 64) ?? OptionalText(game, "createdAt", 64));
            if (addedAt is not null)
            {
                entry.AddedAt = addedAt;
                entry.Discovery.AddedAt ??= addedAt;
                entry.Discovery.FirstPublishedAt ??= addedAt;
            }
            if (game.TryGetProperty("discovery", out var disc) && disc.ValueKind == JsonValueKind.Object)
            {
                ApplyDiscovery(entry.Discovery, disc);
                // Values from the discovery block fill the entry only where the top-level fields
                // left gaps.
                entry.CatalogOrderId ??= entry.Discovery.CatalogOrderId;
                entry.AddedAt ??= entry.Discovery.AddedAt ?? entry.Discovery.FirstPublishedAt;
            }
            // The top-level lastPublishedAt is a fallback only; an explicit discovery
            // latestPatchPublishedAt takes precedence.
            if (lastPublishedAt is not null) entry.Discovery.LatestPatchPublishedAt ??= lastPublishedAt;
            var parsedExtras = ParseExtras(game, lastPublishedAt);
            extras[gameId!] = parsedExtras;
            // Holds true, false, or null when the field is missing or not a boolean; the three
            // states drive different branches below.
            bool? declaredDl = game.TryGetProperty("downloadAvailable", out var declared)
                && declared.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? declared.GetBoolean()
                    : null;
            var availabilityStatus = OptionalText(game, "availabilityStatus", 64)?.Trim();
            var availabilityLabel = OptionalText(game, "availabilityLabel", 120)?.Trim();
            var availabilityReason = OptionalText(game, "availabilityReason", 600)?.Trim();
            // Test mode is set by any of three signals: a test flag or test channel on the game, a
            // patch release row marked as test, or the exact label "Test Modu" compared without
            // regard to case.
            bool isTestMode = HasTruthyTestFlag(game) || parsedExtras.HasTestModeRelease ||
                              (!string.IsNullOrWhiteSpace(availabilityLabel) && availabilityLabel.Equals("Test Modu", StringComparison.OrdinalIgnoreCase));
            entry.IsTestMode = isTestMode;
            if (isTestMode) entry.ReleaseChannel = ReleaseChannel.Qa;

            // Backend bakım/disabled kararı her zaman release kaydından
            // önce gelir: bakım oyunu test modu olsa bile indirilemez görünmelidir.
            if (declaredDl == false || availabilityStatus is not null &&
                (availabilityStatus.Equals("MAINTENANCE", StringComparison.OrdinalIgnoreCase) ||
                 availabilityStatus.Equals("PATCH_DISABLED", StringComparison.OrdinalIgnoreCase)))
            {
                entry.DownloadAvailable = false;
                entry.IsAccessible = true;
                entry.ClientPatchState = CatalogPatchState.UnsafeDownload;
                // The upstream status is kept in upper case; MAINTENANCE is used only when no
                // status was sent.
                entry.AvailabilityStatus = !string.IsNullOrWhiteSpace(availabilityStatus) ? availabilityStatus!.ToUpperInvariant() : "MAINTENANCE";
                entry.AvailabilityLabel = !string.IsNullOrWhiteSpace(availabilityLabel) ? availabilityLabel! :
                    entry.AvailabilityStatus == "PATCH_DISABLED" ? "Geçici Kapalı" : "Bakımda";
                entry.AvailabilityReason = !string.IsNullOrWhiteSpace(availabilityReason)
                    ? availabilityReason! : "Bu Türkçe yama şu anda güncelleniyor, kısa süre içinde tekrar açılacaktır.";
            }
            else if (releaseGameIds.Contains(gameId!))
            {
                if (_options.IsDeliveryConfigured)
                {
                    entry.DownloadAvailable = true;
                    entry.IsAccessible = true;
                    entry.ClientPatchState = CatalogPatchState.Ready;
                    var upstreamStatus = availabilityStatus?.ToUpperInvariant();
                    // Only four upstream statuses pass through. Any other value, for example
                    // "published" or "BETA", becomes TEST_MODE for test games and PUBLISHED
                    // otherwise.
                    entry.AvailabilityStatus = upstreamStatus is "AVAILABLE" or "TEST_MODE" or "REVIEW_PENDING" or "TESTING"
                        ? upstreamStatus! : isTestMode ? "TEST_MODE" : "PUBLISHED";
                    entry.AvailabilityLabel = !string.IsNullOrWhiteSpace(availabilityLabel)
                        ? availabilityLabel! : isTestMode ? "Test Modu" : "Yayında";
                    entry.AvailabilityReason = !string.IsNullOrWhiteSpace(availabilityReason)
                        ? availabilityReason! : isTestMode
                        ? "Test modu yayını — oyun klasörünü seçerek test yaması kurulumunu doğrudan deneyebilirsiniz."
                        : "Oyun klasörü seçildiğinde Türkçe yamayı tek tıkla kurabilirsiniz.";
                }
                else
                {
                    // Without delivery configuration, DownloadAvailable stays false from the
                    // initial values and the state is marked unchecked rather than ready.
                    entry.ClientPatchState = CatalogPatchState.Unchecked;
                    entry.AvailabilityStatus = isTestMode ? "TEST_MODE" : "PUBLISHED_ACCESS_PENDING";
                    entry.AvailabilityLabel = !string.IsNullOrWhiteSpace(availabilityLabel) ? availabilityLabel! : isTestMode ? "Test Modu" : "Yayında";
                    entry.AvailabilityReason = "Oyun klasörü seçildiğinde Türkçe yamayı tek tıkla kurabilirsiniz.";
                }
            }
            else if (isTestMode)
            {
                // A true declared flag wins. When the flag is absent, the game is downloadable
                // only if delivery is configured and at least one variant carries a valid release
                // ID. The false case was already taken by the maintenance branch.
                entry.DownloadAvailable = declaredDl ?? (_options.IsDeliveryConfigured &&
                                                         entry.Variants.Any(v => !string.IsNullOrWhiteSpace(v.ReleaseId)));
                entry.IsAccessible = true;
                entry.ClientPatchState = entry.DownloadAvailable ? CatalogPatchState.Ready : CatalogPatchState.UnsafeDownload;
                entry.AvailabilityStatus = !string.IsNullOrWhiteSpace(availabilityStatus) ? availabilityStatus!.ToUpperInvariant() : "TEST_MODE";
                entry.AvailabilityLabel = !string.IsNullOrWhiteSpace(availabilityLabel) ? availabilityLabel! : "Test Modu";
                entry.AvailabilityReason = !string.IsNullOrWhiteSpace(availabilityReason)
                    ? availabilityReason!
                    : "Bu oyun Test Modu kapsamında görünüyor.";
            }
            // A game that matches no branch is still listed, with the coming-soon defaults.
            catalog.Games.Add(entry);
        }
        // Every release must belong to a game listed in the catalog.
        if (releaseGameIds.Any(id => !seen.Contains(id)))
            throw new InvalidDataException("Release katalogda olmayan oyuna bağlı.");
        // Live metrics are applied after all catalog rules, so a live downloadAvailable=false can
        // still disable a game that the catalog marked ready.
        await OverlayLiveCommunityMetricsAsync(catalog, ct).ConfigureAwait(false);
        return (catalog, extras, catalogBytes);
    }

    public Task<GameDefinition?> GetGameDefinitionAsync(string gameId, CancellationToken ct = default) =>
        GetGameDefinitionForReleaseAsync(gameId, null, ct);

    /// <summary>
    /// Returns null when the game isn't in the catalog. Otherwise a signed definition is merged
    /// with catalog presentation when possible, or a catalog-only definition is built. This path
    /// allows recent catalog reuse, so calls made shortly after a catalog load may skip the
    /// download.
    /// </summary>
    public async Task<GameDefinition?> GetGameDefinitionForReleaseAsync(
        string gameId,
        string? preferredReleaseId,
        CancellationToken ct = default)
    {
        var (catalog, extras, catalogBytes) = await LoadCatalogWithExtrasAsync(ct, true).ConfigureAwait(false);
        // SingleOrDefault cannot see duplicates here, because the load rejects repeated game IDs.
        var match = catalog.Games.SingleOrDefault(g => g.GameId == gameId);
        if (match is null) return null;
        extras.TryGetValue(gameId, out var rich);

        // When the caller names a specific release of this game, that exact
        // variant is selected; otherwise the primary (or first) variant.
        var selectedVariant = !string.IsNullOrWhiteSpace(preferredReleaseId)
            ? match.Variants.FirstOrDefault(v =>
                string.Equals(v.ReleaseId, preferredReleaseId, StringComparison.OrdinalIgnoreCase))
            : null;
        // The fallback covers both an unmatched requested release and no request at all: the
        // primary variant is taken, then the first. With no variants, both stay null.
        selectedVariant ??= match.Variants.FirstOrDefault(v => v.IsPrimary) ?? match.Variants.FirstOrDefault();
        // The requested ID is kept even when no variant matched it. For example, asking for a
        // release absent from the variants selects the primary variant's key while
        // SelectedReleaseId still reports the requested ID.
        var effectiveReleaseId = !string.IsNullOrWhiteSpace(preferredReleaseId) ? preferredReleaseId : selectedVariant?.ReleaseId;

        // Puts the game's own campaigns first, then appends catalog-level detail-page campaigns
        // that have no game or that name this game by ID or slug, case-insensitively. A campaign
        // whose Id is already present is not added twice.
        List<SponsorCampaignDefinition> SponsorCampaignsForGame()
        {
            var campaigns = new List<SponsorCampaignDefinition>();
            foreach (var campaign in match.SponsorCampaigns)
                campaigns.Add(campaign);
            foreach (var campaign in catalog.SponsorCampaigns.Where(s => s.Placement == SponsorPlacement.GameDetailSponsor &&
                         (string.IsNullOrEmpty(s.GameId) || string.Equals(s.GameId, match.GameId, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(s.GameId, match.Slug, StringComparison.OrdinalIgnoreCase))))
            {
                if (campaigns.All(existing => !string.Equals(existing.Id, campaign.Id, StringComparison.Ordinal)))
                    campaigns.Add(campaign);
            }
            return campaigns;
        }

        // Signed metadata is tried only when a delegate exists, package pins are configured, and
        // the catalog state allows installation: a test game not under maintenance, or one of six
        // published or testing statuses. COMING_SOON, MAINTENANCE and PATCH_DISABLED games go
        // straight to the catalog-only definition.
        bool canReadSignedMetadata =
            (_installationMetadataForRelease is not null || _installationMetadataWithCatalog is not null || _installationMetadata is not null) &&
            _options.PackagePins.Count > 0 &&
            ((match.IsTestMode && match.AvailabilityStatus is not ("MAINTENANCE" or "PATCH_DISABLED")) ||
             match.AvailabilityStatus is "PUBLISHED" or "AVAILABLE" or "PUBLISHED_ACCESS_PENDING" or "TEST_MODE" or "REVIEW_PENDING" or "TESTING");
        if (canReadSignedMetadata)
        {
            GameDefinition? signed = null;
            try
            {
                // Delegate priority is release-aware first, then catalog-aware, then plain.
                // catalogBytes is always set here, because both load paths assign it.
                signed = _installationMetadataForRelease is not null
                    ? await _installationMetadataForRelease(gameId, catalogBytes!, effectiveReleaseId, ct).ConfigureAwait(false)
                    : _installationMetadataWithCatalog is not null
                        ? await _installationMetadataWithCatalog(gameId, catalogBytes!, ct).ConfigureAwait(false)
                        : await _installationMetadata!(gameId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A missing or invalid signed manifest falls back to the catalog-only definition.
                signed = null;
            }

            if (signed is not null)
            {
                // This identity check sits outside the try, so a mismatch is thrown to the caller
                // instead of falling back to the catalog-only definition.
                if (signed.GameId != gameId || signed.Slug != match.Slug)
                    throw new InvalidDataException("Katalog ile kurulum üst verisi eşleşmiyor.");
                // Catalog presentation and availability metadata override the runtime payload.
                signed.DisplayName = match.DisplayName;
                // The signed payload keeps its own runtime fields, such as its patch releases;
                // only presentation, availability, variants, sponsors and discovery are replaced
                // from the catalog entry.
                signed.Description = match.Description;
                signed.PatchName = match.PatchName;
                signed.Tags = match.Tags;
                signed.CatalogCoverUrl = match.CatalogCoverUrl;
                signed.CatalogCoverSha256 = match.CatalogCoverSha256;
                signed.CoverImageUrl = match.CoverImageUrl;
                signed.CoverImageSha256 = match.CoverImageSha256;
                signed.ForumUrl = match.ForumUrl;
                signed.ForumThreadId = match.ForumThreadId;
                signed.DownloadAvailable = match.DownloadAvailable;
                signed.AvailabilityStatus = match.AvailabilityStatus;
                signed.AvailabilityLabel = match.AvailabilityLabel;
                signed.AvailabilityReason = match.AvailabilityReason;
                signed.IsTestMode = match.IsTestMode;
                signed.ReleaseChannel = match.ReleaseChannel;
                signed.Variants = match.Variants.ToList();
                signed.SelectedVariantKey = selectedVariant?.VariantKey;
                // The signed SelectedReleaseId survives only when neither a requested ID nor a
                // variant release ID is available.
                signed.SelectedReleaseId = effectiveReleaseId ?? signed.SelectedReleaseId;
                signed.SponsorCampaigns = SponsorCampaignsForGame();
                signed.Discovery = match.Discovery;
                // Historical editorial releases are merged only when the signed definition already
                // has patch releases; otherwise ApplyExtras builds the release list.
                ApplyExtras(signed, rich, signed.PatchReleases.Count > 0);
                // With delivery configured, statuses outside the four pass-through values are
                // shown as PUBLISHED. For example, PUBLISHED_ACCESS_PENDING would be shown as
                // PUBLISHED.
                if (_options.IsDeliveryConfigured)
                {
                    signed.PublishStatus = GamePublishStatus.Published;
                    signed.AvailabilityStatus = match.AvailabilityStatus is "AVAILABLE" or "TEST_MODE" or "REVIEW_PENDING" or "TESTING"
                        ? match.AvailabilityStatus : "PUBLISHED";
                }
                return signed;
            }
        }

        // Catalog-only path, used when signed metadata is not allowed, not available, or failed to
        // load.
        var def = new GameDefinition
        {
            GameId = match.GameId,
            Slug = match.Slug,
            DisplayName = match.DisplayName,
            Description = string.IsNullOrWhiteSpace(match.Description)
                ? "Oyun klasörü seçildiğinde Türkçe yamayı tek tıkla kurabilirsiniz."
                : match.Description,
            PatchName = match.PatchName,
            PatchVersion = !string.IsNullOrWhiteSpace(selectedVariant?.PatchVersion)
                ? selectedVariant.PatchVersion
                : (string.IsNullOrWhiteSpace(match.PatchVersion) ? "1.0.0" : match.PatchVersion),
            SupportedGameVersions = match.SupportedGameVersions,
            Tags = match.Tags,
            Variants = match.Variants.ToList(),
            SelectedVariantKey = selectedVariant?.VariantKey,
            SelectedReleaseId = effectiveReleaseId,
            PublishStatus = (match.DownloadAvailable || match.IsTestMode) && _options.IsDeliveryConfigured
                ? GamePublishStatus.Published
                : GamePublishStatus.ComingSoon,
            CatalogCoverUrl = match.CatalogCoverUrl,
            CatalogCoverSha256 = match.CatalogCoverSha256,
            CoverImageUrl = match.CoverImageUrl,
            CoverImageSha256 = match.CoverImageSha256,
            ForumUrl = match.ForumUrl,
            ForumThreadId = match.ForumThreadId,
            DownloadAvailable = match.DownloadAvailable,
            AvailabilityStatus = match.AvailabilityStatus,
            AvailabilityLabel = match.AvailabilityLabel,
            AvailabilityReason = match.AvailabilityReason,
            IsTestMode = match.IsTestMode,
            ReleaseChannel = match.ReleaseChannel,
            SponsorCampaigns = SponsorCampaignsForGame(),
            Discovery = match.Discovery,
            StoreDefinitions = BuildStoreDefinitions(match)
        };
        // Passing false means historical merging is skipped, and ApplyExtras may build the release
        // list from editorial rows.
        ApplyExtras(def, rich, false);
        return def;
    }

    // Platform durumu ve duyuruları; ETag ile 304 yanıtında son durum kullanılır.
    // Hiçbir hata istemciyi durdurmaz: son bilinen _lastPlatformStatus döndürülür.
    public async Task<NativePlatformStatusSnapshot?> GetPlatformStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // A 4-second limit linked to the caller's token, so either one cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            using var request = new HttpRequestMessage(HttpMethod.Get, "status?schema_version=1");
            // A stored ETag that no longer parses is dropped from this request rather than causing
            // an error.
            if (!string.IsNullOrWhiteSpace(_statusEtag) && EntityTagHeaderValue.TryParse(_statusEtag!, out var ifNoneMatch))
                request.Headers.IfNoneMatch.Add(ifNoneMatch);
            using var response = await _http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // A 304 is useful only with a cached snapshot; without one, the 304 falls through to
            // the non-success check and null is returned.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified && _lastPlatformStatus is not null)
                return _lastPlatformStatus;
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return _lastPlatformStatus; // status surface not deployed yet — fail open
            if (!response.IsSuccessStatusCode)
                return _lastPlatformStatus;
            // The body is capped at 128 KiB and parsed with a maximum depth of 16.
            var bytes = await NativeHttp.BytesAsync(response, 128 * 1024, timeout.Token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 16 });
            // Accepts either an envelope with a data object or the status object at the root.
            var data = document.RootElement.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object
                ? dataElement
                : document.RootElement;
            var snapshot = ParsePlatformStatus(data);
            // The ETag is stored only after parsing succeeds, so a body that failed to parse is
            // never revalidated against.
            if (response.Headers.ETag is { Tag.Length: > 0 } etag)
                _statusEtag = etag.ToString();
            _lastPlatformStatus = snapshot;
            return snapshot;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException or KeyNotFoundException)
        {
            // Cancellation by the caller is also swallowed here, returning the last snapshot
            // instead of throwing.
            return _lastPlatformStatus;
        }
    }

    /// <summary>
    /// Missing fields get defaults: operational unless explicitly false, maintenance off, built-in
    /// title and message, and 60 seconds. A non-string title, message or version field throws
    /// InvalidDataException from OptionalText.
    /// </summary>
    public static NativePlatformStatusSnapshot ParsePlatformStatus(JsonElement root)
    {
        // Only a literal JSON false marks the platform as not operational; a string "false" or a
        // number leaves it operational.
        var operational = !root.TryGetProperty("operational", out var operationalElement) || operationalElement.ValueKind != JsonValueKind.False;
        var maintenanceEnabled = false;
        var maintenanceTitle = "Planlı Bakım Çalışması";
        var maintenanceMessage = "EVVETEC sunucusunda kısa süreli bakım çalışması yapılıyor. Kurulu oyunlarınızı başlatabilir veya mevcut Türkçe yamayı kaldırabilirsiniz.";
        var retryAfter = 60;
        if (root.TryGetProperty("maintenance", out var maintenance) && maintenance.ValueKind == JsonValueKind.Object)
        {
            if (maintenance.TryGetProperty("enabled", out var enabledElement) && enabledElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                maintenanceEnabled = enabledElement.GetBoolean();
            var maintenanceTitleText = OptionalText(maintenance, "title", 180)?.Trim();
            if (!string.IsNullOrWhiteSpace(maintenanceTitleText))
                maintenanceTitle = maintenanceTitleText!;
            var maintenanceMessageText = OptionalText(maintenance, "message", 600)?.Trim();
            if (!string.IsNullOrWhiteSpace(maintenanceMessageText))
                maintenanceMessage = maintenanceMessageText!;
            // A positive retry value is clamped to 5..3600 seconds; zero or negative keeps 60. For
            // example, 2 becomes 5, and 5,000,000,000 is clamped by TryInt to int.MaxValue and
            // then here to 3600.
            if (TryInt(maintenance, "retryAfterSeconds", out var retry) && retry > 0)
                retryAfter = Math.Clamp(retry, 5, 3600);
        }
        // The two flags mirror each other. For example, operational=false with no maintenance
        // object gives Operational false and MaintenanceEnabled true, shown with the default
        // title.
        return new NativePlatformStatusSnapshot
        {
            Operational = operational && !maintenanceEnabled,
            MaintenanceEnabled = maintenanceEnabled || !operational,
            MaintenanceTitle = maintenanceTitle,
            MaintenanceMessage = maintenanceMessage,
            RetryAfterSeconds = retryAfter,
            MinimumClientVersion = OptionalText(root, "minimumClientVersion", 40)?.Trim() ?? string.Empty,
            RecommendedClientVersion = OptionalText(root, "recommendedClientVersion", 40)?.Trim() ?? string.Empty,
            Announcements = ParseAnnouncements(root)
        };
    }

    // Live community metrics are cached briefly per authentication revision;
    // when announcements, sponsors or status are still missing, the bootstrap
    // snapshot is read as well. Failures keep the existing catalog values.
    private async Task OverlayLiveCommunityMetricsAsync(LauncherCatalog catalog, CancellationToken ct)
    {
        try
        {
            byte[]? bytes = null;
            var cachedMetrics = _cachedMetricsBytes;
            // Reuse needs cached bytes under the same authentication revision and an age under 20
            // seconds.
            if (cachedMetrics is not null && _cachedMetricsAuthRevision == _http.AuthenticationRevision &&
                DateTimeOffset.UtcNow - _cachedMetricsAt < TimeSpan.FromSeconds(20))
            {
                bytes = cachedMetrics;
            }
            else
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                using var response = await _http.Client.GetAsync("community-metrics?schema_version=1",
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                // A non-success response leaves bytes null and keeps the previous cache, so no
                // overlay happens in this phase.
                if (response.IsSuccessStatusCode)
                {
                    bytes = await NativeHttp.BytesAsync(response, 256 * 1024, timeout.Token).ConfigureAwait(false);
                    _cachedMetricsBytes = bytes;
                    _cachedMetricsAt = DateTimeOffset.UtcNow;
                    _cachedMetricsAuthRevision = _http.AuthenticationRevision;
                }
            }
            if (bytes is not null)
            {
                using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 16 });
                ApplyLiveOverlayRoot(catalog, document.RootElement);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException or KeyNotFoundException)
        {
        }
        // This check runs after the metrics overlay, so announcements or sponsors supplied by the
        // metrics response can make the bootstrap call unnecessary.
        if (catalog.Announcements.Count == 0 || catalog.SponsorCampaigns.Count == 0 || _lastPlatformStatus is null)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                using var response = await _http.Client.GetAsync("bootstrap?schema_version=1",
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
                // Returning here ends the whole overlay; the catalog keeps the values it has so
                // far.
                if (!response.IsSuccessStatusCode)
                    return;
                var bytes = await NativeHttp.BytesAsync(response, 256 * 1024, timeout.Token).ConfigureAwait(false);
                using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 16 });
                var data = document.RootElement.TryGetProperty("data", out var dataElement) &&
                    dataElement.ValueKind == JsonValueKind.Object ? dataElement : document.RootElement;
                // The bootstrap status replaces _lastPlatformStatus without touching _statusEtag.
                if (data.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Object)
                    _lastPlatformStatus = ParsePlatformStatus(status);
                ApplyLiveOverlayRoot(catalog, data);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or OperationCanceledException or KeyNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Merges in this order: announcements by ID, then announcements embedded under status, then
    /// sponsors, then per-game metrics. A later announcement with the same ID replaces an earlier
    /// one in place, keeping its position.
    /// </summary>
    private static void ApplyLiveOverlayRoot(LauncherCatalog catalog, JsonElement root)
    {
        foreach (var live in ParseAnnouncements(root))
        {
            var collisionIndex = catalog.Announcements.FindIndex(existing => string.Equals(existing.Id, live.Id, StringComparison.Ordinal));
            if (collisionIndex >= 0) catalog.Announcements[collisionIndex] = live; else catalog.Announcements.Add(live);
        }
        // Also honor announcements embedded in the status document.
        if (root.TryGetProperty("status", out var embeddedStatus) && embeddedStatus.ValueKind == JsonValueKind.Object)
            foreach (var live in ParseAnnouncements(embeddedStatus))
            {
                var collisionIndex = catalog.Announcements.FindIndex(existing => string.Equals(existing.Id, live.Id, StringComparison.Ordinal));
                if (collisionIndex >= 0) catalog.Announcements[collisionIndex] = live; else catalog.Announcements.Add(live);
            }
        // Catalog sponsors are never replaced; a live campaign is added only when its Id is new.
        foreach (var live in ParseSponsorCampaigns(root, null))
        {
            if (catalog.SponsorCampaigns.All(existing => !string.Equals(existing.Id, live.Id, StringComparison.Ordinal)))
                catalog.SponsorCampaigns.Add(live);
            // The same campaign also belongs to its game's own list.
            if (!string.IsNullOrWhiteSpace(live.GameId))
            {
                // A campaign's GameId may hold either the game GUID or its slug; both are compared
                // case-insensitively.
                var game = catalog.Games.FirstOrDefault(g => string.Equals(g.GameId, live.GameId, StringComparison.OrdinalIgnoreCase) ||
                                                            string.Equals(g.Slug, live.GameId, StringComparison.OrdinalIgnoreCase));
                if (game is not null && game.SponsorCampaigns.All(existing => !string.Equals(existing.Id, live.Id, StringComparison.Ordinal)))
                    game.SponsorCampaigns.Add(live);
            }
        }

        // Metrics are keyed by the exact gameId string as a JSON property name.
        if (root.TryGetProperty("games", out var metrics) && metrics.ValueKind == JsonValueKind.Object)
        {
            foreach (var game in catalog.Games)
            {
                if (!metrics.TryGetProperty(game.GameId, out var metric) || metric.ValueKind != JsonValueKind.Object)
                    continue;
                ApplyDiscovery(game.Discovery, metric);
                // Only a live false changes availability; a live true never turns on a download
                // the catalog did not allow.
                if (metric.TryGetProperty("downloadAvailable", out var downloadAvailable) &&
                    downloadAvailable.ValueKind == JsonValueKind.False)
                {
                    // A live downloadAvailable=false disables the game's download state.
                    game.DownloadAvailable = false;
                    game.ClientPatchState = CatalogPatchState.UnsafeDownload;
                    game.AvailabilityStatus = OptionalText(metric, "availabilityStatus", 64)?.Trim().ToUpperInvariant() ?? "MAINTENANCE";
                    game.AvailabilityLabel = OptionalText(metric, "availabilityLabel", 120)?.Trim() ?? "Bakımda";
                    game.AvailabilityReason = OptionalText(metric, "availabilityReason", 600)?.Trim()
                        ?? "Bu Türkçe yama şu anda güncelleniyor, kısa süre içinde tekrar açılacaktır.";
                }
            }
        }
    }

    /// <summary>
    /// Native-v1 duyuru dizisini ({announcements:[...]}) duyuru modellerine ayrıştırır;
    /// eski alan adları (body/startAt/endAt) da okunur. En fazla 20 duyuru alınır.
    /// </summary>
    public static List<NativeAnnouncementDefinition> ParseAnnouncements(JsonElement container)
    {
        // Stops at the first non-object row, not just skipping it, and never returns more than 20
        // entries. A wrongly typed text field throws InvalidDataException through OptionalText.
        const int maximumAnnouncements = 20;
        var rowNumber = 0;
        var result = new List<NativeAnnouncementDefinition>();
        if (!container.TryGetProperty("announcements", out var rows) || rows.ValueKind != JsonValueKind.Array) return result;
        foreach (var value in rows.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object) break;
            if (result.Count >= maximumAnnouncements) break;
            // The row number counts every object row, including ones skipped for being empty. So
            // an ID-less third row gets "ann-3" even when the second row was skipped.
            rowNumber++;
            var id = ReadFlexibleId(value, "id", 80);
            var title = OptionalText(value, "title", 180)?.Trim() ?? string.Empty;
            var message = OptionalText(value, "message", 600)?.Trim() ?? OptionalText(value, "body", 600)?.Trim() ?? string.Empty;
            // Rows with neither a title nor a message are skipped; a row with only a message gets
            // the default title.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message)) continue;
            id = string.IsNullOrWhiteSpace(id) ? $"ann-{rowNumber}" : id;
            var actionUrl = (OptionalText(value, "targetUrl", 400)?.Trim() ?? OptionalText(value, "actionUrl", 400)?.Trim());
            // A link that the branding URL check rejects is dropped, while the announcement itself
            // is kept.
            if (!string.IsNullOrEmpty(actionUrl) && !EvvetecBranding.IsAllowedUrl(actionUrl)) actionUrl = null;
            var targetGameId = ReadFlexibleId(value, "targetGameId", 64) ?? ReadFlexibleId(value, "gameId", 64);
            // Any display mode other than "marquee", in any case, becomes "static"; scroll speed
            // defaults to "normal" unless it is "slow" or "fast".
            var displayMode = OptionalText(value, "displayMode", 24)?.Trim().ToLowerInvariant() == "marquee" ? "marquee" : "static";
            var speed = OptionalText(value, "scrollSpeed", 24)?.Trim().ToLowerInvariant();
            var scrollSpeed = speed is "slow" or "fast" ? speed! : "normal";
            var badge = OptionalText(value, "badge", 40)?.Trim();
            result.Add(new NativeAnnouncementDefinition
            {
                Id = id!, Title = string.IsNullOrWhiteSpace(title) ? "EVVETEC Duyuru" : title, Message = message,
                Severity = OptionalText(value, "severity", 24)?.Trim() ?? "info",
                ActionLabel = OptionalText(value, "actionLabel", 60)?.Trim(),
                TargetGameId = targetGameId,
                TargetUrl = actionUrl,
                StartsAt = ParseTimestamp(OptionalText(value, "startsAt", 64) ?? OptionalText(value, "startAt", 64)),
                EndsAt = ParseTimestamp(OptionalText(value, "endsAt", 64) ?? OptionalText(value, "endAt", 64)),
                Enabled = !value.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.False,
                DisplayMode = displayMode,
                ScrollSpeed = scrollSpeed,
                Badge = badge
            });
        }
        return result;
    }

    /// <summary>Native-v1 "sponsorCampaigns"/eski "sponsors" dizisi → katalog kampanya modeli.
    /// Hedef bağlantısı https olmayan kampanyalar atlanır; yerleşim belirtilmemişse oyun kimliğine göre seçilir.
    /// </summary>
    public static List<SponsorCampaignDefinition> ParseSponsorCampaigns(JsonElement container, string? defaultGameId)
    {
        // Accepts rows only from an array, stops at the first non-object row, and keeps at most 20
        // campaigns. The legacy "sponsors" array is read only when "sponsorCampaigns" is missing
        // or not an array.
        const int maximumSponsorCampaigns = 20;
        var result = new List<SponsorCampaignDefinition>();
        if (!container.TryGetProperty("sponsorCampaigns", out var rows) || rows.ValueKind != JsonValueKind.Array)
            if (!container.TryGetProperty("sponsors", out rows) || rows.ValueKind != JsonValueKind.Array) return result;
        var rowNumber = 0;
        foreach (var value in rows.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.Object) break;
            if (result.Count >= maximumSponsorCampaigns) break;
            rowNumber++;
            var name = OptionalText(value, "sponsorName", 120)?.Trim() ?? OptionalText(value, "name", 120)?.Trim() ?? string.Empty;
            var title = OptionalText(value, "title", 180)?.Trim() ?? name;
            var targetUrl = OptionalText(value, "targetUrl", 400)?.Trim() ?? string.Empty;
            // The title falls back to the sponsor name, so a row is skipped only when both are
            // blank.
            if (string.IsNullOrWhiteSpace(title)) continue;
            // An empty target URL is allowed; a non-empty one must be an absolute https URL,
            // otherwise the row is skipped.
            if (!string.IsNullOrEmpty(targetUrl) && (!Uri.TryCreate(targetUrl, UriKind.Absolute, out var targetUri) || !string.Equals(targetUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))) continue;
            var gameId = ReadFlexibleId(value, "gameId", 80) ?? defaultGameId;
            var placementText = OptionalText(value, "placement", 40)?.Trim().ToUpperInvariant();
            // An explicit placement wins. Otherwise a campaign that has a game ID, including the
            // caller's default, becomes a detail-page sponsor, and one without becomes a catalog
            // banner.
            var placement = placementText switch
            {
                "HOME_HERO_SECONDARY" => SponsorPlacement.HomeHeroSecondary,
                "CATALOG_BANNER" => SponsorPlacement.CatalogBanner,
                "GAME_DETAIL_SPONSOR" => SponsorPlacement.GameDetailSponsor,
                _ => string.IsNullOrWhiteSpace(gameId) ? SponsorPlacement.CatalogBanner : SponsorPlacement.GameDetailSponsor
            };
            result.Add(new SponsorCampaignDefinition
            {
                // Avoid duplicate IDs when multiple legacy rows share one game/sponsor.
                Id = ReadFlexibleId(value, "id", 80) ?? ReadFlexibleId(value, "campaignId", 80) ?? $"sp-{rowNumber}",
                SponsorName = string.IsNullOrWhiteSpace(name) ? title : name, Title = title,
                ShortText = OptionalText(value, "shortText", 400)?.Trim() ?? OptionalText(value, "description", 400)?.Trim() ?? string.Empty,
                CtaText = OptionalText(value, "ctaText", 60)?.Trim() ?? "İncele",
                ImageAsset = OptionalText(value, "imageAsset", 500)?.Trim() ?? OptionalText(value, "imageUrl", 500)?.Trim(),
                TargetUrl = targetUrl, Placement = placement,
                StartAt = ParseTimestamp(OptionalText(value, "startAt", 64) ?? OptionalText(value, "startsAt", 64)),
                EndAt = ParseTimestamp(value.TryGetProperty("endAt", out _) ? OptionalText(value, "endAt", 64) : OptionalText(value, "endsAt", 64)),
                Enabled = !value.TryGetProperty("enabled", out var enabled) || enabled.ValueKind != JsonValueKind.False,
                Priority = TryInt(value, "priority", out var priority) ? priority : 0,
                GameId = gameId
            });
        }
        return result;
    }


    // Store-specific release variants of a game, at most 24, unique by variant key.
    public static List<GameReleaseVariantDefinition> ParseVariants(JsonElement game)
    {
        // Rows are read until the first non-object row, up to 24. A blank or repeated variant key
        // skips the row; keys are compared case-insensitively, so "PC" and "pc" clash.
        var result = new List<GameReleaseVariantDefinition>();
        if (!game.TryGetProperty("variants", out var rows) || rows.ValueKind != JsonValueKind.Array) return result;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) break;
            if (result.Count >= 24) break;
            var key = OptionalText(row, "variantKey", 64)?.Trim();
            if (string.IsNullOrWhiteSpace(key) || !seen.Add(key!)) continue;
            var label = OptionalText(row, "label", 160)?.Trim() ?? key!;
            // The storefront is lower-cased, and a missing value gets the literal default shown.
            var storefront = OptionalText(row, "storefront", 32)?.Trim().ToLowerInvariant() ?? "steam";
            var targetBuildId = ReadFlexibleId(row, "targetBuildId", 64);
            var version = OptionalText(row, "patchVersion", 64)?.Trim() ?? "1.0.0";
            var releaseId = OptionalText(row, "releaseId", 64)?.Trim();
            // A release ID that isn't a "D"-format GUID is dropped, so the variant stays listed
            // but cannot mark the game downloadable in the test-mode branch.
            if (!string.IsNullOrWhiteSpace(releaseId) && !Guid.TryParseExact(releaseId, "D", out _)) releaseId = null;
            // Only a JSON true marks a variant as primary; several variants may be primary at
            // once.
            var primary = row.TryGetProperty("isPrimary", out var primaryProperty) && primaryProperty.ValueKind == JsonValueKind.True;
            result.Add(new GameReleaseVariantDefinition
            {
                VariantKey = key!, Label = label, Storefront = storefront,
                TargetBuildId = targetBuildId, PatchVersion = version,
                ReleaseId = releaseId, IsPrimary = primary
            });
        }
        // Promote the first variant when none is marked primary.
        if (result.Count > 0 && result.All(v => !v.IsPrimary)) result[0].IsPrimary = true;
        return result;
    }

    /// <summary>
    /// Returns null for a missing or null value, for non-string non-number kinds, and for blank
    /// strings. Strings are trimmed and cut to maxLength. Whole numbers must be positive: -3 or 0
    /// gives null, 42 gives "42".
    /// </summary>
    private static string? ReadFlexibleId(JsonElement obj, string name, int maxLength)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString()?.Trim();
            return string.IsNullOrEmpty(text) ? null : text.Length > maxLength ? text[..maxLength] : text;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var n))
            {
                return n <= 0 ? null : n.ToString(CultureInfo.InvariantCulture);
            }
            // RawText already contains the exact JSON number token; never round
            // trip through Double, which can silently corrupt large/fractional identifiers.
            var raw = value.GetRawText().Trim();
            // Non-integer or out-of-range numbers keep their exact JSON text: 12.5 gives "12.5".
            // Text longer than maxLength gives null instead of being cut.
            return raw.Length > maxLength ? null : raw;
        }
        return null;
    }

    /// <summary>
    /// Copies editorial fields onto the definition, then shapes its patch release list in one of
    /// three ways: merging history into an existing list, building the list from editorial rows, or
    /// adding a single live row.
    /// </summary>
    private static void ApplyExtras(GameDefinition target, RichExtras? extras, bool mergeHistoricalReleases)
    {
        if (extras is null) return;
        target.GameplayVideoUrl = extras.GameplayVideoUrl;
        target.ReleaseNotesMarkdown = extras.ReleaseNotesMarkdown;
        target.LastPublishedAt = extras.LastPublishedAt;
        target.FeedbackEnabled = extras.FeedbackEnabled;
        target.FeedbackUrl = extras.FeedbackUrl;
        // A blank button text falls back to the default label.
        target.FeedbackButtonText = string.IsNullOrWhiteSpace(extras.FeedbackButtonText) ? "Geri Bildirim" : extras.FeedbackButtonText;
        target.Supporters = extras.Supporters;
        if (mergeHistoricalReleases && target.PatchReleases.Count > 0)
        {
            // The first existing patch release gets the notes of the editorial row whose version
            // matches the definition's version, compared case-insensitively; without one, the
            // general release notes are used.
            var narrative = extras.EditorialReleases.FirstOrDefault(r =>
                string.Equals(r.PatchVersion, target.PatchVersion, StringComparison.OrdinalIgnoreCase))?.ReleaseNotesMarkdown
                ?? extras.ReleaseNotesMarkdown;
            target.PatchReleases[0].ReleaseNotesMarkdown = narrative;
            foreach (var historical in extras.EditorialReleases)
            {
                // Other editorial versions are appended as inactive, non-default history rows, but
                // only when they have notes of their own.
                if (!string.Equals(historical.PatchVersion, target.PatchVersion, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(historical.ReleaseNotesMarkdown))
                    target.PatchReleases.Add(new GamePatchReleaseDefinition
                    {
                        PatchVersion = historical.PatchVersion,
                        ReleaseNotesMarkdown = historical.ReleaseNotesMarkdown,
                        SupportedGameVersions = historical.SupportedGameVersions,
                        IsActive = false,
                        IsDefault = false
                    });
            }
        }
        else if (target.PatchReleases.Count == 0)
        {
            if (extras.EditorialReleases.Count > 0)
            {
                // The default row is the one marked IsDefault, or the first row when none is
                // marked. For example, with rows 1.2 and 1.1 where only 1.1 is marked default, 1.1
                // becomes active and default; if several are marked, each of them does.
                var hasDefaultEdition = extras.EditorialReleases.Any(r => r.IsDefault);
                for (var index = 0; index < extras.EditorialReleases.Count; index++)
                {
                    var edition = extras.EditorialReleases[index];
                    var primary = edition.IsDefault || (!hasDefaultEdition && index == 0);
                    target.PatchReleases.Add(new GamePatchReleaseDefinition
                    {
                        PatchVersion = edition.PatchVersion,
                        ReleaseNotesMarkdown = edition.ReleaseNotesMarkdown ?? (primary ? extras.ReleaseNotesMarkdown : null),
                        SupportedGameVersions = edition.SupportedGameVersions.Count > 0
                            ? edition.SupportedGameVersions.ToList()
                            : target.SupportedGameVersions.ToList(),
                        IsActive = primary,
                        IsDefault = primary
                    });
                }
            }
            else if (target.DownloadAvailable || target.IsTestMode)
            {
                // Single live release row built from the current patch version.
                target.PatchReleases.Add(new GamePatchReleaseDefinition
                {
                    PatchVersion = target.PatchVersion,
                    ReleaseNotesMarkdown = extras.ReleaseNotesMarkdown,
                    SupportedGameVersions = target.SupportedGameVersions.ToList(),
                    IsActive = true,
                    IsDefault = true
                });
            }
        }
    }

    /// <summary>
    /// Collects editorial data that is stored per game during the catalog load and applied later to
    /// definitions. Text fields with the wrong type or length throw InvalidDataException through
    /// OptionalText.
    /// </summary>
    private static RichExtras ParseExtras(JsonElement game, DateTimeOffset? publishedAt)
    {
        var gameplayVideoUrl = OptionalText(game, "gameplayVideoUrl", 500);
        var releaseNotesMarkdown = OptionalText(game, "releaseNotesMarkdown", 100000);
        var feedbackEnabled = false;
        string? feedbackUrl = null;
        string? feedbackButtonText = null;
        if (game.TryGetProperty("feedback", out var feedback) && feedback.ValueKind == JsonValueKind.Object)
        {
            // Feedback counts as enabled only when "enabled" is a JSON boolean set to true.
            feedbackEnabled = feedback.TryGetProperty("enabled", out var feedbackFlag) &&
                              (feedbackFlag.ValueKind is JsonValueKind.True or JsonValueKind.False) &&
                              feedbackFlag.GetBoolean();
            feedbackUrl = OptionalText(feedback, "url", 500);
            feedbackButtonText = OptionalText(feedback, "buttonText", 80);
        }

        var supporters = new List<SupporterDefinition>();
        if (game.TryGetProperty("supporters", out var supporterRows) && supporterRows.ValueKind == JsonValueKind.Array)
        {
            var order = 0;
            foreach (var row in supporterRows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) break;
                if (supporterRows.GetArrayLength() > 200) break;
                var displayName = OptionalText(row, "displayName", 120);
                // Supporters without a display name are skipped and do not advance the running
                // order.
                if (string.IsNullOrWhiteSpace(displayName)) continue;
                var role = OptionalText(row, "roleOrTier", 120);
                // The role falls back from roleOrTier to role, then to tier unless the tier is
                // "SUPPORTER", and finally to the default label.
                if (string.IsNullOrWhiteSpace(role)) role = OptionalText(row, "role", 120);
                if (string.IsNullOrWhiteSpace(role))
                {
                    var tier = OptionalText(row, "tier", 64);
                    role = !string.IsNullOrWhiteSpace(tier) && !string.Equals(tier, "SUPPORTER", StringComparison.OrdinalIgnoreCase) ? tier : "Destekçi";
                }
                int? forumUserId = row.TryGetProperty("forumUserId", out var userIdValue) && userIdValue.ValueKind == JsonValueKind.Number &&
                                   userIdValue.TryGetInt32(out var parsedUserId) && parsedUserId > 0
                    ? parsedUserId
                    : null;
                var profileUrl = OptionalText(row, "forumProfileUrl", 300) ?? OptionalText(row, "profileUrl", 300);
                // Without an integer displayOrder, the position among accepted supporters is used:
                // 0, 1, 2 and so on.
                var displayOrder = row.TryGetProperty("displayOrder", out var orderValue) && orderValue.ValueKind == JsonValueKind.Number &&
                                   orderValue.TryGetInt32(out var parsedOrder)
                    ? parsedOrder
                    : order;
                // Only a JSON false hides or disables a supporter; a missing or non-boolean value
                // keeps it visible and enabled.
                var supporterEnabled = !row.TryGetProperty("enabled", out var enabledValue) || enabledValue.ValueKind != JsonValueKind.False;
                var displayPublicly = !row.TryGetProperty("displayPublicly", out var publicValue) || publicValue.ValueKind != JsonValueKind.False;
                supporters.Add(new SupporterDefinition
                {
                    DisplayName = displayName!,
                    ForumUserId = forumUserId,
                    RoleOrTier = role!,
                    ForumProfileUrl = profileUrl,
                    DisplayOrder = displayOrder,
                    Enabled = supporterEnabled,
                    DisplayPublicly = displayPublicly
                });
                order++;
            }
        }

        var editorialReleases = new List<GamePatchReleaseDefinition>();
        var hasTestModeRelease = false;
        if (game.TryGetProperty("patchReleases", out var releaseRows) && releaseRows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in releaseRows.EnumerateArray())
            {
                // Unlike supporters, a non-object release row is skipped and reading continues.
                if (row.ValueKind != JsonValueKind.Object) continue;
                // The test flag is checked before the version check, so a test-flagged row without
                // a version still puts the game in test mode.
                if (HasTruthyTestFlag(row)) hasTestModeRelease = true;
                var patchVersion = OptionalText(row, "patchVersion", 64);
                if (string.IsNullOrWhiteSpace(patchVersion)) continue;
                editorialReleases.Add(new GamePatchReleaseDefinition
                {
                    PatchVersion = patchVersion!,
                    ReleaseNotesMarkdown = OptionalText(row, "releaseNotesMarkdown", 100000),
                    SupportedGameVersions = StringList(row, "supportedGameVersions", 64, 80),
                    IsDefault = row.TryGetProperty("isDefault", out var isDefault) && isDefault.ValueKind == JsonValueKind.True,
                    IsActive = false
                });
                // At most 32 editorial releases are kept.
                if (editorialReleases.Count >= 32) break;
            }
        }

        return new RichExtras(gameplayVideoUrl, releaseNotesMarkdown, publishedAt, feedbackEnabled, feedbackUrl, feedbackButtonText,
            supporters, editorialReleases, hasTestModeRelease);
    }

    /// <summary>
    /// Internal carrier between ParseExtras and ApplyExtras; HasTestModeRelease is read during the
    /// catalog load to decide test mode.
    /// </summary>
    private sealed record RichExtras(string? GameplayVideoUrl, string? ReleaseNotesMarkdown, DateTimeOffset? LastPublishedAt,
        bool FeedbackEnabled, string? FeedbackUrl, string? FeedbackButtonText,
        List<SupporterDefinition> Supporters, List<GamePatchReleaseDefinition> EditorialReleases,
        bool HasTestModeRelease);

    /// <summary>Native-v1 discovery bloğunu ortak alanlara işler; yalnız mevcut, doğru tipli
    /// ve geçerli aralıktaki değerler kabul edilir, bilinmeyen alanlar yok sayılır.</summary>
    private static void ApplyDiscovery(GameDiscoveryMetadata target, JsonElement disc)
    {
        // Each field is written only when present with the right type and range, so missing values
        // keep what the catalog set earlier. Negative counts are ignored, while pin order and
        // manual priority accept any integer.
        if (TryInt(disc, "uniqueInstallCount", out var uniq) && uniq >= 0) target.UniqueInstallCount = uniq;
        if (TryInt(disc, "totalInstallOperations", out var total) && total >= 0)
        {
            // The total install count mirrors the total install operations value.
            target.TotalInstallOperations = total;
            target.TotalInstallCount = total;
        }
        if (TryInt(disc, "forumViewCount", out var views) && views >= 0) target.ForumViewCount = views;
        if (TryInt(disc, "forumReplyCount", out var replies) && replies >= 0)
        {
            target.ForumReplyCount = replies;
            target.ForumActivityKnown = true;
        }
        var mode = OptionalText(disc, "forumMetricOverrideType", 40);
        if (mode is { Length: > 0 }) target.ForumMetricMode = mode;
        if (TryInt(disc, "forumMetricCustomValue", out var custom) && custom >= 0) target.ForumCustomCount = custom;
        var metricText = OptionalText(disc, "forumMetricText", 120);
        if (metricText is not null) target.ForumMetricText = metricText;
        if (disc.TryGetProperty("pinned", out var pinned) && pinned.ValueKind is JsonValueKind.True or JsonValueKind.False)
            target.Pinned = pinned.GetBoolean();
        if (TryInt(disc, "pinOrder", out var pinOrder)) target.PinOrder = pinOrder;
        if (TryInt(disc, "manualPriority", out var priority)) target.ManualPriority = priority;
        if (TryLong(disc, "catalogOrderId", out var order) && order > 0) target.CatalogOrderId = order;
        var addedAt = ParseTimestamp(OptionalText(disc, "addedAt", 64));
        // addedAt fills FirstPublishedAt only when it is empty; an explicit firstPublishedAt below
        // then overrides it.
        if (addedAt is not null) { target.AddedAt = addedAt; target.FirstPublishedAt ??= addedAt; }
        var firstPublishedAt = ParseTimestamp(OptionalText(disc, "firstPublishedAt", 64));
        if (firstPublishedAt is not null) target.FirstPublishedAt = firstPublishedAt;
        var latestPatchAt = ParseTimestamp(OptionalText(disc, "latestPatchPublishedAt", 64));
        if (latestPatchAt is not null) target.LatestPatchPublishedAt = latestPatchAt;
    }
    /// <summary>
    /// Accepts only JSON numbers that fit in a 64-bit integer; fractional numbers fail, and value
    /// is left at 0.
    /// </summary>
    private static bool TryLong(JsonElement obj, string name, out long value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt64(out value);
    }
    /// <summary>
    /// Integers that overflow int32 upward are clamped rather than rejected. For example,
    /// 5,000,000,000 gives int.MaxValue and true, while -5,000,000,000 and 1.5 give false.
    /// </summary>
    private static bool TryInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        if (!obj.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.Number) return false;
        if (prop.TryGetInt32(out value)) return true;
        // Values above int32 are clamped to int.MaxValue instead of being dropped.
        if (prop.TryGetInt64(out var wide) && wide >= int.MinValue)
        {
            value = wide > int.MaxValue ? int.MaxValue : (int)wide;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Lists one enabled entry per store that has an ID. The manual entry is added when there is no
    /// store ID or when the game is downloadable or in test mode; a store-only game that is coming
    /// soon gets no manual entry.
    /// </summary>
    private static List<StoreDefinition> BuildStoreDefinitions(GameCatalogEntry game)
    {
        var stores = new List<StoreDefinition>();
        if (!string.IsNullOrWhiteSpace(game.SteamAppId))
            stores.Add(new StoreDefinition { Provider = StoreProvider.Steam, IsEnabled = true, SteamAppId = game.SteamAppId });
        if (!string.IsNullOrWhiteSpace(game.EpicCatalogItemId) || !string.IsNullOrWhiteSpace(game.EpicAppName))
            stores.Add(new StoreDefinition { Provider = StoreProvider.Epic, IsEnabled = true, EpicCatalogItemId = game.EpicCatalogItemId, EpicAppName = game.EpicAppName });
        if (!string.IsNullOrWhiteSpace(game.GogProductId))
            stores.Add(new StoreDefinition { Provider = StoreProvider.GOG, IsEnabled = true, GogProductId = game.GogProductId });
        if (stores.Count == 0 || game.DownloadAvailable || game.IsTestMode)
            stores.Add(new StoreDefinition { Provider = StoreProvider.Manual, IsEnabled = true });
        return stores;
    }

    /// <summary>
    /// Missing, null, "0" and 0 mean no app ID. Otherwise the ID must be 1 to 10 digits without a
    /// leading zero, given as a string or a number; anything else, including booleans, throws and
    /// rejects the catalog.
    /// </summary>
    private static string? ReadSteamAppId(JsonElement game)
    {
        if (!game.TryGetProperty("steamAppId", out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString()?.Trim();
            if (string.IsNullOrEmpty(text) || text == "0")
                return null;
            if (!Regex.IsMatch(text, "^[1-9][0-9]{0,9}$")) throw new InvalidDataException("Steam AppID geçersiz.");
            return text;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
        {
            if (number == 0) return null;
            // The same range as the string pattern: 1 to 9,999,999,999.
            if (number > 0 && number <= 9_999_999_999) return number.ToString(CultureInfo.InvariantCulture);
            throw new InvalidDataException("Steam AppID geçersiz.");
        }
        throw new InvalidDataException("Steam AppID geçersiz.");
    }

    /// <summary>
    /// Test scope is decided by emitted test flags (isTestMode/testMode/test_mode, as
    /// boolean or "true"/"1") or by a channel/status field naming a test state.
    /// </summary>
    private static bool HasTruthyTestFlag(JsonElement obj)
    {
        // The three flag spellings are checked before any channel field.
        if (ReadBoolLike(obj, "isTestMode") || ReadBoolLike(obj, "testMode") || ReadBoolLike(obj, "test_mode"))
            return true;
        // A trimmed, non-empty string in any of these fields that names one of the six test
        // states, in any case, counts as test mode. For example, status "QA" or publishMode
        // "beta_test".
        string[] channelFields = ["releaseChannel", "release_channel", "channel", "publishMode", "publish_mode", "catalogStatus", "catalog_status", "availabilityStatus", "status"];
        foreach (var field in channelFields)
            if (obj.TryGetProperty(field, out var channelValue) && channelValue.ValueKind == JsonValueKind.String &&
                channelValue.GetString()?.Trim() is { Length: > 0 } channel)
            {
                if (channel.Equals("qa", StringComparison.OrdinalIgnoreCase) ||
                    channel.Equals("testing", StringComparison.OrdinalIgnoreCase) ||
                    channel.Equals("test_mode", StringComparison.OrdinalIgnoreCase) ||
                    channel.Equals("review_pending", StringComparison.OrdinalIgnoreCase) ||
                    channel.Equals("tester", StringComparison.OrdinalIgnoreCase) ||
                    channel.Equals("beta_test", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Only JSON true, or the strings "true", "TRUE", "True" or "1" after trimming, count; for
    /// example, "tRuE" and the number 1 do not.
    /// </summary>
    private static bool ReadBoolLike(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out var value))
            return false;

        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String &&
                value.GetString()?.Trim() is "true" or "TRUE" or "True" or "1");
    }

    /// <summary>
    /// A missing or null field gives an empty list; a field that is neither a string nor an array
    /// throws.
    /// </summary>
    private static List<string> ReadTags(JsonElement presentation)
    {
        if (!presentation.TryGetProperty("tags", out var tags) ||
            tags.ValueKind == JsonValueKind.Null)
        {
            return [];
        }
        // Accept both native array and comma-separated string.
        if (tags.ValueKind == JsonValueKind.String)
        {
            var text = tags.GetString() ?? string.Empty;
            // The raw comma-separated text is limited to 500 characters; empty pieces are dropped
            // and duplicates are removed case-insensitively before the limit of 16 is applied.
            if (text.Length > 500) throw new InvalidDataException("Native sunum alanı geçersiz.");
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(16)
                .ToList();
        }
        if (tags.ValueKind == JsonValueKind.Array)
            return StringList(presentation, "tags", 16, 80).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        throw new InvalidDataException("Native sunum alanı geçersiz.");
    }

    /// <summary>Tarih metni → DateTimeOffset?; boş veya ayrıştırılamayan değerde null.</summary>
    private static DateTimeOffset? ParseTimestamp(string? text) =>
        string.IsNullOrWhiteSpace(text) ||
        !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? null
            : value;

    /// <summary>JSON dizisindeki boş olmayan ve uzunluk sınırına uyan metinleri en fazla maxItems adet okur.</summary>
    private static List<string> StringList(JsonElement obj, string name, int maxItems, int maxLen)
    {
        var list = new List<string>();
        if (!obj.TryGetProperty(name, out var items) || items.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var text = item.GetString();
                if (text is { Length: > 0 } && text.Length <= maxLen)
                    list.Add(text);
            }
            if (list.Count >= maxItems) break;
        }
        return list;
    }

    /// <summary>
    /// Extracts the trailing number from a thread path, with an optional slug before a dot; for
    /// example, a path ending in "/konu/some-title.123/" gives 123. Ten-digit values above
    /// int.MaxValue fail int.TryParse and give null.
    /// </summary>
    private static int? ParseForumThreadId(string? forumUrl)
    {
        if (string.IsNullOrWhiteSpace(forumUrl)) return null;
        var match = Regex.Match(forumUrl, @"^https://(?:www\.)?forum\.example/(?:konu|konular)/(?:[\p{L}\p{N}_.-]+\.)?([1-9][0-9]{0,9})/?$");
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0
            ? id : null;
    }

    /// <summary>
    /// A missing or null field becomes an empty string; a wrongly typed one still throws.
    /// </summary>
    private static string Text(JsonElement value, string name, int maximum)
        => OptionalText(value, name, maximum) ?? string.Empty;

    /// <summary>
    /// Missing or null gives null. A present value must be a string no longer than maximum, or the
    /// whole parse throws InvalidDataException. An empty string is returned as it is, not turned
    /// into null.
    /// </summary>
    private static string? OptionalText(JsonElement value, string name, int maximum)
    {
        if (!value.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null) return null;
        string? result;
        if (property.ValueKind != JsonValueKind.String || (result = property.GetString())?.Length > maximum)
            throw new InvalidDataException("Native sunum alanı geçersiz.");

        return result;
    }

    /// <summary>
    /// Both values absent or empty gives no artwork. Otherwise the URL must be an absolute https
    /// URL on the fixed artwork host with the default port and no user info, query or fragment, and
    /// its path must end in the given hash. The hash must be 64 lowercase hex characters. A hash
    /// given without a URL, or the reverse, throws.
    /// </summary>
    private static (string? Url, string? Sha256) Artwork(JsonElement presentation, string kind)
    {
        var url = OptionalText(presentation, kind + "_url", 1000);
        var sha = OptionalText(presentation, kind + "_sha256", 64);
        if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(sha)) return (null, null);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme != "https" || !parsed.IsDefaultPort ||
            !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment) ||
            parsed.Host != "launcher.evvetec.example" || parsed.AbsolutePath != "/api/native/v1/artwork/" + sha ||
            sha is null || !Regex.IsMatch(sha, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Native görsel kimliği geçersiz.");
        return (url, sha);
    }
}
