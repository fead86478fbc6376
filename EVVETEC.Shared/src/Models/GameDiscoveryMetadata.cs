/*
 * Per-game discovery data covering placement controls (Pinned, PinOrder, ManualPriority), install
 * and forum counters, publication dates and badges. CatalogDiscoveryOrdering.Sort reads several of
 * these as sort keys. Nullable counters can tell an absent value from zero, and
 * TotalInstallOperations does the same through a companion flag.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class GameDiscoveryMetadata
{
    /// <summary>
    /// Backing field, so the setter below can also record that a value was supplied.
    /// </summary>
    private int _totalInstallOperations;

    [JsonPropertyName("pinned")]
    public bool Pinned { get; set; }

    /// <summary>
    /// Sort treats 0 or less as unset and caps values above 1000, and reads this only while Pinned
    /// is true.
    /// </summary>
    [JsonPropertyName("pinOrder")]
    public int PinOrder { get; set; }

    [JsonPropertyName("manualPriority")]
    public int ManualPriority { get; set; }

    [JsonPropertyName("uniqueInstallCount")]
    public int UniqueInstallCount { get; set; }

    [JsonPropertyName("uniqueSuccessfulInstallerCount")]
    public int? UniqueSuccessfulInstallerCount { get; set; }

    [JsonPropertyName("totalInstallOperations")]
    public int TotalInstallOperations
    {
        get => _totalInstallOperations;
        // Any assignment sets HasTotalInstallOperations, including one made by the deserializer
        // when totalInstallOperations is present. An explicit 0 therefore counts as present, while
        // an absent property leaves the flag false.
        set
        {
            _totalInstallOperations = value;
            HasTotalInstallOperations = true;
        }
    }

    /// <summary>
    /// Only the TotalInstallOperations setter changes this flag, and nothing resets it to false.
    /// The flag is not serialized, but with default options TotalInstallOperations is always
    /// written, so a serialize-then-deserialize round trip turns it true.
    /// </summary>
    [JsonIgnore]
    public bool HasTotalInstallOperations { get; private set; }

    [JsonPropertyName("totalInstallCount")]
    public int? TotalInstallCount { get; set; }

    [JsonPropertyName("totalSuccessfulInstallCount")]
    public int? TotalSuccessfulInstallCount { get; set; }

    [JsonPropertyName("communityMetricMode")]
    public string? CommunityMetricMode { get; set; }

    [JsonPropertyName("updateInstallOperations")]
    public int UpdateInstallOperations { get; set; }

    [JsonPropertyName("currentInstalledCount")]
    public int CurrentInstalledCount { get; set; }

    [JsonPropertyName("removeOperations")]
    public int RemoveOperations { get; set; }

    [JsonPropertyName("last7dNewUniqueInstallers")]
    public int Last7dNewUniqueInstallers { get; set; }

    [JsonPropertyName("last30dNewUniqueInstallers")]
    public int Last30dNewUniqueInstallers { get; set; }

    [JsonPropertyName("firstPublishedAt")]
    public DateTimeOffset? FirstPublishedAt { get; set; }

    [JsonPropertyName("catalogOrderId")]
    public long? CatalogOrderId { get; set; }

    [JsonPropertyName("addedAt")]
    public DateTimeOffset? AddedAt { get; set; }

    [JsonPropertyName("latestPatchPublishedAt")]
    public DateTimeOffset? LatestPatchPublishedAt { get; set; }

    [JsonPropertyName("forumLastActivityAt")]
    public DateTimeOffset? ForumLastActivityAt { get; set; }

    [JsonPropertyName("forumReplyCount")]
    public int ForumReplyCount { get; set; }

    [JsonPropertyName("forumMessageCount")]
    public int? ForumMessageCount { get; set; }

    [JsonPropertyName("forumViewCount")]
    public int? ForumViewCount { get; set; }

    [JsonPropertyName("forumCustomCount")]
    public int? ForumCustomCount { get; set; }

    [JsonPropertyName("forumMetricMode")]
    public string? ForumMetricMode { get; set; }

    [JsonPropertyName("forumActivityKnown")]
    public bool ForumActivityKnown { get; set; }

    [JsonPropertyName("popularityRank")]
    public int PopularityRank { get; set; }

    [JsonPropertyName("forumMetricText")]
    public string? ForumMetricText { get; set; }

    [JsonPropertyName("badges")]
    public List<string> Badges { get; set; } = [];
}
