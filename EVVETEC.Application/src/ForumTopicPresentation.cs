/*
 * Turns a game card's forum thread data into display values: title, last activity time, message
 * and view counts, metric text and participation state. It wraps a GameCard, and FromGame builds
 * that card from a game definition's forum fields.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>
/// Presents public forum metrics.
/// </summary>
public sealed class ForumTopicPresentation
{
    private readonly GameCard _card;
    public ForumTopicPresentation(GameCard card) => _card = card;
    /// <summary>
    /// Copies only the name, thread id, entitlement and discovery data into a new catalog entry.
    /// </summary>
    public static ForumTopicPresentation FromGame(GameDefinition game) => new(
        new GameCard(new GameCatalogEntry
        {
            DisplayName = game.DisplayName,
            ForumThreadId = game.ForumThreadId,
            ForumEntitlement = game.ForumEntitlement,
            Discovery = game.Discovery
        }));
    public GameCard Card => _card;
    public string Title => _card.Title;
    public int? ThreadId => _card.Entry.ForumThreadId;
    public DateTimeOffset? LastActivity => _card.Entry.Discovery.ForumLastActivityAt;
    /// <summary>
    /// Shown in local time as day.month.year hours:minutes, or as an empty string when no activity
    /// time exists.
    /// </summary>
    public string Activity => LastActivity?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "";
    public string Replies => Messages is { } count ? $"{count:N0} mesaj" : "";
    /// <summary>
    /// Prefers a positive message count, then a positive reply count. When activity is known it
    /// reports 0; otherwise it returns null, so Replies shows an empty string.
    /// </summary>
    public int? Messages => _card.Entry.Discovery.ForumMessageCount is > 0
        ? _card.Entry.Discovery.ForumMessageCount
        : _card.Entry.Discovery.ForumReplyCount > 0
            ? _card.Entry.Discovery.ForumReplyCount
            : _card.Entry.Discovery.ForumActivityKnown
                ? 0
                : (int?)null;
    /// <summary>
    /// A missing or non-positive view count is hidden unless activity is known. In that case the
    /// raw value is returned, even if it is null or zero.
    /// </summary>
    public long? ViewCount => (_card.Entry.Discovery.ForumViewCount is null or <= 0)
        && !_card.Entry.Discovery.ForumActivityKnown
        ? null
        : _card.Entry.Discovery.ForumViewCount;
    public string Views => ViewCount is { } count ? $"{count:N0} görüntülenme" : "";
    public string Metric => _card.Entry.Discovery.ForumMetricText ?? "";
    /// <summary>
    /// Confirmation needs both Verified and ReplyVerified. Only a ReplyRequired status asks for participation,
    /// and every other state shows nothing.
    /// </summary>
    public string Participation =>
        _card.Entry.ForumEntitlement is { Verified: true, Status: ForumReplyEntitlementStatus.ReplyVerified }
            ? "Katılım doğrulandı"
            : _card.Entry.ForumEntitlement?.Status is ForumReplyEntitlementStatus.ReplyRequired
                ? "Forum katılımı gerekli"
                : "";
}
