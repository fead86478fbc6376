namespace EVVETEC.Shared.Models;

/// <summary>Well-known sources an exact game version is resolved from.</summary>
public static class GameVersionDetectionSources
{
    /// <summary>
    /// String tokens rather than an enum, so persisted or transmitted values stay readable.
    /// </summary>
    public const string ConfiguredVersionFile = "CONFIGURED_VERSION_FILE";
    public const string ExactSourceHash = "EXACT_SOURCE_HASH";
    public const string SteamBuildMapping = "STEAM_BUILD_MAPPING";
    public const string EpicManifest = "EPIC_MANIFEST";
    public const string UnityPlayerSettings = "UNITY_PLAYER_SETTINGS";
    public const string ExecutableVersion = "EXECUTABLE_VERSION";
}

/// <summary>Well-known game version detection confidence values.</summary>
public static class GameVersionDetectionConfidence
{
    public const string High = "HIGH";
    public const string Low = "LOW";
}
