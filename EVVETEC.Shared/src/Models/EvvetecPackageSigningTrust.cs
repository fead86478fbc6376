namespace EVVETEC.Shared.Models;

/// <summary>
/// EVVETEC-owned public verification identity. Keep synchronized with the
/// EVVETEC_ASSET_PACK_SIGNING_KEY_ID and
/// EVVETEC_ASSET_PACK_PUBLIC_KEY_SPKI_BASE64 values.
/// </summary>
public static class EvvetecPackageSigningTrust
{
    /// <summary>
    /// Rotating the key means updating both constants together and keeping them in sync with the
    /// environment values named above.
    /// </summary>
    public const string KeyId = "package-release-2026-01";
    /// <summary>
    /// Base64-encoded SubjectPublicKeyInfo public key, used only for verification.
    /// </summary>
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==";
}
