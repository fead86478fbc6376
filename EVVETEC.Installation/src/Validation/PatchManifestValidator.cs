using EVVETEC.Infrastructure.Updates;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Bounds and portable-path rule for patch manifest entries.
/// </summary>
public static class PatchManifestValidator
{
    /// <summary>
    /// The same ceiling the delta plan applies to a manifest's file list.
    /// </summary>
    public const int DefaultMaximumFiles = 20_000;

    /// <summary>
    /// A manifest path is portable when it passes the distribution manifest's path rule: forward
    /// slashes only, relative, no empty, "." or ".." segment, no reserved character or device name.
    /// </summary>
    public static bool IsValidPath(string path) => DistributionManifestVerifier.SafePath(path);
}
