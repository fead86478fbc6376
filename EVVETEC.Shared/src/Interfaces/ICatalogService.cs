/*
 * Contract for fetching the launcher catalog and single game definitions, either of which may come
 * back null.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface ICatalogService
{
    Task<LauncherCatalog?> GetCatalogAsync(CancellationToken ct = default);
    Task<GameDefinition?> GetGameDefinitionAsync(string gameId, CancellationToken ct = default);
    /// <summary>
    /// By default the preferred release id is ignored and the plain game lookup answers.
    /// </summary>
    Task<GameDefinition?> GetGameDefinitionForReleaseAsync(
        string gameId,
        string? preferredReleaseId,
        CancellationToken ct = default)
        => GetGameDefinitionAsync(gameId, ct);
}
