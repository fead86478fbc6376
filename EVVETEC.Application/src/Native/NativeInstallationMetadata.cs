using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application.Native;

/// <summary>
/// Holds the verified patch details of one installed game. Game and manifest are kept private and
/// handed out only as copies.
/// </summary>
public sealed class NativeInstallationMetadata
{
    private static readonly JsonSerializerOptions EnumJson = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly GameDefinition game;
    private readonly PatchManifest manifest;

    /// <summary>
    /// Set only through object initializers inside this class.
    /// </summary>
    internal EncryptedPackageDescriptor Descriptor { get; private init; } = default!;
    internal byte[] SignedRelease { get; private init; } = [];

    private NativeInstallationMetadata(
        GameDefinition game,
        PatchManifest manifest,
        string releaseId,
        string bindingSha,
        DateTimeOffset expires)
    {
        this.game = game;
        this.manifest = manifest;
        ReleaseId = releaseId;
        ReleaseBindingSha256 = bindingSha;
        ExpiresAt = expires;
    }

    public string ReleaseId { get; }
    public string ReleaseBindingSha256 { get; }
    public DateTimeOffset ExpiresAt { get; }

    public GameDefinition Game
    {
        get
        {
            // A JSON round trip gives each caller its own copy, so setting SelectedReleaseId or
            // editing the result never changes the stored game. The copy always carries this
            // instance's ReleaseId.
            var copy = JsonSerializer.Deserialize<GameDefinition>(JsonSerializer.Serialize(game))!;
            copy.SelectedReleaseId = ReleaseId;
            return copy;
        }
    }

    /// <summary>
    /// A fresh copy on every read, so callers cannot change the stored manifest.
    /// </summary>
    public PatchManifest Manifest => JsonSerializer.Deserialize<PatchManifest>(JsonSerializer.Serialize(manifest))!;

    /// <summary>
    /// Verifies one installation document and binds it to its release. The catalog and release
    /// envelopes must verify with the catalog pins, and the release must be the catalog's single
    /// row for its id, with the same game, document id and payload hash. The installation document
    /// holds exactly schemaVersion 1, releaseId and gameId equal to the signed release's, game (a
    /// GameDefinition), manifest (a PatchManifest signed with a package pin) and encryptedPackage
    /// (an EncryptedPackageDescriptor signed with a package pin that matches the manifest). The
    /// descriptor's ciphertext and plaintext hashes and sizes and its manifest payload hash must
    /// equal the release's package fields ciphertextSha256/ciphertextSize, contentSha256/contentSize
    /// and manifestPayloadSha256. Every failure is an InvalidDataException.
    /// </summary>
    internal static async Task<NativeInstallationMetadata> VerifyAsync(byte[] catalog, byte[] release, JsonElement installation,
        NativeClientOptions options, DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            var catalogDocument = NativeEnvelopeVerifier.Verify(catalog, "catalog", options.CatalogPins, now);
            var releaseDocument = NativeEnvelopeVerifier.Verify(release, "release", options.CatalogPins, now);
            var signedRelease = releaseDocument.GetProperty("data");
            var releaseId = signedRelease.GetProperty("releaseId").GetString();
            var gameId = signedRelease.GetProperty("gameId").GetString();
            Require(Guid.TryParseExact(releaseId, "D", out _) && Guid.TryParseExact(gameId, "D", out _));
            // The payload hash sits on the envelope root, outside the verified payload.
            using (var envelope = JsonDocument.Parse(release))
            {
                var rows = catalogDocument.GetProperty("data").GetProperty("releases").EnumerateArray()
                    .Where(row => row.GetProperty("releaseId").GetString() == releaseId).ToArray();
                Require(rows.Length == 1
                    && rows[0].GetProperty("gameId").GetString() == gameId
                    && rows[0].GetProperty("documentId").GetString() == releaseDocument.GetProperty("documentId").GetString()
                    && rows[0].GetProperty("payloadSha256").GetString() == envelope.RootElement.GetProperty("payloadSha256").GetString());
            }

            Require(installation.ValueKind == JsonValueKind.Object
                && installation.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)
                    .SequenceEqual(["encryptedPackage", "game", "gameId", "manifest", "releaseId", "schemaVersion"])
                && installation.GetProperty("schemaVersion").GetInt32() == 1
                && installation.GetProperty("releaseId").GetString() == releaseId
                && installation.GetProperty("gameId").GetString() == gameId);
            var manifest = installation.GetProperty("manifest").Deserialize<PatchManifest>(EnumJson)!;
            var descriptor = installation.GetProperty("encryptedPackage").Deserialize<EncryptedPackageDescriptor>(EnumJson)!;
            var game = installation.GetProperty("game").Deserialize<GameDefinition>(EnumJson)!;
            Require(manifest is not null && descriptor is not null && game is not null
                && manifest.GameId == gameId && game.GameId == gameId && game.PatchVersion == manifest.PatchVersion);
            // An unpinned manifest key reports NotConfigured, which is refused here like a bad
            // signature.
            Require((await new NativePackageSignatureVerifier(options).VerifyAsync(manifest, ct).ConfigureAwait(false)).IsVerified);
            Require(options.PackagePins.TryGetValue(descriptor.SigningKeyId, out var pem));
            using (var key = ECDsa.Create())
            {
                key.ImportFromPem(pem);
                descriptor.VerifySignature(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), descriptor.SigningKeyId);
            }
            Require(descriptor.Matches(manifest, descriptor.DeliveryVariant));

            var package = signedRelease.GetProperty("package");
            Require(string.Equals(package.GetProperty("ciphertextSha256").GetString(), descriptor.CiphertextSha256, StringComparison.OrdinalIgnoreCase)
                && package.GetProperty("ciphertextSize").GetInt64() == descriptor.CiphertextSize
                && string.Equals(package.GetProperty("contentSha256").GetString(), descriptor.PlaintextSha256, StringComparison.OrdinalIgnoreCase)
                && package.GetProperty("contentSize").GetInt64() == descriptor.PlaintextSize
                && string.Equals(package.GetProperty("manifestPayloadSha256").GetString(), descriptor.ManifestPayloadSha256, StringComparison.OrdinalIgnoreCase));
            // The binding names the release content rather than the envelope, so a re-signed copy
            // of the same release, with a new document id and lifetime, keeps the same binding.
            var binding = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',
                "evvetec.native-release-binding.v1", releaseId, gameId,
                signedRelease.GetProperty("revision").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture),
                descriptor.CiphertextSha256.ToLowerInvariant(), descriptor.ManifestPayloadSha256.ToLowerInvariant()))));
            var expires = DateTimeOffset.FromUnixTimeSeconds(Math.Min(
                releaseDocument.GetProperty("expiresAt").GetInt64(), catalogDocument.GetProperty("expiresAt").GetInt64()));
            return new NativeInstallationMetadata(game, manifest, releaseId!, binding, expires)
            {
                Descriptor = descriptor,
                SignedRelease = release
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
            or CryptographicException or FormatException or ArgumentException or NotSupportedException)
        {
            throw new InvalidDataException("Native kurulum metadata bağı doğrulanamadı.", ex);
        }
    }

    private static void Require(bool value)
    {
        if (!value) throw new InvalidDataException("Native kurulum metadata bağı doğrulanamadı.");
    }
}
