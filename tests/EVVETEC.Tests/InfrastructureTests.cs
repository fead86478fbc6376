using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using EVVETEC.Infrastructure.Auth;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Infrastructure.Updates;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

/// <summary>
/// The rules and error paths the native jobs rest on: the proof-bound refresh, the key-release
/// opening, the authorized download and the update channel, driven with keys made here and HTTP
/// answered in process.
/// </summary>
public sealed class InfrastructureTests : IDisposable
{
    private const string ClientId = "6f1c2d3e-4a5b-4c6d-8e7f-90a1b2c3d4e5";
    private const string Scope = "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request";
    private readonly string _temp = Directory.CreateTempSubdirectory("evvetec-infra-").FullName;
    private readonly ECDsa _catalogKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _deliveryKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _updateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _artifactKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _rogueKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly IProgress<DownloadProgress> Quiet = new Progress<DownloadProgress>();

    public void Dispose()
    {
        Directory.Delete(_temp, true);
        foreach (var key in new[] { _catalogKey, _deliveryKey, _updateKey, _artifactKey, _rogueKey }) key.Dispose();
    }

    private NativeClientOptions Options => new()
    {
        PublicClientId = ClientId,
        LoopbackPort = 0,
        CatalogPins = new Dictionary<string, string> { ["native-catalog-t"] = _catalogKey.ExportSubjectPublicKeyInfoPem() },
        DeliveryPins = new Dictionary<string, string> { ["native-delivery-t"] = _deliveryKey.ExportSubjectPublicKeyInfoPem() },
        UpdatePins = new Dictionary<string, string> { ["native-update-t"] = _updateKey.ExportSubjectPublicKeyInfoPem() },
        ArtifactPins = new Dictionary<string, string> { ["native-artifact-t"] = _artifactKey.ExportSubjectPublicKeyInfoPem() },
        DeliveryHosts = new HashSet<string> { "store.example" }
    };

    [Fact]
    public async Task RefreshSendsAValidProofKeepsTheSessionThroughAnOutageAndEndsItOnARefusal()
    {
        var portal = new Portal();
        var (auth, api) = await SignInAsync(portal);

        // The portal answers only the current refresh token with a proof by the key bound at sign-in.
        auth.InvalidateAccessForTests();
        Assert.True((await auth.RefreshAsync()).Success);
        Assert.Equal("Bearer " + portal.AccessToken, api.Client.DefaultRequestHeaders.Authorization?.ToString());

        portal.NextStatus = HttpStatusCode.ServiceUnavailable;
        auth.InvalidateAccessForTests();
        Assert.False((await auth.RefreshAsync()).Success);
        Assert.True(auth.LastFailureWasTransient && auth.HasRecoverableSession);
        Assert.True((await auth.RefreshAsync()).Success);

        portal.NextStatus = HttpStatusCode.BadRequest;
        auth.InvalidateAccessForTests();
        Assert.False((await auth.RefreshAsync()).Success);
        Assert.False(auth.LastFailureWasTransient || auth.HasRecoverableSession || auth.IsAuthenticated);
        Assert.Null(api.Client.DefaultRequestHeaders.Authorization);
    }

    [Fact]
    public async Task RefreshAnswerBoundToAnotherKeyEndsTheSession()
    {
        var portal = new Portal();
        var (auth, api) = await SignInAsync(portal);
        portal.BindToOtherKey = true;
        auth.InvalidateAccessForTests();

        Assert.False((await auth.RefreshAsync()).Success);
        Assert.False(auth.HasRecoverableSession || auth.IsAuthenticated);
        Assert.Null(api.Client.DefaultRequestHeaders.Authorization);
    }

    [Fact]
    public void KeyReleaseOpensOnceAndOnlyForTheRequestItNames()
    {
        var now = DateTimeOffset.UtcNow;
        var options = Options;
        var releaseId = Guid.NewGuid().ToString();
        var subject = Guid.NewGuid().ToString();
        var sha = Convert.ToHexStringLower(SHA256.HashData("ciphertext"u8));
        var package = new Dictionary<string, object>
        {
            ["packageId"] = "pkg-1", ["transportSha256"] = sha, ["contentSha256"] = sha, ["ciphertextSha256"] = sha,
            ["sourceProfileSha256"] = sha, ["manifestPayloadSha256"] = sha, ["transportSize"] = 10L, ["contentSize"] = 10L, ["ciphertextSize"] = 10L
        };
        var signedRelease = Envelope(_catalogKey, "native-catalog-t", "release",
            new { releaseId, gameId = "game-1", revision = 3, package }, now, 300);
        using var session = new NativeSessionProof();
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var packageKey = RandomNumberGenerator.GetBytes(32);
        var keyReleaseId = Guid.NewGuid().ToString();

        // The backend's answer to a request: a lease naming its nonce and the package key wrapped
        // to its RSA key, in a key release that names the request "named" (itself when honest).
        byte[] Answer(NativeRecipientRequest to, NativeRecipientRequest named)
        {
            var lease = new Dictionary<string, object>(package)
            {
                ["sub"] = subject, ["xfId"] = 42L, ["nonce"] = to.Nonce, ["policy"] = "FREE_FORUM_REPLY_V1",
                ["grantId"] = Guid.NewGuid().ToString(), ["keyReleaseId"] = keyReleaseId, ["releaseId"] = releaseId,
                ["gameId"] = "game-1", ["revision"] = 3, ["url"] = "https://store.example/pkg?X-Amz-Expires=60"
            };
            byte[] Spki(NativeRecipientRequest request) =>
                JsonDocument.Parse(request.RequestBytes).RootElement.GetProperty("recipient_spki").GetBytesFromBase64();
            var createdAt = now.ToUnixTimeSeconds();
            var recipientSha = Sha256Hex(Spki(named));
            var requestSha = Sha256Hex(Encoding.ASCII.GetBytes($"evvetec.native-recipient.v1\n1\n{releaseId}\n{named.Nonce}\n{createdAt}\n"
                + $"{recipientSha}\n{Sha256Hex(Encoding.ASCII.GetBytes(token))}"));
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Spki(to), out _);
            var keyRelease = new
            {
                keyId = "key-1", keyReleaseId, nonce = named.Nonce, recipientSha256 = recipientSha, releaseId, requestSha256 = requestSha,
                sessionSha256 = session.Sha256, wrappedKey = Url(rsa.Encrypt(packageKey, RSAEncryptionPadding.OaepSHA256))
            };
            return JsonSerializer.SerializeToUtf8Bytes(new
            {
                delivery = Url(Envelope(_deliveryKey, "native-delivery-t", "delivery", lease, now, 60)),
                keyRelease = Url(Envelope(_deliveryKey, "native-delivery-t", "key-release", keyRelease, now, 60))
            });
        }
        NativeRecipientRequest Request() => new(releaseId, token, now, session);
        (NativeCiphertextLease, PackageDecryptionMaterial) Open(NativeRecipientRequest request, byte[] answer) =>
            request.Open(answer, signedRelease, options, subject, 42, now.ToUnixTimeSeconds() + 300, "key-1", now);

        using var first = Request();
        var answer = Answer(first, first);
        var (lease, material) = Open(first, answer);
        Assert.Equal(packageKey, material.Key.ToArray());
        Assert.Equal((keyReleaseId, sha, 10L), (lease.KeyReleaseId, lease.Sha256, lease.Size));
        Assert.Throws<InvalidDataException>(() => Open(first, answer));

        using var other = Request();
        Assert.Throws<InvalidDataException>(() => Open(other, Answer(other, first)));
    }

    [Fact]
    public async Task AuthorizedDownloadResumesABrokenTransferAndDeletesAFileWithTheWrongSha()
    {
        var content = RandomNumberGenerator.GetBytes(300_000);
        var ranges = new List<long?>();
        var serveOther = false;
        var ignoreRange = false;
        using var http = new EvvetecHttpClientFactory(messageHandler: new Handler(request =>
        {
            var from = request.Headers.Range?.Ranges.Single().From;
            ranges.Add(from);
            var body = serveOther ? new byte[content.Length] : content;
            // The first transfer breaks after 100,000 bytes; a range request gets the rest.
            if (from is not { } offset)
                return Task.FromResult(Bytes(HttpStatusCode.OK, new BreakingStream(body, 100_000), body.Length));
            if (ignoreRange)
                return Task.FromResult(Bytes(HttpStatusCode.OK, new MemoryStream(body), body.Length));
            var rest = Bytes(HttpStatusCode.PartialContent, new MemoryStream(body, (int)offset, body.Length - (int)offset), body.Length - offset);
            rest.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, body.Length - 1, body.Length);
            return Task.FromResult(rest);
        }));
        var download = new DownloadService(http);
        var destination = Path.Combine(_temp, "package.bin");
        Task<(string, DateTimeOffset)?> NoRenewal(CancellationToken _) => Task.FromResult<(string, DateTimeOffset)?>(null);

        var result = await download.DownloadAuthorizedPackageAsync(Grant(content, "https://download.example/pkg"), destination,
            Quiet, NoRenewal);
        Assert.True(result.Success, result.FailureReasonCode);
        Assert.Equal([null, 100_000L], ranges);
        Assert.Equal(content, File.ReadAllBytes(destination));

        // A server that ignores the range sends the whole package again, which replaces the part.
        ignoreRange = true;
        File.Delete(destination);
        result = await download.DownloadAuthorizedPackageAsync(Grant(content, "https://download.example/pkg"), destination,
            Quiet, NoRenewal);
        Assert.True(result.Success, result.FailureReasonCode);
        Assert.Equal(content, File.ReadAllBytes(destination));

        serveOther = true;
        File.Delete(destination);
        result = await download.DownloadAuthorizedPackageAsync(Grant(content, "https://download.example/pkg"), destination,
            Quiet, NoRenewal);
        Assert.Equal("PACKAGE_SHA_MISMATCH", result.FailureReasonCode);
        Assert.Empty(Directory.GetFiles(_temp));
    }

    [Fact]
    public async Task AuthorizedDownloadRenewsAnExpiringOrRefusedUrlAndStopsWithoutRenewal()
    {
        var content = RandomNumberGenerator.GetBytes(1000);
        var requested = new List<string>();
        using var http = new EvvetecHttpClientFactory(messageHandler: new Handler(request =>
        {
            requested.Add(request.RequestUri!.Query);
            return Task.FromResult(request.RequestUri.Query == "?sig=refused"
                ? new HttpResponseMessage(HttpStatusCode.Forbidden)
                : Bytes(HttpStatusCode.OK, new MemoryStream(content), content.Length));
        }));
        var download = new DownloadService(http);
        var renewals = 0;
        Task<(string, DateTimeOffset)?> Renew(CancellationToken _)
        {
            renewals++;
            return Task.FromResult<(string, DateTimeOffset)?>(("https://download.example/pkg?sig=fresh", DateTimeOffset.UtcNow.AddMinutes(10)));
        }

        // A URL two seconds from expiry is renewed before it is used.
        var expiring = Grant(content, "https://download.example/pkg?sig=expiring");
        expiring.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(2);
        Assert.True((await download.DownloadAuthorizedPackageAsync(expiring, Path.Combine(_temp, "a.bin"), Quiet, Renew)).Success);
        Assert.Equal(1, renewals);
        Assert.Equal(["?sig=fresh"], requested);

        // A URL the store refuses with 403 is renewed and the download goes on.
        requested.Clear();
        Assert.True((await download.DownloadAuthorizedPackageAsync(Grant(content, "https://download.example/pkg?sig=refused"),
            Path.Combine(_temp, "b.bin"), Quiet, Renew)).Success);
        Assert.Equal(2, renewals);
        Assert.Equal(["?sig=refused", "?sig=fresh"], requested);

        var stopped = await download.DownloadAuthorizedPackageAsync(expiring, Path.Combine(_temp, "c.bin"), Quiet,
            _ => Task.FromResult<(string, DateTimeOffset)?>(null));
        Assert.Equal("PACKAGE_GRANT_EXPIRED", stopped.FailureReasonCode);
        Assert.False(File.Exists(Path.Combine(_temp, "c.bin")));
    }

    [Fact]
    public async Task UpdateCheckTakesOnlyAPinnedExecutableEnvelopeWithAnArtifactSignedManifest()
    {
        var body = Array.Empty<byte>();
        using var http = new EvvetecHttpClientFactory("https://launcher.evvetec.example/api/native/v1/",
            messageHandler: new Handler(request => Task.FromResult(Bytes(HttpStatusCode.OK, new MemoryStream(body), body.Length))));
        var options = Options;
        var updates = new HttpLauncherUpdateService(http, new DownloadService(http), ["cdn.example"],
            new EcdsaManifestSignatureVerifier(options.ArtifactPins), new EvvetecLogger(_temp, "test", persistToDisk: false),
            "updates/executable?schema_version=1&channel=private", true, options);
        byte[] Document(ECDsa envelopeKey, string kind, ECDsa manifestKey)
        {
            var manifest = new LauncherUpdateManifest
            {
                LauncherVersion = "2.1.0", DownloadUrl = "https://cdn.example/OfLauncher.exe", FileSize = 1234,
                Sha256 = new string('a', 64), PublishedAt = DateTimeOffset.UtcNow.AddDays(-1),
                SignatureAlgorithm = "ECDSA_P256_SHA256", SigningKeyId = "native-artifact-t"
            };
            manifest.Signature = Convert.ToBase64String(manifestKey.SignData(
                Encoding.UTF8.GetBytes(ManifestSigningPayload.ForLauncherUpdate(manifest)), HashAlgorithmName.SHA256));
            var data = JsonSerializer.SerializeToNode(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
            data["kind"] = kind;
            return Envelope(envelopeKey, "native-update-t", "update", data, DateTimeOffset.UtcNow, 300);
        }

        body = Document(_updateKey, "executable", _artifactKey);
        var accepted = await updates.CheckAsync("2.0.0");
        Assert.True(accepted.IsUpdateAvailable, accepted.ErrorMessage);
        Assert.Equal("2.1.0", accepted.Manifest!.LauncherVersion);

        foreach (var refused in new[] { Document(_rogueKey, "executable", _artifactKey), Document(_updateKey, "distribution", _artifactKey),
                     Document(_updateKey, "executable", _updateKey) })
        {
            body = refused;
            var result = await updates.CheckAsync("2.0.0");
            Assert.False(result.IsUpdateAvailable);
            Assert.NotNull(result.ErrorMessage);
        }
    }

    /// <summary>Signs data as a native document envelope, as the backend does.</summary>
    private static byte[] Envelope(ECDsa key, string keyId, string kind, object data, DateTimeOffset now, int lifetimeSeconds)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, issuer = NativeEnvelopeVerifier.Issuer, audience = NativeEnvelopeVerifier.Audience, channel = "private",
            documentId = Guid.NewGuid().ToString(), issuedAt = now.ToUnixTimeSeconds(), expiresAt = now.ToUnixTimeSeconds() + lifetimeSeconds, data
        });
        var sha = Sha256Hex(payload);
        var signature = key.SignData(Encoding.UTF8.GetBytes($"evvetec.native-document.v1\n1\n{kind}\n{keyId}\n{sha}"),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1, kind, algorithm = "ECDSA_P256_SHA256_DER", signingKeyId = keyId,
            payload = Convert.ToBase64String(payload), payloadSha256 = sha, signature = Convert.ToBase64String(signature)
        });
    }

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static string Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static DownloadAuthorization Grant(byte[] content, string url) => new()
    {
        Url = url, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10), PackageSize = content.Length, PackageSha256 = Sha256Hex(content)
    };

    private static HttpResponseMessage Bytes(HttpStatusCode status, Stream body, long length)
    {
        var response = new HttpResponseMessage(status) { Content = new StreamContent(body) };
        response.Content.Headers.ContentLength = length;
        return response;
    }

    private async Task<(NativeAuthenticationService, EvvetecHttpClientFactory)> SignInAsync(Portal portal)
    {
        var api = new EvvetecHttpClientFactory("https://launcher.evvetec.example/api/native/v1/", messageHandler: new Handler(portal.ApiAsync));
        var browser = new Browser();
        var auth = new NativeAuthenticationService(Options, api, new TokenStorage(Path.GetTempPath(), persist: false),
            browser, new Handler(portal.TokenAsync));
        var login = await auth.LoginAsync();
        await browser.Visit!;
        Assert.True(login.Success, login.ErrorMessage);
        return (auth, api);
    }

    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => send(request);
    }

    /// <summary>Gives its bytes up to the break, then fails the read as a dropped connection does.</summary>
    private sealed class BreakingStream(byte[] bytes, int breakAt) : MemoryStream(bytes, 0, breakAt)
    {
        public override int Read(byte[] buffer, int offset, int count) =>
            Position == Length ? throw new IOException("transfer broke") : base.Read(buffer, offset, count);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Position == Length ? throw new IOException("transfer broke") : base.ReadAsync(buffer, ct);
    }

    /// <summary>Plays the system browser: opens the bridge page, then calls back with its state and a code.</summary>
    private sealed class Browser : ISystemBrowserLauncher
    {
        public Task? Visit { get; private set; }
        public void Open(Uri bridge) => Visit = Task.Run(async () =>
        {
            using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
            using var page = await http.GetAsync(bridge);
            var authorize = HttpUtility.ParseQueryString(new Uri(page.Headers.GetValues(NativeAuthenticationService.AuthorizeUrlHeader).Single()).Query);
            using var callback = await http.GetAsync($"{authorize["redirect_uri"]}?iss={Uri.EscapeDataString("https://portal.evvetec.example")}"
                + $"&state={Uri.EscapeDataString(authorize["state"]!)}&code={Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))}");
        });
    }

    /// <summary>The portal's token endpoint and the session read, binding tokens to the proof key given at sign-in.</summary>
    private sealed class Portal
    {
        private ECDsa? _proofKey;
        private string _refreshToken = "";
        private readonly string _subject = Guid.NewGuid().ToString();
        public string AccessToken { get; private set; } = "";
        public HttpStatusCode? NextStatus { get; set; }
        public bool BindToOtherKey { get; set; }

        public async Task<HttpResponseMessage> TokenAsync(HttpRequestMessage request)
        {
            var form = HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync());
            if (form["grant_type"] == "authorization_code")
            {
                _proofKey = ECDsa.Create();
                _proofKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(form["recipient_public_key"]!), out _);
            }
            else if (NextStatus is { } status)
            {
                NextStatus = null;
                return Json(status, new { error = "invalid_grant" });
            }
            else if (form["refresh_token"] != _refreshToken || !_proofKey!.VerifyData(
                         Encoding.ASCII.GetBytes($"evvetec.native-oauth-refresh.v1\n{ClientId}\n{Sha256Hex(Encoding.ASCII.GetBytes(_refreshToken))}"),
                         Convert.FromBase64String(form["refresh_proof"]!), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                return Json(HttpStatusCode.BadRequest, new { error = "invalid_grant" });
            }
            AccessToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            _refreshToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var bound = (BindToOtherKey ? other : _proofKey!).ExportSubjectPublicKeyInfo();
            return Json(HttpStatusCode.OK, new
            {
                access_token = AccessToken, refresh_token = _refreshToken, expires_in = 300, token_type = "Bearer", scope = Scope,
                cnf = new { spki_sha256 = Sha256Hex(bound) }
            });
        }

        public Task<HttpResponseMessage> ApiAsync(HttpRequestMessage request) => Task.FromResult(
            request.Headers.Authorization?.Parameter != AccessToken
                ? Json(HttpStatusCode.Unauthorized, new { reasonCode = "SESSION_INVALID" })
                : Json(HttpStatusCode.OK, new
                {
                    schemaVersion = 1, issuer = "https://launcher.evvetec.example", audience = "of-launcher-native-v1", clientId = ClientId,
                    scope = Scope, xf_id = 42, sub = _subject, exp = DateTimeOffset.UtcNow.AddSeconds(300).ToUnixTimeSeconds(), username = "oyuncu"
                }));

        private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
            new(status) { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body)) };
    }
}
