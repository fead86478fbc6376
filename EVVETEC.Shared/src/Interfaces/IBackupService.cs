/*
 * Result types and the contract for backing up selected game files under a backup id, then
 * restoring, listing, checking or deleting those backups.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public sealed class BackupResult
{
    public bool Success { get; set; }
    public string? BackupId { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Ok and Fail set Success together with its matching field: a success carries a backup id and
    /// a failure carries an error message.
    /// </summary>
    public static BackupResult Ok(string backupId) => new() { Success = true, BackupId = backupId };
    public static BackupResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

public sealed class RestoreResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> RestoredFiles { get; set; } = [];
    public static RestoreResult Ok(List<string> files) => new() { Success = true, RestoredFiles = files };
    public static RestoreResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

public interface IBackupService
{
    Task<BackupResult> BackupFilesAsync(
        string gameId,
        string gameFolderPath,
        StoreProvider storeProvider,
        string patchVersion,
        IReadOnlyList<string> relativeFilePaths,
        IProgress<string> log,
        CancellationToken ct = default);

    Task<RestoreResult> RestoreAsync(
        string backupId,
        IProgress<string> log,
        CancellationToken ct = default);

    /// <summary>
    /// The default ignores modifiedFiles and restores the whole backup through RestoreAsync; an
    /// implementation can override it to restore only the listed files.
    /// </summary>
    Task<RestoreResult> RestoreFilesAsync(
        string backupId,
        IReadOnlyList<string> modifiedFiles,
        IProgress<string> log,
        CancellationToken ct = default)
        => RestoreAsync(backupId, log, ct);

    Task<BackupMetadata?> GetBackupMetadataAsync(string backupId);

    Task<IReadOnlyList<BackupMetadata>> GetBackupsForGameAsync(string gameId);

    bool BackupExists(string backupId);

    bool TryDeleteBackup(string backupId);
}
