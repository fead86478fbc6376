/*
 * Defines the JSON contracts for patch quotas, installation sync, download authorization and
 * encrypted package delivery, along with the checks that decide whether a described package can be
 * used. DownloadAuthorization classifies a response as an immutable ZIP or as an encrypted
 * package. For the encrypted kind, its nested EncryptedPackageDescriptor must validate and agree
 * with the outer object key, size, hash, variant and grant. EncryptedPackageDescriptor derives its
 * storage key from its identity fields, checks sizes against a fixed overhead formula, and
 * verifies an ECDSA signature over a newline-joined payload. It binds itself to a PatchManifest
 * through a SHA-256 of that manifest's signing payload, and PackageDecryptionMaterial holds a
 * 32-byte key that it zeroes on disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class PatchQuotaState
{
    [JsonPropertyName("isUnlimited")]
    public bool IsUnlimited { get; set; }

    /// <summary>
    /// Accepts "unlimited" as an alternate input name. The setter can only raise IsUnlimited to
    /// true, so "unlimited": false never clears it. Because the default value is skipped on write,
    /// the alias is emitted only when IsUnlimited is true.
    /// </summary>
    [JsonPropertyName("unlimited")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UnlimitedAlias
    {
        get => IsUnlimited;
        set { if (value) IsUnlimited = true; }
    }

    [JsonPropertyName("maxActive")]
    public int? MaxActive { get; set; }

    /// <summary>
    /// Input-only alias for "maxActive". The getter always returns null and nulls are skipped on
    /// write, so serialized output carries only "maxActive". A null incoming value leaves MaxActive
    /// untouched.
    /// </summary>
    [JsonPropertyName("maxActivePatches")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxActivePatchesAlias
    {
        get => null;
        set { if (value.HasValue) MaxActive = value; }
    }

    [JsonPropertyName("activeCount")]
    public int ActiveCount { get; set; }

    [JsonPropertyName("isSupporter")]
    public bool IsSupporter { get; set; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = "system_default";
}

public sealed class PatchQuotaSnapshotResponse
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("xfId")]
    public long? XfId { get; set; }

    [JsonPropertyName("forumReplyBypass")]
    public bool ForumReplyBypass { get; set; }

    /// <summary>
    /// Starts as null and is filled only when the JSON contains "quota". A body without it leaves
    /// this property null despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("quota")]
    public PatchQuotaState Quota { get; set; } = null!;

    [JsonPropertyName("activeInstallations")]
    public List<ActivePatchInstallationItem> ActiveInstallations { get; set; } = new();
}

public sealed class ActivePatchInstallationItem
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Body of installations/sync; Action is snapshot, install or uninstall, and the fields that an
/// action does not use stay null.
/// </summary>
public sealed class PatchQuotaSyncRequest
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("reconcile")]
    public bool Reconcile { get; set; }

    [JsonPropertyName("installedGameIds")]
    public List<string>? InstalledGameIds { get; set; }

    [JsonPropertyName("activeGameIds")]
    public List<string>? ActiveGameIds { get; set; }

    [JsonPropertyName("gameId")]
    public string? GameId { get; set; }

    [JsonPropertyName("releaseId")]
    public string? ReleaseId { get; set; }

    [JsonPropertyName("variantKey")]
    public string? VariantKey { get; set; }

    [JsonPropertyName("patchVersion")]
    public string? PatchVersion { get; set; }
}

/// <summary>
/// Carries no JSON names, so it is populated in code rather than bound by attribute. When nothing
/// is set it reports the platform as operational with a 60-second retry hint.
/// </summary>
public sealed class NativePlatformStatusSnapshot
{
    public bool Operational { get; set; } = true;
    public bool MaintenanceEnabled { get; set; }
    public string MinimumClientVersion { get; set; } = string.Empty;
    public string RecommendedClientVersion { get; set; } = string.Empty;
    public string MaintenanceTitle { get; set; } = string.Empty;
    public string MaintenanceMessage { get; set; } = string.Empty;
    public int RetryAfterSeconds { get; set; } = 60;
    public List<NativeAnnouncementDefinition> Announcements { get; set; } = new();
}

public sealed class PatchQuotaExceededException : Exception
{
    public PatchQuotaState Quota { get; }
    public IReadOnlyList<ActivePatchInstallationItem> ActiveInstallations { get; }

    public PatchQuotaExceededException(string message, PatchQuotaState quota, IReadOnlyList<ActivePatchInstallationItem> activeInstallations)
        : base(message)
    {
        Quota = quota;
        // A null list becomes an empty array, so readers of ActiveInstallations never need a null
        // check.
        ActiveInstallations = activeInstallations ?? Array.Empty<ActivePatchInstallationItem>();
    }
}

public sealed class DownloadAuthorization
{
    public const string Contract = "R2_IMMUTABLE_ZIP_2";
    public const string EncryptedContract = "R2_ENCRYPTED_PACKAGE_3";

    /// <summary>
    /// Re-evaluated against the current UTC time on every read, so the result can flip from false
    /// to true during a long download.
    /// </summary>
    [JsonIgnore] public bool IsExpired => ExpiresAt <= DateTimeOffset.UtcNow;

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("renewalContract")]
    public string RenewalContract { get; set; } = "";

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("payloadFormat")]
    public string PayloadFormat { get; set; } = "";

    [JsonPropertyName("grantToken")]
    public string GrantToken { get; set; } = "";

    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("objectKey")]
    public string ObjectKey { get; set; } = "";

    [JsonPropertyName("deliveryVariant")]
    public string DeliveryVariant { get; set; } = "full";

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    [JsonPropertyName("encryptedPackage")]
    public EncryptedPackageDescriptor? EncryptedPackage { get; set; }

    /// <summary>
    /// For an encrypted package the bytes on the wire are the ciphertext, so size and hash come
    /// from the descriptor. Otherwise they come from PackageSize and PackageSha256, which then
    /// describe the ZIP itself.
    /// </summary>
    [JsonIgnore] public long TransferSize => EncryptedPackage?.CiphertextSize ?? PackageSize;
    [JsonIgnore] public string TransferSha256 => EncryptedPackage?.CiphertextSha256 ?? PackageSha256;
    [JsonIgnore] public bool IsEncryptedR2Package
    {
        get
        {
            try
            {
                // Validate runs before ObjectKey is read because that getter also throws on a bad
                // identity. Either InvalidDataException is caught below and reported as false
                // rather than propagated.
                EncryptedPackage?.Validate();
                var package = EncryptedPackage;
                // In the encrypted case PackageSize and PackageSha256 describe the decrypted
                // plaintext, which is why they are compared with PlaintextSize and
                // PlaintextSha256. The object key must equal the one the descriptor derives from
                // its own fields.
                return package != null && RenewalContract == EncryptedContract && PayloadFormat == "OYNPKG3"
                    && package.DeliveryVariant == DeliveryVariant
                    && package.ObjectKey == ObjectKey
                    && package.PlaintextSize == PackageSize
                    && package.PlaintextSha256.Equals(PackageSha256, StringComparison.OrdinalIgnoreCase)
                    && ValidGrant;
            }
            catch (System.IO.InvalidDataException)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// The size ceiling is 3 × 1024³ = 3,221,225,472 bytes, the same limit as
    /// EncryptedPackageDescriptor.MaximumPlaintextSize. Hex case in the hash is not constrained
    /// here.
    /// </summary>
    [JsonIgnore] public bool IsImmutableR2Zip =>
        RenewalContract == Contract && PayloadFormat == "ZIP"
        && PackageSize > 0 && PackageSize <= 3L * 1024L * 1024L * 1024L
        && PackageSha256 is { Length: 64 } && PackageSha256.All(char.IsAsciiHexDigit)
        && DeliveryVariant is "full" or "xdelta3"
        && !string.IsNullOrEmpty(ObjectKey)
        && ValidGrant;
    [JsonIgnore] public bool IsPermanentR2Package => IsImmutableR2Zip || IsEncryptedR2Package;
    /// <summary>
    /// The grant ID must be exactly 32 hex characters. The token must be exactly 43 characters
    /// drawn from ASCII letters, digits, '-' and '_'.
    /// </summary>
    [JsonIgnore] private bool ValidGrant =>
        GrantId is { Length: 32 } && GrantId.All(char.IsAsciiHexDigit)
        && GrantToken is { Length: 43 } && GrantToken.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// These three are ignored by the serializer, so they stay at their defaults unless the code
    /// that receives the HTTP response sets them.
    /// </summary>
    [JsonIgnore] public int? ResponseHttpStatus { get; set; }
    [JsonIgnore] public string? ResponseCorrelationId { get; set; }
    [JsonIgnore] public long AuthenticationRevision { get; set; }
}

public sealed class PackageDecryptionMaterial : IDisposable
{
    /// <summary>
    /// Null marks the disposed state; both Key and Dispose rely on that.
    /// </summary>
    private byte[]? _key;

    public PackageDecryptionMaterial(byte[] key)
    {
        if (key.Length != 32) throw new ArgumentException("Çözme anahtarı geçersiz.");
        // The caller's array is stored as is, so zeroing it in Dispose also clears the bytes the
        // caller passed in.
        _key = key;
    }

    [JsonIgnore]
    public ReadOnlyMemory<byte> Key => _key ?? throw new ObjectDisposedException(nameof(PackageDecryptionMaterial));

    public void Dispose()
    {
        // Repeated calls are harmless: after the first, _key is null and nothing is zeroed again.
        if (_key != null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(_key);
        _key = null;
    }

    /// <summary>
    /// Returns fixed text, so formatting or logging the object never prints key bytes.
    /// </summary>
    public override string ToString() => "Korunan çözme malzemesi";
}

public sealed class DownloadKeyResponse
{
    [JsonPropertyName("keyId")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("objectKey")]
    public string ObjectKey { get; set; } = "";

    [JsonPropertyName("ciphertextSha256")]
    public string CiphertextSha256 { get; set; } = "";

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("decryptionKey")]
    public string DecryptionKey { get; set; } = "";
}

public sealed class DownloadAuthorizationRequest
{
    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = "";

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = "";

    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; set; } = new();
}

public sealed class DownloadUrlRenewalRequest
{
    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = "";

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    [JsonPropertyName("objectKey")]
    public string ObjectKey { get; set; } = "";

    [JsonPropertyName("deliveryVariant")]
    public string DeliveryVariant { get; set; } = "full";
}

public sealed class DownloadUrlRenewalResponse
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; set; }

    [JsonPropertyName("grantId")]
    public string GrantId { get; set; } = "";

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = "";

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    [JsonPropertyName("objectKey")]
    public string ObjectKey { get; set; } = "";

    [JsonPropertyName("deliveryVariant")]
    public string DeliveryVariant { get; set; } = "full";
}

public sealed class EncryptedPackageDescriptor
{
    public const string Contract = "R2_ENCRYPTED_PACKAGE_3";
    public const string Format = "OYNPKG3";
    public const long MaximumPlaintextSize = 3L * 1024L * 1024L * 1024L;
    /// <summary>
    /// Headroom is 2 MiB above the 3 GiB plaintext cap. At the smallest allowed chunk (65,536
    /// bytes), 3 GiB gives 49,152 chunks and 24 × 49,152 = 1,179,648 bytes of per-chunk overhead.
    /// That fits inside the headroom together with the fixed 88 bytes and at most 160 identity
    /// characters.
    /// </summary>
    public const long MaximumCiphertextSize = MaximumPlaintextSize + 2L * 1024L * 1024L;

    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 3;
    [JsonPropertyName("packageFormat")] public string PackageFormat { get; set; } = Format;
    [JsonPropertyName("algorithm")] public string Algorithm { get; set; } = "AES-256-GCM-CHUNKED";
    [JsonPropertyName("gameId")] public string GameId { get; set; } = "";
    [JsonPropertyName("patchVersion")] public string PatchVersion { get; set; } = "";
    [JsonPropertyName("deliveryVariant")] public string DeliveryVariant { get; set; } = "full";
    [JsonPropertyName("keyId")] public string KeyId { get; set; } = "";
    [JsonPropertyName("plaintextSize")] public long PlaintextSize { get; set; }
    [JsonPropertyName("plaintextSha256")] public string PlaintextSha256 { get; set; } = "";
    [JsonPropertyName("ciphertextSize")] public long CiphertextSize { get; set; }
    [JsonPropertyName("ciphertextSha256")] public string CiphertextSha256 { get; set; } = "";
    /// <summary>
    /// Computed from the other fields and has no setter, so incoming JSON cannot set it.
    /// Serializing a descriptor whose identity or ciphertext hash is invalid throws from
    /// ObjectKeyFor.
    /// </summary>
    [JsonPropertyName("objectKey")] public string ObjectKey => ObjectKeyFor(GameId, PatchVersion, DeliveryVariant, KeyId, CiphertextSha256);
    [JsonPropertyName("headerSha256")] public string HeaderSha256 { get; set; } = "";
    [JsonPropertyName("chunkSize")] public int ChunkSize { get; set; } = 4 * 1024 * 1024;
    [JsonPropertyName("manifestPayloadSha256")] public string ManifestPayloadSha256 { get; set; } = "";
    [JsonPropertyName("preparationVerification")] public string PreparationVerification { get; set; } = "LOCAL_ALL_TAGS_AND_PLAINTEXT_SHA256";
    [JsonPropertyName("signatureAlgorithm")] public string SignatureAlgorithm { get; set; } = "ECDSA_P256_SHA256";
    [JsonPropertyName("signingKeyId")] public string SigningKeyId { get; set; } = "package-release-2026-01";
    [JsonPropertyName("signature")] public string? Signature { get; set; }

    public static string ObjectKeyFor(string game, string version, string variant, string keyId, string sha)
    {
        ValidateIdentity(game, version, variant, keyId);
        if (!Hash(sha)) throw new System.IO.InvalidDataException("Şifreli nesne özeti geçersiz.");
        // The hash is lower-cased so the same object key results whatever case the caller's hex
        // uses. Example: game "demo", version "1.0", variant "full" gives
        // packages/v3/demo/1.0/full/<keyId>/<sha>.oynpkg.
        return $"packages/v3/{game}/{version}/{variant}/{keyId}/{sha.ToLowerInvariant()}.oynpkg";
    }

    public static void ValidateIdentity(string game, string version, string variant, string keyId)
    {
        // \A and \z anchor the whole string, so a trailing newline cannot slip through as it could
        // with $. Null inputs become empty strings and fail, and the key ID must be 32 lowercase
        // hex characters.
        if (!Regex.IsMatch(game ?? "", @"\A[a-z0-9][a-z0-9-]{0,79}\z")
            || !Regex.IsMatch(version ?? "", @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,79}\z")
            || variant is not ("full" or "xdelta3")
            || !Regex.IsMatch(keyId ?? "", @"\A[a-f0-9]{32}\z"))
            throw new System.IO.InvalidDataException("Şifreli paket kimliği geçersiz.");
    }

    public void Validate()
    {
        ValidateIdentity(GameId, PatchVersion, DeliveryVariant, KeyId);
        if (SchemaVersion != 3 || PackageFormat != Format || Algorithm != "AES-256-GCM-CHUNKED"
            || PlaintextSize <= 0 || PlaintextSize > MaximumPlaintextSize
            || CiphertextSize <= PlaintextSize || CiphertextSize > MaximumCiphertextSize
            || !Hash(PlaintextSha256) || !Hash(CiphertextSha256) || !Hash(HeaderSha256) || !Hash(ManifestPayloadSha256)
            || ChunkSize < 65536 || ChunkSize > 8 * 1024 * 1024 || (ChunkSize % 65536) != 0
            || CiphertextSize != PlaintextSize + 88L + GameId.Length + PatchVersion.Length + 24L * ((PlaintextSize + ChunkSize - 1L) / ChunkSize)
            || PreparationVerification != "LOCAL_ALL_TAGS_AND_PLAINTEXT_SHA256"
            || SignatureAlgorithm != "ECDSA_P256_SHA256" || SigningKeyId.Length is < 1 or > 80)
            throw new System.IO.InvalidDataException("Şifreli paket tanımı geçersiz.");
    }

    public string SigningPayload()
    {
        // Validates first, so a payload is produced only for a descriptor that passes every check;
        // otherwise InvalidDataException propagates.
        Validate();
        // Eighteen fields in fixed order. Numbers use the invariant culture and hashes are
        // upper-cased, so the text does not depend on locale or on the case stored in the JSON.
        // Signature and ObjectKey are not part of it.
        string[] fields =
        {
            "evvetec.encrypted-package.v3", SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture), PackageFormat, Algorithm,
            GameId, PatchVersion, DeliveryVariant, KeyId, PlaintextSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            PlaintextSha256.ToUpperInvariant(), CiphertextSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CiphertextSha256.ToUpperInvariant(), HeaderSha256.ToUpperInvariant(), ChunkSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ManifestPayloadSha256.ToUpperInvariant(), PreparationVerification, SignatureAlgorithm, SigningKeyId
        };
        return string.Join('\n', fields);
    }

    public void VerifySignature(string publicKey, string keyId)
    {
        // These cheap checks reject a key-ID mismatch, a missing signature or an oversized one
        // before any base64 decoding or cryptography. A malformed base64 key or signature surfaces
        // from Convert as FormatException rather than CryptographicException.
        if (SigningKeyId != keyId || Signature == null || Signature.Length > 256)
            throw new System.Security.Cryptography.CryptographicException("Şifreli paket imzası eksik veya anahtar kimliği farklı.");
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(publicKey), out _);
        // The imported key must be 256 bits on the exact named curve OID checked here. VerifyData
        // then uses SHA-256 over the UTF-8 payload with the default fixed-length r‖s signature
        // format.
        if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7"
            || !ecdsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(SigningPayload()), System.Convert.FromBase64String(Signature), System.Security.Cryptography.HashAlgorithmName.SHA256))
            throw new System.Security.Cryptography.CryptographicException("Şifreli paket imzası doğrulanamadı.");
    }

    /// <summary>
    /// The variant is supplied by the caller because it is not read from the manifest. Hash
    /// comparisons ignore case to match the mixed-case hex that Hash accepts.
    /// </summary>
    public bool Matches(PatchManifest manifest, string variant)
        => GameId == manifest.GameId && PatchVersion == manifest.PatchVersion && DeliveryVariant == variant
           && PlaintextSize == manifest.PackageSize && PlaintextSha256.Equals(manifest.PackageSha256, StringComparison.OrdinalIgnoreCase)
           && ManifestPayloadSha256.Equals(ManifestIdentity(manifest), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes the UTF-8 bytes of the manifest's signing payload and returns 64 lowercase hex
    /// characters, the form compared against ManifestPayloadSha256 above.
    /// </summary>
    public static string ManifestIdentity(PatchManifest manifest)
        => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ManifestSigningPayload.ForPatchManifest(manifest)))).ToLowerInvariant();

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null or any other length fails.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}

public sealed class EntitlementDefinition
{
    [JsonPropertyName("canView")] public bool CanView { get; set; }
    [JsonPropertyName("canDownload")] public bool CanDownload { get; set; }
    [JsonPropertyName("canInstall")] public bool CanInstall { get; set; }
    [JsonPropertyName("channelAccess")] public List<string> ChannelAccess { get; set; } = new();
}
