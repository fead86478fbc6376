using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// A blank key yields a verifier that reports not configured instead of throwing, so the launcher
/// can start without a signing key.
/// </summary>
public static class ManifestSignatureVerifierFactory
{
    /// <summary>
    /// Yapılandırmada ECDSA P-256 SPKI açık anahtarı varsa ECDSA doğrulayıcısı,
    /// yoksa yapılandırılmamış doğrulayıcı döndürür.
    /// </summary>
    /// <param name="publicKeyBase64">SPKI Base64; boşsa yapılandırılmamış doğrulayıcı döner.</param>
    /// <param name="keyId">Beklenen imza anahtarı kimliği.</param>
    public static IManifestSignatureVerifier CreateLauncherUpdateVerifier(string publicKeyBase64, string keyId)
        => string.IsNullOrWhiteSpace(publicKeyBase64)
            ? new NotConfiguredManifestSignatureVerifier()
            : new EcdsaManifestSignatureVerifier(publicKeyBase64, keyId);
}
