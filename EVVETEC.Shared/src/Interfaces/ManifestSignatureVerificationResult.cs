/*
 * Immutable three-state result of a manifest signature check, built only through its init-only
 * properties or the factories below.
 */
namespace EVVETEC.Shared.Interfaces;

public sealed class ManifestSignatureVerificationResult
{
    public bool IsConfigured { get; init; }
    public bool IsVerified { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Verified is the only factory that sets IsVerified. NotConfigured leaves both flags false,
    /// and Fail sets IsConfigured with a message, so IsConfigured separates a skipped check from a
    /// rejected one.
    /// </summary>
    public static ManifestSignatureVerificationResult Verified()
        => new() { IsConfigured = true, IsVerified = true };

    public static ManifestSignatureVerificationResult NotConfigured()
        => new() { IsConfigured = false };

    public static ManifestSignatureVerificationResult Fail(string message)
        => new() { IsConfigured = true, ErrorMessage = message };
}
