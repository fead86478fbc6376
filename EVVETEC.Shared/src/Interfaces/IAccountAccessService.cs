using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Resolves whether the authenticated Forum account may employ Portal
/// entitlements on the current protected backend operation.
/// </summary>
public interface IAccountAccessService
{
    /// <summary>
    /// gameId comes last so that existing positional calls keep compiling. forceRefresh lets a
    /// caller bypass any cached status.
    /// </summary>
    Task<AccountAccessResult> CheckAccessAsync(
        AccountAccessOperation operation,
        bool forceRefresh = false,
        CancellationToken ct = default,
        string? gameId = null);
}
