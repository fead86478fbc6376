/*
 * Copies the game files a patch will change into a backup directory, records each copy's SHA-256
 * hash in a backup-metadata.json file, and later uses that file to restore originals, delete files
 * the patch added and prove which files are clean originals. The standard backup lives directly in
 * the game folder's hidden backup directory, while rollback snapshots get one folder per id under
 * a temp root. Backups are found through an id-to-path cache that each write and discovery fills,
 * through <root>/<backupId> folders under the read roots, and by scanning the game folder.
 * Restores hash-check every copy before touching a game file.
 */
using System.Text.Json;
using EVVETEC.Installation.Security;
using EVVETEC.Infrastructure.Crypto;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.IO;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Engine;

/// <summary>
/// Backs up original game files before patching and restores them on rollback.
/// Hides the standard game-folder backup directory on Windows so it is not visible
/// in File Explorer by default, but keeps restore metadata discoverable for resume/startup.
/// </summary>
public sealed class BackupEngine : IBackupService
{
    /// <summary>
    /// Full path of the backup root given at construction; it is the first read root and one of the
    /// two roots TryDeleteBackup falls back to when no cached path is known.
    /// </summary>
    private readonly string _backupRoot;
    /// <summary>
    /// Directories searched, in this order, for &lt;root&gt;/&lt;backupId&gt;/backup-metadata.json
    /// and scanned for backup subfolders: the backup root, the rollback temp root, then any
    /// distinct extra roots. Id lookups stop at the first root that has a match.
    /// </summary>
    private readonly IReadOnlyList<string> _readRoots;
    private readonly Sha256Service _sha256;
    /// <summary>
    /// Maps backup id to metadata file path for backups the read-root layout cannot locate, such as
    /// the standard backup stored directly in the game folder's backup directory. Keys compare
    /// case-insensitively, every access goes through _externalSync, and entries may point at files
    /// that no longer exist, so readers check File.Exists.
    /// </summary>
    private readonly Dictionary<string, string> _externalMetadataFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _externalSync = new();

    public BackupEngine(string backupRoot, IEnumerable<string>? additionalReadRoots = null)
    {
        // Normalized to a full path so the duplicate check below and later prefix comparisons see
        // one spelling of the folder.
        _backupRoot = Path.GetFullPath(backupRoot);
        var readRoots = new List<string> { _backupRoot, RollbackTempRoot };
        if (additionalReadRoots is not null)
        {
            foreach (var root in additionalReadRoots)
            {
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var full = Path.GetFullPath(root);
                    // Extras are compared case-insensitively after GetFullPath, so a relative
                    // spelling of the backup root is not added twice; blank entries are dropped.
                    if (!readRoots.Contains(full, StringComparer.OrdinalIgnoreCase))
                    {
                        readRoots.Add(full);
                    }
                }
            }
        }

        _readRoots = readRoots;
        _sha256 = new Sha256Service();
    }

    /// <summary>
    /// Returns the directory in which the standard backup of a game's original files
    /// is stored: <c>{gameFolderPath}\.evvetec-backup</c>.
    /// After a backup the directory gets the Hidden attribute so File Explorer
    /// hides it by default.
    /// </summary>
    public static string GetGameFolderBackupDirectory(string gameFolderPath)
        => Path.Combine(Path.GetFullPath(gameFolderPath), ".evvetec-backup");

    /// <summary>
    /// Recomputed on each access from the user temp path. Rollback snapshots get one folder per
    /// backup id below it, which matches the read-root layout, so they can be found by id without
    /// the cache.
    /// </summary>
    private static string RollbackTempRoot => Path.Combine(Path.GetTempPath(), "EVVETEC-OfLauncher", "Rollback");

    /// <summary>
    /// Takes one backup of the listed files: originals are copied flat into the backup directory,
    /// paths that do not exist yet are listed as new files, metadata is written and cached, then
    /// every copy is re-hashed. A patch version ending in -rollback sends the snapshot to its own
    /// temp folder; any other version replaces the game folder's single standard backup. Failures,
    /// including unsafe paths and cancellation, come back as a failed BackupResult.
    /// </summary>
    public async Task<BackupResult> BackupFilesAsync(string gameId, string gameFolderPath,
        StoreProvider storeProvider, string patchVersion,
        IReadOnlyList<string> relativeFilePaths,
        IProgress<string> log, CancellationToken ct = default)
    {
        try
        {
            // The -rollback suffix, in any case, is the only test this class uses to tell rollback
            // snapshots from regular backups, here and in the resolve and consolidate methods
            // below.
            var isRollbackSnapshot = patchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase);
            // The id joins game id, patch version, a UTC stamp in yyyyMMdd-HHmmss form and a
            // 32-hex-digit GUID, so two backups taken in the same second still get different ids
            // and different rollback folders.
            var backupId = $"{gameId}-{patchVersion}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";

            // Standard install backup: <game folder>\.evvetec-backup (hidden from File Explorer).
            // Rollback snapshots keep using the controlled temp directory, never the modified
            // Official game folder.
            var backupDir = isRollbackSnapshot
                ? Path.Combine(RollbackTempRoot, backupId)
                : GetGameFolderBackupDirectory(gameFolderPath);

            // Yeni yedek alınmadan önce standart yedek dizininin mevcut içeriğini sil.
            if (!isRollbackSnapshot && Directory.Exists(backupDir))
            {
                // Hidden or ReadOnly flags left on the tree by the previous backup are stripped
                // first, because the deletes below can be refused on such entries.
                ClearAttributesRecursively(backupDir);

                foreach (var entry in Directory.EnumerateFileSystemEntries(backupDir))
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
            }

            // For rollback snapshots this creates the fresh per-id folder; for the standard backup
            // it only matters when the folder did not exist yet.
            Directory.CreateDirectory(backupDir);

            if (!isRollbackSnapshot)
            {
                // The standard directory stays visible and writable while files are copied in; it
                // is hidden again only after every copy has been verified, so a backup that stops
                // part way is left unhidden.
                ClearAttributesRecursively(backupDir);
            }

            log.Report($"Yedek alınıyor: {relativeFilePaths.Count} dosya → {backupDir}");

            var backupEntries = new List<BackupFileEntry>();
            var newFiles = new List<string>();
            var skipped = 0;

            // Each file is hashed before it is copied, so the recorded hash is of the file as it
            // was at backup time. Cancellation is checked per file and ends in the catch below as
            // a failed result.
            foreach (var relativePath in relativeFilePaths)
            {
                ct.ThrowIfCancellationRequested();

                // A path that escapes the game folder aborts the whole backup; copies made so far
                // remain in the directory, but no metadata is written for them.
                if (!TryGetSafeGamePath(gameFolderPath, relativePath, out var sourceFile))
                {
                    return BackupResult.Fail("Unsafe backup file path: " + relativePath);
                }

                if (!File.Exists(sourceFile))
                {
                    // Dosya henüz yok: yedekte olmadığı için rollback'te silinecek
                    newFiles.Add(relativePath);
                    log.Report($"  ATLA (mevcut değil): {relativePath}");
                    skipped++;
                    continue;
                }

                var originalHash = await _sha256.ComputeSha256Async(sourceFile, ct);

                // Separators are flattened into underscores so every copy sits directly in the
                // backup directory, e.g. Data/levels/a.bin becomes Data_levels_a.bin. Different
                // paths can flatten to the same name, such as Data/a.bin and Data_a.bin, which is
                // why the loop below probes for a free name.
                var safeRelative = relativePath.Replace('/', '_').Replace('\\', '_');
                var backupFilePath = Path.Combine(backupDir, safeRelative);

                // Dosya adı collision'ını önle
                var attempt = 0;
                // On a clash the name gets a counter prefix starting at 0: Data_a.bin, then
                // 0_Data_a.bin, then 1_Data_a.bin, until no file of that name exists. The chosen
                // name is stored as BackupRelativePath, so restore never has to rebuild it.
                while (File.Exists(backupFilePath))
                {
                    backupFilePath = Path.Combine(backupDir, $"{attempt++}_{safeRelative}");
                }

                await CopyFileAsync(sourceFile, backupFilePath, ct);
                // The copy keeps no Hidden or ReadOnly flag from the source, so later hashing,
                // overwriting and deleting of the backup are not refused.
                ClearReadOnlyAndHidden(backupFilePath);

                backupEntries.Add(new BackupFileEntry
                {
                    RelativePath = relativePath,
                    OriginalHash = originalHash,
                    BackupRelativePath = Path.GetRelativePath(backupDir, backupFilePath)
                });

                log.Report($"  ✓ {relativePath}");
            }

            // Files lists each copied original with its hash; NewFiles lists paths that did not
            // exist, which a full restore deletes. BackupRoot records where the copies sit,
            // because for the standard backup this is not <root>/<backupId>.
            var metadata = new BackupMetadata
            {
                BackupId = backupId,
                GameId = gameId,
                GamePath = gameFolderPath,
                StoreProvider = storeProvider,
                PatchVersion = patchVersion,
                Timestamp = DateTimeOffset.UtcNow,
                Files = backupEntries,
                NewFiles = newFiles,
                BackupRoot = backupDir
            };

            var metadataPath = Path.Combine(backupDir, "backup-metadata.json");
            var metaJson = System.Text.Json.JsonSerializer.Serialize(metadata, AppJsonContext.Default.BackupMetadata);
            // Stored next to the copies under the fixed name that every lookup, scan and discovery
            // in this class searches for.
            await File.WriteAllTextAsync(metadataPath, metaJson, ct);

            lock (_externalSync)
            {
                // This cache entry is what lets GetBackupMetadataAsync and BackupExists find a
                // standard backup by id, since its metadata lives at <game
                // folder>/.evvetec-backup/backup-metadata.json rather than in a <backupId> folder
                // under a read root.
                _externalMetadataFiles[backupId] = metadataPath;
            }

            // Second pass: every copy is read back from disk and must hash to the value taken from
            // its source, so a missing or truncated copy fails the backup before it is reported as
            // usable.
            foreach (var entry in backupEntries)
            {
                var backupPath = Path.Combine(backupDir, entry.BackupRelativePath);
                if (!File.Exists(backupPath))
                {
                    return BackupResult.Fail("Yedek dosyası oluşturulamadı: " + entry.RelativePath);
                }

                var backupHash = await _sha256.ComputeSha256Async(backupPath, ct);
                if (!string.Equals(backupHash, entry.OriginalHash, StringComparison.OrdinalIgnoreCase))
                {
                    return BackupResult.Fail("Yedek dosya özeti doğrulanamadı: " + entry.RelativePath);
                }
            }

            // Standart oyun klasörü hedefinde yedek dizinini Gizli olarak işaretle.
            if (!isRollbackSnapshot)
            {
                TrySetHiddenAttribute(backupDir);
            }

            log.Report($"✓ Yedek tamamlandı: {backupEntries.Count} dosya" +
                       (skipped > 0 ? $" ({skipped} atlandı)" : "") + $" → {backupId}");
            return BackupResult.Ok(backupId);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and turned into a failed result
            // instead of being thrown.
            log.Report($"Yedek hatası: {ex.Message}");
            return BackupResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Records install details on the backup the patch was applied over and adds installed files
    /// the backup does not hold as new files, so a later full restore removes them. The metadata
    /// goes to a temp file, is moved over backup-metadata.json and read back; unlike
    /// BackupFilesAsync, failures are thrown to the caller.
    /// </summary>
    public async Task UpdateBackupInstallMetadataAsync(
        string backupId,
        string gameId,
        string gameFolderPath,
        StoreProvider storeProvider,
        string installedPatchVersion,
        string manifestHash,
        IReadOnlyList<string> installedFiles,
        Dictionary<string, string>? installedFileHashes,
        InstallStrategyKind? installStrategy,
        string? installedSteamBuildId,
        string? previousPatchVersion,
        string? previousPatchBackupId,
        CancellationToken ct = default)
    {
        var metadataPath = default(string?);

        // The backup is looked up by id and, failing that, by scanning the game folder, so install
        // data still lands on the right backup when the caller's id is stale or lost.
        var existing = await GetBackupMetadataAsync(backupId);
        existing ??= await DiscoverGameFolderBackupAsync(gameId, gameFolderPath);
        var backupRoot = existing?.BackupRoot;
        // Install metadata never goes into the rollback temp root or a missing folder; in those
        // cases it is written to the game folder's hidden backup directory instead.
        if (string.IsNullOrWhiteSpace(backupRoot) || !Directory.Exists(backupRoot) || backupRoot.StartsWith(RollbackTempRoot, StringComparison.OrdinalIgnoreCase))
        {
            backupRoot = GetGameFolderBackupDirectory(gameFolderPath);
        }

        // Flags are cleared because the directory is normally left Hidden; clearing does nothing
        // when the folder does not exist yet, which the create then handles.
        ClearAttributesRecursively(backupRoot);
        Directory.CreateDirectory(backupRoot);
        // An id read from existing metadata wins over the caller's id, so a rediscovered backup
        // keeps its own id and the cache entry set at the end matches the file's content.
        var resolvedBackupId = existing?.BackupId ?? backupId ?? $"{gameId}-{installedPatchVersion}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
        var files = existing?.Files ?? [];
        // A copy is taken so the list loaded from disk is not changed while paths are appended.
        var newFiles = existing?.NewFiles is { Count: > 0 } loadedNewFiles ? new List<string>(loadedNewFiles) : [];
        // Both sets use forward-slash, case-insensitive keys, so Data\a.bin and data/a.bin count
        // as one path.
        var knownPaths = files
            .Select(f => NormalizeRelativePath(f.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var knownNewPaths = newFiles
            .Select(NormalizeRelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Addressables orijinal önbellek korumasında kurulan dosyalar yeni dosya
        // listesine eklenmez.
        if (installStrategy != InstallStrategyKind.AddressablesOriginalCacheProtection)
        {
            foreach (var relativePath in installedFiles)
            {
                var normalized = NormalizeRelativePath(relativePath);
                // A path is skipped when blank, already backed up as an original, or already
                // listed as new; Add returning false also drops duplicates within installedFiles.
                // Example: Data\x.bin followed by Data/x.bin both normalize to Data/x.bin, so only
                // the first is appended, keeping its own spelling.
                if (string.IsNullOrWhiteSpace(normalized) ||
                    knownPaths.Contains(normalized) ||
                    !knownNewPaths.Add(normalized))
                {
                    continue;
                }

                newFiles.Add(relativePath);
            }
        }

        // An empty installed-hash map is stored as null rather than as an empty object; every
        // other field comes from the arguments or the loaded backup.
        var metadata = new BackupMetadata
        {
            BackupId = resolvedBackupId,
            GameId = gameId,
            GamePath = gameFolderPath,
            StoreProvider = storeProvider,
            PatchVersion = installedPatchVersion,
            Timestamp = DateTimeOffset.UtcNow,
            Files = files,
            NewFiles = newFiles,
            BackupRoot = backupRoot,
            ManifestHash = manifestHash,
            InstalledFileHashes = installedFileHashes is { Count: > 0 } ? installedFileHashes : null,
            InstallStrategy = installStrategy,
            InstalledSteamBuildId = installedSteamBuildId,
            PreviousPatchVersion = previousPatchVersion,
            PreviousPatchBackupId = previousPatchBackupId
        };

        metadataPath = Path.Combine(backupRoot, "backup-metadata.json");
        // A ReadOnly or Hidden destination would make the overwriting move below fail, so its
        // flags are removed first; a missing file is left alone.
        ClearReadOnlyAndHidden(metadataPath);

        // The temp name carries a fresh GUID and is opened with CreateNew, so two writers never
        // share a temp file and no existing file is overwritten by it.
        var tempMetadataPath = Path.Combine(
            backupRoot,
            $".backup-metadata.{Guid.NewGuid():N}.tmp");

        try
        {
            // WriteThrough asks the OS to write past its cache, and the flush plus closing the
            // stream before the move means the file being moved is complete.
            await using (var stream = new FileStream(
                             tempMetadataPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 8192,
                             options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    metadata,
                    AppJsonContext.Default.BackupMetadata,
                    ct).ConfigureAwait(false);

                await stream.FlushAsync(ct).ConfigureAwait(false);
            }

            // Only the replace step is passed to TransientFileIoRetry.ExecuteAsync; the
            // destination's flags are cleared again inside the delegate, right before File.Move
            // replaces it.
            await TransientFileIoRetry.ExecuteAsync(
                token => {
                    ClearReadOnlyAndHidden(metadataPath!);
                    File.Move(tempMetadataPath, metadataPath!, overwrite: true);
                    return Task.CompletedTask;
                },
                ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs whether or not the move happened; after a successful move the temp file is
            // gone, so this only cleans up after a failure, and a failed cleanup is ignored so it
            // cannot replace the original exception.
            if (File.Exists(tempMetadataPath))
            {
                try
                {
                    File.Delete(tempMetadataPath);
                }
                catch
                {
                }
            }
        }

        // Read-back check: the file on disk must parse and carry the same BackupId, compared
        // exactly, and the same PatchVersion, compared ignoring case; otherwise an IOException
        // reaches the caller.
        await using (var verifyStream = File.Open(metadataPath!, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var verified = await JsonSerializer
                .DeserializeAsync(verifyStream, AppJsonContext.Default.BackupMetadata, ct)
                .ConfigureAwait(false);

            if (verified is null ||
                !string.Equals(verified.BackupId, metadata.BackupId, StringComparison.Ordinal) ||
                !string.Equals(verified.PatchVersion, metadata.PatchVersion, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Backup install metadata read-back verification failed.");
            }
        }

        lock (_externalSync)
        {
            // Registered only after the read-back, so the cache never points this id at a file
            // that failed verification.
            _externalMetadataFiles[resolvedBackupId] = metadataPath!;
        }

        // Standart oyun klasörü dizinini tekrar gizle.
        TrySetHiddenAttribute(backupRoot);
    }

    /// <summary>
    /// Full restore that deletes the backup directory and its cache entries once every file is
    /// back.
    /// </summary>
    public Task<RestoreResult> RestoreAsync(string backupId, IProgress<string> log,
        CancellationToken ct = default)
    {
        return RestoreCoreAsync(backupId, modifiedFiles: null, log: log,
            deleteBackupAfterRestore: true, ct: ct);
    }

    /// <summary>
    /// Full restore that leaves the backup and its metadata in place so it can be used again.
    /// </summary>
    public Task<RestoreResult> RestoreWithoutDeletingBackupAsync(string backupId, IProgress<string> log,
        CancellationToken ct = default)
    {
        return RestoreCoreAsync(backupId, modifiedFiles: null, log: log,
            deleteBackupAfterRestore: false, ct: ct);
    }

    /// <summary>
    /// Restores only the listed paths, normalized here to the forward-slash form RestoreCoreAsync
    /// compares against; the backup is always kept.
    /// </summary>
    public Task<RestoreResult> RestoreFilesAsync(
        string backupId,
        IReadOnlyList<string> modifiedFiles,
        IProgress<string> log,
        CancellationToken ct = default)
    {
        return RestoreCoreAsync(
            backupId,
            modifiedFiles.Select(NormalizeRelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase),
            log,
            deleteBackupAfterRestore: false,
            ct);
    }

    /// <summary>
    /// Only backslashes become forward slashes; case, leading separators and dot segments are left
    /// as they are, so callers needing case-insensitive matches pass a comparer themselves.
    /// </summary>
    private static string NormalizeRelativePath(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Validates first and writes last: every backup copy is hash-checked, every path is confined
    /// to its folder, and any requested subset must be known to the backup before a single game
    /// file changes. Then new files are deleted, changed originals rewritten and each result
    /// re-hashed. A null modifiedFiles means all files; gamePath, when given, replaces the path
    /// stored in the metadata.
    /// </summary>
    private async Task<RestoreResult> RestoreCoreAsync(
        string backupId,
        HashSet<string>? modifiedFiles,
        IProgress<string> log,
        bool deleteBackupAfterRestore,
        CancellationToken ct,
        string? gamePath = null)
    {
        var restoredFiles = new List<string>();
        // Holds each original still to be written with its target stream opened in advance, or
        // null for a target that did not exist; the finally block disposes whatever is left here
        // if a step throws.
        var pendingWrites = new List<(BackupFileEntry Entry, string Source, string Target, FileStream? PreparedStream)>();
        try
        {
            var metadata = await GetBackupMetadataAsync(backupId);
            if (metadata is null)
            {
                // A full restore-and-delete for an id whose cached metadata file is already gone
                // is treated as finished: the stale cache entry is dropped and success is returned
                // with no files. Any other missing metadata is a failure.
                if (modifiedFiles is null && deleteBackupAfterRestore)
                {
                    var removed = false;
                    lock (_externalSync)
                    {
                        if (_externalMetadataFiles.TryGetValue(backupId, out var metadataPath) &&
                            !File.Exists(metadataPath))
                        {
                            _externalMetadataFiles.Remove(backupId);
                            removed = true;
                        }
                    }
                    if (removed)
                    {
                        return RestoreResult.Ok([]);
                    }
                }
                return RestoreResult.Fail("Yedek metadatası bulunamadı.");
            }
            metadata.GamePath = gamePath ?? metadata.GamePath;

            // With no game folder there is nothing to restore into; a full restore-and-delete then
            // just discards the backup, while every other mode fails and keeps it.
            if (!Directory.Exists(metadata.GamePath))
            {
                if (modifiedFiles is null && deleteBackupAfterRestore)
                {
                    DeleteBackupDirectoryCompletely(metadata.GamePath, metadata.BackupRoot, backupId);
                    return RestoreResult.Ok([]);
                }

                return RestoreResult.Fail("Oyun klasörü bulunamadı. Yedek korunuyor.");
            }

            // Every entry is checked, including those outside modifiedFiles, so a damaged backup
            // is reported before anything changes rather than after part of the files were
            // restored.
            foreach (var entry in metadata.Files)
            {
                ct.ThrowIfCancellationRequested();
                // The copy must stay inside BackupRoot and the target inside the game folder; both
                // paths are resolved again in the write loop, which relies on this check.
                if (!TryGetSafeGamePath(metadata.BackupRoot, entry.BackupRelativePath, out var source)
                    || !TryGetSafeGamePath(metadata.GamePath, entry.RelativePath, out _)
                    || !File.Exists(source))
                {
                    return RestoreResult.Fail("Yedek dosyası veya yolu geçersiz.");
                }

                // Flags on the copy are cleared before it is opened for hashing here and for
                // reading later.
                ClearReadOnlyAndHidden(source);
                var backupHash = await TransientFileIoRetry.ExecuteAsync(
                    t => _sha256.ComputeSha256Async(source, t),
                    ct).ConfigureAwait(false);
                if (!string.Equals(backupHash, entry.OriginalHash, StringComparison.OrdinalIgnoreCase))
                {
                    return RestoreResult.Fail("Yedek dosya özeti doğrulanamadı: " + entry.RelativePath);
                }
            }

            // New-file paths are confined to the game folder up front, because the delete loop
            // below does not look at TryGetSafeGamePath's result.
            if (metadata.NewFiles.Any(path => !TryGetSafeGamePath(metadata.GamePath, path, out _)))
            {
                return RestoreResult.Fail("Geri dönüş dosya yolu geçersiz.");
            }

            if (modifiedFiles is not null)
            {
                var backedUpPaths = metadata.Files
                    .Select(entry => NormalizeRelativePath(entry.RelativePath))
                    .Concat(metadata.NewFiles.Select(NormalizeRelativePath))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A partial restore may only name paths the backup knows as originals or new
                // files; one unknown path fails the whole request, since there is nothing to undo
                // it with.
                if (!modifiedFiles.IsSubsetOf(backedUpPaths))
                {
                    return RestoreResult.Fail("Değişiklik günlüğünde yedeği bulunmayan bir hedef var.");
                }
            }

            foreach (var entry in metadata.Files)
            {
                if (modifiedFiles is not null && !modifiedFiles.Contains(NormalizeRelativePath(entry.RelativePath)))
                {
                    continue;
                }

                TryGetSafeGamePath(metadata.BackupRoot, entry.BackupRelativePath, out var source);
                TryGetSafeGamePath(metadata.GamePath, entry.RelativePath, out var target);

                // A target that already hashes to the original is reported as restored without
                // being written, so repeating a restore rewrites nothing that is already original.
                // Example: of three originals, one unchanged and two patched, only two go into
                // pendingWrites but all three are reported.
                if (File.Exists(target))
                {
                    var targetHash = await TransientFileIoRetry.ExecuteAsync(
                        t => _sha256.ComputeSha256Async(target, t),
                        ct).ConfigureAwait(false);
                    if (string.Equals(targetHash, entry.OriginalHash, StringComparison.OrdinalIgnoreCase))
                    {
                        restoredFiles.Add(entry.RelativePath);
                        continue;
                    }
                }

                // Flags are cleared first because a ReadOnly target could not be opened for
                // writing.
                ClearReadOnlyAndHidden(target);
                // Prepare/open every existing target before any of them is truncated
                // or created. Locking and volume checks must not become a destructive restore.
                var preparedTargetStream = await TargetWritePreflight
                    .OpenExistingAsync(target, ct).ConfigureAwait(false);
                // A null prepared stream is taken to mean the target is absent, and the write loop
                // then creates it; a non-null stream stays open on the existing file until all
                // writes are done.
                pendingWrites.Add((entry, source, target, preparedTargetStream));
            }

            // Yedekte olmadığı için dosya silinecek
            foreach (var relativePath in metadata.NewFiles)
            {
                // New files outside the requested subset are left in place, matching the filter on
                // originals above.
                if (modifiedFiles is not null && !modifiedFiles.Contains(NormalizeRelativePath(relativePath)))
                {
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                // The result is not checked here because every NewFiles path passed the
                // confinement check earlier.
                TryGetSafeGamePath(metadata.GamePath, relativePath, out var fullPath);

                // An already missing file counts as deleted, so a restore that stopped after this
                // step can run again.
                await TransientFileIoRetry.ExecuteAsync(
                    token =>
                    {
                        if (File.Exists(fullPath))
                        {
                            ClearReadOnlyAndHidden(fullPath);
                            File.Delete(fullPath);
                        }
                        return Task.CompletedTask;
                    },
                    ct).ConfigureAwait(false);

                // Folders emptied by the delete are removed upward toward the game root, which
                // itself is never removed.
                TryDeleteEmptyParents(metadata.GamePath, Path.GetDirectoryName(fullPath));
            }

            // Originals are written only after all new files are gone, in the order the metadata
            // lists them.
            foreach (var pending in pendingWrites)
            {
                ct.ThrowIfCancellationRequested();
                // Parent folders are recreated for targets whose directory is missing, for example
                // one removed by the empty-parent cleanup above.
                Directory.CreateDirectory(Path.GetDirectoryName(pending.Target)!);
                await using var sourceStream = await TransientFileIoRetry.ExecuteAsync(
                        _ => Task.FromResult<FileStream>(new FileStream(
                            pending.Source,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read,
                            bufferSize: 81920,
                            useAsync: true)),
                        ct).ConfigureAwait(false);
                // Only absent targets are created here; CreateNew fails rather than overwrite a
                // file that appeared after the preflight. ReadWrite access is needed because the
                // same stream is read back for hashing below.
                await using FileStream? createdTargetStream = pending.PreparedStream is null
                    ? await TransientFileIoRetry.ExecuteAsync(
                        _ => Task.FromResult<FileStream>(new FileStream(
                            pending.Target,
                            FileMode.CreateNew,
                            FileAccess.ReadWrite,
                            FileShare.None,
                            bufferSize: 81920,
                            useAsync: true)),
                        ct).ConfigureAwait(false)
                    : null;
                var targetStream = pending.PreparedStream ?? createdTargetStream!;
                // Truncating the reused stream to zero means a shorter original leaves no tail of
                // the longer patched file behind.
                targetStream.SetLength(0);
                await sourceStream.CopyToAsync(targetStream, bufferSize: 81920, ct).ConfigureAwait(false);
                await targetStream.FlushAsync(ct).ConfigureAwait(false);
                // The written bytes are hashed back from the same open stream; Convert.ToHexString
                // gives upper-case hex and the comparison ignores case. A mismatch throws, the
                // catch keeps the backup, and the files restored before it are still reported.
                targetStream.Position = 0;
                var restoredHash = await System.Security.Cryptography.SHA256
                    .HashDataAsync(targetStream, ct).ConfigureAwait(false);
                if (!string.Equals(
                    Convert.ToHexString(restoredHash),
                    pending.Entry.OriginalHash,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "Geri yüklenen dosya özeti doğrulanamadı: "
                        + pending.Entry.RelativePath);
                }

                restoredFiles.Add(pending.Entry.RelativePath);
                log.Report($"  ✓ Geri yüklendi: {pending.Entry.RelativePath}");
            }

            // Prepared streams are closed and the list emptied before the backup can be deleted,
            // so the finally block has nothing left to dispose on success.
            foreach (var pending in pendingWrites)
            {
                pending.PreparedStream?.Dispose();
            }

            pendingWrites.Clear();

            // Only a full restore called with the delete flag removes the backup; partial restores
            // always keep it.
            if (modifiedFiles is null && deleteBackupAfterRestore)
            {
                DeleteBackupDirectoryCompletely(metadata.GamePath, metadata.BackupRoot, backupId);
            }

            return RestoreResult.Ok(restoredFiles);
        }
        catch (Exception ex)
        {
            // The message is passed through LauncherDiagnostics.RedactText before it is logged or
            // returned, and the result also lists the files restored before the failure.
            var diagnosticMessage = LauncherDiagnostics.RedactText(ex.Message, true);
            log.Report($"Geri yükleme tamamlanamadı; yedek korunuyor: {diagnosticMessage}");
            return new RestoreResult { ErrorMessage = diagnosticMessage, RestoredFiles = restoredFiles };
        }
        finally
        {
            // Disposes streams left open when an exception cut the restore short; on success the
            // list is already empty.
            foreach (var pending in pendingWrites)
            {
                pending.PreparedStream?.Dispose();
            }
        }
    }

    /// <summary>
    /// Finds metadata by id: first the cache, when its file still exists, then
    /// &lt;root&gt;/&lt;backupId&gt;/backup-metadata.json in read-root order. A blank id, no match,
    /// or a file that cannot be read or parsed gives null.
    /// </summary>
    public async Task<BackupMetadata?> GetBackupMetadataAsync(string backupId)
    {
        if (string.IsNullOrWhiteSpace(backupId))
        {
            return null;
        }

        string? metadataPath = null;

        lock (_externalSync)
        {
            if (_externalMetadataFiles.TryGetValue(backupId, out var externalPath) && File.Exists(externalPath))
            {
                metadataPath = externalPath;
            }
        }

        if (metadataPath is null)
        {
            foreach (var root in _readRoots)
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                var candidate = Path.Combine(root, backupId, "backup-metadata.json");
                if (File.Exists(candidate))
                {
                    metadataPath = candidate;
                    break;
                }
            }
        }

        if (metadataPath is null)
        {
            return null;
        }

        return await ReadNormalizedMetadataAsync(metadataPath!);
    }

    /// <summary>
    /// Oyun klasöründe (<c>.evvetec-backup</c>, eski konumlar
    /// <c>EVVETEC_Backup</c> ve <c>Backup</c>) var olan yedeği bulur.
    /// Interrupted/resume sonrası launcher'da backupId kaybolmuş olsa bile,
    /// oyun klasörü üzerinden aynı yedek devralınır.
    /// </summary>
    public Task<BackupMetadata?> DiscoverGameFolderBackupAsync(string gameId, string gameFolderPath)
        => DiscoverGameFolderBackupAsync(gameId, gameFolderPath, alternateGameId: null);

    /// <summary>
    /// Collects candidate metadata files inside the game folder, keeps those whose game id matches
    /// either id or is blank, fills missing identity fields in memory, caches each accepted file,
    /// and returns the one with the latest Timestamp.
    /// </summary>
    public async Task<BackupMetadata?> DiscoverGameFolderBackupAsync(
        string gameId,
        string gameFolderPath,
        string? alternateGameId)
    {
        if (string.IsNullOrWhiteSpace(gameId) ||
            string.IsNullOrWhiteSpace(gameFolderPath) ||
            !Directory.Exists(gameFolderPath))
        {
            return null;
        }

        var fullGameFolder = Path.GetFullPath(gameFolderPath);

        // Fixed candidates: a metadata file at the game root, and one directly inside each of the
        // current and older backup folder names.
        var candidateFiles = new List<string>
        {
            Path.Combine(fullGameFolder, "backup-metadata.json"),
            Path.Combine(fullGameFolder, ".evvetec-backup", "backup-metadata.json"),
            Path.Combine(fullGameFolder, "EVVETEC_Backup", "backup-metadata.json")
        };

        // Alt dizin taraması: <yedek klasörü>/<backupId>/backup-metadata.json
        foreach (var legacyDir in new[] { ".evvetec-backup", "EVVETEC_Backup", "Backup" })
        {
            var legacyRoot = Path.Combine(fullGameFolder, legacyDir);
            if (!Directory.Exists(legacyRoot))
            {
                continue;
            }

            try
            {
                // One level of subfolders is searched as well; a folder that cannot be listed is
                // skipped instead of ending discovery.
                foreach (var sub in Directory.GetDirectories(legacyRoot))
                {
                    candidateFiles.Add(Path.Combine(sub, "backup-metadata.json"));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        BackupMetadata? newest = null;

        // Duplicate paths are dropped case-insensitively so no file is read twice.
        foreach (var candidate in candidateFiles.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            var meta = await ReadNormalizedMetadataAsync(candidate);
            if (meta is null || string.IsNullOrWhiteSpace(meta.BackupId))
            {
                continue;
            }

            // Oyun kimliği eşleşen, alternatif kimlikle eşleşen veya kimliği boş olan
            // yedek metadata'sı kabul edilir.
            var backupGameMatches =
                string.Equals(meta.GameId, gameId, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(alternateGameId) &&
                 string.Equals(meta.GameId, alternateGameId, StringComparison.OrdinalIgnoreCase)) ||
                string.IsNullOrWhiteSpace(meta.GameId);

            if (!backupGameMatches)
            {
                continue;
            }

            // GameId boşsa doldur.
            if (string.IsNullOrWhiteSpace(meta.GameId))
            {
                // These fills change only the returned object; the file on disk is not rewritten.
                meta.GameId = gameId;
            }

            // GamePath boş veya geçersizse bulunduğu oyun klasörünü kullan.
            if (string.IsNullOrWhiteSpace(meta.GamePath) || !Directory.Exists(meta.GamePath))
            {
                meta.GamePath = fullGameFolder;
            }

            // Cache'i doldur ki sonraki GetBackupMetadataAsync çağrıları gereksiz
            // tarama yapmasın.
            lock (_externalSync)
            {
                // Every accepted file is cached under its BackupId, not only the newest, so each
                // can later be found by id; when two files share an id, the later one in candidate
                // order takes the cache slot.
                _externalMetadataFiles[meta.BackupId] = candidate;
            }

            // The comparison is strict, so on equal timestamps the first accepted candidate is
            // kept.
            if (newest is null || meta.Timestamp > newest.Timestamp)
            {
                newest = meta;
            }
        }

        return newest;
    }

    /// <summary>
    /// Any error while opening or parsing yields null, so a corrupt or locked metadata file looks
    /// the same to every caller as a missing one.
    /// </summary>
    private static async Task<BackupMetadata?> ReadNormalizedMetadataAsync(string metadataPath)
    {
        try
        {
            await using var stream = File.OpenRead(metadataPath);
            var meta = await JsonSerializer.DeserializeAsync(
                stream,
                AppJsonContext.Default.BackupMetadata);

            if (meta is null)
            {
                return null;
            }

            // BackupRoot boşsa veya artık yoksa metadata dosyasının bulunduğu
            // klasörü kullan.
            var backupDir = Path.GetDirectoryName(Path.GetFullPath(metadataPath))!;
            // A blank BackupRoot, or one that no longer exists, is replaced by the metadata file's
            // own folder, so copies are resolved next to the file that lists them. For a metadata
            // file at the game root this sets BackupRoot to the game folder itself.
            if (string.IsNullOrWhiteSpace(meta.BackupRoot) || !Directory.Exists(meta.BackupRoot))
            {
                meta.BackupRoot = backupDir;
            }

            return meta;
        }
        catch
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<BackupMetadata>> GetBackupsForGameAsync(string gameId)
        => await GetBackupsForGameAsync(gameId, alternateGameId: null);

    /// <summary>
    /// Scans each read root's subfolders, then the cached paths, keeping backups whose GameId
    /// equals gameId or alternateGameId ignoring case; unlike folder discovery, a blank GameId does
    /// not match. The first file seen for an id wins, so read-root copies take precedence over
    /// cached paths, and the list is returned newest first.
    /// </summary>
    public async Task<IReadOnlyList<BackupMetadata>> GetBackupsForGameAsync(string gameId, string? alternateGameId)
    {
        var results = new List<BackupMetadata>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool GameMatches(string candidate) =>
            string.Equals(candidate, gameId, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(alternateGameId) &&
             string.Equals(candidate, alternateGameId, StringComparison.OrdinalIgnoreCase));

        foreach (var root in _readRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var dir in Directory.GetDirectories(root))
            {
                var metadataPath = Path.Combine(dir, "backup-metadata.json");
                if (!File.Exists(metadataPath))
                {
                    continue;
                }

                var meta = await ReadNormalizedMetadataAsync(metadataPath);
                if (meta is not null && GameMatches(meta.GameId) && seenIds.Add(meta.BackupId))
                {
                    results.Add(meta);
                }
            }
        }

        // The paths are copied under the lock so the awaited reads below run without holding it.
        string[] externalFiles;
        lock (_externalSync)
        {
            externalFiles = _externalMetadataFiles.Values.ToArray();
        }

        foreach (var externalPath in externalFiles)
        {
            if (!File.Exists(externalPath))
            {
                continue;
            }

            var meta = await ReadNormalizedMetadataAsync(externalPath);
            if (meta is not null && GameMatches(meta.GameId) && seenIds.Add(meta.BackupId))
            {
                results.Add(meta);
            }
        }

        return results.OrderByDescending(m => m.Timestamp).ToList();
    }

    /// <summary>
    /// The backup kept in the game folder for this game, matched by game id or slug; null when
    /// there is none. Blocks on the folder discovery, so callers run it off the UI thread.
    /// </summary>
    public BackupMetadata? TryLoadMetadataForGamePath(string gameFolderPath, GameDefinition game)
        => DiscoverGameFolderBackupAsync(game.GameId, gameFolderPath, game.Slug).GetAwaiter().GetResult();

    /// <summary>
    /// Every readable backup under the read roots and the cached metadata paths, whatever the game,
    /// each id once and the newest first.
    /// </summary>
    public IEnumerable<BackupMetadata> List()
    {
        // Same snapshot of cached paths as GetBackupsForGameAsync, but the reads block on the
        // async reader and no game filter is applied.
        string[] externalFiles;
        lock (_externalSync)
        {
            externalFiles = _externalMetadataFiles.Values.ToArray();
        }

        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Read-root files come before cached paths in the sequence, so for a shared id the
        // read-root copy is kept; the seenIds filter runs once per path, when ToList enumerates
        // the query.
        return _readRoots.Where(Directory.Exists)
            .SelectMany(root => Directory.GetDirectories(root).Select(dir => Path.Combine(dir, "backup-metadata.json")))
            .Concat(externalFiles)
            .Where(File.Exists)
            .Select(path => ReadNormalizedMetadataAsync(path).GetAwaiter().GetResult())
            .Where(meta => meta is not null && seenIds.Add(meta.BackupId))
            .OrderByDescending(meta => meta!.Timestamp)
            .ToList()!;
    }

    /// <summary>
    /// Same lookup order as GetBackupMetadataAsync, but it only checks that the metadata file
    /// exists and never parses it, so an unreadable file still counts as present.
    /// </summary>
    public bool BackupExists(string backupId)
    {
        if (string.IsNullOrWhiteSpace(backupId))
        {
            return false;
        }

        lock (_externalSync)
        {
            if (_externalMetadataFiles.TryGetValue(backupId, out var externalPath) && File.Exists(externalPath))
            {
                return true;
            }
        }

        foreach (var root in _readRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            var candidate = Path.Combine(root, backupId, "backup-metadata.json");
            if (File.Exists(candidate))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes by id, preferring the cached metadata path and otherwise a &lt;backupId&gt; folder
    /// under the backup root or the rollback temp root. Returns true only when something was
    /// deleted; the cache entry is removed before any delete is tried, so it is gone even when
    /// false is returned.
    /// </summary>
    public bool TryDeleteBackup(string backupId)
    {
        if (string.IsNullOrWhiteSpace(backupId))
        {
            return false;
        }

        string? externalMetadataPath = null;

        lock (_externalSync)
        {
            if (_externalMetadataFiles.TryGetValue(backupId, out var path))
            {
                externalMetadataPath = path;
                _externalMetadataFiles.Remove(backupId);
            }
        }

        // The cached metadata's whole directory is deleted when it is a dedicated backup directory,
        // so a backup cached from the hidden game-folder directory takes that entire directory with
        // it; any other metadata file, such as one at the game folder root, is removed on its own.
        if (!string.IsNullOrWhiteSpace(externalMetadataPath))
        {
            var externalDir = Path.GetDirectoryName(externalMetadataPath);
            if (!string.IsNullOrWhiteSpace(externalDir) && Directory.Exists(externalDir))
            {
                try
                {
                    if (!IsDedicatedBackupDirectory(externalDir, backupId))
                    {
                        ClearReadOnlyAndHidden(externalMetadataPath);
                        File.Delete(externalMetadataPath);
                        return true;
                    }

                    ClearAttributesRecursively(externalDir);
                    Directory.Delete(externalDir, recursive: true);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        foreach (var root in new[] { _backupRoot, RollbackTempRoot })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            var candidateDir = Path.GetFullPath(Path.Combine(root, backupId));
            // The trailing separator keeps a sibling such as C:\B2 from passing as a folder inside
            // C:\B.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // The candidate must still lie under its root after GetFullPath and must hold a
            // metadata file before the recursive delete. Example: root C:\B and id ..\x resolve to
            // C:\x, which does not start with C:\B\, so it is skipped.
            if (candidateDir.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(Path.Combine(candidateDir, "backup-metadata.json")))
            {
                try
                {
                    ClearAttributesRecursively(candidateDir);
                    Directory.Delete(candidateDir, recursive: true);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a metadata file's folder may be deleted whole: true when the folder or its
    /// parent is named .evvetec-backup or EVVETEC_Backup, when the folder is named after the id, or
    /// when its parent is a read root. Example: &lt;game&gt;\.evvetec-backup qualifies by name,
    /// while the game folder holding a root-level metadata file does not unless one of the other
    /// tests holds, so only that file is deleted.
    /// </summary>
    private bool IsDedicatedBackupDirectory(string directory, string backupId)
    {
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var leaf = Path.GetFileName(full);
        var parent = Path.GetDirectoryName(full);
        var parentLeaf = parent is null ? null : Path.GetFileName(parent);
        return string.Equals(leaf, ".evvetec-backup", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(leaf, "EVVETEC_Backup", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(leaf, backupId, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(parentLeaf, ".evvetec-backup", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(parentLeaf, "EVVETEC_Backup", StringComparison.OrdinalIgnoreCase) ||
               (parent is not null && _readRoots.Any(r => SameGameFolder(r, parent)));
    }

    /// <summary>
    /// Oyun klasöründeki <c>.evvetec-backup</c> ve eski <c>EVVETEC_Backup</c>
    /// dizinlerini ve oyun kökündeki metadata dosyasını temizler.
    /// </summary>
    public void DeleteGameFolderBackupIfExists(string gameFolderPath)
    {
        if (string.IsNullOrWhiteSpace(gameFolderPath))
        {
            return;
        }

        string fullGameFolder;
        try
        {
            fullGameFolder = Path.GetFullPath(gameFolderPath);
        }
        catch
        {
            // An invalid path makes GetFullPath throw; the method then does nothing.
            return;
        }

        foreach (var legacyDir in new[] { ".evvetec-backup", "EVVETEC_Backup" })
        {
            var legacyRoot = Path.Combine(fullGameFolder, legacyDir);
            // Cache entries under each folder are dropped before the folder is deleted, so no
            // later lookup is sent to a removed path; they are dropped even if the delete then
            // fails.
            RemoveExternalEntriesUnder(legacyRoot);
            TryDeleteDirectoryQuietly(legacyRoot);
        }

        var rootMetadata = Path.Combine(fullGameFolder, "backup-metadata.json");
        if (File.Exists(rootMetadata))
        {
            // For the root-level file only entries pointing exactly at it are dropped; a prefix
            // match on the game folder would also drop entries for backups kept in its subfolders.
            RemoveExternalEntriesUnder(fullGameFolder, exactFile: rootMetadata);
            ClearReadOnlyAndHidden(rootMetadata);
            try
            {
                File.Delete(rootMetadata);
            }
            catch
            {
            }
        }
    }

    private void DeleteBackupDirectoryCompletely(string gameFolderPath, string? backupRoot, string backupId)
    {
        // Önce yedeğin önbellekteki kayıtlarını kaldır, sonra dizinleri sil.
        if (!string.IsNullOrWhiteSpace(backupId))
        {
            lock (_externalSync)
            {
                _externalMetadataFiles.Remove(backupId);
            }
        }

        if (!string.IsNullOrWhiteSpace(backupRoot))
        {
            RemoveExternalEntriesUnder(backupRoot);
            // When metadata was found at the game root, BackupRoot resolves to the game folder
            // itself; this test keeps the recursive delete from removing the whole game folder.
            if (!SameGameFolder(backupRoot, gameFolderPath))
            {
                TryDeleteDirectoryQuietly(backupRoot);
            }
        }

        // Afterwards the game folder's standard and older backup folders and its root metadata
        // file are removed, whichever backup was restored.
        DeleteGameFolderBackupIfExists(gameFolderPath);
    }

    /// <summary>
    /// With exactFile set, only entries equal to it ignoring case are removed and the prefix plays
    /// no part; without it, every entry under the folder is removed. The prefix ends in a
    /// separator, so clearing C:\G\.evvetec-backup leaves C:\G\.evvetec-backup-old alone. ToArray
    /// allows removal while looping, and any error, such as an invalid path, is ignored.
    /// </summary>
    private void RemoveExternalEntriesUnder(string directoryOrPrefix, string? exactFile = null)
    {
        try
        {
            var prefix = Path.GetFullPath(directoryOrPrefix).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;

            lock (_externalSync)
            {
                foreach (var pair in _externalMetadataFiles.ToArray())
                {
                    var candidate = pair.Value;

                    if (exactFile is not null && string.Equals(candidate, exactFile, StringComparison.OrdinalIgnoreCase))
                    {
                        _externalMetadataFiles.Remove(pair.Key);
                        continue;
                    }

                    if (exactFile is null && candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        _externalMetadataFiles.Remove(pair.Key);
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only not-found, I/O and access errors are swallowed; other exceptions still reach the
    /// caller. Flags are cleared first so Hidden or ReadOnly entries do not block the recursive
    /// delete.
    /// </summary>
    private static void TryDeleteDirectoryQuietly(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            ClearAttributesRecursively(directoryPath);
            Directory.Delete(directoryPath, recursive: true);
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Standart oyun klasöründeki <c>.evvetec-backup</c> dizinine Windows Hidden
    /// attribute'unu uygular. Dizin File Explorer'da varsayılan olarak görünmez
    /// hale gelir.
    /// </summary>
    private static void TrySetHiddenAttribute(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            // Any failure is ignored, so hiding the folder never makes a backup or metadata update
            // fail.
            var info = new DirectoryInfo(directoryPath);
            // Hidden bayrağını ekle, ReadOnly bayrağını kaldır.
            info.Attributes = (info.Attributes & ~FileAttributes.ReadOnly) | FileAttributes.Hidden;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Windows Hidden/ReadOnly attribute'lerini özyinelemeli olarak temizler. Silme/taşıma
    /// öncesinde gerekir çünkü <c>.evvetec-backup</c> dizini
    /// Windows Hidden flag'iyle işaretli olduğu için
    /// <see cref="Directory.Delete(string, bool)"/> ve <see cref="File.Delete(string)"/>
    /// erişim reddiyle düşebilir.
    /// </summary>
    private static void ClearAttributesRecursively(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            var root = new DirectoryInfo(directoryPath);
            // The root is cleared first, then every file and every subfolder at any depth; a
            // failure on one item is skipped so the rest are still cleared, and a failure while
            // enumerating ends the pass silently.
            root.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden);

            foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    file.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
                }
                catch
                {
                }
            }

            foreach (var sub in root.EnumerateDirectories("*", SearchOption.AllDirectories))
            {
                try
                {
                    sub.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static void ClearReadOnlyAndHidden(string filePath)
    {
        try
        {
            // A missing file is a no-op, which lets callers clear a destination before it exists.
            if (!File.Exists(filePath))
            {
                return;
            }

            var attributes = File.GetAttributes(filePath);
            // Attributes are written only when one of the two flags is set, so ordinary files are
            // not touched.
            if ((attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
            {
                File.SetAttributes(filePath, attributes & ~(FileAttributes.ReadOnly | FileAttributes.Hidden));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opening, copying and closing all happen inside the delegate given to
    /// TransientFileIoRetry.ExecuteAsync, so each invocation starts with fresh streams and
    /// FileMode.Create overwrites whatever an earlier one left.
    /// </summary>
    private static async Task CopyFileAsync(string source, string destination, CancellationToken ct)
    {
        await TransientFileIoRetry.ExecuteAsync(
            async token =>
            {
                await using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                await using var dst = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                await src.CopyToAsync(dst, 81920, token);
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Confines a relative path to a folder: ZipSecurity.IsUnsafePath can reject it outright, and
    /// the combined full path must still start with the folder plus a separator. Example: folder
    /// C:\G and relative ..\H\f.bin resolve to C:\H\f.bin, which does not start with C:\G\, so
    /// false is returned with an empty fullPath.
    /// </summary>
    private static bool TryGetSafeGamePath(string gameFolderPath, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        if (Security.ZipSecurity.IsUnsafePath(relativePath))
        {
            return false;
        }

        var root = Path.GetFullPath(gameFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>
    /// Walks upward deleting empty folders and stops at the first non-empty or missing one, at any
    /// error, or on reaching the game root, which fails the prefix test and is never deleted.
    /// Example: after deleting G\a\b\x.bin, with b now empty and a holding other files, only b is
    /// removed.
    /// </summary>
    private static void TryDeleteEmptyParents(string gameRoot, string? startDirectory)
    {
        if (string.IsNullOrWhiteSpace(startDirectory))
        {
            return;
        }

        var rootFull = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar);
        var current = Path.GetFullPath(startDirectory);

        while (current.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (!Directory.Exists(current) || Directory.EnumerateFileSystemEntries(current).Any())
                {
                    return;
                }

                Directory.Delete(current, recursive: false);
            }
            catch
            {
                return;
            }

            var parent = Directory.GetParent(current);
            if (parent is null)
            {
                return;
            }

            current = parent.FullName;
        }
    }

    /// <summary>
    /// Result of TryResolveVerifiedCleanBackupAsync: the primary backup, a clean source file for
    /// each path that needed one, and the hash of every checked path that exists on disk, clean or
    /// not.
    /// </summary>
    public sealed record VerifiedCleanBackupResolution(
        string? BackupId,
        BackupMetadata Metadata,
        Dictionary<string, string> CleanSourcePathsByRelativePath,
        Dictionary<string, string> CurrentDiskHashesByRelativePath);

    /// <summary>
    /// Resolves a clean original source for every relative path that has at least one
    /// acceptable manifest original hash; paths without such hashes are skipped.
    /// Files already clean on disk count as clean; every other path must come from a
    /// launcher backup whose copy matches an acceptable hash. Non-rollback backups of the
    /// same game folder are tried first, newest first. When the primary backup does not
    /// already hold all clean proof, it is consolidated into the game folder's hidden backup.
    /// </summary>
    public async Task<VerifiedCleanBackupResolution?> TryResolveVerifiedCleanBackupAsync(
        string gameId,
        string? alternateGameId,
        string gameFolderPath,
        StoreProvider storeProvider,
        string? preferredBackupId,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> expectedOriginalHashesByRelativePath,
        CancellationToken ct = default)
    {
        // No expected hashes or no game folder means nothing can be proved, so null is returned.
        if (expectedOriginalHashesByRelativePath.Count == 0 ||
            string.IsNullOrWhiteSpace(gameFolderPath) ||
            !Directory.Exists(gameFolderPath))
        {
            return null;
        }

        var fullGameFolder = Path.GetFullPath(gameFolderPath);
        var currentDiskHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pathsNeedingBackup = new List<string>();
        var pathsCleanOnDisk = new List<(string Rel, string Path, string Hash)>();

        // Paths with no allowed hashes are ignored. Otherwise the disk file is hashed; a match
        // with any allowed hash marks it clean, and a missing or different file must be proved
        // from a backup. Example: allowed {A, B} and disk hash C put the path into
        // pathsNeedingBackup, while C is still recorded in currentDiskHashes.
        foreach (var (rel, allowedHashes) in expectedOriginalHashesByRelativePath)
        {
            ct.ThrowIfCancellationRequested();
            if (allowedHashes is not { Count: > 0 })
            {
                continue;
            }

            var normRel = NormalizeRelativePath(rel);
            if (!TryGetSafeGamePath(fullGameFolder, normRel, out var diskPath))
            {
                // One path that escapes the game folder fails the whole resolution.
                return null;
            }

            if (File.Exists(diskPath))
            {
                var diskHash = await _sha256.ComputeSha256Async(diskPath, ct);
                currentDiskHashes[normRel] = diskHash;
                if (allowedHashes.Contains(diskHash, StringComparer.OrdinalIgnoreCase))
                {
                    pathsCleanOnDisk.Add((normRel, diskPath, diskHash));
                    continue;
                }
            }

            pathsNeedingBackup.Add(normRel);
        }

        var candidateMetas = new List<BackupMetadata>();
        var seenBackupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddCandidate(BackupMetadata? meta)
        {
            if (meta is null || string.IsNullOrWhiteSpace(meta.BackupId) || !seenBackupIds.Add(meta.BackupId))
            {
                return;
            }

            candidateMetas.Add(meta);
        }

        // Candidate order decides which backup supplies each path: the preferred id, then
        // non-rollback backups of this game with the same folder first and newest first, then the
        // folder's discovered backup, then rollback snapshots. AddCandidate keeps only the first
        // occurrence of an id, so a backup listed twice keeps its earliest slot.
        if (!string.IsNullOrWhiteSpace(preferredBackupId))
        {
            var preferredMeta = await GetBackupMetadataAsync(preferredBackupId);
            AddCandidate(preferredMeta);
        }

        var discoveredInFolder = await DiscoverGameFolderBackupAsync(
            gameId,
            fullGameFolder,
            alternateGameId);

        var all = await GetBackupsForGameAsync(gameId, alternateGameId);
        foreach (var b in all.Where(b => !b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(b => SameGameFolder(b.GamePath, fullGameFolder))
                                .ThenByDescending(b => b.Timestamp))
        {
            AddCandidate(b);
        }

        AddCandidate(discoveredInFolder);

        foreach (var b in all.Where(b => b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)))
        {
            AddCandidate(b);
        }

        // With no backup at all, null is returned even when every path was already clean on disk.
        if (candidateMetas.Count == 0)
        {
            return null;
        }

        var verifiedBackupPaths = new Dictionary<string, (string SourcePath, string Hash, BackupMetadata Meta)>(
            StringComparer.OrdinalIgnoreCase);

        // Each path needing proof takes the first candidate whose recorded hash is allowed, whose
        // copy lies inside its BackupRoot and exists, and whose copy still hashes to that recorded
        // value. One path with no such candidate makes the method return null, so the result is
        // all or nothing.
        foreach (var neededRel in pathsNeedingBackup)
        {
            ct.ThrowIfCancellationRequested();
            var allowedHashes = expectedOriginalHashesByRelativePath.First(kv =>
                    string.Equals(NormalizeRelativePath(kv.Key), neededRel, StringComparison.OrdinalIgnoreCase))
                .Value;

            foreach (var meta in candidateMetas)
            {
                var entry = meta.Files.FirstOrDefault(f =>
                    string.Equals(NormalizeRelativePath(f.RelativePath), neededRel, StringComparison.OrdinalIgnoreCase));
                if (entry is null ||
                    !allowedHashes.Contains(entry.OriginalHash, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!TryGetSafeGamePath(meta.BackupRoot, entry.BackupRelativePath, out var backupFile) ||
                    !File.Exists(backupFile))
                {
                    continue;
                }

                var backupHash = await _sha256.ComputeSha256Async(backupFile, ct);
                if (!string.Equals(backupHash, entry.OriginalHash, StringComparison.OrdinalIgnoreCase) ||
                    !allowedHashes.Contains(backupHash, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                verifiedBackupPaths[neededRel] = (backupFile, backupHash, meta);
                break;
            }

            if (!verifiedBackupPaths.ContainsKey(neededRel))
            {
                return null;
            }
        }

        // The primary is the first non-rollback backup that supplied a verified copy, else the
        // first non-rollback candidate, else the first candidate, which can then be a rollback
        // snapshot.
        var primaryMeta = verifiedBackupPaths.Values.Select(v => v.Meta)
                              .FirstOrDefault(m => !m.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase))
                          ?? candidateMetas.FirstOrDefault(m => !m.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase))
                          ?? candidateMetas[0];

        // Consolidation runs when the primary belongs to another folder, is a rollback snapshot,
        // or lacks an entry with the exact hash for some verified or clean-on-disk path. Example:
        // the primary lists Data/a.bin with hash A while the verified copy came from another
        // backup with hash B, so a merged backup is written.
        if (!SameGameFolder(primaryMeta.GamePath, fullGameFolder) ||
            primaryMeta.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase) ||
            !pathsNeedingBackup.All(rel => primaryMeta.Files.Any(f =>
                string.Equals(NormalizeRelativePath(f.RelativePath), rel, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(f.OriginalHash, verifiedBackupPaths[rel].Hash, StringComparison.OrdinalIgnoreCase))) ||
            !pathsCleanOnDisk.All(clean => primaryMeta.Files.Any(f =>
                string.Equals(NormalizeRelativePath(f.RelativePath), clean.Rel, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(f.OriginalHash, clean.Hash, StringComparison.OrdinalIgnoreCase))))
        {
            var consolidated = await ConsolidateCleanOriginalBackupAsync(
                gameId,
                fullGameFolder,
                storeProvider,
                primaryMeta,
                verifiedBackupPaths,
                pathsCleanOnDisk,
                ct);
            // Returned metadata replaces the primary for the source lookup below.
            if (consolidated is not null)
            {
                primaryMeta = consolidated;
            }
        }

        // Each path's source is the primary backup's own copy when it has an entry resolving to an
        // existing file, otherwise the copy verified earlier from another backup; clean-on-disk
        // paths get no entry.
        var cleanSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, info) in verifiedBackupPaths)
        {
            var entry = primaryMeta.Files.FirstOrDefault(f =>
                string.Equals(NormalizeRelativePath(f.RelativePath), rel, StringComparison.OrdinalIgnoreCase));
            if (entry is not null &&
                TryGetSafeGamePath(primaryMeta.BackupRoot, entry.BackupRelativePath, out var primarySource) &&
                File.Exists(primarySource))
            {
                cleanSources[rel] = primarySource;
            }
            else
            {
                cleanSources[rel] = info.SourcePath;
            }
        }

        return new VerifiedCleanBackupResolution(
            primaryMeta.BackupId,
            primaryMeta,
            cleanSources,
            currentDiskHashes);
    }

    /// <summary>
    /// Merge clean proof from newer backups and clean game files into the target
    /// folder's hidden physical backup so the next patch has one authoritative
    /// qualifying backup directory.
    /// </summary>
    private async Task<BackupMetadata?> ConsolidateCleanOriginalBackupAsync(
        string gameId,
        string fullGameFolder,
        StoreProvider storeProvider,
        BackupMetadata baseMeta,
        Dictionary<string, (string SourcePath, string Hash, BackupMetadata Meta)> verifiedFromBackups,
        List<(string Rel, string Path, string Hash)> cleanOnDisk,
        CancellationToken ct)
    {
        var hiddenBackupDir = GetGameFolderBackupDirectory(fullGameFolder);
        // The target is always the game folder's hidden backup directory; this test only checks
        // whether the base already lives there.
        var alreadyHidden =
            !baseMeta.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase) &&
            SameGameFolder(baseMeta.BackupRoot, hiddenBackupDir) &&
            Directory.Exists(baseMeta.BackupRoot);

        // A rollback base always gets a new id containing -clean-; a non-rollback base keeps its
        // id, except one outside the hidden folder with a blank id, which also gets a new one.
        var targetBackupId = alreadyHidden
            ? baseMeta.BackupId
            : (!baseMeta.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(baseMeta.BackupId)
                ? baseMeta.BackupId
                : $"{gameId}-clean-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");

        var targetBackupDir = hiddenBackupDir;
        // The folder is not emptied, so files already there stay beside the merged copies; flags
        // are cleared so it can be written.
        ClearAttributesRecursively(targetBackupDir);
        Directory.CreateDirectory(targetBackupDir);

        var mergedEntries = new List<BackupFileEntry>();
        var seenRel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Entries of the base backup whose copy is missing, fails its hash or differs from a
        // verified clean copy are dropped from the merged metadata instead of being carried over.
        foreach (var existing in baseMeta.Files)
        {
            var norm = NormalizeRelativePath(existing.RelativePath);
            // A base entry is dropped when a verified copy of the same path has a different hash,
            // when its copy is missing or outside BackupRoot, or when the copy no longer matches
            // its recorded hash.
            if (verifiedFromBackups.TryGetValue(norm, out var verifiedCopy) &&
                !string.Equals(verifiedCopy.Hash, existing.OriginalHash, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!TryGetSafeGamePath(baseMeta.BackupRoot, existing.BackupRelativePath, out var existingSrc) ||
                !File.Exists(existingSrc))
            {
                continue;
            }

            var h = await _sha256.ComputeSha256Async(existingSrc, ct);
            if (!string.Equals(h, existing.OriginalHash, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The copy keeps the leaf name it had in the base backup, or the flattened path when
            // that name is empty.
            var leaf = Path.GetFileName(existing.BackupRelativePath);
            if (string.IsNullOrWhiteSpace(leaf))
            {
                leaf = norm.Replace('/', '_');
            }

            var destFull = Path.Combine(targetBackupDir, leaf);
            // A base already stored in the hidden folder under the same leaf is its own
            // destination, so nothing is copied; otherwise the copy gets a free name with the same
            // counter prefix as BackupFilesAsync.
            if (!string.Equals(existingSrc, destFull, StringComparison.OrdinalIgnoreCase))
            {
                var attempt = 0;
                while (File.Exists(destFull))
                {
                    destFull = Path.Combine(targetBackupDir, $"{attempt++}_{norm.Replace('/', '_')}");
                }

                await CopyFileAsync(existingSrc, destFull, ct);
                ClearReadOnlyAndHidden(destFull);
            }

            seenRel.Add(norm);
            mergedEntries.Add(new BackupFileEntry
            {
                RelativePath = existing.RelativePath,
                OriginalHash = existing.OriginalHash,
                BackupRelativePath = Path.GetRelativePath(targetBackupDir, destFull)
            });
        }

        // Verified copies from other backups are added only for paths the base did not supply,
        // then clean disk files only for paths still missing, so base entries come first and disk
        // files last.
        foreach (var (rel, info) in verifiedFromBackups)
        {
            if (seenRel.Contains(rel))
            {
                continue;
            }

            var safeName = rel.Replace('/', '_').Replace('\\', '_');
            var destFull = Path.Combine(targetBackupDir, safeName);
            var attempt = 0;
            while (File.Exists(destFull))
            {
                destFull = Path.Combine(targetBackupDir, $"{attempt++}_{safeName}");
            }

            await CopyFileAsync(info.SourcePath, destFull, ct);
            ClearReadOnlyAndHidden(destFull);
            seenRel.Add(rel);

            mergedEntries.Add(new BackupFileEntry
            {
                RelativePath = rel,
                OriginalHash = info.Hash,
                BackupRelativePath = Path.GetRelativePath(targetBackupDir, destFull)
            });
        }

        foreach (var (rel, path, hash) in cleanOnDisk)
        {
            if (seenRel.Contains(rel))
            {
                continue;
            }

            var safeName = rel.Replace('/', '_').Replace('\\', '_');
            var destFull = Path.Combine(targetBackupDir, safeName);
            var attempt = 0;
            while (File.Exists(destFull))
            {
                destFull = Path.Combine(targetBackupDir, $"{attempt++}_{safeName}");
            }

            await CopyFileAsync(path, destFull, ct);
            ClearReadOnlyAndHidden(destFull);
            seenRel.Add(rel);

            mergedEntries.Add(new BackupFileEntry
            {
                RelativePath = rel,
                OriginalHash = hash,
                BackupRelativePath = Path.GetRelativePath(targetBackupDir, destFull)
            });
        }

        // A rollback base's version becomes the fixed value 1.0, so the merged backup no longer
        // ends in -rollback and passes the suffix checks as a regular backup. NewFiles and the
        // install fields are carried over unchanged, so a full restore still removes the files the
        // base recorded as added.
        var updatedMeta = new BackupMetadata
        {
            BackupId = targetBackupId,
            GameId = gameId,
            GamePath = fullGameFolder,
            StoreProvider = storeProvider,
            PatchVersion = baseMeta.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)
                ? "1.0"
                : baseMeta.PatchVersion,
            Timestamp = DateTimeOffset.UtcNow,
            Files = mergedEntries,
            NewFiles = new List<string>(baseMeta.NewFiles),
            BackupRoot = targetBackupDir,
            ManifestHash = baseMeta.ManifestHash,
            InstalledFileHashes = baseMeta.InstalledFileHashes,
            InstallStrategy = baseMeta.InstallStrategy,
            InstalledSteamBuildId = baseMeta.InstalledSteamBuildId,
            PreviousPatchVersion = baseMeta.PreviousPatchVersion,
            PreviousPatchBackupId = baseMeta.PreviousPatchBackupId
        };

        var metadataPath = Path.Combine(targetBackupDir, "backup-metadata.json");
        ClearReadOnlyAndHidden(metadataPath);

        var metaJson = JsonSerializer.Serialize(updatedMeta, AppJsonContext.Default.BackupMetadata);
        // Written in one call to the final name, then cached under the target id and hidden again.
        await File.WriteAllTextAsync(metadataPath, metaJson, ct);

        lock (_externalSync)
        {
            _externalMetadataFiles[targetBackupId] = metadataPath;
        }

        TrySetHiddenAttribute(targetBackupDir);

        return updatedMeta;
    }

    /// <summary>
    /// Patch güncelleme: etkin manifestte artık bulunmayan, önceki yama sürümünden
    /// kalan dosyalar yedekten geri yüklenir veya yedekte olmayanlar silinir.
    /// </summary>
    public async Task<RestoreResult> CleanupObsoletePriorPatchFilesAsync(
        string cleanBackupId,
        IEnumerable<string> priorInstalledFiles,
        IReadOnlySet<string> activeManifestRelativePaths,
        string gameFolderPath,
        IProgress<string> log,
        CancellationToken ct = default)
    {
        // Without the backup there is nothing to compare against, so success with no files is
        // returned.
        var backup = await GetBackupMetadataAsync(cleanBackupId);
        if (backup is null)
        {
            return RestoreResult.Ok([]);
        }

        var pathsToCleanup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every original and every new file the active manifest no longer lists is scheduled;
        // RestoreCoreAsync puts originals back and deletes new files. The manifest set is queried
        // with forward-slash paths and compares with its own comparer.
        foreach (var entry in backup.Files)
        {
            var normalized = NormalizeRelativePath(entry.RelativePath);
            if (!activeManifestRelativePaths.Contains(normalized))
            {
                pathsToCleanup.Add(normalized);
            }
        }

        foreach (var newFile in backup.NewFiles)
        {
            var normalized = NormalizeRelativePath(newFile);
            if (!activeManifestRelativePaths.Contains(normalized))
            {
                pathsToCleanup.Add(normalized);
            }
        }

        // Prior installed files are added only when the backup knows them, because
        // RestoreCoreAsync rejects any requested path outside its Files and NewFiles.
        if (priorInstalledFiles is not null)
        {
            var knownBackedUpPaths = backup.Files
                .Select(f => NormalizeRelativePath(f.RelativePath))
                .Concat(backup.NewFiles.Select(NormalizeRelativePath))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var file in priorInstalledFiles)
            {
                var normalized = NormalizeRelativePath(file);
                if (activeManifestRelativePaths.Contains(normalized))
                {
                    continue;
                }

                if (knownBackedUpPaths.Contains(normalized))
                {
                    pathsToCleanup.Add(normalized);
                }
            }
        }

        if (pathsToCleanup.Count == 0)
        {
            return RestoreResult.Ok([]);
        }

        // The backup's recorded folder is replaced with the caller's full path when the two
        // differ.
        if (!SameGameFolder(backup.GamePath, gameFolderPath))
        {
            backup.GamePath = Path.GetFullPath(gameFolderPath);
        }

        log.Report($"Önceki yama sürümünden kalan {pathsToCleanup.Count} eski dosya temizleniyor...");
        // RestoreCoreAsync re-reads metadata by id, so the adjusted game path is handed to it.
        return await RestoreCoreAsync(cleanBackupId, pathsToCleanup, log, deleteBackupAfterRestore: false, ct, backup.GamePath);
    }

    /// <summary>
    /// Compares two paths as folders: both are made full, trailing separators of either kind are
    /// dropped and case is ignored, so C:\G\ and c:\g match. A blank side never matches, and
    /// GetFullPath exceptions are not caught here.
    /// </summary>
    private static bool SameGameFolder(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        var a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
