/*
 * Signs a PatchManifest in place with a P-256 key read from a PEM file, producing the algorithm
 * label, key id and signature format that EcdsaPackageSignatureVerifier checks.
 */
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public static class EcdsaPackageManifestSigner
{
    /// <summary>Signs the canonical PatchManifest with an ECDSA P-256 private key read from a PEM file.</summary>
    public static void Sign(PatchManifest manifest, string privateKeyPemPath, string keyId)
    {
        if (!File.Exists(privateKeyPemPath)) throw new FileNotFoundException("Package signing private key was not found.", privateKeyPemPath);
        // Set before the payload is built, so the payload sees the final algorithm, key id and a
        // null signature.
        manifest.SignatureAlgorithm = "ECDSA_P256_SHA256"; manifest.SigningKeyId = keyId; manifest.Signature = null;
        using var key = ECDsa.Create(); key.ImportFromPem(File.ReadAllText(privateKeyPemPath));
        // Import succeeds for other curves, so the size is checked afterwards.
        if (key.KeySize != 256) throw new CryptographicException("Only ECDSA P-256 package signing keys are accepted.");
        manifest.Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(ManifestSigningPayload.ForPatchManifest(manifest)), HashAlgorithmName.SHA256));
    }
}
