/*
 * Removes the legacy launcher AppData homes and the leftovers in the active cache root, after
 * first keeping the user's configuration and any backups still needed by a patched game.
 * PurgeAndMigrate is the only public entry point and runs a fixed order: collect the legacy roots,
 * copy the newest .auth and preferences.json into the cache root, read the install-state JSON
 * hints, rescue each active patch backup into its game folder, then delete. The
 * retainedBackupRoots set ties the rescue step to the deletion steps. A root whose backup could
 * not be copied is kept on disk, so its Backups folder is never lost. The rest of the file is
 * best-effort attribute, delete and path-containment helpers that catch their own errors.
 */
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Installation;
using EVVETEC.Installation.Security;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;
using EVVETEC.Infrastructure.Updates;

namespace EVVETEC.Application;

/// <summary>
/// Materializes legacy configuration only, removes the old Launcher/LauncherNew AppData homes,
/// and rescues an already-active patch into the game folder without deleting overwritten clean files.
///
/// Safety order: import session/settings first, then rescue active EVVETEC patches from legacy
/// Backups, then remove the now-empty legacy roots. If there is no valid active patch, the backup-only
/// remnants are removed exactly as before.
/// </summary>
public static class LegacyAppDataPurger
{
    /// <summary>
    /// Subdirectory names deleted directly under the active cache root in step 4a. Several names
    /// appear in two casings. Where the file system ignores case, the second entry is already gone
    /// after the first is deleted, so TryForceDeleteDirectory returns false and removedTotal is not
    /// counted twice.
    /// </summary>
    private static readonly string[] PurgeSubdirectoriesInOfLauncher =
    {
        "State", "Backups", "Logs", "logs", "Images", "Packages", "cache", "Cache", "Temp", "temp",
        "diagnostics", "Diagnostics", "Reporting", "PrivateQa",
    };

    /// <summary>
    /// Returns a report of rescued backups, invalidated backups, removed directories and whether
    /// the parent stub was refreshed. The optional process and stub paths fall back to
    /// Environment.ProcessPath and the --launched-from-stub argument when blank.
    /// </summary>
    public static LegacyAppDataPurgeReport PurgeAndMigrate(
        string cacheRoot,
        bool isDefaultAppDataRoot,
        IReadOnlyList<string>? additionalLegacyAppRoots = null,
        string? currentProcessPath = null,
        string? parentStubExePath = null)
    {
        // A null or whitespace cache root yields an all-zero report and touches nothing on disk.
        if (string.IsNullOrWhiteSpace(cacheRoot))
        {
            return new LegacyAppDataPurgeReport(0, 0, 0, false);
        }

        // Normalising here, with no trailing separator, lets the comparisons below and the
        // retainedBackupRoots lookups match the root as a plain string.
        var targetCacheRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cacheRoot));
        // Creates the root up front so the configuration copies in step 2 have somewhere to land.
        Directory.CreateDirectory(targetCacheRoot);

        // ------------------------------------------------------------
        // 1) Identify every legacy AppData home except the active root.
        // ------------------------------------------------------------
        var legacyAppRoots = new List<string>();

        // The two well-known legacy homes are added only when the caller runs from the default
        // AppData location. A custom root leaves them alone.
        if (isDefaultAppDataRoot)
        {
            // If the platform reports no LocalApplicationData folder, only the caller-supplied
            // legacy roots are considered.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localAppData))
            {
                legacyAppRoots.Add(Path.Combine(localAppData, "EVVETEC", "LauncherNew"));
                legacyAppRoots.Add(Path.Combine(localAppData, "EVVETEC", "Launcher"));
            }
        }

        if (additionalLegacyAppRoots is not null)
        {
            foreach (var root in additionalLegacyAppRoots)
            {
                // Blank entries are skipped rather than resolved, since Path.GetFullPath on them
                // would throw.
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }
                var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
                // An extra root that resolves to the active cache root is dropped, so step 6 can
                // never delete the root that was just populated.
                if (normalized.Equals(targetCacheRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // De-duplicates case-insensitively, so a root listed twice is scanned and deleted
                // only once.
                if (!legacyAppRoots.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    legacyAppRoots.Add(normalized);
                }
            }
        }

        // The active root comes first and is also searched. A backup or config file already
        // sitting in it is treated like any legacy one.
        var allAppRoots = new List<string> { targetCacheRoot };
        allAppRoots.AddRange(legacyAppRoots);

        // ------------------------------------------------------------
        // 2) Move/migrate only configuration (.auth and preferences.json).
        // ------------------------------------------------------------
        PreserveSessionAndPreferences(targetCacheRoot, allAppRoots);

        // Pre-parse all legacy state hints once for metadata enrichment.
        var stateHints = LoadLegacyInstallStateHints(allAppRoots);

        // ------------------------------------------------------------
        // 3) SAFETY: Before nuking the parent tree, rescue active EVVETEC patches from legacy Backups.
        // ------------------------------------------------------------
        // Roots that still hold the only copy of a backup for an active patch that could not be
        // copied into its game folder. These roots are kept on disk.
        var retainedBackupRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Runs before any deletion, because the rescue reads backup files from the very Backups
        // folders that steps 4a and 6 remove.
        var (rescuedCount, invalidatedBackups) = RescueActivePatchedBackups(allAppRoots, stateHints, retainedBackupRoots);

        // Counts only directories whose deletion completed. TryForceDeleteDirectory returns false
        // for missing folders and for failures.
        var removedTotal = 0;

        // ------------------------------------------------------------
        // 4a) Delete non-config subdirectories INSIDE each OfLauncher folder (only backup-only leftovers,
        //     as OfLauncher now acts as the central repository for evvetec-dotnet.exe).
        // ------------------------------------------------------------
        foreach (var subDirName in PurgeSubdirectoriesInOfLauncher)
        {
            // Backups under the active root is kept when the rescue step recorded that root as
            // holding an uncopied backup. Every other listed subdirectory is always attempted.
            var subDir = Path.Combine(targetCacheRoot, subDirName);
            if (string.Equals(subDirName, "Backups", StringComparison.Ordinal)
                && retainedBackupRoots.Contains(targetCacheRoot))
            {
                continue;
            }
            // TryForceDeleteDirectory clears ReadOnly, Hidden and System attributes first, so
            // folders marked read-only still delete.
            if (TryForceDeleteDirectory(subDir))
            {
                removedTotal++;
            }
        }

        // ------------------------------------------------------------
        // 4b) Remove legacy background gallery folders ONLY when they were provably image-only.
        // Any legacy user-chosen/local background asset is preserved to avoid losing visual customization.
        // ------------------------------------------------------------
        var legacyBackgroundsDir = Path.Combine(targetCacheRoot, "Backgrounds");
        // HasActiveCustomBackground reads the preferences.json migrated in step 2. Running it
        // after that step lets a background chosen in a legacy home still protect this folder.
        if (Directory.Exists(legacyBackgroundsDir)
            && !HasActiveCustomBackground(targetCacheRoot, legacyBackgroundsDir)
            && TryForceDeleteDirectory(legacyBackgroundsDir))
        {
            removedTotal++;
        }

        // ------------------------------------------------------------
        // 5) CRITICAL ANTI-ORPHAN SWEEP: Sweep any loose legacy files DIRECTLY at OfLauncher root level
        //    (e.g. stray .old, install JSON, rollback logs). Keeps .auth and preferences.json only.
        // ------------------------------------------------------------
        SweepLooseRemnantFiles(targetCacheRoot);

        // ------------------------------------------------------------
        // 5b) LauncherUpdates hygiene: staging + versions only make sense while the updater is alive.
        //     The active launcher process still owns its DLLs, so defer that rare tail until next launch.
        // ------------------------------------------------------------
        var effectiveProcessPath = string.IsNullOrWhiteSpace(currentProcessPath)
            ? Environment.ProcessPath
            : currentProcessPath;
        // An explicit parentStubExePath wins. Otherwise the value after --launched-from-stub on
        // the command line is used, which may be null.
        var effectiveParentStubPath = string.IsNullOrWhiteSpace(parentStubExePath)
            ? ReadLaunchedFromStubArgument()
            : parentStubExePath;
        // The second result reports whether the parent stub executable was overwritten with the
        // running binary.
        var (updateSubdirsRemoved, stubBinaryHealed) = CleanLauncherUpdates(
            targetCacheRoot,
            effectiveProcessPath,
            effectiveParentStubPath);
        // updateSubdirsRemoved counts either the whole LauncherUpdates tree as one, or staging
        // plus each deleted version folder.
        removedTotal += updateSubdirsRemoved;

        // ------------------------------------------------------------
        // 6) Finally remove the other legacy AppData roots themselves (LauncherNew / Launcher).
        // ------------------------------------------------------------
        foreach (var legacyRoot in legacyAppRoots)
        {
            // A legacy root named in retainedBackupRoots is skipped whole, not just its Backups
            // folder, so its only backup copy survives.
            if (!retainedBackupRoots.Contains(legacyRoot)
                && TryForceDeleteDirectory(legacyRoot))
            {
                removedTotal++;
            }
        }

        // invalidatedBackups counts every candidate backup that was skipped or failed, including
        // older duplicates for a game already handled.
        return new LegacyAppDataPurgeReport(rescuedCount, invalidatedBackups, removedTotal, stubBinaryHealed);
    }

    /// <summary>
    /// Each file is copied only when the target root lacks it, so an existing config in the active
    /// root is never overwritten. Among all roots, the most recently written candidate of plausible
    /// size wins.
    /// </summary>
    private static void PreserveSessionAndPreferences(string targetCacheRoot, IReadOnlyList<string> allAppRoots)
    {
        // Migrate .auth (Session token)
        var targetAuthFile = Path.Combine(targetCacheRoot, ".auth");
        // Three locations per root are tried, including two under State. The target's own State
        // copies count as candidates too.
        if (!File.Exists(targetAuthFile))
        {
            var candidates = new List<string>();
            foreach (var root in allAppRoots)
            {
                candidates.Add(Path.Combine(root, ".auth"));
                candidates.Add(Path.Combine(root, "State", "NormalNative", ".auth"));
                candidates.Add(Path.Combine(root, "State", ".auth"));
            }

            // Empty files and files over 64 KiB are ignored. For example, a 70,000-byte .auth is
            // skipped even if it is the newest.
            var newest = candidates
                .Where(File.Exists)
                .Select(p => new FileInfo(p))
                .Where(f => f.Length > 0 && f.Length <= 64 * 1024)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (newest is not null)
            {
                try
                {
                    // AtomicStateFile.WriteBytes writes the target. IO and access errors are
                    // swallowed, leaving the session unmigrated rather than failing startup.
                    AtomicStateFile.WriteBytes(targetAuthFile, File.ReadAllBytes(newest.FullName));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // Migrate preferences.json
        var targetPrefsFile = Path.Combine(targetCacheRoot, "preferences.json");
        if (!File.Exists(targetPrefsFile))
        {
            var candidates = new List<string>();
            foreach (var root in allAppRoots)
            {
                candidates.Add(Path.Combine(root, "preferences.json"));
                candidates.Add(Path.Combine(root, "State", "preferences.json"));
            }

            // preferences.json allows up to 256 KiB, and the newest non-empty candidate by UTC
            // write time is chosen.
            var newest = candidates
                .Where(File.Exists)
                .Select(p => new FileInfo(p))
                .Where(f => f.Length > 0 && f.Length <= 256 * 1024)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (newest is not null)
            {
                try
                {
                    AtomicStateFile.WriteBytes(targetPrefsFile, File.ReadAllBytes(newest.FullName));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Collects InstalledPatchRecord entries from every root's State folder, newest first, for use
    /// as hints during the rescue step.
    /// </summary>
    private static List<InstalledPatchRecord> LoadLegacyInstallStateHints(IReadOnlyList<string> allAppRoots)
    {
        var all = new List<InstalledPatchRecord>();
        foreach (var root in allAppRoots)
        {
            var stateDir = Path.Combine(root, "State");
            if (!Directory.Exists(stateDir))
            {
                continue;
            }

            string[] files;
            try
            {
                // Only top-level files whose names match *-install*.json are read. A State folder
                // that cannot be listed skips that root only.
                files = Directory.GetFiles(stateDir, "*-install*.json", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var f in files)
            {
                try
                {
                    // Files over 512 KiB are skipped before reading, which bounds the memory spent
                    // on a stray file.
                    if (new FileInfo(f).Length > 512 * 1024)
                    {
                        continue;
                    }
                    // A malformed file is dropped silently by the empty catch. A record without a
                    // GamePath is also dropped, since it cannot be matched to a game folder.
                    var rec = JsonSerializer.Deserialize(File.ReadAllText(f), AppJsonContext.Default.InstalledPatchRecord);
                    if (rec is not null && !string.IsNullOrWhiteSpace(rec.GamePath))
                    {
                        all.Add(rec);
                    }
                }
                catch { }
            }
        }

        // Sorts by RemovedAt when present and by InstalledAt otherwise, so FirstOrDefault in the
        // rescue step sees the latest event for a game first.
        return all.OrderByDescending(r => r.RemovedAt ?? r.InstalledAt).ToList();
    }

    /// <summary>
    /// Scans all legacy Backups for metadata with an actual restorable backup payload,
    /// locates its target game folder, checks whether that folder is still actively carrying the patch,
    /// copies the safety backup into the game folder, and strips attributes.
    /// </summary>
    private static (int rescuedCount, int invalidatedCount) RescueActivePatchedBackups(
        IReadOnlyList<string> allAppRoots,
        IReadOnlyList<InstalledPatchRecord> stateHints,
        HashSet<string> retainedBackupRoots)
    {
        // Pairs each parsed metadata entry with the backup folder it came from. That folder is
        // later the base for resolving BackupRelativePath.
        var candidates = new List<(BackupMetadata meta, string sourceBackupRoot)>();

        foreach (var root in allAppRoots)
        {
            var backupsDir = Path.Combine(root, "Backups");
            if (!Directory.Exists(backupsDir))
            {
                continue;
            }

            string[] backupSubdirs;
            try
            {
                // A Backups folder that cannot be listed skips that root and keeps the scan going
                // for the others.
                backupSubdirs = Directory.GetDirectories(backupsDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var backupDir in backupSubdirs)
            {
                // A subfolder without backup-metadata.json is not a backup candidate and is left
                // for the later deletion.
                var metaFile = Path.Combine(backupDir, "backup-metadata.json");
                if (!File.Exists(metaFile))
                {
                    continue;
                }

                try
                {
                    var meta = JsonSerializer.Deserialize(File.ReadAllText(metaFile), AppJsonContext.Default.BackupMetadata);
                    // BackupId and GamePath are both required. Without a GamePath there is no
                    // folder to rescue into.
                    if (meta is null || string.IsNullOrWhiteSpace(meta.BackupId) || string.IsNullOrWhiteSpace(meta.GamePath))
                    {
                        continue;
                    }

                    // Skip rollback-internal "source" backups (they are transient)
                    if (meta.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // BackupRoot is overwritten with the folder the metadata was actually found
                    // in, whatever path it recorded.
                    meta.BackupRoot = backupDir;
                    candidates.Add((meta, backupDir));
                }
                catch { }
            }
        }

        // Returns (0, 0) when no candidate was found. The report then shows zero rescued and zero
        // invalidated.
        if (candidates.Count == 0)
        {
            return (0, 0);
        }

        int rescuedCount = 0;
        int invalidatedCount = 0;
        // Holds each game folder that already has a rescued or pre-existing hidden backup. Any
        // later, older candidate for the same folder is counted as invalidated.
        var recoveredGames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sort by newest backup first, so only the newest backup per game wins.
        foreach (var (meta, sourceDir) in candidates.OrderByDescending(c => c.meta.Timestamp))
        {
            string normalizedGameFolder;
            try
            {
                // Any exception from path normalisation or from ProtectedPaths.Reject counts the
                // backup as invalidated and moves on.
                normalizedGameFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(meta.GamePath));
                ProtectedPaths.Reject(normalizedGameFolder);
            }
            catch
            {
                invalidatedCount++;
                continue;
            }

            // A game is added here only on success or when a hidden backup already exists. After a
            // failed copy, the next older backup for the same game is still tried.
            if (recoveredGames.Contains(normalizedGameFolder))
            {
                invalidatedCount++;
                continue;
            }

            // Directory existence check: if the game folder is gone or not a real game-folder, this backup is useless.
            if (!Directory.Exists(normalizedGameFolder)
                || !GameFolderPatchInspector.HasAnyGameExecutable(normalizedGameFolder, game: null))
            {
                // HasAnyGameExecutable is called with game: null, so any recognised game
                // executable in the folder is enough.
                invalidatedCount++;
                continue;
            }

            // Integrity: validate file SHA256s inside source backup before accepting.
            if (!VerifyBackupFilesIntegrity(meta, sourceDir))
            {
                // Every backed-up file must hash to its recorded OriginalHash. One mismatch or
                // missing file rejects the whole backup.
                invalidatedCount++;
                continue;
            }

            // Is the patch actively applied in the game folder?
            var matchingState = stateHints.FirstOrDefault(h =>
                SamePath(h.GamePath, normalizedGameFolder)
                && (string.IsNullOrWhiteSpace(meta.GameId)
                    || string.Equals(h.GameId, meta.GameId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(h.BackupId, meta.BackupId, StringComparison.OrdinalIgnoreCase)));

            // Only folders that still show patched content get a rescued backup. A folder already
            // back to clean files needs no rollback source.
            if (!IsGameFolderActivelyPatched(normalizedGameFolder, meta, matchingState))
            {
                invalidatedCount++;
                continue;
            }

            // The rescued backup lives in a hidden .evvetec-backup folder inside the game folder
            // itself, so it outlives the AppData roots.
            var targetHiddenBackupDir = Path.Combine(normalizedGameFolder, ".evvetec-backup");
            var existingMetaPath = Path.Combine(targetHiddenBackupDir, "backup-metadata.json");
            // An existing hidden backup is left untouched and marks the game as handled, but it
            // adds to neither count.
            if (File.Exists(existingMetaPath))
            {
                // Already rescued by an earlier path in this invocation or by a sibling AppData copy.
                recoveredGames.Add(normalizedGameFolder);
                continue;
            }

            // On a failed copy, the source root is added to retainedBackupRoots. Steps 4a and 6
            // then keep that root's backup on disk.
            if (TryCopyBackupToGameFolder(normalizedGameFolder, targetHiddenBackupDir, meta, sourceDir, matchingState))
            {
                recoveredGames.Add(normalizedGameFolder);
                rescuedCount++;
            }
            else
            {
                invalidatedCount++;
                // sourceDir is <root>/Backups/<id>; its root keeps the only copy.
                retainedBackupRoots.Add(Path.GetDirectoryName(Path.GetDirectoryName(sourceDir))!);
            }
        }

        // rescuedCount counts only backups newly copied in this call.
        return (rescuedCount, invalidatedCount);
    }

    /// <summary>
    /// Returns false as soon as any entry is incomplete, resolves outside sourceDir, is missing, or
    /// hashes differently. Metadata with an empty Files list passes.
    /// </summary>
    private static bool VerifyBackupFilesIntegrity(BackupMetadata meta, string sourceDir)
    {
        foreach (var file in meta.Files)
        {
            if (string.IsNullOrWhiteSpace(file.RelativePath)
                || string.IsNullOrWhiteSpace(file.BackupRelativePath)
                || string.IsNullOrWhiteSpace(file.OriginalHash))
            {
                return false;
            }

            // TryResolveUnderRoot rejects a BackupRelativePath that escapes the backup folder, so
            // metadata cannot point the hash check at unrelated files.
            if (!TryResolveUnderRoot(sourceDir, file.BackupRelativePath, out var srcBackupFile) || !File.Exists(srcBackupFile))
            {
                return false;
            }

            try
            {
                using var stream = File.OpenRead(srcBackupFile);
                // Convert.ToHexString yields uppercase hex. The case-insensitive comparison below
                // also accepts lowercase hashes from JSON.
                var hash = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(hash, file.OriginalHash, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides from file hashes whether the patch is still applied, with a REMOVED status in the
    /// state hint overriding all file evidence. The result is true when at least one file carries
    /// patched content or any recorded new file still exists.
    /// </summary>
    private static bool IsGameFolderActivelyPatched(string gameFolder, BackupMetadata meta, InstalledPatchRecord? stateHint)
    {
        // Both REMOVED statuses return false before any file is hashed, even if the folder still
        // looks modified.
        if (stateHint is not null
            && (string.Equals(stateHint.Status, "REMOVED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stateHint.Status, "REMOVED_DUE_TO_ACCOUNT_RESTRICTION", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Positive evidence: at least one backed-up original file hash must differ from what is physically in the game folder right now.
        var backupOriginalHashes = meta.Files
            .Where(f => !string.IsNullOrWhiteSpace(f.RelativePath))
            .ToDictionary(f => NormalizeRel(f.RelativePath), f => f.OriginalHash, StringComparer.OrdinalIgnoreCase);

        // Any file named in NewFiles that still exists inside the game folder counts as evidence
        // of an active patch.
        bool hasAddedNewFiles = meta.NewFiles.Any(nf =>
            !string.IsNullOrWhiteSpace(nf)
            && TryResolveUnderRoot(gameFolder, nf, out var full)
            && File.Exists(full));

        // Installed hashes from the state hint take precedence over those stored in the backup
        // metadata.
        Dictionary<string, string>? expected = stateHint?.InstalledFileHashes ?? meta.InstalledFileHashes;
        var hasActiveModification = false;
        if (expected is not null && expected.Count > 0)
        {
            int activeCount = 0;
            // A file counts as active only if its current hash equals the expected patched hash
            // and differs from the clean original. A file where both hashes are equal therefore
            // never counts.
            foreach (var (rel, hash) in expected)
            {
                if (string.IsNullOrWhiteSpace(rel) || string.IsNullOrWhiteSpace(hash))
                {
                    continue;
                }
                // Missing files and paths that escape the game folder are skipped, not treated as
                // evidence either way.
                if (!TryResolveUnderRoot(gameFolder, rel, out var full) || !File.Exists(full))
                {
                    continue;
                }

                try
                {
                    using var stream = File.OpenRead(full);
                    var actual = Convert.ToHexString(SHA256.HashData(stream));
                    var normRel = NormalizeRel(rel);
                    // Active patch if the file matches the patched install hash and differs from the clean original.
                    bool matchesCleanOriginal = backupOriginalHashes.TryGetValue(normRel, out var origHash)
                        && string.Equals(actual, origHash, StringComparison.OrdinalIgnoreCase);

                    if (!matchesCleanOriginal && string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        activeCount++;
                    }
                }
                catch { }
            }
            // One matching file is enough. Unreadable files swallowed by the catch simply do not
            // count.
            hasActiveModification = activeCount >= 1;
        }
        else
        {
            // Without installed hashes, the fallback counts any present backed-up file whose
            // current hash differs from its clean original.
            int modifiedCount = 0;
            foreach (var file in meta.Files)
            {
                if (!TryResolveUnderRoot(gameFolder, file.RelativePath, out var full) || !File.Exists(full))
                {
                    continue;
                }

                try
                {
                    using var stream = File.OpenRead(full);
                    var actual = Convert.ToHexString(SHA256.HashData(stream));
                    if (!string.Equals(actual, file.OriginalHash, StringComparison.OrdinalIgnoreCase))
                    {
                        modifiedCount++;
                    }
                }
                catch { }
            }
            // In this fallback, a file changed by something other than the patch also counts as
            // modified.
            hasActiveModification = modifiedCount >= 1;
        }

        return hasActiveModification || hasAddedNewFiles;
    }

    /// <summary>
    /// Copies every backed-up file into the hidden folder under a flat name and writes fresh
    /// metadata pointing at the copies. On any exception it deletes the hidden folder and returns
    /// false.
    /// </summary>
    private static bool TryCopyBackupToGameFolder(
        string normalizedGameFolder,
        string targetHiddenBackupDir,
        BackupMetadata sourceMeta,
        string sourceDir,
        InstalledPatchRecord? stateHint)
    {
        try
        {
            // Clears attributes on a leftover hidden folder first, so File.Copy with overwrite
            // does not fail on read-only copies.
            if (Directory.Exists(targetHiddenBackupDir))
            {
                ClearDirectoryAttributesRecursively(targetHiddenBackupDir);
            }
            Directory.CreateDirectory(targetHiddenBackupDir);

            // Copy all backed-up original files to maintain the exact rollback source!
            var copiedEntries = new List<BackupFileEntry>(sourceMeta.Files.Count);
            foreach (var entry in sourceMeta.Files)
            {
                // A path that cannot be resolved returns false without deleting the partly filled
                // folder, unlike the exception path below.
                if (!TryResolveUnderRoot(sourceDir, entry.BackupRelativePath, out var srcBackupFile))
                {
                    return false;
                }

                // Backups are flattened to file names. The original location stays in
                // RelativePath, and the new BackupRelativePath records where the copy went.
                var fileName = Path.GetFileName(entry.BackupRelativePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    // With no file name, the relative path becomes the name with separators
                    // swapped. For example, Data/Bin/a.pak becomes Data_Bin_a.pak.
                    fileName = entry.RelativePath.Replace('/', '_').Replace('\\', '_');
                }

                var targetBackupFile = Path.Combine(targetHiddenBackupDir, fileName);
                // Make the target file name unique with a numeric prefix.
                var dup = 0;
                // The counter is shared across tries. If a.dll and 0_a.dll both exist, the loop
                // tries 0_a.dll, then settles on 1_a.dll.
                while (File.Exists(targetBackupFile))
                {
                    targetBackupFile = Path.Combine(targetHiddenBackupDir, $"{dup++}_{fileName}");
                }

                File.Copy(srcBackupFile, targetBackupFile, true);
                // Clears ReadOnly and Hidden carried over by the copy, so later rollback or
                // cleanup can overwrite or delete the file.
                ClearFileReadOnly(targetBackupFile);

                copiedEntries.Add(new BackupFileEntry
                {
                    RelativePath = entry.RelativePath,
                    OriginalHash = entry.OriginalHash,
                    BackupRelativePath = Path.GetRelativePath(targetHiddenBackupDir, targetBackupFile)
                });
            }

            // Generate clean new metadata for the game folder's hidden backup, enriched with InstalledFileHashes & states!
            var newMetadata = new BackupMetadata
            {
                BackupId = sourceMeta.BackupId,
                GameId = string.IsNullOrWhiteSpace(stateHint?.GameId) ? sourceMeta.GameId : (Guid.TryParse(stateHint.GameId, out _) ? stateHint.GameId! : sourceMeta.GameId),
                GamePath = normalizedGameFolder,
                StoreProvider = stateHint?.StoreProvider ?? sourceMeta.StoreProvider,
                PatchVersion = string.IsNullOrWhiteSpace(stateHint?.InstalledPatchVersion) ? sourceMeta.PatchVersion : stateHint.InstalledPatchVersion!,
                Timestamp = sourceMeta.Timestamp,
                Files = copiedEntries,
                NewFiles = sourceMeta.NewFiles.ToList(),
                BackupRoot = targetHiddenBackupDir,
                ManifestHash = stateHint?.ManifestHash ?? sourceMeta.ManifestHash,
                InstalledFileHashes = stateHint?.InstalledFileHashes ?? sourceMeta.InstalledFileHashes,
                InstallStrategy = stateHint?.InstallStrategy ?? sourceMeta.InstallStrategy,
                InstalledSteamBuildId = stateHint?.InstalledSteamBuildId ?? sourceMeta.InstalledSteamBuildId,
                PreviousPatchVersion = stateHint?.PreviousPatchVersion ?? sourceMeta.PreviousPatchVersion,
                PreviousPatchBackupId = stateHint?.PreviousPatchBackupId ?? sourceMeta.PreviousPatchBackupId
            };

            // Merge any NewFiles recorded ONLY in the manifest
            if (stateHint?.Files is { Count: > 0 })
            {
                // Adds paths listed in the state hint's Files that are neither backed-up originals
                // nor already in NewFiles, so rollback also knows to remove them.
                var existingRel = copiedEntries.Select(e => NormalizeRel(e.RelativePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var existingNewFiles = newMetadata.NewFiles.Select(NormalizeRel).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var f in stateHint.Files)
                {
                    var norm = NormalizeRel(f);
                    // existingNewFiles.Add doubles as the duplicate check, so a path listed twice
                    // in the hint is appended once. The original spelling is kept.
                    if (!string.IsNullOrWhiteSpace(norm) && !existingRel.Contains(norm) && existingNewFiles.Add(norm))
                    {
                        newMetadata.NewFiles.Add(f);
                    }
                }
            }

            var metaFile = Path.Combine(targetHiddenBackupDir, "backup-metadata.json");
            var serialized = JsonSerializer.Serialize(newMetadata, AppJsonContext.Default.BackupMetadata);
            // The metadata is written last, after every payload file is in place. Its presence in
            // .evvetec-backup is what later runs treat as an existing rescue.
            File.WriteAllText(metaFile, serialized);

            // Sets Hidden and clears ReadOnly on the folder. A failure there is ignored and does
            // not undo the copy.
            TrySetHiddenDirectory(targetHiddenBackupDir);
            return true;
        }
        catch
        {
            // Roll back partial copy so we leave the game folder clean if something failed.
            TryForceDeleteDirectory(targetHiddenBackupDir);
            return false;
        }
    }

    // ----- Orphan remnant sweep helpers -----

    private static void SweepLooseRemnantFiles(string cacheRoot)
    {
        string[] files;
        try
        {
            files = Directory.GetFiles(cacheRoot, "*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var filePath in files)
        {
            var fileName = Path.GetFileName(filePath);
            // Keep ONLY the permanent config files
            if (string.Equals(fileName, ".auth", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "preferences.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (fileName.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                || fileName.Contains("-install", StringComparison.OrdinalIgnoreCase))
            {
                // Each deletion is independent and silent, so a locked log file does not stop the
                // rest of the sweep.
                TryForceDeleteFile(filePath);
            }
        }
    }

    /// <summary>
    /// Enumerates LauncherUpdates/* and deletes everything except versions that must stay on disk
    /// for the in-process launcher. Currently executing stub/launcher releases are never force-deleted
    /// by startup purge: Windows keeps them mapped in this process, and a locked-handle delete would
    /// fail and never converge. Those directories are pruned after the user exits/restarts.
    /// </summary>
    private static (int removed, bool stubBinaryHealed) CleanLauncherUpdates(
        string cacheRoot,
        string currentProcessPath,
        string parentStubExePath)
    {
        var updatesRoot = Path.Combine(cacheRoot, "LauncherUpdates");
        if (!Directory.Exists(updatesRoot))
        {
            return (0, false);
        }

        // The trailing separator keeps a sibling such as LauncherUpdatesOld from passing the
        // prefix test.
        var updatesRootPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(updatesRoot))
                                + Path.DirectorySeparatorChar;

        string? currentExecutable = null;
        if (!string.IsNullOrWhiteSpace(currentProcessPath))
        {
            try
            {
                // An unresolvable process path leaves currentExecutable null, which is treated as
                // running from outside the cache.
                currentExecutable = Path.GetFullPath(currentProcessPath);
            }
            catch
            {
                currentExecutable = null;
            }
        }

        var insideCache = currentExecutable is not null
                          && currentExecutable.StartsWith(updatesRootPrefix, StringComparison.OrdinalIgnoreCase);

        if (!insideCache)
        {
            // The whole tree counts as one removal. The stub refresh below is never reached on
            // this path.
            return (TryForceDeleteDirectory(updatesRoot) ? 1 : 0, false);
        }

        var removedCount = 0;
        // staging is deleted regardless of its contents.
        if (TryForceDeleteDirectory(Path.Combine(updatesRoot, "staging")))
        {
            removedCount++;
        }

        var versionsRoot = Path.Combine(updatesRoot, "versions");
        if (Directory.Exists(versionsRoot))
        {
            string[] versionDirs;
            try
            {
                versionDirs = Directory.GetDirectories(versionsRoot);
            }
            catch
            {
                // If the versions folder cannot be listed, no version folder is deleted, but
                // staging removal and the stub refresh still go ahead.
                versionDirs = Array.Empty<string>();
            }

            foreach (var dir in versionDirs)
            {
                var normalizedDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir))
                                    + Path.DirectorySeparatorChar;
                // currentExecutable holds the full executable path, not a folder, so this prefix test is
                // true only when the running binary sits somewhere under this version folder. The
                // trailing separator appended above keeps a version "1" from matching a sibling
                // named "10".
                if (currentExecutable!.StartsWith(normalizedDir, StringComparison.OrdinalIgnoreCase))
                {
                    // Active stub (or future launcher) — defer: locked by this process on Windows.
                    continue;
                }

                // Each remaining version folder is deleted separately, and each success adds one
                // to the count.
                if (TryForceDeleteDirectory(dir))
                {
                    removedCount++;
                }
            }
        }

        // When this app runs from <cache>\LauncherUpdates\versions\<id>\, refresh the real parent stub
        // in place with the current binary; the parent is not locked by this process.
        var stubHealed = false;
        // Runs only when the process executes from inside LauncherUpdates. The stub must be an
        // .exe outside that tree and must differ from the running binary.
        if (!string.IsNullOrWhiteSpace(parentStubExePath) && File.Exists(currentProcessPath))
        {
            try
            {
                var parentStub = Path.GetFullPath(parentStubExePath);
                var currentProcessFull = Path.GetFullPath(currentProcessPath);
                if (!parentStub.Equals(currentProcessFull, StringComparison.OrdinalIgnoreCase)
                    && !parentStub.StartsWith(updatesRootPrefix, StringComparison.OrdinalIgnoreCase)
                    && Path.GetExtension(parentStub).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing ReadOnly lets File.Move overwrite the stub.
                    ClearFileReadOnly(parentStub);
                    // The copy goes to a temporary sibling first, so the stub is replaced by a
                    // single move and not left half-written.
                    var tmp = parentStub + ".1057-upd.tmp";
                    File.Copy(currentProcessPath, tmp, true);
                    // Removes the Zone.Identifier mark from the new copy before it takes the
                    // stub's name.
                    ZoneIdentifierCleaner.Strip(tmp);
                    File.Move(tmp, parentStub, overwrite: true);
                    // active.json and previous.json are deleted only after the move succeeded. A
                    // failed copy or move leaves them in place and reports stubHealed as false.
                    TryForceDeleteFile(Path.Combine(updatesRoot, "active.json"));
                    TryForceDeleteFile(Path.Combine(updatesRoot, "previous.json"));
                    stubHealed = true;
                }
            }
            catch
            {
                // Best effort: cleanup must not block launch.
            }
        }

        return (removedCount, stubHealed);
    }

    /// <summary>
    /// Returns true only when preferences.json names a background file that exists and lies inside
    /// backgroundsDir. Missing, unreadable or outside-folder settings all allow deletion.
    /// </summary>
    private static bool HasActiveCustomBackground(string cacheRoot, string backgroundsDir)
    {
        var prefsFile = Path.Combine(cacheRoot, "preferences.json");
        if (!File.Exists(prefsFile))
        {
            return false;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(prefsFile));
            if (string.IsNullOrWhiteSpace(settings?.BackgroundImage) || !File.Exists(settings.BackgroundImage))
            {
                return false;
            }

            var backgroundFull = Path.GetFullPath(settings.BackgroundImage);
            var backgroundsPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(backgroundsDir)) + Path.DirectorySeparatorChar;
            // The prefix test uses full paths with a trailing separator. An image at
            // Backgrounds2\x.png therefore does not protect Backgrounds.
            return backgroundFull.StartsWith(backgroundsPrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the argument after the first --launched-from-stub, compared case-sensitively. The
    /// loop stops one short, so a trailing flag with no value yields null.
    /// </summary>
    private static string? ReadLaunchedFromStubArgument()
    {
        try
        {
            var args = Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--launched-from-stub", StringComparison.Ordinal))
                {
                    return args[i + 1];
                }
            }
        }
        catch
        {
        }

        return null;
    }

    internal static void TrySetHiddenDirectory(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }
            var directoryInfo = new DirectoryInfo(directoryPath);
            // Adds Hidden and clears ReadOnly in one assignment, keeping any other attributes the
            // folder had.
            directoryInfo.Attributes = (directoryInfo.Attributes & ~FileAttributes.ReadOnly) | FileAttributes.Hidden;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Strips ONLY ReadOnly/Hidden/System attributes from all items inside without deleting anything.
    /// This enables atomic rename/backup operations on game files (which have hidden AppData backups).
    /// </summary>
    internal static void ClearDirectoryAttributesRecursively(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            var dirInfo = new DirectoryInfo(directoryPath);
            dirInfo.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            // Files are cleared before folders. Both enumerations include every nested level.
            foreach (var file in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    file.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
            }

            foreach (var subDir in dirInfo.EnumerateDirectories("*", SearchOption.AllDirectories))
            {
                try
                {
                    subDir.Attributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Acts only when ReadOnly or Hidden is set, and then clears System as well. A file marked only
    /// System is left unchanged.
    /// </summary>
    internal static void ClearFileReadOnly(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            var attrs = File.GetAttributes(filePath);
            if ((attrs & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0)
            {
                File.SetAttributes(filePath, attrs & ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System));
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when the folder existed and the recursive delete finished. Blank paths,
    /// missing folders and any exception return false.
    /// </summary>
    public static bool TryForceDeleteDirectory(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return false;
        }

        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return false;
            }

            // Attributes are cleared first because a read-only file inside blocks the recursive
            // Directory.Delete.
            ClearDirectoryAttributesRecursively(directoryPath);
            Directory.Delete(directoryPath, recursive: true);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Silently ignores blank paths, missing files and delete failures. Callers never learn whether
    /// the file was removed.
    /// </summary>
    internal static void TryForceDeleteFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            if (!File.Exists(filePath))
            {
                return;
            }

            ClearFileReadOnly(filePath);
            File.Delete(filePath);
        }
        catch { }
    }

    /// <summary>
    /// Produces an absolute path only when relativePath passes ZipSecurity.IsUnsafePath and still
    /// lands inside rootPath after resolution. fullPath is empty whenever it returns false.
    /// </summary>
    private static bool TryResolveUnderRoot(string rootPath, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        if (ZipSecurity.IsUnsafePath(relativePath))
        {
            return false;
        }

        try
        {
            // The trailing separator makes the prefix test exact. Under root C:\G, sub/../../G2/x
            // resolves to C:\G2\x, which fails the C:\G\ test.
            var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath)) + Path.DirectorySeparatorChar;
            var combined = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fullPath = combined;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gives a lookup key with forward slashes and no leading slash. For example, \Data\a.pak
    /// becomes Data/a.pak. Case is handled by the callers' comparers.
    /// </summary>
    private static string NormalizeRel(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Compares two paths after full resolution and trimming the trailing separator, ignoring case.
    /// Blank input or a path that cannot be resolved compares unequal.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }
        try
        {
            var pa = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.Replace('/', Path.DirectorySeparatorChar)));
            var pb = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.Replace('/', Path.DirectorySeparatorChar)));
            return string.Equals(pa, pb, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
