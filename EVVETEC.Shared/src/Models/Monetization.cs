/*
 * Defines the JSON shape of monetization data: sponsor placement slots, supporter accent colours
 * and the supporter entries listed on a game's team tab. Both enums carry their own string
 * converter, so they are written as the names in their attributes rather than as numbers.
 * SupporterDefinition maps each property to a camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

[JsonConverter(typeof(JsonStringEnumConverter<SponsorPlacement>))]
public enum SponsorPlacement
{
    [JsonStringEnumMemberName("HOME_HERO_SECONDARY")]
    HomeHeroSecondary,
    [JsonStringEnumMemberName("CATALOG_BANNER")]
    CatalogBanner,
    [JsonStringEnumMemberName("GAME_DETAIL_SPONSOR")]
    GameDetailSponsor
}

[JsonConverter(typeof(JsonStringEnumConverter<SupporterAccent>))]
public enum SupporterAccent
{
    [JsonStringEnumMemberName("DEFAULT")]
    Default,
    [JsonStringEnumMemberName("SAPPHIRE")]
    Sapphire,
    [JsonStringEnumMemberName("EMERALD")]
    Emerald,
    [JsonStringEnumMemberName("VIOLET")]
    Violet,
    [JsonStringEnumMemberName("AMBER")]
    Amber,
    [JsonStringEnumMemberName("ROSE")]
    Rose,
    [JsonStringEnumMemberName("CYAN")]
    Cyan,
    /// <summary>
    /// Lowercase names from an older accent set map to separate Legacy members, so callers can
    /// still tell them apart from the uppercase set after reading.
    /// </summary>
    [JsonStringEnumMemberName("blue")]
    LegacyBlue,
    [JsonStringEnumMemberName("green")]
    LegacyGreen,
    [JsonStringEnumMemberName("purple")]
    LegacyPurple,
    [JsonStringEnumMemberName("gold")]
    LegacyGold,
    [JsonStringEnumMemberName("rose")]
    LegacyRose,
    [JsonStringEnumMemberName("slate")]
    LegacySlate
}

/// <summary>
/// A contributor shown on a game's team tab. ForumUserId is null when the catalog row carries no
/// positive id.
/// </summary>
public sealed class SupporterDefinition
{
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("roleOrTier")]
    public string RoleOrTier { get; set; } = string.Empty;

    [JsonPropertyName("forumUserId")]
    public int? ForumUserId { get; set; }

    [JsonPropertyName("forumProfileUrl")]
    public string? ForumProfileUrl { get; set; }

    [JsonPropertyName("displayOrder")]
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Enabled and DisplayPublicly default to true, so a JSON entry that leaves them out is kept
    /// and shown publicly.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("displayPublicly")]
    public bool DisplayPublicly { get; set; } = true;

    /// <summary>
    /// A missing accent leaves the first member, Default.
    /// </summary>
    [JsonPropertyName("accent")]
    public SupporterAccent Accent { get; set; }
}
