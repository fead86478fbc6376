/*
 * Validates a chosen game folder against store and detection definitions, optionally using target
 * file hashes scoped by a game id.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IGameFolderValidator
{
    FolderValidationResult Validate(
        string folderPath,
        StoreDefinition storeDefinition,
        GameDetectionDefinition detectionDefinition,
        ITargetFileHashProvider? hashProvider = null,
        string? gameId = null,
        CancellationToken cancellationToken = default);
}
