using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Verify the signature on a PatchManifest before trusting its file hashes.
/// </summary>
public interface IPackageSignatureVerifier
{
    /// <summary>
    /// A NotConfigured result means no verification happened; callers must not treat it as
    /// verified.
    /// </summary>
    Task<PackageSignatureVerificationResult> VerifyAsync(
        PatchManifest manifest,
        CancellationToken ct = default);
}
