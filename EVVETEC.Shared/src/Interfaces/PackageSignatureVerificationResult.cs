/*
 * Immutable result of a patch manifest signature check, built only through init-only properties or
 * the factories below.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public sealed class PackageSignatureVerificationResult
{
    public bool IsVerified { get; init; }
    public bool IsConfigured { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// IsVerified is false for both NotConfigured and Fail, and only IsConfigured tells them apart:
    /// false means no check ran, true with a message means the signature was rejected.
    /// </summary>
    public static PackageSignatureVerificationResult Verified()
        => new() { IsConfigured = true, IsVerified = true };

    public static PackageSignatureVerificationResult NotConfigured()
        => new() { IsConfigured = false };

    public static PackageSignatureVerificationResult Fail(string message)
        => new() { IsConfigured = true, ErrorMessage = message };
}
