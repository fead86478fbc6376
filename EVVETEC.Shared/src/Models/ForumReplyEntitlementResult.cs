/*
 * Holds the result of a forum reply entitlement check as a JSON model. The JSON-named properties
 * are read and written under the names shown. The JsonIgnore properties (retry delay, reuse flag,
 * HTTP status, diagnostic codes) stay in memory only and are never written or read by
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class ForumReplyEntitlementResult
{
    [JsonPropertyName("forumThreadId")]
    public int? ForumThreadId { get; set; }

    /// <summary>
    /// Defaults to CheckUnavailable, so a result built without setting Status, or read from JSON
    /// lacking "status", reads as an unavailable check rather than a pass.
    /// </summary>
    [JsonPropertyName("status")]
    public ForumReplyEntitlementStatus Status { get; set; } = ForumReplyEntitlementStatus.CheckUnavailable;

    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("bypass")]
    public bool Bypass { get; set; }

    [JsonPropertyName("checkedAt")]
    public DateTimeOffset? CheckedAt { get; set; }

    [JsonPropertyName("verifiedAt")]
    public DateTimeOffset? VerifiedAt { get; set; }

    [JsonPropertyName("cached")]
    public bool Cached { get; set; }

    [JsonPropertyName("viewCount")]
    public int? ForumViewCount { get; set; }

    [JsonPropertyName("replyCount")]
    public int? ForumReplyCount { get; set; }

    [JsonIgnore]
    public double? RetryAfterSeconds { get; set; }

    [JsonIgnore]
    public bool ReusedResponse { get; set; }

    [JsonIgnore]
    public int? HttpStatus { get; set; }

    [JsonIgnore]
    public string? DiagnosticReasonCode { get; set; }

    [JsonIgnore]
    public string? DiagnosticCorrelationId { get; set; }

    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;
}
