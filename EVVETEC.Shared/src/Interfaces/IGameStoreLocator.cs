/*
 * Store-specific locator: each implementation names its provider and returns every candidate
 * install location found.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IGameStoreLocator
{
    StoreProvider Provider { get; }

    Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default);
}
