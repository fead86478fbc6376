/*
 * JSON shapes for sponsor campaigns, game feedback submission and its reply, and announcements.
 * The campaign and announcement types each have IsActiveAt, which uses the same window rule: the
 * enabled flag, an inclusive start and an exclusive end.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// A campaign read from JSON that lacks "enabled" or "placement" is enabled and placed as
/// GameDetailSponsor by default.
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

    [JsonPropertyName("placement")]
    public SponsorPlacement Placement { get; set; } = SponsorPlacement.GameDetailSponsor;

    [JsonPropertyName("startAt")]
    public DateTimeOffset? StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public DateTimeOffset? EndAt { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("gameId")]
    public string? GameId { get; set; }

    /// <summary>
    /// Active when enabled and start &lt;= now &lt; end, with a missing bound leaving that side
    /// open. With a start of 10:00 and an end of 12:00, 10:00 is active and 12:00 is not.
    /// DateTimeOffset compares instants, so differing offsets do not change the result.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset utcNow)
    {
        return Enabled &&
               (!StartAt.HasValue || StartAt.Value <= utcNow) &&
               (!EndAt.HasValue || EndAt.Value > utcNow);
    }
}

/// <summary>
/// Reply to a feedback submission: whether it was accepted and an optional identifier for it.
/// </summary>
public sealed class GameFeedbackSubmissionResponse
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; set; }

    [JsonPropertyName("feedbackId")]
    public string? FeedbackId { get; set; }
}

/// <summary>
/// Only GameId defaults to a non-null value; every other field may be omitted. The screenshot
/// travels as base64 text, with its MIME type in a separate field.
/// </summary>
public sealed class GameFeedbackSubmissionRequest
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("patchVersion")]
    public string? PatchVersion { get; set; }

    [JsonPropertyName("steamBuildId")]
    public string? SteamBuildId { get; set; }

    [JsonPropertyName("storefront")]
    public string? Storefront { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("reasonLabel")]
    public string? ReasonLabel { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("screenshotBase64")]
    public string? ScreenshotBase64 { get; set; }

    [JsonPropertyName("screenshotMimeType")]
    public string? ScreenshotMimeType { get; set; }

    [JsonPropertyName("clientVersion")]
    public string? ClientVersion { get; set; }
}

/// <summary>
/// A catalog or status announcement. Like a sponsor campaign, its window is active from StartsAt
/// inclusive up to EndsAt exclusive, and a missing bound leaves that side open.
/// </summary>
public sealed class NativeAnnouncementDefinition
{
    /// <summary>
    /// These properties have no JsonPropertyName attributes, so their JSON names depend on the
    /// serializer options in use. A missing Severity, DisplayMode or ScrollSpeed reads as "info",
    /// "static" or "normal".
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public string? ActionLabel { get; set; }
    public string? TargetGameId { get; set; }
    public string? TargetUrl { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public bool Enabled { get; set; } = true;
    public string DisplayMode { get; set; } = "static";
    public string ScrollSpeed { get; set; } = "normal";
    public string? Badge { get; set; }

    /// <summary>
    /// Enabled false makes the announcement inactive whatever its window.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset utcNow) =>
        Enabled && (!StartsAt.HasValue || StartsAt.Value <= utcNow) && (!EndsAt.HasValue || EndsAt.Value > utcNow);
}
