namespace EVVETEC.Shared.Models;

using System.Text.Json.Serialization;

/// <summary>
/// PatchReleaseDefinition declaration contract.
/// </summary>
public sealed class GamePatchReleaseDefinition
{
    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("supportedGameVersions")]
    public List<string> SupportedGameVersions { get; set; } = [];

    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; set; }

    /// <summary>
    /// Defaults to true, so a release whose JSON omits the field deserializes as active.
    /// </summary>
    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Nullable so that an absent value stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("deliveryReady")]
    public bool? DeliveryReady { get; set; }

    [JsonPropertyName("detectionDefinition")]
    public GameDetectionDefinition DetectionDefinition { get; set; } = new();

    [JsonPropertyName("releaseNotesMarkdown")]
    public string? ReleaseNotesMarkdown { get; set; }

    [JsonPropertyName("packageSha256")]
    public string? PackageSha256 { get; set; }

    /// <summary>
    /// Each file key maps to a list of accepted hashes, so one file can match several builds. Any
    /// non-empty entry here makes HasIntegrityEvidence true, even if its hash list is empty.
    /// </summary>
    [JsonPropertyName("sourceFileSha256")]
    public Dictionary<string, List<string>> SourceFileSha256 { get; set; } = new();

    /// <summary>
    /// Same shape as SourceFileSha256, but for files after installation. Either dictionary alone is
    /// enough for the release to count as carrying evidence.
    /// </summary>
    [JsonPropertyName("installedFileSha256")]
    public Dictionary<string, List<string>> InstalledFileSha256 { get; set; } = new();

    [JsonPropertyName("languageFileSources")]
    public List<LanguageFileSourceDefinition> LanguageFileSources { get; set; } = [];

    /// <summary>Kaynak veya kurulu dosya hash kanıtı taşıyan release.</summary>
    [JsonIgnore]
    public bool HasIntegrityEvidence => SourceFileSha256.Count > 0 || InstalledFileSha256.Count > 0;
}

/// <summary>
/// Game-specific extension helpers.
/// </summary>
public static class GamePatchReleaseEvidence
{
    /// <summary>
    /// Returns the releases that carry integrity evidence.
    /// </summary>
    public static IReadOnlyList<GamePatchReleaseDefinition> EvidenceReleases(this GameDefinition game) => game.PatchReleases.Where(r => r.HasIntegrityEvidence).ToList();

    /// <summary>
    /// Returns true when the evidence release is present.
    /// </summary>
    public static bool HasEvidenceReleases(this GameDefinition game) => game.PatchReleases.Any(r => r.HasIntegrityEvidence);
}

/// <summary>
/// Forum thread reply gate rules.
/// </summary>
public static class ForumThreadGatePolicy
{
    /// <summary>
    /// Requires the forum reply.
    /// </summary>
    public static bool RequiresForumReply(int? forumThreadId, string? forumUrl, bool isTestMode = false, bool bypass = false)
    {
        // Test mode, bypass, or a missing or non-positive thread id means no reply is needed, and
        // this check wins over the URL. For example, thread id 0 with any URL returns false.
        if (isTestMode || bypass || forumThreadId is null or <= 0) return false;
        // With a valid thread id but no URL, the reply is still required. The path check only runs
        // when a URL is present, so a blank URL cannot switch the gate off.
        if (string.IsNullOrWhiteSpace(forumUrl)) return true;
        // With a valid thread id and a URL, the reply is required only when the URL is an absolute
        // link to a thread path. A relative or board-level URL returns false.
        return HasDedicatedForumThreadPath(forumUrl);
    }

    /// <summary>
    /// Handles has dedicated forum thread path.
    /// </summary>
    public static bool HasDedicatedForumThreadPath(string? forumUrl)
    {
        // A blank URL, or one that does not parse as an absolute URI after trimming, is never
        // treated as a thread path.
        if (string.IsNullOrWhiteSpace(forumUrl) || !Uri.TryCreate(forumUrl.Trim(), UriKind.Absolute, out Uri? uri)) return false;
        string path = uri.AbsolutePath;
        // The match ignores case and checks only the start of the path, so "/Konu/123" counts.
        // Query strings and fragments are not part of AbsolutePath and do not affect the result.
        return path.StartsWith("/konular/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/konu/", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Game version detection definition.
/// </summary>
public sealed class GameDetectionDefinition
{
    [JsonPropertyName("versionFilePath")]
    public string? VersionFilePath { get; set; }

    [JsonPropertyName("versionDetectionStrategy")]
    public string VersionDetectionStrategy { get; set; } = "FileVersion";

    [JsonPropertyName("supportedGameVersionMarkers")]
    public List<string> SupportedGameVersionMarkers { get; set; } = [];

    [JsonPropertyName("minimumSupportedVersion")]
    public string? MinimumSupportedVersion { get; set; }

    [JsonPropertyName("maximumSupportedVersion")]
    public string? MaximumSupportedVersion { get; set; }

    [JsonPropertyName("supportedFileSha256")]
    public Dictionary<string, string[]> SupportedFileSha256 { get; set; } = new();

    /// <summary>
    /// The outer key is a file. The inner dictionary maps a hash of that file to a game version.
    /// </summary>
    [JsonPropertyName("fileSha256GameVersions")]
    public Dictionary<string, Dictionary<string, string>> FileSha256GameVersions { get; set; } = new();

    [JsonPropertyName("steamBuildIdGameVersions")]
    public Dictionary<string, string> SteamBuildIdGameVersions { get; set; } = new();

    [JsonPropertyName("optionalFileSha256")]
    public Dictionary<string, string[]> OptionalFileSha256 { get; set; } = new();
}

public sealed class GameEntitlement
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("channelAccess")]
    public List<string> ChannelAccess { get; set; } = [];

    [JsonPropertyName("canView")]
    public bool CanView { get; set; }

    [JsonPropertyName("canDownload")]
    public bool CanDownload { get; set; }

    [JsonPropertyName("canInstall")]
    public bool CanInstall { get; set; }
}

/// <summary>
/// Game Game-specific record.
/// </summary>
/// <param name="Id">Unique identifier of the associated record.</param>
/// <param name="Role">Role value used by the request.</param>
/// <param name="Sha256">Content fingerprint stored for integrity diagnostics.</param>
public sealed record GameIntelligenceFingerprint(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// Game Game-specific record.
/// </summary>
/// <param name="SchemaVersion">Contract or binary schema version for forward compatibility checks.</param>
/// <param name="GameId">Game or project identifier referenced by the contract.</param>
/// <param name="SteamAppId">SteamAppId reference.</param>
/// <param name="RegisteredBuildId">RegisteredBuildId reference.</param>
/// <param name="BuildIdSource">Current BuildIdSource value.</param>
/// <param name="Engine">Engine identity.</param>
/// <param name="Operation">Operation reference used to correlate the contract.</param>
/// <param name="PatchVersion">PatchVersion reference.</param>
/// <param name="PackageSha256">PackageSha256 value.</param>
/// <param name="Fingerprints">Content fingerprint stored for integrity diagnostics.</param>
public sealed record GameIntelligenceObservation(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("gameId")] string GameId,
    [property: JsonPropertyName("steamAppId")] string SteamAppId,
    [property: JsonPropertyName("registeredBuildId")] string RegisteredBuildId,
    [property: JsonPropertyName("buildIdSource")] string BuildIdSource,
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("patchVersion")] string PatchVersion,
    [property: JsonPropertyName("packageSha256")] string PackageSha256,
    [property: JsonPropertyName("fingerprints")] IReadOnlyList<GameIntelligenceFingerprint> Fingerprints)
{
    /// <summary>
    /// Technical details of the observation.
    /// </summary>
    [JsonPropertyName("technical"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameObservationTechnical? Technical { get; init; }
}

/// <summary>
/// Game Game-specific record.
/// </summary>
public sealed record GameObservationTechnical
{
    /// <summary>
    /// Each null field is left out of the written JSON rather than written as null, so readers must
    /// treat a missing key as unknown.
    /// </summary>
    [JsonPropertyName("launcherVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? LauncherVersion { get; init; }
    [JsonPropertyName("gameVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? GameVersion { get; init; }
    [JsonPropertyName("engineVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? EngineVersion { get; init; }
    [JsonPropertyName("detectionSource"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DetectionSource { get; init; }
    [JsonPropertyName("detectionConfidence"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? DetectionConfidence { get; init; }
}

/// <summary>
/// A store-specific release of a game's patch; the catalog parser promotes the first variant to
/// primary when none is marked.
/// </summary>
public sealed class GameReleaseVariantDefinition
{
    [JsonPropertyName("variantKey")]
    public string VariantKey { get; set; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("storefront")]
    public string Storefront { get; set; } = "steam";

    [JsonPropertyName("targetBuildId")]
    public string? TargetBuildId { get; set; }

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("releaseId")]
    public string? ReleaseId { get; set; }

    [JsonPropertyName("isPrimary")]
    public bool IsPrimary { get; set; }

    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(PatchVersion) ? Label : $"{Label} ({PatchVersion})";
}
