// Stand-in for the EVVETEC launcher's backend: the installation metadata of a release, the key release that hands
// a package key to one request's recipient key under a signed delivery lease, and the proof-bound token refresh.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using EVVETEC.Shared.Models;
using Microsoft.AspNetCore.Http;

namespace EVVETEC.Stubs.Backend;

public sealed partial class StandInBackend
{
    static readonly JsonSerializerOptions EnumJson = new() { Converters = { new JsonStringEnumConverter() } };
    readonly HashSet<string> _usedNonces = new(StringComparer.Ordinal);

    static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    static string Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The game definition, signed manifest and signed package descriptor of a release. A game's "installation" object
    /// in catalog.json (store definitions, detection and install rules) is laid over the definition built here.
    /// </summary>
    byte[] InstallationDocument(PatchPackage package)
    {
        var g = package.Game;
        var game = new GameDefinition
        {
            GameId = g.GameId, Slug = g.Slug, DisplayName = g.Name, Description = g.Description ?? "", PatchVersion = g.PatchVersion,
            SupportedGameVersions = g.SupportedGameVersions.ToList(), ForumUrl = g.ForumUrl, ForumThreadId = g.ForumThreadId > 0 ? g.ForumThreadId : null,
            LastPublishedAt = package.Manifest.CreatedAt, PackageSha256 = package.Manifest.PackageSha256,
            // The signed manifest also names the files the patch leaves in the game folder, which verify checks.
            InstalledOutputManifest = package.Manifest,
            InstallDefinition = new InstallDefinition { Strategy = package.Manifest.InstallStrategy },
            StoreDefinitions = g.SteamAppId is null ? [new StoreDefinition { Provider = StoreProvider.Manual, IsEnabled = true }]
                : [new StoreDefinition { Provider = StoreProvider.Steam, IsEnabled = true, SteamAppId = g.SteamAppId },
                   new StoreDefinition { Provider = StoreProvider.Manual, IsEnabled = true }]
        };
        var node = JsonSerializer.SerializeToNode(game, EnumJson)!.AsObject();
        if (g.Source["installation"] is JsonObject overlay)
            foreach (var (name, value) in overlay) node[name] = value?.DeepClone();
        var definition = node.Deserialize<GameDefinition>(EnumJson)!;
        // Each release of the game (variant) built so far names the approved originals it applies to and the files it
        // leaves, so the launcher knows an earlier release in the folder as one this release updates.
        if (definition.PatchReleases.Count == 0 && definition.DetectionDefinition.SupportedFileSha256.Count > 0)
            definition.PatchReleases = [.. _history.Where(p => p.Game.GameId == g.GameId && p.Game.VariantKey == g.VariantKey).Select(p => new GamePatchReleaseDefinition
            {
                PatchVersion = p.Game.PatchVersion, SupportedGameVersions = [.. p.Game.SupportedGameVersions], PackageSha256 = p.Manifest.PackageSha256,
                IsDefault = p == package, DetectionDefinition = definition.DetectionDefinition,
                SourceFileSha256 = definition.DetectionDefinition.SupportedFileSha256.ToDictionary(f => f.Key, f => f.Value.ToList()),
                InstalledFileSha256 = p.Manifest.Files.ToDictionary(f => f.RelativePath, f => new List<string> { f.Sha256 })
            })];
        return JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["schemaVersion"] = 1, ["releaseId"] = g.ReleaseId, ["gameId"] = g.GameId,
            ["game"] = JsonSerializer.SerializeToNode(definition, EnumJson),
            ["manifest"] = JsonSerializer.SerializeToNode(package.Manifest, EnumJson),
            ["encryptedPackage"] = JsonSerializer.SerializeToNode(package.Descriptor, EnumJson)
        });
    }

    /// <summary>
    /// Checks the recipient request (its RSA signature over the release, nonce, time, recipient key and bearer token,
    /// and the session key's signature, which must be the key the token is bound to), the forum-reply and quota rules,
    /// then answers with a delivery lease for a presigned package URL and the package key wrapped to the recipient.
    /// </summary>
    async Task<IResult> KeyReleaseAsync(HttpContext context, string id)
    {
        var (token, refusal) = Authenticate(context);
        if (token is null) return refusal!;
        if (!_packages.TryGetValue(id, out var package)) return Error(404, "RELEASE_NOT_FOUND");
        using var body = await JsonDocument.ParseAsync(context.Request.Body);
        var request = body.RootElement;
        var now = DateTimeOffset.UtcNow;
        string nonce = request.GetProperty("request_nonce").GetString() ?? "", requestSha, recipientSha, sessionSha;
        var createdAt = request.GetProperty("created_at").GetInt64();
        using (var recipient = RSA.Create())
        using (var session = ECDsa.Create())
        {
            var recipientSpki = Convert.FromBase64String(request.GetProperty("recipient_spki").GetString()!);
            var sessionSpki = Convert.FromBase64String(request.GetProperty("session").GetString()!);
            recipient.ImportSubjectPublicKeyInfo(recipientSpki, out _);
            session.ImportSubjectPublicKeyInfo(sessionSpki, out _);
            recipientSha = Hash(recipientSpki);
            sessionSha = Hash(sessionSpki);
            var message = Encoding.ASCII.GetBytes($"evvetec.native-recipient.v1\n1\n{id}\n{nonce}\n{createdAt}\n{recipientSha}\n" +
                Hash(Encoding.ASCII.GetBytes(token.Access)));
            requestSha = Hash(message);
            if (request.GetProperty("protocol_version").GetInt32() != 1 || request.GetProperty("release_id").GetString() != id
                || !Regex.IsMatch(nonce, "^[a-f0-9]{64}$") || Math.Abs(now.ToUnixTimeSeconds() - createdAt) > 300
                || recipient.KeySize < 3072 || sessionSha != Hash(Convert.FromBase64String(token.DeviceSpki))
                || !recipient.VerifyData(message, Convert.FromBase64String(request.GetProperty("recipient_signature").GetString()!),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
                || !session.VerifyData(Encoding.ASCII.GetBytes("evvetec.native-session-recipient.v1\n" + requestSha),
                    Convert.FromBase64String(request.GetProperty("session_signature").GetString()!), HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence))
                return Error(400, "RECIPIENT_REQUEST_INVALID");
            lock (_usedNonces)
                if (!_usedNonces.Add(nonce)) return Error(409, "RECIPIENT_REQUEST_REPLAYED");

            if (package.Game.ForumUrl is not null && !State.ForumReplyBypass && !State.ForumReplies.ContainsKey(package.Game.GameId))
                return Error(403, "FORUM_REPLY_REQUIRED");
            lock (State.ActiveGameIds)
                if (!State.ActiveGameIds.Contains(package.Game.GameId) && QuotaFull()) return QuotaExceeded();
            State.KeyReleases.Enqueue(id);

            // The lease may outlive neither the session nor any release document the launcher may still hold.
            var issued = DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds());
            var expires = new[] { issued.AddSeconds(60), token.Expires, OldestLiveExpiry(issued) }.Min();
            expires = DateTimeOffset.FromUnixTimeSeconds(expires.ToUnixTimeSeconds());
            var keyReleaseId = Guid.NewGuid().ToString("D");
            var release = ReleaseData(package);
            var lease = release["package"]!.DeepClone().AsObject();
            lease["sub"] = State.Subject; lease["xfId"] = State.XfId; lease["nonce"] = nonce; lease["policy"] = "FREE_FORUM_REPLY_V1";
            lease["grantId"] = Guid.NewGuid().ToString("D"); lease["keyReleaseId"] = keyReleaseId;
            lease["releaseId"] = id; lease["gameId"] = package.Game.GameId; lease["revision"] = release["revision"]!.DeepClone();
            lease["url"] = Presign(package.Descriptor.ObjectKey, issued);
            var keyRelease = new JsonObject
            {
                ["keyId"] = package.Descriptor.KeyId, ["keyReleaseId"] = keyReleaseId, ["nonce"] = nonce, ["recipientSha256"] = recipientSha,
                ["releaseId"] = id, ["requestSha256"] = requestSha, ["sessionSha256"] = sessionSha,
                ["wrappedKey"] = Url(recipient.Encrypt(package.Key, RSAEncryptionPadding.OaepSHA256))
            };
            return Json(new JsonObject
            {
                ["delivery"] = Url(_keys.Envelope("delivery", RoleKeys.Delivery, lease, Guid.NewGuid().ToString("D"), issued, expires)),
                ["keyRelease"] = Url(_keys.Envelope("key-release", RoleKeys.Delivery, keyRelease, Guid.NewGuid().ToString("D"), issued, expires))
            });
        }
    }

    /// <summary>Rotates a refresh token whose proof is signed by the device key the token was issued to.</summary>
    IResult RefreshGrant(IFormCollection form)
    {
        if (form["grant_type"] != "refresh_token") return Error(400, "unsupported_grant_type");
        var refresh = form["refresh_token"].ToString();
        if (!_refresh.TryGetValue(refresh, out var token)) return Error(400, "invalid_grant");
        try
        {
            using var device = ECDsa.Create();
            device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(token.DeviceSpki), out _);
            if (!device.VerifyData(Encoding.ASCII.GetBytes($"evvetec.native-oauth-refresh.v1\n{_clientId}\n{Hash(Encoding.ASCII.GetBytes(refresh))}"),
                    Convert.FromBase64String(form["refresh_proof"].ToString()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return Error(400, "invalid_grant");
        }
        catch (FormatException) { return Error(400, "invalid_grant"); }
        if (!_refresh.TryRemove(refresh, out _)) return Error(400, "invalid_grant");
        _access.TryRemove(token.Access, out _);
        if (State.Banned) return Json(new JsonObject { ["isBanned"] = true, ["reasonCode"] = "ACCOUNT_BANNED" }, 403);
        return Json(Issue(token.DeviceSpki));
    }
}
