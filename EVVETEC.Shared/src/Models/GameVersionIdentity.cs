/*
 * Decides whether a game's known version list constrains, and accepts, a given Steam build id,
 * using the detection definition's build-to-version map.
 */
namespace EVVETEC.Shared.Models;

public static class GameVersionIdentity
{
    /// <summary>
    /// True when that map has entries or any listed version is all ASCII digits after trimming,
    /// e.g. "12345".
    /// </summary>
    public static bool HasSteamBuildConstraints(IReadOnlyCollection<string> versions, GameDetectionDefinition detection)
        => detection.SteamBuildIdGameVersions.Count > 0 ||
           versions.Any(v => !string.IsNullOrWhiteSpace(v) && v.Trim().All(char.IsAsciiDigit));
    public static bool SupportsSteamBuild(IReadOnlyCollection<string> versions, GameDetectionDefinition detection, string? buildId)
    {
        if (string.IsNullOrWhiteSpace(buildId)) return false;
        var build = buildId.Trim();
        if (!build.All(char.IsAsciiDigit)) return false;
        var expectedVersions = detection.SteamBuildIdGameVersions
            .Where(p => p.Key.Trim() == build)
            .Select(p => p.Value.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Conflicting versions for one build count as ambiguous and reject it; otherwise the raw
        // build or its single mapped version must be listed.
        if (expectedVersions.Length > 1) return false;
        return versions.Contains(build, StringComparer.Ordinal) ||
               (expectedVersions.Length == 1 && versions.Contains(expectedVersions[0], StringComparer.Ordinal));
    }
}
