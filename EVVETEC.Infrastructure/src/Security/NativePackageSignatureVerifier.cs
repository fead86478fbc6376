/*
 * Verifies a patch manifest's package signature with a PEM key pinned in options under the
 * manifest's signing key ID. The key must be on the expected curve; its SPKI form and that ID then
 * go to EcdsaPackageSignatureVerifier.
 */
using EVVETEC.Infrastructure.Config;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.Security.Cryptography;

namespace EVVETEC.Infrastructure.Security;

public sealed class NativePackageSignatureVerifier(NativeClientOptions options) : IPackageSignatureVerifier
{
    public async Task<PackageSignatureVerificationResult> VerifyAsync(PatchManifest manifest, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // A missing ID or a key ID with no pin gives NotConfigured, not Fail.
        if (manifest.SigningKeyId is null || !options.PackagePins.TryGetValue(manifest.SigningKeyId, out var pem))
            return PackageSignatureVerificationResult.NotConfigured();

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            if (key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                return PackageSignatureVerificationResult.Fail("Normal paket anahtarı P-256 olmalıdır.");
            return await new EcdsaPackageSignatureVerifier(
                Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                manifest.SigningKeyId).VerifyAsync(manifest, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
        {
            // Covers a bad PEM or key; ImportFromPem throws ArgumentException when it finds no
            // usable PEM block.
            return PackageSignatureVerificationResult.Fail("Normal paket güven anahtarı geçersiz.");
        }
    }
}
