/*
 * Installation service contract. InstallAsync and UpdateAsync take identical arguments: game,
 * folder, store provider, progress sink, optional request options and cancellation. Both report an
 * InstallResult, so callers handle failure through its fields.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IInstallationService
{
    Task<InstallResult> InstallAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options = null,
        CancellationToken ct = default);

    Task<InstallResult> UpdateAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options = null,
        CancellationToken ct = default);
}
