/*
 * Discovery settings bound from JSON, whose initializers apply whenever a property is absent:
 * popularity sort, a 14-day new badge, 7-day updated and forum windows, two popular badges and a
 * 15-minute forum cache.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class CatalogDiscoverySettings
{
    [JsonPropertyName("defaultSort")]
    public string DefaultSort { get; set; } = "POPULARITY";

    [JsonPropertyName("newBadgeDays")]
    public int NewBadgeDays { get; set; } = 14;

    [JsonPropertyName("updatedBadgeDays")]
    public int UpdatedBadgeDays { get; set; } = 7;

    [JsonPropertyName("forumActiveDays")]
    public int ForumActiveDays { get; set; } = 7;

    [JsonPropertyName("popularBadgeCount")]
    public int PopularBadgeCount { get; set; } = 2;

    [JsonPropertyName("forumActivityCacheMinutes")]
    public int ForumActivityCacheMinutes { get; set; } = 15;
}
