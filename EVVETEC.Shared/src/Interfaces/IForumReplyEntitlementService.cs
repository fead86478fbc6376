/*
 * Checks a game's forum reply entitlement, optionally forcing a fresh check.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IForumReplyEntitlementService
{
    Task<ForumReplyEntitlementResult> CheckAsync(
        string gameId,
        bool forceRefresh = false,
        CancellationToken ct = default);
}
