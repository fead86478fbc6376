/*
 * Verifies a signature over a canonical payload, identified by manifest type, algorithm and
 * signing key id.
 */
namespace EVVETEC.Shared.Interfaces;

public interface IManifestSignatureVerifier
{
    Task<ManifestSignatureVerificationResult> VerifyAsync(
        string manifestType,
        string algorithm,
        string signingKeyId,
        string canonicalPayload,
        string signature,
        CancellationToken ct = default);
}
