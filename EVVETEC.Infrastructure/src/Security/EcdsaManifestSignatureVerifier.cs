/*
 * Checks ECDSA P-256 / SHA-256 signatures over launcher-update manifest payloads. It works in one
 * of two modes, fixed by the constructor: a single Base64 SPKI key with an optional expected key
 * ID, or a table that maps key IDs to PEM keys and picks the key by the manifest's signing key ID.
 * Both constructors import the key once to reject bad keys early and keep only SPKI bytes, which
 * VerifyAsync imports again into a fresh ECDsa on each call.
 */
using EVVETEC.Shared.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// ECDSA P-256 manifest imza doğrulayıcısı.
/// NIST P-256 eğrisi ve SHA-256 kullanır.
/// </summary>
public sealed class EcdsaManifestSignatureVerifier : IManifestSignatureVerifier
{
    /// <summary>
    /// Set only by the PEM constructor, where _publicKey stays null. When it is non-null,
    /// VerifyAsync selects the key by signing key ID.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]>? _pinnedKeys;
    private readonly byte[]? _publicKey;
    private readonly string? _expectedKeyId;

    /// <summary>Base64 SPKI açık anahtarıyla doğrulayıcı oluşturur.</summary>
    /// <param name="subjectPublicKeyInfoBase64">ECDSA P-256 SubjectPublicKeyInfo.</param>
    /// <param name="expectedKeyId">Verilirse manifest signing key ID bununla eşleşmelidir.</param>
    public EcdsaManifestSignatureVerifier(string subjectPublicKeyInfoBase64, string? expectedKeyId = null)
    {
        if (string.IsNullOrWhiteSpace(subjectPublicKeyInfoBase64))
            throw new ArgumentException("Signing public key is required.", nameof(subjectPublicKeyInfoBase64));

        _publicKey = Convert.FromBase64String(subjectPublicKeyInfoBase64);
        // A blank expected ID becomes null, which turns the key-ID check off. Otherwise the
        // trimmed value must equal the manifest's ID exactly (ordinal), so an incoming ID with
        // spaces does not match.
        _expectedKeyId = string.IsNullOrWhiteSpace(expectedKeyId) ? null : expectedKeyId.Trim();

        // This import only validates the key: a malformed SPKI throws here, and a key whose size
        // is not 256 bits is refused.
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (key.KeySize != 256)
            throw new CryptographicException("Only ECDSA P-256 public keys are accepted.");
    }

    /// <summary>Anahtar kimliğine göre sabitlenmiş PEM açık anahtarlarıyla doğrulayıcı oluşturur.</summary>
    /// <param name="pemPins">Key ID ile P-256 PEM açık anahtarı eşlemesi.</param>
    public EcdsaManifestSignatureVerifier(IReadOnlyDictionary<string, string> pemPins)
    {
        ArgumentNullException.ThrowIfNull(pemPins);
        if (pemPins.Count == 0)
            throw new ArgumentException("At least one ECDSA P-256 artifact pin is required.", nameof(pemPins));

        // The ordinal comparer makes lookup case-sensitive. IDs are trimmed on insert, so two pins
        // that trim to the same ID keep the later one.
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, pem) in pemPins)
        {
            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(pem))
                throw new ArgumentException("Invalid artifact pin entry.", nameof(pemPins));

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            // Size and curve OID must both match. Storing the key again as SPKI lets both modes
            // share one import path in VerifyAsync.
            if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new CryptographicException("Only ECDSA P-256 public keys are accepted.");
            keys[keyId.Trim()] = ecdsa.ExportSubjectPublicKeyInfo();
        }
        _pinnedKeys = keys;
    }

    public Task<ManifestSignatureVerificationResult> VerifyAsync(string manifestType, string algorithm, string signingKeyId, string canonicalPayload, string signature, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (!string.Equals(manifestType, "evvetec.launcher-update.v1", StringComparison.Ordinal) ||
            !string.Equals(algorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal))
        {
            return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest imza algoritması desteklenmiyor."));
        }

        byte[]? pinnedPublicKey = _publicKey;
        if (_pinnedKeys is not null)
        {
            // In pinned mode an unknown or blank ID fails. The incoming ID is not trimmed before
            // the lookup.
            if (string.IsNullOrWhiteSpace(signingKeyId) || !_pinnedKeys.TryGetValue(signingKeyId, out pinnedPublicKey))
                return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest signing key ID beklenen anahtarla eşleşmiyor."));
        }
        else if (_expectedKeyId is not null && !string.Equals(_expectedKeyId, signingKeyId, StringComparison.Ordinal))
        {
            return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest signing key ID beklenen anahtarla eşleşmiyor."));
        }

        if (string.IsNullOrWhiteSpace(signature) || pinnedPublicKey is null)
            return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest imzası eksik."));

        try
        {
            // With a byte array, VerifyData expects the fixed-size form with r and s concatenated,
            // which is 64 bytes for P-256. Bad Base64 lands in the FormatException branch.
            var signatureBytes = Convert.FromBase64String(signature);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(pinnedPublicKey, out _);
            // The payload is verified as its UTF-8 bytes, so the signer's canonical string must
            // match byte for byte.
            var ok = key.VerifyData(Encoding.UTF8.GetBytes(canonicalPayload), signatureBytes, HashAlgorithmName.SHA256);
            return Task.FromResult(ok
                ? ManifestSignatureVerificationResult.Verified()
                : ManifestSignatureVerificationResult.Fail("Manifest imzası doğrulanamadı."));
        }
        catch (FormatException)
        {
            return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest imzası Base64 formatında değil."));
        }
        catch (CryptographicException)
        {
            return Task.FromResult(ManifestSignatureVerificationResult.Fail("Manifest imza anahtarı veya verisi geçersiz."));
        }
    }
}
