/*
 * Decides whether a game folder holds a runnable game and whether a patch in it is fully
 * installed, partly present or damaged, or absent, and also removes files the patch added.
 * EvaluateGameFolder is the main entry. It first checks the folder with HasAnyGameExecutable and
 * sends Unity asset-injection installs to EvaluateUnityInjectedFolder. Otherwise it builds
 * candidate hash maps, one per patch version, scores the disk hashes against each, and falls back
 * to backup metadata when nothing matches. Every relative path goes through TryResolveSafeGamePath
 * before it is read or deleted, and path keys are compared in NormalizePath form. The removal
 * methods delete files and then prune emptied parent directories up to the game root.
 */
using EVVETEC.Installation.Engine;
using EVVETEC.Installation.Security;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.IO;
using EVVETEC.Shared.Models;
using System.Security.Cryptography;
namespace EVVETEC.Application
{
    /// <summary>
    /// Oyun klasöründeki yükleme, hedef sürüm, remote/yerel manifest kanıtı ve diskteki gerçek dosya hash'lerini birleştirir.
    /// <para><b>Eksik/bozuk yama tespiti:</b> 1) Birden fazla oyun sürümü için lokal hash kontrolü (en güvenilir) 2) Remote manifest ile desen eşleştirme 3) Yedek dosyasında eksik değiştirilen dosyalar.</para>
    /// </summary>
    public static class GameFolderPatchInspector
    {
        /// <summary>
        /// Platform trampoline'ları ve sistem yardımcılarını atlayıp gerçek oyun ana yürütülebilirini tespit eder.
        /// Önce mağaza tanımlarındaki beklenen yürütülebilirler (<paramref name="game"/> sağlanırsa),
        /// sonra iç içe tarama (oyun herhangi bir alt klasörde olabilir).
        /// </summary>
        public static bool HasAnyGameExecutable(string gameFolderPath, GameDefinition? game = null)
        {
            // A blank or missing folder simply yields false; nothing is thrown.
            if (string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath))
                return false;

            try
            {
                // Trimming the separator and then appending exactly one builds a prefix that
                // rejects sibling folders. For example, root "C:\Games\X" does not accept
                // "C:\Games\X2\a.exe".
                var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolderPath));
                var fullFolderPrefix = fullFolder + Path.DirectorySeparatorChar;
                // Store expectations take priority. The recursive scan runs only when there is no
                // game, no stores, or no enabled store with a non-blank ExpectedExecutable.
                if (game?.StoreDefinitions is { Count: > 0 } stores)
                {
                    // The names are de-duplicated case-insensitively, so two stores that name the
                    // same executable cause a single file check.
                    var beklenenler = stores
                        .Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.ExpectedExecutable))
                        .Select(s => s.ExpectedExecutable!)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    if (beklenenler.Length > 0)
                    {
                        foreach (var beklenen in beklenenler)
                        {
                            // An expected name flagged by ZipSecurity.IsUnsafePath is skipped, not
                            // treated as a failure of the whole check.
                            if (ZipSecurity.IsUnsafePath(beklenen))
                                continue;

                            // Forward slashes from the definitions are converted, and GetFullPath
                            // collapses ".." segments, so the prefix test below sees the real
                            // target.
                            var exePath = Path.GetFullPath(Path.Combine(fullFolder, beklenen.Replace('/', Path.DirectorySeparatorChar)));
                            if (exePath.StartsWith(fullFolderPrefix, StringComparison.OrdinalIgnoreCase) && File.Exists(exePath))
                                return true;
                        }

                        // When expectations exist but none is on disk, the result is false without
                        // falling back to the scan, so an unrelated .exe in the folder does not
                        // count.
                        return false;
                    }
                }

                // Depth 0 is the folder itself, so maxDepth 3 reaches three nested levels below
                // it, for example Game/bin/win64/app.exe.
                return ScanForGameExecutable(fullFolder, 0, maxDepth: 3);
            }
            catch
            {
                // Any path or IO exception is reported as "no executable".
                return false;
            }
        }

        /// <summary>
        /// Depth-first search that returns true on the first .exe not filtered as a helper. Files
        /// in a directory are checked before its subdirectories.
        /// </summary>
        private static bool ScanForGameExecutable(string directory, int currentDepth, int maxDepth)
        {
            try
            {
                foreach (var exe in Directory.EnumerateFiles(directory, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    var fileName = Path.GetFileName(exe);
                    if (!IsIgnoredHelperExecutable(fileName))
                        return true;
                }

                // Subdirectories are not entered once the depth limit is reached, but files at
                // that depth were still checked above.
                if (currentDepth >= maxDepth)
                    return false;

                foreach (var subDir in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(subDir);
                    // Backup folders are skipped so that copies of executables kept there do not
                    // make a folder look like a live game.
                    if (name.Equals(".evvetec-backup", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("EVVETEC_Backup", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Backup", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each recursive call has its own try, so an access error inside one subtree
                    // does not stop the loop over its siblings here.
                    if (ScanForGameExecutable(subDir, currentDepth + 1, maxDepth))
                        return true;
                }
            }
            catch { }

            // An enumeration error abandons the rest of this directory and reports false for it.
            return false;
        }

        private static bool IsIgnoredHelperExecutable(string fileName)
        {
            // Prefix matches cover versioned names such as unins000.exe or vc_redist.x64.exe,
            // while DXSETUP.exe must match exactly.
            return fileName.StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("CrashReportClient", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("UEPrereqSetup", StringComparison.OrdinalIgnoreCase) ||
                   fileName.StartsWith("vc_redist", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("DXSETUP.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Hedef klasördeki yamanın eklediği dosyaları ve yedeği sildikten sonra, boş kalan klasörü de kaldırır (uninstall sonrası artık dosya kalmaz).</summary>
        public static async Task CleanOrphanArtifactsWhenUninstalledAsync(BackupEngine backups, string gameId, string gameFolderPath, string? gameSlug = null)
        {
            // Nothing to clean when the folder is blank or already gone.
            if (string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath))
                return;

            try
            {
                var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolderPath));
                // The protected-path check runs on the resolved folder before any deletion. Any
                // exception it raises lands in the outer catch, so the method then returns without
                // deleting anything.
                ProtectedPaths.Reject(fullFolder);

                // Yedek meta verisi bulunursa, yamanın eklediği dosyaları fiziksel olarak sil
                var meta = await backups.DiscoverGameFolderBackupAsync(gameId, fullFolder, gameSlug).ConfigureAwait(false);
                // Without discovered metadata no added files are known, so only the backup removal
                // and the empty-folder check below run.
                if (meta is not null)
                {
                    foreach (var rel in meta.NewFiles)
                    {
                        // Entries that resolve outside the folder, or that are already gone, are
                        // skipped.
                        if (TryResolveSafeGamePath(fullFolder, rel, out var full) && File.Exists(full))
                        {
                            // The read-only attribute is cleared first so the forced delete is not
                            // refused on that basis.
                            LegacyAppDataPurger.ClearFileReadOnly(full);
                            LegacyAppDataPurger.TryForceDeleteFile(full);
                            // After each deletion, directories it left empty are pruned upward,
                            // stopping below the game root.
                            TryDeleteEmptyParentDirectories(fullFolder, Path.GetDirectoryName(full));
                        }
                    }
                }

                // The backup is removed only after the metadata it provided has been used to find
                // the added files.
                backups.DeleteGameFolderBackupIfExists(fullFolder);

                // The game folder itself is deleted only when nothing at all remains in it. A
                // failure there is ignored.
                if (Directory.Exists(fullFolder) && !Directory.EnumerateFileSystemEntries(fullFolder).Any())
                {
                    try { Directory.Delete(fullFolder); } catch { }
                }
            }
            catch
            {
                // Sessizce yut — uninstall'ı engelleme
            }
        }

        /// <summary>
        /// <paramref name="meta"/> içindeki yama izlerinin (kurulu dosya hash'leri, orijinalinden farklı dosyalar
        /// veya yamanın eklediği dosyalar) diskte hâlâ bulunup bulunmadığını denetler.
        /// </summary>
        public static bool IsBackupStillActiveOnDisk(string gameFolderPath, BackupMetadata meta)
        {
            // Called without a game definition, so this always uses the recursive scan. With no
            // executable, the patch counts as inactive whatever files exist.
            if (!HasAnyGameExecutable(gameFolderPath))
                return false;

            // A single added file still present on disk is enough evidence on its own.
            bool hasNewFile = meta.NewFiles.Any(nf =>
                !string.IsNullOrWhiteSpace(nf) &&
                TryResolveSafeGamePath(gameFolderPath, nf, out var nFull) &&
                File.Exists(nFull));

            // Maps each normalized path to its pre-patch hash so that untouched files can be
            // recognized below.
            var expectedByRel = meta.Files
                .Where(f => !string.IsNullOrWhiteSpace(f.RelativePath))
                .ToDictionary(
                    f => NormalizePath(f.RelativePath),
                    f => f.OriginalHash,
                    StringComparer.OrdinalIgnoreCase);

            // When installed hashes were recorded, they decide the result, and the Files-based
            // comparison further down is not reached.
            if (meta.InstalledFileHashes is { Count: > 0 })
            {
                var installedMatches = 0;
                var installedComparedCount = 0;

                foreach (var (relativePath, installedHash) in meta.InstalledFileHashes)
                {
                    if (!TryResolveSafeGamePath(gameFolderPath, relativePath, out var fileFull) || !File.Exists(fileFull))
                        continue;

                    // Unreadable files are skipped and count neither for nor against the patch.
                    var currentHash = ComputeSha256OrNull(fileFull);
                    if (currentHash is null)
                        continue;

                    var norm = NormalizePath(relativePath);
                    // A file whose hash still equals its backed-up original is treated as
                    // untouched and left out of the comparison count.
                    if (expectedByRel.TryGetValue(norm, out var expectedOriginalHash) &&
                        string.Equals(currentHash, expectedOriginalHash, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // File is untouched
                    }

                    // Every file counted here differs from its original, whether or not it matches
                    // the installed hash.
                    installedComparedCount++;
                    if (string.Equals(currentHash, installedHash, StringComparison.OrdinalIgnoreCase))
                        installedMatches++;
                }

                // Example: two installed entries, one reverted to its original and one missing,
                // and no new files gives false. A single file that differs from its original gives
                // true.
                if (installedMatches == 0 && installedComparedCount == 0 && !hasNewFile)
                    return false;

                if (installedMatches >= 1 || installedComparedCount >= 1)
                    return true;

                return hasNewFile;
            }

            // Fallback when no installed hashes exist: any present file whose hash differs from
            // its original counts as a patch trace.
            var differsFromOriginal = 0;
            foreach (var file in meta.Files)
            {
                if (!TryResolveSafeGamePath(gameFolderPath, file.RelativePath, out var fileFull) || !File.Exists(fileFull))
                    continue;

                var currentHash = ComputeSha256OrNull(fileFull);
                if (currentHash is not null &&
                    !string.Equals(currentHash, file.OriginalHash, StringComparison.OrdinalIgnoreCase))
                {
                    differsFromOriginal++;
                }
            }

            return differsFromOriginal >= 1 || hasNewFile;
        }

        /// <summary>Öncelik: yerel <see cref="InstalledPatchRecord"/> → remote manifest klasör sağlığı → yedek JSON.</summary>
        public static GameFolderPatchEvaluation EvaluateGameFolder(
            GameDefinition game,
            string gameFolderPath,
            InstalledPatchRecord? backupRecord,
            BackupMetadata? backupMeta,
            ITargetFileHashProvider? hashCache = null,
            CancellationToken ct = default)
        {
            // The executable check here uses the game's store definitions. Failing it ends
            // evaluation with all counts at zero.
            if (string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath) || !HasAnyGameExecutable(gameFolderPath, game))
                return new GameFolderPatchEvaluation(GameFolderPatchPresence.MissingFolderOrExecutable, 0, 0, 0, null);

            // Not trimmed here; TryResolveSafeGamePath trims its base itself.
            var fullFolder = Path.GetFullPath(gameFolderPath);

            // The Unity path is taken when either the record or the definition names
            // UnityAssetInjection, but only if the record carries installed hashes. Otherwise the
            // generic scoring below runs.
            if ((backupRecord?.InstallStrategy == InstallStrategyKind.UnityAssetInjection ||
                 game.InstallDefinition.Strategy == InstallStrategyKind.UnityAssetInjection) &&
                backupRecord?.InstalledFileHashes is { Count: > 0 } injectedHashes)
            {
                return EvaluateUnityInjectedFolder(game, fullFolder, injectedHashes, backupMeta, hashCache, ct);
            }

            // Birden fazla sürüm için lokal hash kontrolü (en güvenilir) — eski oyun sürümlerine kurulmuş klasörleri tanımlayabilmek için
            var localTargets = new List<(string PatchVersion, Dictionary<string, List<string>> TargetMap, HashSet<string> KnownRelPaths)>();
            // Signed output hashes from the installed manifest form the first candidate, tagged
            // with the game's current PatchVersion.
            if (game.InstalledOutputManifest is not null &&
                GameTargetFileClassifier.TryGetSignedOutputHashes(game, out var localMap) &&
                localMap.Count > 0)
            {
                var knownRelPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in game.DetectionDefinition.SupportedFileSha256.Keys) knownRelPaths.Add(NormalizePath(path));
                foreach (var rel in game.PatchReleases.Where(r => r.IsActive)) foreach (var path in rel.SourceFileSha256.Keys) knownRelPaths.Add(NormalizePath(path));
                // Delta entries modify existing game files, so their target paths, remapped
                // through TargetRules, are known originals rather than additions.
                foreach (var file in game.InstalledOutputManifest.Files.Where(f => f.Delta is not null))
                {
                    var targetPath = game.InstalledOutputManifest.TargetRules.GetValueOrDefault(file.RelativePath, file.RelativePath);
                    knownRelPaths.Add(NormalizePath(targetPath));
                }
                if (backupMeta is not null) foreach (var f in backupMeta.Files) knownRelPaths.Add(NormalizePath(f.RelativePath));
                localTargets.Add((game.PatchVersion, localMap, knownRelPaths));
            }

            // Each active release with installed hashes adds one candidate. A version that is
            // already listed is skipped, so the manifest-derived candidate wins for the current
            // version.
            foreach (var rel in game.PatchReleases.Where(r => r.IsActive && r.InstalledFileSha256.Count > 0))
            {
                if (localTargets.Any(c => string.Equals(c.PatchVersion, rel.PatchVersion, StringComparison.OrdinalIgnoreCase))) continue;
                
                var knownRelPaths = rel.SourceFileSha256.Keys.Select(NormalizePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var path in game.DetectionDefinition.SupportedFileSha256.Keys) knownRelPaths.Add(NormalizePath(path));
                if (backupMeta is not null) foreach (var f in backupMeta.Files) knownRelPaths.Add(NormalizePath(f.RelativePath));
                localTargets.Add((rel.PatchVersion, rel.InstalledFileSha256, knownRelPaths));
            }
            
            // Last resort is the locally recorded installed hashes, each wrapped as a one-element
            // list of accepted hashes.
            if (localTargets.Count == 0 && backupRecord?.InstalledFileHashes is { Count: > 0 })
            {
                var fakeMap = backupRecord.InstalledFileHashes.ToDictionary(kv => NormalizePath(kv.Key), kv => new List<string> { kv.Value }, StringComparer.OrdinalIgnoreCase);
                var knownRelPaths = backupMeta?.Files.Select(f => NormalizePath(f.RelativePath)).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                localTargets.Add((backupRecord.InstalledPatchVersion, fakeMap, knownRelPaths));
            }

            // Counted once here; each candidate starts its own added-file count from this value.
            var addFilesExistingCount = CountExistingAddFilesFromBackup(fullFolder, backupMeta);

            if (localTargets.Count == 0)
            {
                // No local hash data available — rely on backup metadata
                if (backupMeta is not null && IsBackupStillActiveOnDisk(fullFolder, backupMeta))
                {
                    // Math.Max keeps the counts at least 1. For example, 3 backed-up files plus 2
                    // new files reports 5 of 5.
                    var add = Math.Max(1, backupMeta.Files.Count + backupMeta.NewFiles.Count);
                    return new GameFolderPatchEvaluation(GameFolderPatchPresence.FullyPatched, add, add, addFilesExistingCount, backupMeta.PatchVersion);
                }

                return new GameFolderPatchEvaluation(
                    GameFolderPatchPresence.CleanUnpatched, 0, 0, 0, null);
            }

            GameFolderPatchEvaluation? bestFullMatch = null;
            GameFolderPatchEvaluation? bestPartial = null;
            // The largest map size is kept so that clean and damaged results can still report how
            // many files a patch would touch.
            var maxOptCount = 0;

            foreach (var (targetVersion, targetMap, knownRelPaths) in localTargets)
            {
                var optCount = targetMap.Count;
                maxOptCount = Math.Max(maxOptCount, optCount);
                var matched = 0;
                var corruptedMatched = 0;
                var addFilesExisting = addFilesExistingCount;

                foreach (var (rel, expectedHashes) in targetMap)
                {
                    ct.ThrowIfCancellationRequested();
                    var normRel = NormalizePath(rel);
                    
                    // A file counts as added when the backup lists it as new, or when known paths
                    // exist and this path is not among them.
                    bool isAddFile = backupMeta is not null && backupMeta.NewFiles.Any(nf => NormalizePath(nf).Equals(normRel, StringComparison.OrdinalIgnoreCase)) ||
                                     (knownRelPaths.Count > 0 && !knownRelPaths.Contains(normRel));

                    // A missing map file leaves matched below optCount, which rules out
                    // FullyPatched for this candidate.
                    if (!TryResolveSafeGamePath(fullFolder, rel, out var full) || !File.Exists(full))
                        continue;

                    if (isAddFile) addFilesExisting++;

                    var diskHash = ReadHash(game.GameId, fullFolder, rel, full, hashCache, ct);
                    // A hash in the accepted list counts as matched. Classify then checks it
                    // against this candidate's version, and matches not classified as
                    // VerifiedTurkishPatched are also counted in corruptedMatched.
                    if (diskHash is not null && expectedHashes.Contains(diskHash, StringComparer.OrdinalIgnoreCase))
                    {
                        matched++;
                        var state = GameTargetFileClassifier.Classify(game, rel, diskHash, targetVersion);
                        if (state != GameTargetFileState.VerifiedTurkishPatched)
                            corruptedMatched++;
                    }
                }

                // A full match needs every map entry present with an accepted hash. Among full
                // matches, the first one found is kept unless a later one carries the game's
                // current PatchVersion, which replaces it.
                if (optCount > 0 && matched == optCount)
                {
                    var candidate = new GameFolderPatchEvaluation(GameFolderPatchPresence.FullyPatched, matched, optCount, addFilesExisting, targetVersion);
                    if (bestFullMatch is null || string.Equals(targetVersion, game.PatchVersion, StringComparison.OrdinalIgnoreCase))
                        bestFullMatch = candidate;
                }
                else if (matched >= 1 || addFilesExisting >= 1)
                {
                    var candidate = new GameFolderPatchEvaluation(GameFolderPatchPresence.PartialNeedsRepair, Math.Max(corruptedMatched, matched), optCount, addFilesExisting, targetVersion);
                    // Among partial candidates, the one with the highest matched count wins; on a
                    // tie the earlier candidate stays.
                    if (bestPartial is null || candidate.MatchedPatchedFileCount > bestPartial.MatchedPatchedFileCount)
                        bestPartial = candidate;
                }
            }

            // Any full match takes precedence over every partial one.
            if (bestFullMatch is not null) return bestFullMatch;
            if (bestPartial is not null) return bestPartial;

            // If hashes changed but don't match any known patch signatures → partial damage detected (file-level comparison).
            var metaForClean = backupMeta;
            // No candidate matched, so the backed-up files are checked one by one. A missing file,
            // or a hash that differs from the original and is not classified as verified patched,
            // marks the folder damaged with zero matched.
            if (metaForClean is not null && metaForClean.Files.Count > 0)
            {
                var corrupted = false;
                foreach (var file in metaForClean.Files)
                {
                    if (!TryResolveSafeGamePath(fullFolder, file.RelativePath, out var fileFull) || !File.Exists(fileFull))
                    {
                        corrupted = true;
                        break;
                    }
                    // ReadHash may return null, and a null hash never equals a non-null original
                    // hash.
                    var currentHash = ReadHash(game.GameId, fullFolder, file.RelativePath, fileFull, hashCache, ct);
                    var currentState = GameTargetFileClassifier.Classify(game, file.RelativePath, currentHash);
                    if (!string.Equals(currentHash, file.OriginalHash, StringComparison.OrdinalIgnoreCase) &&
                        currentState != GameTargetFileState.VerifiedTurkishPatched)
                    {
                        corrupted = true;
                        break;
                    }
                }
                if (corrupted)
                    return new GameFolderPatchEvaluation(GameFolderPatchPresence.PartialNeedsRepair, 0, maxOptCount, addFilesExistingCount, metaForClean.PatchVersion);
            }

            // Otherwise the folder is reported clean, still carrying the largest candidate map
            // size.
            return new GameFolderPatchEvaluation(
                GameFolderPatchPresence.CleanUnpatched, 0, maxOptCount, 0, null);
        }

        private static GameFolderPatchEvaluation EvaluateUnityInjectedFolder(
            GameDefinition game,
            string fullFolder,
            Dictionary<string, string> injectedHashes,
            BackupMetadata? backupMeta,
            ITargetFileHashProvider? hashCache,
            CancellationToken ct)
        {
            // Original hashes are keyed by normalized path. The injected map is iterated with its
            // raw keys, which are normalized only for this lookup.
            var originalHashes = backupMeta?.Files.ToDictionary(
                f => NormalizePath(f.RelativePath),
                f => f.OriginalHash,
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var optCount = injectedHashes.Count;
            var injectedCount = 0;
            // Stays true only while every injected target exists and either equals its original or
            // is verified patched output.
            var allOriginal = true;

            foreach (var (relativePath, storedInjectedHash) in injectedHashes)
            {
                ct.ThrowIfCancellationRequested();
                // A missing target rules out a clean result.
                if (!TryResolveSafeGamePath(fullFolder, relativePath, out var targetPath) || !File.Exists(targetPath))
                {
                    allOriginal = false;
                    continue;
                }

                var diskHash = ReadHash(game.GameId, fullFolder, relativePath, targetPath, hashCache, ct);
                if (diskHash is not null && string.Equals(diskHash, storedInjectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    injectedCount++;
                    allOriginal = false;
                    continue;
                }

                var normRel = NormalizePath(relativePath);
                // A hash equal to the stored original keeps allOriginal. Otherwise a
                // verified-patched classification keeps it too, and anything else clears it.
                if (!originalHashes.TryGetValue(normRel, out var storedOriginalHash) ||
                    !string.Equals(diskHash, storedOriginalHash, StringComparison.OrdinalIgnoreCase))
                {
                    // A match against signed outputs is accepted as well
                    if (GameTargetFileClassifier.Classify(game, relativePath, diskHash) == GameTargetFileState.VerifiedTurkishPatched)
                        continue;

                    allOriginal = false;
                }
            }

            var addFilesExisting = CountExistingAddFilesFromBackup(fullFolder, backupMeta);

            // Every injected hash matched, so the install is full. The version comes from the
            // backup if present, else from the game.
            if (optCount > 0 && injectedCount == optCount)
                return new GameFolderPatchEvaluation(GameFolderPatchPresence.FullyPatched, injectedCount, optCount, addFilesExisting, backupMeta?.PatchVersion ?? game.PatchVersion);

            // Clean requires no injected match, no added files present, and every target original.
            // For example, 4 targets with 0 injected and 1 missing falls through to partial with 0
            // of 4.
            if (injectedCount == 0 && addFilesExisting == 0 && allOriginal)
                return new GameFolderPatchEvaluation(GameFolderPatchPresence.CleanUnpatched, 0, optCount, 0, null);

            return new GameFolderPatchEvaluation(GameFolderPatchPresence.PartialNeedsRepair, injectedCount, optCount, addFilesExisting, backupMeta?.PatchVersion ?? game.PatchVersion);
        }

        private static int CountExistingAddFilesFromBackup(string fullFolder, BackupMetadata? backupMeta)
        {
            // No metadata or an empty NewFiles list means zero; blank entries inside the list are
            // also ignored.
            if (backupMeta is null || backupMeta.NewFiles.Count == 0) return 0;
            var existing = 0;
            foreach (var rel in backupMeta.NewFiles)
            {
                if (string.IsNullOrWhiteSpace(rel)) continue;
                if (TryResolveSafeGamePath(fullFolder, rel, out var full) && File.Exists(full))
                    existing++;
            }
            return existing;
        }

        private static bool TryResolveSafeGamePath(string gameFolderPath, string relativePath, out string fullPath)
        {
            fullPath = string.Empty;
            // Returns false with an empty fullPath when ZipSecurity flags the path, when it
            // escapes the folder after normalization (such as "../x.dll"), or when the path APIs
            // throw.
            if (ZipSecurity.IsUnsafePath(relativePath))
                return false;

            try
            {
                // The trailing separator makes the prefix test reject sibling folders that share
                // the same leading name.
                var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolderPath)) + Path.DirectorySeparatorChar;
                var candidate = Path.GetFullPath(Path.Combine(baseFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!candidate.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    return false;

                fullPath = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string? ReadHash(string gameId, string fullFolder, string relativePath, string diskPath, ITargetFileHashProvider? hashCache, CancellationToken ct)
        {
            // The cache is consulted first; a cache miss or a blank cached Sha256 falls back to
            // hashing the file itself.
            if (hashCache is not null && hashCache.TryGetSha256(gameId, fullFolder, relativePath, ct, out var evidence) && !string.IsNullOrWhiteSpace(evidence.Sha256))
                return evidence.Sha256;

            return ComputeSha256OrNull(diskPath);
        }

        private static string? ComputeSha256OrNull(string path)
        {
            try
            {
                using var stream = File.OpenRead(path);
                // Convert.ToHexString yields uppercase hex. All comparisons are case-insensitive,
                // so lowercase stored hashes still match. Any open or read error returns null.
                return Convert.ToHexString(SHA256.HashData(stream));
            }
            catch
            {
                return null;
            }
        }

        private static void TryDeleteEmptyParentDirectories(string gameRoot, string? startDirectory)
        {
            // Walks upward from startDirectory, deleting each empty directory. It stops at the
            // first missing or non-empty one, on any error, or on reaching the root.
            if (string.IsNullOrWhiteSpace(startDirectory))
                return;

            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
            var current = Path.GetFullPath(startDirectory);

            // The root itself never satisfies this prefix test, so it is never deleted here.
            while (current.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(current) || Directory.EnumerateFileSystemEntries(current).Any())
                        break;

                    Directory.Delete(current);
                }
                catch
                {
                    break;
                }

                var parent = Directory.GetParent(current);
                if (parent is null)
                    break;

                current = parent.FullName;
            }
        }

        /// <summary>Yalnızca dosya ekleyen (ADD-ONLY desenli) yamaları tespit eder.</summary>
        public static bool IsAddOnlyPatch(GameDefinition? game)
        {
            // A null game, Unity injection, or supported source hashes (meaning existing files get
            // patched) all rule out add-only.
            if (game is null || game.InstallDefinition.Strategy == InstallStrategyKind.UnityAssetInjection) return false;

            if (game.DetectionDefinition.SupportedFileSha256.Count > 0) return false;

            var cloudManifest = game.InstalledOutputManifest;
            // With a manifest, the answer comes from it alone: it must be non-empty, have no delta
            // entries, and no active release may list source hashes.
            if (cloudManifest is not null)
            {
                // Only treat as add-only if ALL files have no delta
                return cloudManifest.Files.Count > 0 &&
                       cloudManifest.Files.All(f => f.Delta is null) &&
                       game.PatchReleases.Where(r => r.IsActive).All(r => r.SourceFileSha256.Count == 0);
            }

            // Without a manifest, add-only needs at least one active release with installed hashes
            // and no active release with source hashes.
            var activeReleases = game.PatchReleases.Where(r => r.IsActive).ToArray();
            if (activeReleases.Length > 0 && activeReleases.Any(r => r.InstalledFileSha256.Count > 0))
            {
                return game.PatchReleases.Where(r => r.IsActive).All(r => r.SourceFileSha256.Count == 0);
            }

            return false;
        }

        public static List<string> GetAddOnlyTargetRelativePaths(GameDefinition? game)
        {
            // A null or non-add-only game yields an empty list, which is why the null-forgiving
            // access below holds.
            if (!IsAddOnlyPatch(game)) return new List<string>();
            
            var cloudManifest = game!.InstalledOutputManifest;
            if (cloudManifest is not null && cloudManifest.Files is { Count: > 0 })
            {
                // Output paths are remapped through TargetRules, blank or unsafe paths are
                // dropped, and duplicates are removed case-insensitively.
                return cloudManifest.Files
                    .Select(f => cloudManifest.TargetRules.GetValueOrDefault(f.RelativePath, f.RelativePath))
                    .Where(p => !string.IsNullOrWhiteSpace(p) && !ZipSecurity.IsUnsafePath(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Without manifest files, the targets are the union of installed-hash keys across
            // active releases.
            return game.PatchReleases
                .Where(r => r.IsActive && r.InstalledFileSha256.Count > 0)
                .SelectMany(r => r.InstalledFileSha256.Keys)
                .Where(p => !string.IsNullOrWhiteSpace(p) && !ZipSecurity.IsUnsafePath(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Unlike the uninstall cleanup, errors propagate here: cancellation throws, and an
        /// unresolvable path throws InvalidDataException.
        /// </summary>
        public static async Task RemoveAddOnlyFilesAsync(string gameFolderPath, IReadOnlyList<string> relativePaths, IProgress<string>? progress, CancellationToken ct)
        {
            var fullFolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolderPath));
            ProtectedPaths.Reject(fullFolder);

            foreach (var rel in relativePaths)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(rel)) continue;
                // Throwing aborts the remaining entries, while files already removed stay removed.
                if (!TryResolveSafeGamePath(fullFolder, rel, out var targetPath))
                    throw new InvalidDataException("Geri dönüş dosya yolu geçersiz.");

                // The delete runs through TransientFileIoRetry with the caller's token; a file
                // that is already absent is not an error.
                await TransientFileIoRetry.ExecuteAsync(_ =>
                {
                    if (File.Exists(targetPath))
                    {
                        LegacyAppDataPurger.ClearFileReadOnly(targetPath);
                        File.Delete(targetPath);
                    }
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false);

                // Parents are pruned after each file, so a directory emptied by several removals
                // goes away after the last one.
                TryDeleteEmptyParentDirectories(fullFolder, Path.GetDirectoryName(targetPath));
                progress?.Report($"  ✓ Kaldırıldı: {rel}");
            }
        }

        /// <summary>
        /// Produces the comparison key by turning backslashes into slashes, dropping leading
        /// slashes and lowercasing invariantly. For example, "\Data\Game.PAK" becomes
        /// "data/game.pak".
        /// </summary>
        private static string NormalizePath(string path) => path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
    }
}
