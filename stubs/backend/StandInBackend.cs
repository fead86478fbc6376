// Stand-in for the EVVETEC launcher's backend: the native API, the sign-in portal, the package delivery host and
// the image hosts, all on one 127.0.0.1 port in the form `/__host/<host><path>` that `--isolated-ui-test` routes to.
// It answers from its data folder, its fresh keys and what it has been sent; it is not the real service.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EVVETEC.Shared.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace EVVETEC.Stubs.Backend;

public sealed partial class StandInBackend : IAsyncDisposable
{
    public const string DeliveryHost = "launcher.vendor.example";
    const string Scope = "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request";
    const string PortalIssuer = "https://portal.evvetec.example";
    const string Api = "/__host/{host}/api/native/v1/";

    sealed record Grant(string Challenge, string RedirectUri, DateTimeOffset Expires);
    sealed record Token(string Access, string Refresh, string DeviceSpki, DateTimeOffset Expires);
    sealed record Publication(byte[] Catalog, Dictionary<string, byte[]> Releases, DateTimeOffset Issued, DateTimeOffset Expires);

    DataFolder _data;
    readonly RoleKeys _keys = new();
    readonly string _root, _clientId = Guid.NewGuid().ToString("D");
    readonly byte[] _urlSecret = RandomNumberGenerator.GetBytes(32);
    Dictionary<string, PatchPackage> _packages = new(StringComparer.Ordinal);
    readonly List<PatchPackage> _history = new();
    readonly ConcurrentDictionary<string, byte[]> _installations = new(StringComparer.Ordinal);
    readonly List<DateTimeOffset> _publishedExpiries = new();
    readonly ConcurrentDictionary<string, Grant> _codes = new();
    readonly ConcurrentDictionary<string, Token> _access = new(), _refresh = new();
    readonly CancellationTokenSource _stopping = new();
    readonly object _publishLock = new();
    Publication? _publication;
    byte[]? _updateManifest;
    WebApplication _app = null!;
    Task _browser = Task.CompletedTask;

    public StandInState State { get; } = new();
    public int Port { get; private set; }
    public string BootstrapPath { get; private set; } = "";
    public string ExternalLaunchLogPath => Path.Combine(_root, "external-launch.jsonl");

    StandInBackend(DataFolder data)
    {
        _data = data;
        _root = Path.Combine(Path.GetTempPath(), "evvetec-standin-" + Guid.NewGuid().ToString("N"));
        if (data.User is { } user)
        {
            State.XfId = (long?)user["xfId"] ?? State.XfId;
            State.Username = (string?)user["username"] ?? State.Username;
        }
    }

    /// <summary>Prepares the data folder's packages, serves on 127.0.0.1 (a free port when 0) and writes the bootstrap file.</summary>
    public static async Task<StandInBackend> StartAsync(string dataFolder, CancellationToken ct, int port = 0)
    {
        var backend = new StandInBackend(DataFolder.Read(dataFolder));
        await backend.StartCoreAsync(port, ct).ConfigureAwait(false);
        return backend;
    }

    async Task StartCoreAsync(int port, CancellationToken ct)
    {
        Publish(_data);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            if (State.Offline) { context.Abort(); return; }
            // A request body that is not what the route reads is refused as the real service refuses it.
            try { await next(context); }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or CryptographicException
                or InvalidOperationException && !context.Response.HasStarted)
            {
                await Error(400, "INVALID_REQUEST").ExecuteAsync(context);
            }
        });
        MapApi(_app);
        MapPortal(_app);
        MapHosts(_app);
        await _app.StartAsync(ct).ConfigureAwait(false);
        Port = new Uri(_app.Urls.First()).Port;
        WriteBootstrap();
        _browser = FollowSignInPagesAsync(_stopping.Token);
    }

    void WriteBootstrap()
    {
        var steam = Path.Combine(_root, "steam");
        Directory.CreateDirectory(steam);
        if (Directory.Exists(Path.Combine(_data.Folder, "steam")))
            foreach (var file in Directory.GetFiles(Path.Combine(_data.Folder, "steam"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(steam, Path.GetRelativePath(Path.Combine(_data.Folder, "steam"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
        JsonObject Pins(params string[] ids) => new(ids.Select(id => KeyValuePair.Create(id, (JsonNode?)_keys.Pem(id))));
        var native = new JsonObject
        {
            ["schemaVersion"] = 1, ["publicClientId"] = _clientId, ["catalogPins"] = Pins(RoleKeys.Catalog),
            ["deliveryPins"] = Pins(RoleKeys.Delivery), ["packagePins"] = Pins(RoleKeys.Package),
            // Update pins hold mutations until an update check verifies, so they are published only with an update build.
            ["updatePins"] = _data.Update is null ? Pins() : Pins(RoleKeys.Update),
            ["deliveryHosts"] = new JsonArray(DeliveryHost)
        };
        if (_data.Update is not null) native["artifactPins"] = Pins(RoleKeys.Artifact);
        var nativePath = Path.Combine(_root, "native-configuration.json");
        File.WriteAllText(nativePath, native.ToJsonString());
        int oauthPort;
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            oauthPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        BootstrapPath = Path.Combine(_root, "bootstrap.json");
        File.WriteAllText(BootstrapPath, new JsonObject
        {
            ["stateRoot"] = Path.Combine(_root, "state"), ["nativeConfigurationJsonPath"] = nativePath,
            ["externalLaunchLogPath"] = ExternalLaunchLogPath, ["mockServerPort"] = Port, ["oauthLoopbackPort"] = oauthPort,
            ["steamRoot"] = steam
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        try { await _browser.ConfigureAwait(false); } catch (OperationCanceledException) { }
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        _keys.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static IResult Json(JsonNode body, int status = 200) => Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
    static IResult Error(int status, string code) => Json(new JsonObject { ["code"] = code, ["reasonCode"] = code }, status);
    GameEntry? Game(string? id) => _data.Games.FirstOrDefault(g => string.Equals(g.GameId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The bearer's live token, or the answer the API gives without one: 401, or 403 for a banned account.</summary>
    (Token? Token, IResult? Refusal) Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_access.TryGetValue(header[7..], out var token)
            || token.Expires <= DateTimeOffset.UtcNow)
            return (null, Error(401, "SESSION_INVALID"));
        if (State.Banned)
            return (null, Json(new JsonObject { ["isBanned"] = true, ["reasonCode"] = "ACCOUNT_BANNED" }, 403));
        return (token, null);
    }

    /// <summary>
    /// Publishes what <paramref name="data"/> holds: every release it names gets its package and installation document,
    /// made with the keys the stand-in started with; a release already built keeps its own, one no longer named is withdrawn.
    /// </summary>
    void Publish(DataFolder data)
    {
        var packages = new Dictionary<string, PatchPackage>(StringComparer.Ordinal);
        foreach (var release in data.Games.SelectMany(game => game.Variants))
        {
            var package = packages[release.ReleaseId] = _history.FirstOrDefault(built => built.Game.ReleaseId == release.ReleaseId)
                ?? PatchPackage.Build(release, Path.Combine(_root, "packages"), _keys[RoleKeys.Package], RoleKeys.Package);
            if (_installations.ContainsKey(release.ReleaseId)) continue;
            _history.Add(package);
            _installations[release.ReleaseId] = InstallationDocument(package);
        }
        _updateManifest = data.Update is { } update ? SignUpdate(update) : null;
        (_data, _packages, _publication) = (data, packages, null);
    }

    // ── Signed documents ─────────────────────────────────────────────────────────────────────────
    /// <summary>
    /// The catalog and the release documents it names are signed together; a set is reissued once it is two minutes
    /// old, so a release read after its catalog still matches it and still has three minutes to live. A catalog
    /// request first rereads the data folder when its files changed (a folder since deleted leaves what was read).
    /// </summary>
    Publication Current(bool reread = false)
    {
        lock (_publishLock)
        {
            if (reread && DataFolder.StampOf(_data.Folder) is { } stamp && stamp != _data.Stamp) Publish(DataFolder.Read(_data.Folder));
            var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (_publication is { } current && now - current.Issued < TimeSpan.FromMinutes(2)) return current;
            var expires = now.AddSeconds(300);
            var releases = new Dictionary<string, byte[]>();
            var rows = new JsonArray();
            foreach (var package in _packages.Values)
            {
                var documentId = Guid.NewGuid().ToString("D");
                var release = _keys.Envelope("release", RoleKeys.Catalog, ReleaseData(package), documentId, now, expires);
                releases[package.Game.ReleaseId] = release;
                rows.Add(new JsonObject
                {
                    ["gameId"] = package.Game.GameId, ["releaseId"] = package.Game.ReleaseId, ["documentId"] = documentId,
                    ["payloadSha256"] = (string?)JsonNode.Parse(release)!["payloadSha256"]
                });
            }
            var catalog = _keys.Envelope("catalog", State.UnpinnedCatalogKey ? RoleKeys.UnpinnedCatalog : RoleKeys.Catalog, new JsonObject
            {
                ["games"] = new JsonArray(_data.Games.Select(CatalogGame).ToArray()), ["releases"] = rows,
                ["announcements"] = _data.Announcements.DeepClone(), ["sponsorCampaigns"] = _data.SponsorCampaigns.DeepClone()
            }, Guid.NewGuid().ToString("D"), now, expires);
            _publishedExpiries.Add(expires);
            return _publication = new Publication(catalog, releases, now, expires);
        }
    }

    /// <summary>The earliest expiry among the release documents issued so far that are still valid at <paramref name="now"/>.</summary>
    DateTimeOffset OldestLiveExpiry(DateTimeOffset now)
    {
        lock (_publishLock)
            return _publishedExpiries.Where(expiry => expiry > now).DefaultIfEmpty(now.AddSeconds(300)).Min();
    }

    JsonNode CatalogGame(GameEntry game)
    {
        var package = _packages[game.ReleaseId];
        var row = new JsonObject
        {
            ["gameId"] = game.GameId, ["name"] = game.Name, ["slug"] = game.Slug,
            ["variants"] = new JsonArray(game.Variants.Select(variant => (JsonNode)new JsonObject
            {
                ["variantKey"] = variant.VariantKey, ["label"] = variant.VariantLabel ?? (game.SteamAppId is null ? "Standart" : "Steam"),
                ["storefront"] = game.SteamAppId is null ? "manual" : "steam", ["patchVersion"] = variant.PatchVersion,
                ["releaseId"] = variant.ReleaseId, ["isPrimary"] = variant == game.Variants[0]
            }).ToArray()),
            ["runtime"] = new JsonObject
            {
                ["patchVersion"] = game.PatchVersion, ["supportedGameVersions"] = new JsonArray(game.SupportedGameVersions.Select(v => (JsonNode)v!).ToArray())
            },
            ["lastPublishedAt"] = package.Manifest.CreatedAt.ToString("O")
        };
        if (game.Description is not null) row["description"] = game.Description;
        if (game.SteamAppId is not null) row["steamAppId"] = game.SteamAppId;
        if (game.ForumUrl is not null) { row["forumUrl"] = game.ForumUrl; row["forumThreadId"] = game.ForumThreadId; }
        // Anything else the data folder says about the game (presentation, notes, supporters...) is published as given.
        string[] own = ["gameId", "name", "slug", "description", "steamAppId", "forumThreadId", "releaseId", "patchVersion",
            "supportedGameVersions", "patchFolder", "installation"];
        foreach (var (name, value) in game.Source)
            if (!own.Contains(name) && !row.ContainsKey(name)) row[name] = value?.DeepClone();
        return row;
    }

    JsonObject ReleaseData(PatchPackage package)
    {
        var d = package.Descriptor;
        return new JsonObject
        {
            ["releaseId"] = package.Game.ReleaseId, ["gameId"] = package.Game.GameId, ["revision"] = 1, ["patchVersion"] = package.Game.PatchVersion,
            ["package"] = new JsonObject
            {
                ["packageId"] = d.KeyId, ["transportSha256"] = d.CiphertextSha256, ["transportSize"] = d.CiphertextSize,
                ["contentSha256"] = d.PlaintextSha256, ["contentSize"] = d.PlaintextSize,
                ["ciphertextSha256"] = State.ReleaseHashMismatch ? Hex(32) : d.CiphertextSha256, ["ciphertextSize"] = d.CiphertextSize,
                ["sourceProfileSha256"] = d.HeaderSha256, ["manifestPayloadSha256"] = d.ManifestPayloadSha256
            }
        };
    }

    // ── Presigned object URLs on the delivery host ───────────────────────────────────────────────
    string Presign(string path, DateTimeOffset now)
    {
        var date = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");
        return $"https://{DeliveryHost}/{path}?X-Amz-Date={date}&X-Amz-Expires=900&X-Amz-Signature={UrlSignature(path, date)}";
    }

    string UrlSignature(string path, string date) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_urlSecret, Encoding.UTF8.GetBytes(path + "\n" + date + "\n900")));

    bool PresignedValid(HttpContext context, string path)
    {
        var query = context.Request.Query;
        string date = query["X-Amz-Date"].ToString(), signature = query["X-Amz-Signature"].ToString();
        return query["X-Amz-Expires"] == "900" && signature.Length == 64
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(UrlSignature(path, date)))
            && DateTimeOffset.TryParseExact(date, "yyyyMMdd'T'HHmmss'Z'", null, System.Globalization.DateTimeStyles.AssumeUniversal, out var signed)
            && DateTimeOffset.UtcNow < signed.AddSeconds(900);
    }

    // ── Launcher update (only when the data folder has an update build) ──────────────────────────
    byte[] SignUpdate(UpdateEntry update, string keyId = RoleKeys.Artifact)
    {
        var bytes = File.ReadAllBytes(update.FilePath);
        var manifest = new LauncherUpdateManifest
        {
            LauncherVersion = update.LauncherVersion, MinimumSupportedVersion = update.MinimumSupportedVersion, Mandatory = update.Mandatory,
            DownloadUrl = $"https://{DeliveryHost}/launcher/{update.LauncherVersion}/{Uri.EscapeDataString(update.FileName)}",
            FileSize = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), ReleaseNotesUrl = update.ReleaseNotesUrl,
            PublishedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            SignatureAlgorithm = ManifestSigningPayload.EcdsaP256Sha256, SigningKeyId = keyId
        };
        manifest.Signature = Convert.ToBase64String(_keys[keyId].SignData(
            Encoding.UTF8.GetBytes(ManifestSigningPayload.ForLauncherUpdate(manifest)), HashAlgorithmName.SHA256));
        return JsonSerializer.SerializeToUtf8Bytes(manifest, JsonSerializerOptions.Web);
    }

    // ── The signed-in browser ─────────────────────────────────────────────────────────────────────
    /// <summary>
    /// The launcher only records the sign-in page it would open. Acting as a browser already signed in to the portal,
    /// this follows each recorded page: the loopback bridge, the portal's authorize answer and its redirect back.
    /// </summary>
    async Task FollowSignInPagesAsync(CancellationToken ct)
    {
        long offset = 0;
        using var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(200, ct).ConfigureAwait(false);
            if (!File.Exists(ExternalLaunchLogPath)) continue;
            byte[] bytes;
            using (var log = new FileStream(ExternalLaunchLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                log.Position = offset;
                bytes = new byte[log.Length - offset];
                log.ReadExactly(bytes);
            }
            var complete = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            offset += complete;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, complete).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = JsonNode.Parse(line.TrimStart('\uFEFF'))!; // the launcher writes the log with a byte-order mark
                if ((string?)entry["kind"] != "oauth_browser") continue;
                try
                {
                    using var bridge = await http.GetAsync((string)entry["target"]!, ct).ConfigureAwait(false);
                    var authorize = new Uri(bridge.Headers.GetValues("X-EVVETEC-Authorize-Url").Single());
                    using var portal = await http.GetAsync($"http://127.0.0.1:{Port}/__host/{authorize.Host}{authorize.PathAndQuery}", ct).ConfigureAwait(false);
                    if (portal.Headers.Location is { } callback)
                        (await http.GetAsync(callback, ct).ConfigureAwait(false)).Dispose();
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
                {
                    // The launcher stopped listening or refused the page; its own sign-in deadline reports that.
                }
            }
        }
    }

    [GeneratedRegex("^http://127\\.0\\.0\\.1:[0-9]{1,5}/oflauncher/callback$")]
    private static partial Regex CallbackPattern();
}
