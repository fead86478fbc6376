/*
 * Implements IManifestSignatureVerifier by returning NotConfigured for every call, ignoring all
 * arguments and checking nothing.
 */
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Infrastructure.Security;

public sealed class NotConfiguredManifestSignatureVerifier : IManifestSignatureVerifier
{
    public Task<ManifestSignatureVerificationResult> VerifyAsync(string manifestType, string algorithm, string signingKeyId, string canonicalPayload, string signature, CancellationToken ct = default) => Task.FromResult(ManifestSignatureVerificationResult.NotConfigured());
}
