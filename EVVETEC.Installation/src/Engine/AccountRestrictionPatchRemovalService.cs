/*
 * Gathers installed-patch records from two sources, tracked game folders whose backups a
 * BackupEngine can discover and "*-install.json" files under the state root, and merges them so
 * each game folder is handled once. Each merged record is then removed by restoring its backup,
 * but only after the backup metadata matches the record and every backed-up file passes a SHA-256
 * check. Before the restore, current copies of the tracked files go into a per-removal transaction
 * directory, which the rollback uses to put the game folder back if the restore or the record
 * write fails. A failure in reading or removing one record is collected as an error and the
 * remaining records still run.
 */
using System.Text.Json;
using EVVETEC.Infrastructure.Crypto;
using EVVETEC.Installation.Security;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Engine;

public sealed class AccountRestrictionRemovalResult
{
    public int InstalledRecords { get; init; }
    public int RemovedRecords { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    /// <summary>
    /// True only when no error was collected, so a run that found zero records also reports
    /// success.
    /// </summary>
    public bool Success => Errors.Count == 0;
}

/// <summary>
/// Removes installed patches using the backups recorded at installation
/// time. Record paths are rooted under their trusted directories; corrupt
/// records and unsafe paths are reported without being trusted. A failed
/// removal restores the current files captured in a transaction directory,
/// so a partial removal cannot corrupt unrelated files.
/// </summary>
public sealed class AccountRestrictionPatchRemovalService
{
    private readonly string _stateRoot;
    private readonly string _transactionRoot;
    private readonly IBackupService _backupService;
    /// <summary>
    /// Maps game id to game folder; when null, the discovery pass is skipped and only record files
    /// are read.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? _trackedGameFolders;
    private readonly Sha256Service _sha256 = new();

    public AccountRestrictionPatchRemovalService(string stateRoot, string transactionRoot, IBackupService backupService,
        IReadOnlyDictionary<string,string>? trackedGameFolders=null)
    { _stateRoot=Path.GetFullPath(stateRoot); _transactionRoot=Path.GetFullPath(transactionRoot); _backupService=backupService; _trackedGameFolders=trackedGameFolders; }

    public async Task<AccountRestrictionRemovalResult> RemoveInstalledPatchesAsync(IProgress<string>? log=null, CancellationToken ct=default)
    {
        var records = new List<(string? RecordPath, InstalledPatchRecord Record)>();
        var errors = new List<string>();
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (_trackedGameFolders != null)
            foreach (var (gameId,folder) in _trackedGameFolders)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(gameId) || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
                // Only a BackupEngine can discover folder backups; with any other IBackupService
                // the metadata is null and every tracked entry is skipped.
                var metadata = _backupService is BackupEngine engine
                    ? await engine.DiscoverGameFolderBackupAsync(gameId, folder) : null;
                if (metadata is null || string.IsNullOrWhiteSpace(metadata.BackupId)) continue;
                // Trailing separators are trimmed so "C:\Games\X\" and "C:\Games\X" give one key,
                // and seenFolders compares ignoring case.
                var normalized = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                if (!seenFolders.Add(normalized)) continue;
                // A null RecordPath marks an entry built from backup metadata with no record file;
                // a later record file for the same folder can attach its path.
                records.Add((null,new InstalledPatchRecord{
                    GameId=gameId, GamePath=folder, StoreProvider=metadata.StoreProvider,
                    InstalledPatchVersion=metadata.PatchVersion, BackupId=metadata.BackupId,
                    Files=metadata.InstalledStrategyFilesOrTrackedFiles(), Status="INSTALLED"
                }));
            }

        if (Directory.Exists(_stateRoot))
            foreach (var recordPath in Directory.EnumerateFiles(_stateRoot, "*-install.json", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                try { await using var input=File.OpenRead(recordPath);
                    var record=await JsonSerializer.DeserializeAsync(input, AppJsonContext.Default.InstalledPatchRecord, ct);
                    if (record is not null && string.Equals(record.Status,"INSTALLED",StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(record.GamePath))
                    {
                        // A record file for a tracked folder keeps the metadata-built record but
                        // attaches its file path so the status can be rewritten after removal. A
                        // second file for the same folder finds no null-path entry, fails
                        // seenFolders.Add and is ignored.
                        var trackedIndex=records.FindIndex(r=>r.RecordPath is null && PathsEqual(r.Record.GamePath,record.GamePath));
                        if (trackedIndex>=0) records[trackedIndex]=(recordPath, records[trackedIndex].Record);
                        else if (seenFolders.Add(Path.GetFullPath(record.GamePath).TrimEnd(Path.DirectorySeparatorChar)))
                            records.Add((recordPath, record));
                    }
                } catch(Exception ex){ errors.Add($"Kurulum kaydı okunamadı ({Path.GetFileName(recordPath)}): {ex.Message}"); }
            }

        var removed=0;
        foreach(var item in records)
        {
            ct.ThrowIfCancellationRequested();
            try { await RemoveOneAsync(item.RecordPath,item.Record,log,ct); removed++; }
            catch(Exception ex){ errors.Add($"{item.Record.GameId}: {ex.Message}"); }
        }
        // InstalledRecords counts merged records, so three records with one failed removal give 3,
        // 2 and one error.
        return new(){InstalledRecords=records.Count,RemovedRecords=removed,Errors=errors};
    }

    private async Task RemoveOneAsync(string? recordPath, InstalledPatchRecord record, IProgress<string>? log, CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(record.GameId)||string.IsNullOrWhiteSpace(record.GamePath)||string.IsNullOrWhiteSpace(record.BackupId))
            throw new InvalidDataException("Kurulum kaydı eksik veya geçersiz.");
        // The discovery result is discarded; the call is only made before the metadata lookup by
        // BackupId.
        if(_backupService is BackupEngine engine) await engine.DiscoverGameFolderBackupAsync(record.GameId,record.GamePath);
        var metadata=await _backupService.GetBackupMetadataAsync(record.BackupId) ?? throw new InvalidDataException("Kurulum kaydına ait yedek bulunamadı.");
        // Game ids must match exactly, and the folders must match by full path, ignoring case and
        // a trailing separator.
        if(!string.Equals(metadata.GameId,record.GameId,StringComparison.Ordinal)||!PathsEqual(metadata.GamePath,record.GamePath))
            throw new InvalidDataException("Yedek metadata bilgisi kurulum kaydıyla eşleşmiyor.");
        await ValidateBackupIntegrityAsync(metadata,ct);

        // A new GUID-named directory per removal keeps the current-file copies of separate
        // removals apart.
        var transactionDirectory=Path.Combine(_transactionRoot,"account-restriction-removal",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transactionDirectory);
        // Tracked paths are the backed-up files plus files the install added, de-duplicated
        // ignoring case.
        var trackedPaths=metadata.Files.Select(file=>file.RelativePath)
            .Concat(metadata.NewFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var presentBefore=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Which files exist is recorded before any copy, so the rollback can tell files to
            // delete from files to put back.
            foreach(var relativePath in trackedPaths)
                if(File.Exists(GetSafePath(record.GamePath,relativePath))) presentBefore.Add(relativePath);
            foreach(var relativePath in trackedPaths)
            {
                var currentPath=GetSafePath(record.GamePath,relativePath);
                if(!File.Exists(currentPath)) continue;
                var transactionPath=GetSafePath(transactionDirectory,relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(transactionPath)!);
                File.Copy(currentPath,transactionPath,true);
            }

            log?.Report($"{record.GameId}: güvenli geri yükleme başlıyor.");
            // When no log is given, a throwaway Progress is passed because RestoreAsync is called
            // with a reporter.
            var restore=await _backupService.RestoreAsync(record.BackupId,log ?? new Progress<string>(),ct);
            if(!restore.Success) throw new IOException(restore.ErrorMessage ?? "Yedek geri yüklenemedi.");
            // The status changes only after a successful restore, and it is written only for
            // entries that came from a record file.
            record.Status="REMOVED_DUE_TO_ACCOUNT_RESTRICTION"; record.RemovedAt=DateTimeOffset.UtcNow;
            if(!string.IsNullOrWhiteSpace(recordPath) && File.Exists(recordPath)) await WriteRecordAtomicallyAsync(recordPath,record,ct);
            log?.Report($"{record.GameId}: yama hesap kısıtlaması nedeniyle güvenle kaldırıldı.");
        }
        catch
        {
            // CancellationToken.None lets the rollback finish even when the removal failed because
            // of cancellation.
            await RollBackCurrentFilesAsync(record.GamePath,transactionDirectory,trackedPaths,presentBefore,CancellationToken.None);
            throw;
        }
        finally { if(Directory.Exists(transactionDirectory)) Directory.Delete(transactionDirectory,true); }
    }

    private async Task ValidateBackupIntegrityAsync(BackupMetadata metadata, CancellationToken ct)
    {
        // Hashes compare ignoring case, so upper- and lower-case hex digests both match; one
        // missing or mismatched file aborts before anything in the game folder changes.
        foreach(var entry in metadata.Files)
        {
            var backupPath=GetSafePath(metadata.BackupRoot,entry.BackupRelativePath);
            if(!File.Exists(backupPath)) throw new InvalidDataException($"Yedek dosyası eksik: {entry.RelativePath}");
            if(!string.Equals(await _sha256.ComputeSha256Async(backupPath,ct),entry.OriginalHash,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Yedek bütünlüğü doğrulanamadı: {entry.RelativePath}");
        }
    }

    private static async Task RollBackCurrentFilesAsync(string gameRoot, string transactionDirectory, IReadOnlyList<string> trackedPaths,
        HashSet<string> presentBefore, CancellationToken ct)
    {
        foreach(var relativePath in trackedPaths)
        {
            ct.ThrowIfCancellationRequested();
            var currentPath=GetSafePath(gameRoot,relativePath);
            // A path absent before the removal is deleted if it now exists; a present path is
            // copied back from its transaction copy, or skipped if that copy is missing.
            if(!presentBefore.Contains(relativePath)) { if(File.Exists(currentPath)) File.Delete(currentPath); continue; }
            var transactionPath=GetSafePath(transactionDirectory,relativePath);
            if(!File.Exists(transactionPath)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(currentPath)!);
            await using var input=new FileStream(transactionPath,FileMode.Open,FileAccess.Read,FileShare.Read,81920,true);
            // FileMode.Create truncates the existing file, so the copy replaces its contents
            // entirely.
            await using var output=new FileStream(currentPath,FileMode.Create,FileAccess.Write,FileShare.None,81920,true);
            await input.CopyToAsync(output,ct);
        }
    }

    private static async Task WriteRecordAtomicallyAsync(string recordPath, InstalledPatchRecord record, CancellationToken ct)
    {
        // Writing to a ".tmp" sibling and then moving it over the record means a failed write
        // leaves the old record file in place rather than a truncated one.
        var temporaryPath=recordPath+".tmp";
        var json=JsonSerializer.Serialize(record,AppJsonContext.Default.InstalledPatchRecord);
        await File.WriteAllTextAsync(temporaryPath,json,ct);
        File.Move(temporaryPath,recordPath,true);
    }

    private static string GetSafePath(string rootPath, string relativePath)
    {
        if(ZipSecurity.IsUnsafePath(relativePath)) throw new InvalidDataException($"Güvenli olmayan kayıt yolu: {relativePath}");
        // The root gets a trailing separator so a root of "C:\Game" does not accept
        // "C:\GameX\file" by prefix.
        var root=Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // Forward slashes are turned into the platform separator before resolving, so "a/b.dll"
        // lands at root\a\b.dll.
        var candidate=Path.GetFullPath(Path.Combine(root,relativePath.Replace('/',Path.DirectorySeparatorChar)));
        if(!candidate.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Kayıt oyun klasörü dışına çıkıyor: {relativePath}");
        return candidate;
    }
    /// <summary>
    /// Compares full paths ignoring case and a trailing separator.
    /// </summary>
    private static bool PathsEqual(string left,string right)=>string.Equals(
        Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
}
