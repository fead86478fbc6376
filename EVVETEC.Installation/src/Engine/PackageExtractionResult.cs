/*
 * Carries the outcome of extracting a package. It holds either a package with every status
 * "VERIFIED", or a null package with a failure code, the verify step and the status strings the
 * caller supplies.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Engine;

public sealed record PackageExtractionResult(
    PackageDefinition? Package,
    string? FailureCode,
    string VerifyStep,
    string PackageIdentityStatus,
    string ManifestStatus,
    string GrantStatus,
    string? SafeExceptionType)
{
    /// <summary>
    /// Success fixes the step to ManifestFileHashes and leaves FailureCode and SafeExceptionType
    /// null.
    /// </summary>
    public static PackageExtractionResult Ok(PackageDefinition package) =>
        new(package, null, "ManifestFileHashes", "VERIFIED", "VERIFIED", "VERIFIED", null);

    public static PackageExtractionResult Fail(
        string failureCode,
        string verifyStep,
        string packageIdentityStatus,
        string manifestStatus,
        string grantStatus,
        string? safeExceptionType = null) =>
        new(null, failureCode, verifyStep, packageIdentityStatus, manifestStatus, grantStatus, safeExceptionType);
}
