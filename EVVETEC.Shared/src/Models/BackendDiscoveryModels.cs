/*
 * Catalog discovery enums. The two without a converter pin every numeric value explicitly, so
 * reordering members does not change the numbers they map to. The forum reply status maps each
 * member to an uppercase FORUM_ string through the generic string converter.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public enum CatalogDiscoverySortMode
{
    Popularity = 0,
    RecentlyUpdated = 1,
    NewlyAdded = 2,
    Alphabetical = 3
}

public enum CatalogPatchState
{
    /// <summary>
    /// Ready is 0, so an uninitialized CatalogPatchState reads as Ready.
    /// </summary>
    Ready = 0,
    Installed = 1,
    UpdateAvailable = 2,
    AccessRevoked = 3,
    ComingSoon = 4,
    CompatibilityUnknown = 5,
    UnsafeDownload = 6,
    Unchecked = 7,
    UnsupportedGame = 8
}

/// <summary>
/// The wire strings are the FORUM_ names, not the C# identifiers. For example, Rejected is written
/// as "FORUM_REPLY_REJECTED".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ForumReplyEntitlementStatus>))]
public enum ForumReplyEntitlementStatus
{
    [JsonStringEnumMemberName("FORUM_THREAD_NOT_CONFIGURED")] ThreadNotConfigured,
    [JsonStringEnumMemberName("FORUM_REPLY_REQUIRED")] ReplyRequired,
    [JsonStringEnumMemberName("FORUM_REPLY_VERIFIED")] ReplyVerified,
    [JsonStringEnumMemberName("FORUM_CHECK_UNAVAILABLE")] CheckUnavailable,
    [JsonStringEnumMemberName("FORUM_REPLY_REJECTED")] Rejected
}
