/*
 * Catalog data bound from JSON, in which LauncherCatalog holds the GameCatalogEntry list plus
 * catalog-wide sponsor campaigns, announcements and discovery settings. Property initializers
 * supply the values used when a property is missing from the payload, so lists come out empty
 * rather than null. Entry properties marked JsonIgnore are never read from or written to JSON and
 * must be set in code.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class GameCatalogEntry
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("slug")]
    public string Slug { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("patchName")]
    public string PatchName { get; set; } = string.Empty;

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("patchReleases")]
    public List<GamePatchReleaseDefinition> PatchReleases { get; set; } = [];

    [JsonPropertyName("variants")]
    public List<GameReleaseVariantDefinition> Variants { get; set; } = [];

    [JsonPropertyName("supportedGameVersions")]
    public List<string> SupportedGameVersions { get; set; } = [];

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// IsAccessible and DownloadAvailable both default to true, so a payload that omits them leaves
    /// the game accessible and downloadable.
    /// </summary>
    [JsonPropertyName("isAccessible")]
    public bool IsAccessible { get; set; } = true;

    [JsonPropertyName("store")]
    public string Store { get; set; } = "MANUAL";

    [JsonPropertyName("steamAppId")]
    public string? SteamAppId { get; set; }

    [JsonPropertyName("epicCatalogItemId")]
    public string? EpicCatalogItemId { get; set; }

    [JsonPropertyName("epicAppName")]
    public string? EpicAppName { get; set; }

    [JsonPropertyName("gogProductId")]
    public string? GogProductId { get; set; }

    [JsonPropertyName("downloadAvailable")]
    public bool DownloadAvailable { get; set; } = true;

    [JsonPropertyName("availabilityStatus")]
    public string AvailabilityStatus { get; set; } = string.Empty;

    [JsonPropertyName("availabilityLabel")]
    public string AvailabilityLabel { get; set; } = string.Empty;

    [JsonPropertyName("availabilityReason")]
    public string AvailabilityReason { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("forumUrl")]
    public string? ForumUrl { get; set; }

    /// <summary>
    /// The property is not nullable and has no initializer, so an absent value leaves the enum's
    /// zero member.
    /// </summary>
    [JsonPropertyName("releaseChannel")]
    public ReleaseChannel ReleaseChannel { get; set; }

    [JsonPropertyName("coverImageUrl")]
    public string? CoverImageUrl { get; set; }

    [JsonPropertyName("coverImageSha256")]
    public string? CoverImageSha256 { get; set; }

    [JsonPropertyName("coverImageRevision")]
    public string? CoverImageRevision { get; set; }

    [JsonPropertyName("catalogCoverUrl")]
    public string? CatalogCoverUrl { get; set; }

    [JsonPropertyName("catalogCoverSha256")]
    public string? CatalogCoverSha256 { get; set; }

    [JsonPropertyName("catalogCoverRevision")]
    public string? CatalogCoverRevision { get; set; }

    [JsonPropertyName("catalogCoverWidth")]
    public int? CatalogCoverWidth { get; set; }

    [JsonPropertyName("catalogCoverHeight")]
    public int? CatalogCoverHeight { get; set; }

    [JsonPropertyName("catalogCoverFormat")]
    public string? CatalogCoverFormat { get; set; }

    [JsonPropertyName("coverImageWidth")]
    public int? CoverImageWidth { get; set; }

    [JsonPropertyName("coverImageHeight")]
    public int? CoverImageHeight { get; set; }

    [JsonPropertyName("coverImageFormat")]
    public string? CoverImageFormat { get; set; }

    [JsonPropertyName("legacyCoverImageUrl")]
    public string? LegacyCoverImageUrl { get; set; }

    [JsonPropertyName("forumThreadId")]
    public int? ForumThreadId { get; set; }

    [JsonPropertyName("forumEntitlement")]
    public ForumReplyEntitlementResult? ForumEntitlement { get; set; }

    [JsonPropertyName("sponsorCampaigns")]
    public List<SponsorCampaignDefinition> SponsorCampaigns { get; set; } = [];

    [JsonPropertyName("isTestMode")]
    public bool IsTestMode { get; set; }

    /// <summary>
    /// Initialized so entries built in code, or deserialized without a discovery object, still have
    /// one. CatalogDiscoveryOrdering.Sort reads its members without a null check.
    /// </summary>
    [JsonPropertyName("discovery")]
    public GameDiscoveryMetadata Discovery { get; set; } = new();

    /// <summary>
    /// Entry-level twin of Discovery.CatalogOrderId: Sort tries this one first and uses the
    /// Discovery value only when this is null. AddedAt below works the same way.
    /// </summary>
    [JsonPropertyName("catalogOrderId")]
    public long? CatalogOrderId { get; set; }

    [JsonPropertyName("addedAt")]
    public DateTimeOffset? AddedAt { get; set; }

    [JsonIgnore]
    public CatalogPatchState? ClientPatchState { get; set; }

    [JsonIgnore]
    public string? InstalledPatchVersion { get; set; }

    /// <summary>
    /// The Popularity sort uses this as its first key, so installed games lead that ordering.
    /// Because JSON ignores it, it stays false until code sets it.
    /// </summary>
    [JsonIgnore]
    public bool IsLocallyInstalled { get; set; }

    [JsonIgnore]
    public string? LocalInstallPath { get; set; }
}

public sealed class LauncherCatalog
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1";

    /// <summary>
    /// With no initializer, an absent value leaves default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("generatedAt")]
    public DateTimeOffset GeneratedAt { get; set; }

    [JsonPropertyName("games")]
    public List<GameCatalogEntry> Games { get; set; } = [];

    /// <summary>
    /// Campaigns held at catalog level, separate from each entry's own SponsorCampaigns list.
    /// </summary>
    [JsonPropertyName("sponsorCampaigns")]
    public List<SponsorCampaignDefinition> SponsorCampaigns { get; set; } = [];

    [JsonPropertyName("announcements")]
    public List<NativeAnnouncementDefinition> Announcements { get; set; } = [];

    /// <summary>
    /// Initialized so a catalog without discoverySettings still gets the default settings.
    /// </summary>
    [JsonPropertyName("discoverySettings")]
    public CatalogDiscoverySettings DiscoverySettings { get; set; } = new();
}
