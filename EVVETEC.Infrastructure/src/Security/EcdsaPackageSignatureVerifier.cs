/*
 * Checks a PatchManifest's signature against one pinned P-256 public key and an expected key id,
 * using the same payload builder and signature format as EcdsaPackageManifestSigner. Results come
 * back as completed tasks. Mismatched metadata, bad Base64 and crypto errors each produce a Fail
 * with its own message instead of throwing, and only cancellation throws.
 */
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

/// <summary>Verifies the canonical PatchManifest with a public ECDSA P-256 SPKI key.</summary>
public sealed class EcdsaPackageSignatureVerifier : IPackageSignatureVerifier
{
    private readonly byte[] _publicKey;
    private readonly string _expectedKeyId;

    /// <summary>
    /// Fails fast on invalid Base64, an unparsable key or a non-P-256 key, so VerifyAsync can
    /// assume the key imports.
    /// </summary>
    public EcdsaPackageSignatureVerifier(string publicKeySpkiBase64, string expectedKeyId)
    {
        _publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        _expectedKeyId = expectedKeyId;
        using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (key.KeySize != 256) throw new CryptographicException("Only ECDSA P-256 package signing keys are accepted.");
    }

    public Task<PackageSignatureVerificationResult> VerifyAsync(PatchManifest manifest, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Algorithm and key id must match exactly and ordinally, and a blank signature is rejected
        // before any crypto work.
        if (!string.Equals(manifest.SignatureAlgorithm, "ECDSA_P256_SHA256", StringComparison.Ordinal) || !string.Equals(manifest.SigningKeyId, _expectedKeyId, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(manifest.Signature))
            return Task.FromResult(PackageSignatureVerificationResult.Fail("Paket manifest imzası eksik veya güvenilen anahtarla eşleşmiyor."));
        try
        {
            using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(_publicKey, out _);
            // The default signature format matches the signer's SignData overload.
            var valid = key.VerifyData(Encoding.UTF8.GetBytes(ManifestSigningPayload.ForPatchManifest(manifest)), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256);
            return Task.FromResult(valid ? PackageSignatureVerificationResult.Verified() : PackageSignatureVerificationResult.Fail("Paket manifest imzası doğrulanamadı."));
        }
        catch (FormatException) { return Task.FromResult(PackageSignatureVerificationResult.Fail("Paket manifest imzası Base64 formatında değil.")); }
        catch (CryptographicException) { return Task.FromResult(PackageSignatureVerificationResult.Fail("Paket manifest imzası veya anahtarı geçersiz.")); }
    }
}
