/*
 * Describes one game as a mutable JSON model: its text, image URLs each paired with a SHA-256 and
 * a revision, release and publishing state, and forum and feedback links. It also nests
 * definitions for stores, detection, install, language files and entitlement. Most members
 * round-trip through System.Text.Json under camelCase names. The JsonIgnore members hold
 * selections made at runtime, and GetStore picks an enabled store entry from StoreDefinitions.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class GameDefinition
{
    /// <summary>
    /// Stays an empty string rather than null when JSON omits the key, because the initializer runs
    /// before the deserializer assigns the keys that are present; the same holds for the other
    /// string.Empty defaults.
    /// </summary>
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("patchName")]
    public string PatchName { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the strings above, this and the other image strings have no initializer, so they stay
    /// null when the JSON lacks them and readers must allow for null.
    /// </summary>
    [JsonPropertyName("coverImageUrl")]
    public string CoverImageUrl { get; set; }

    [JsonPropertyName("coverImageSha256")]
    public string CoverImageSha256 { get; set; }

    [JsonPropertyName("coverImageRevision")]
    public string CoverImageRevision { get; set; }

    [JsonPropertyName("catalogCoverUrl")]
    public string CatalogCoverUrl { get; set; }

    [JsonPropertyName("catalogCoverSha256")]
    public string CatalogCoverSha256 { get; set; }

    [JsonPropertyName("catalogCoverRevision")]
    public string CatalogCoverRevision { get; set; }

    /// <summary>
    /// The nullable dimensions stay null when no size is given, which keeps an unknown size apart
    /// from zero.
    /// </summary>
    [JsonPropertyName("catalogCoverWidth")]
    public int? CatalogCoverWidth { get; set; }

    [JsonPropertyName("catalogCoverHeight")]
    public int? CatalogCoverHeight { get; set; }

    [JsonPropertyName("catalogCoverFormat")]
    public string CatalogCoverFormat { get; set; }

    [JsonPropertyName("coverImageWidth")]
    public int? CoverImageWidth { get; set; }

    [JsonPropertyName("coverImageHeight")]
    public int? CoverImageHeight { get; set; }

    [JsonPropertyName("coverImageFormat")]
    public string CoverImageFormat { get; set; }

    [JsonPropertyName("legacyCoverImageUrl")]
    public string LegacyCoverImageUrl { get; set; }

    [JsonPropertyName("iconImageUrl")]
    public string IconImageUrl { get; set; }

    [JsonPropertyName("iconImageSha256")]
    public string IconImageSha256 { get; set; }

    [JsonPropertyName("iconImageRevision")]
    public string IconImageRevision { get; set; }

    [JsonPropertyName("bannerImageUrl")]
    public string BannerImageUrl { get; set; }

    [JsonPropertyName("bannerImageSha256")]
    public string BannerImageSha256 { get; set; }

    [JsonPropertyName("bannerImageRevision")]
    public string BannerImageRevision { get; set; }

    /// <summary>
    /// Omitted from output while null, so a serialized definition carries an
    /// installedOutputManifest key only once one is set; reading is unaffected.
    /// </summary>
    [JsonPropertyName("installedOutputManifest")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PatchManifest InstalledOutputManifest { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// A definition whose JSON has no patchVersion reports 1.0.0, not an empty string.
    /// </summary>
    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = "1.0.0";

    [JsonPropertyName("patchReleases")]
    public List<GamePatchReleaseDefinition> PatchReleases { get; set; } = [];

    [JsonPropertyName("variants")]
    public List<GameReleaseVariantDefinition> Variants { get; set; } = [];

    [JsonPropertyName("releaseChannel")]
    public ReleaseChannel ReleaseChannel { get; set; }

    [JsonPropertyName("visibility")]
    public GameVisibility Visibility { get; set; }

    [JsonPropertyName("publishStatus")]
    public GamePublishStatus PublishStatus { get; set; }

    [JsonPropertyName("isTestMode")]
    public bool IsTestMode { get; set; }

    [JsonPropertyName("lastPublishedAt")]
    public DateTimeOffset? LastPublishedAt { get; set; }

    [JsonPropertyName("supportedGameVersions")]
    public List<string> SupportedGameVersions { get; set; } = [];

    [JsonPropertyName("gameplayVideoUrl")]
    public string GameplayVideoUrl { get; set; }

    [JsonPropertyName("forumUrl")]
    public string ForumUrl { get; set; }

    [JsonPropertyName("forumThreadId")]
    public int? ForumThreadId { get; set; }

    /// <summary>
    /// DownloadAvailable and IsActive default to true, so JSON that omits these keys yields an
    /// active, downloadable entry; only an explicit false turns them off.
    /// </summary>
    [JsonPropertyName("downloadAvailable")]
    public bool DownloadAvailable { get; set; } = true;

    [JsonPropertyName("availabilityStatus")]
    public string AvailabilityStatus { get; set; } = string.Empty;

    [JsonPropertyName("availabilityLabel")]
    public string AvailabilityLabel { get; set; } = string.Empty;

    [JsonPropertyName("availabilityReason")]
    public string AvailabilityReason { get; set; } = string.Empty;

    [JsonPropertyName("isActive")]
    public bool IsActive { get; set; } = true;

    [JsonPropertyName("feedbackEnabled")]
    public bool FeedbackEnabled { get; set; }

    [JsonPropertyName("feedbackTitle")]
    public string FeedbackTitle { get; set; }

    [JsonPropertyName("feedbackUrl")]
    public string FeedbackUrl { get; set; }

    /// <summary>
    /// Fallback label used when the JSON has no feedbackButtonText; an explicit null in the JSON
    /// still replaces it with null.
    /// </summary>
    [JsonPropertyName("feedbackButtonText")]
    public string FeedbackButtonText { get; set; } = "Geri Bildirim";

    [JsonPropertyName("releaseNotesMarkdown")]
    public string ReleaseNotesMarkdown { get; set; }

    [JsonPropertyName("releaseNotesUrl")]
    public string ReleaseNotesUrl { get; set; }

    /// <summary>
    /// Embeds the entitlement result; only its JSON-named members are written, so its retry, HTTP
    /// status and diagnostic values never reach serialized output.
    /// </summary>
    [JsonPropertyName("forumEntitlement")]
    public ForumReplyEntitlementResult ForumEntitlement { get; set; }

    [JsonPropertyName("supporters")]
    public List<SupporterDefinition> Supporters { get; set; } = [];

    [JsonPropertyName("sponsorCampaigns")]
    public List<SponsorCampaignDefinition> SponsorCampaigns { get; set; } = [];

    /// <summary>
    /// Nested definitions start as fresh instances, so they can be used without a null check unless
    /// the JSON carries an explicit null for the key.
    /// </summary>
    [JsonPropertyName("discovery")]
    public GameDiscoveryMetadata Discovery { get; set; } = new GameDiscoveryMetadata();

    [JsonPropertyName("storeDefinitions")]
    public List<StoreDefinition> StoreDefinitions { get; set; } = [];

    [JsonPropertyName("detectionDefinition")]
    public GameDetectionDefinition DetectionDefinition { get; set; } = new GameDetectionDefinition();

    [JsonPropertyName("installDefinition")]
    public InstallDefinition InstallDefinition { get; set; } = new InstallDefinition();

    [JsonPropertyName("languageFileSources")]
    public List<LanguageFileSourceDefinition> LanguageFileSources { get; set; } = [];

    [JsonPropertyName("entitlementDefinition")]
    public EntitlementDefinition EntitlementDefinition { get; set; } = new EntitlementDefinition();

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; }

    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; set; }

    /// <summary>
    /// Runtime-only choices (full package preference, selected variant and release) are neither
    /// saved nor restored, and come back as false or null after each deserialization.
    /// </summary>
    [JsonIgnore]
    public bool PreferFullPackage { get; set; }

    [JsonIgnore]
    public string SelectedVariantKey { get; set; }

    [JsonIgnore]
    public string SelectedReleaseId { get; set; }

    /// <summary>
    /// Scans StoreDefinitions in list order and returns the first entry whose Provider matches and
    /// whose IsEnabled is true. If a disabled entry precedes an enabled one for the same provider,
    /// the enabled one is returned. If no entry qualifies, the result is null.
    /// </summary>
    public StoreDefinition GetStore(StoreProvider provider)
    {
        return StoreDefinitions.FirstOrDefault(s => s.Provider == provider && s.IsEnabled);
    }
}
