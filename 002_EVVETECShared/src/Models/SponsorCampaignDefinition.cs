using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// Sponsor entry from the catalog, shown in its placement while enabled and inside its date window.
/// </summary>
public sealed class SponsorCampaignDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("sponsorName")]
    public string SponsorName { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("shortText")]
    public string ShortText { get; set; } = string.Empty;

    [JsonPropertyName("ctaText")]
    public string? CtaText { get; set; }

    [JsonPropertyName("targetUrl")]
    public string TargetUrl { get; set; } = string.Empty;

    [JsonPropertyName("imageAsset")]
    public string? ImageAsset { get; set; }

    [JsonPropertyName("imageAssetSha256")]
    public string? ImageAssetSha256 { get; set; }

    [JsonPropertyName("imageAssetRevision")]
    public string? ImageAssetRevision { get; set; }

    /// <summary>
    /// Placement defaults to the game detail slot when the JSON omits it.
    /// </summary>
    [JsonPropertyName("placement")]
    public SponsorPlacement Placement { get; set; } = SponsorPlacement.GameDetailSponsor;

    [JsonPropertyName("startAt")]
    public DateTimeOffset? StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public DateTimeOffset? EndAt { get; set; }

    /// <summary>
    /// Campaigns are enabled unless the JSON says otherwise.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("gameId")]
    public string? GameId { get; set; }

    /// <summary>
    /// The window is half-open: active from StartAt inclusive up to EndAt exclusive. A missing
    /// bound leaves that side open, so with neither set only Enabled decides. Start 10:00 and end
    /// 12:00 is active at 10:00 but not at 12:00.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset utcNow)
    {
        return Enabled &&
               (!StartAt.HasValue || StartAt.Value <= utcNow) &&
               (!EndAt.HasValue || EndAt.Value > utcNow);
    }
}

public sealed class GameFeedbackSubmissionResponse
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; set; }

    [JsonPropertyName("feedbackId")]
    public string? FeedbackId { get; set; }
}
