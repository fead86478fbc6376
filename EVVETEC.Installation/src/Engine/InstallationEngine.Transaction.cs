using System.Security.Cryptography;
using EVVETEC.Installation.Security;
using EVVETEC.Installation.Validation;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Engine;

public sealed partial class InstallationEngine
{
    /// <summary>
    /// The install transaction behind every install, update and repair. In order: no game process
    /// may run; account access; the manifest must be valid, signed and (native) the selected one;
    /// the folder is validated against the release and the snapshot; payload rules and clean
    /// originals are resolved; disk space is checked; the package is obtained (native encrypted
    /// delivery, or a freshly granted download that is decrypted when encrypted) and extracted with
    /// its hashes verified; the targets are backed up; the strategy writes the files; the outputs
    /// are hashed again; obsolete files of the prior patch are cleaned; the backup metadata and the
    /// State install record are written and read back. A failure after the backup restores the
    /// changed files from it. Failures are returned as results; cancellation throws, after any
    /// files already changed are restored.
    /// </summary>
    private async Task<InstallResult> ExecuteTransactionCoreAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        bool isUpdate,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options,
        string operationCorrelationId,
        CancellationToken ct)
    {
        var operation = isUpdate ? "Update" : "Install";
        var log = new Progress<string>(message => _logger.Info($"{operation} {game.GameId}: {LauncherDiagnostics.RedactText(message, true)}"));
        var stage = "GameProcessCheck";
        var packageFiles = new List<string>();
        string? extractDirectory = null;
        FileStream? activeMarker = null;
        // The backup a failure restores from, and the files the transaction may have changed so far.
        string? rollbackBackupId = null;
        List<string>? changedFiles = null;
        try
        {
            var running = FindRunningGameProcesses(game, gameFolderPath);
            if (running.Count > 0)
                return InstallResult.Fail("Lütfen devam etmeden önce açık olan oyunu kapatın: " + string.Join(", ", running), "GAME_PROCESS_RUNNING", stage);

            stage = "Authorize";
            Report(progress, InstallState.Authorizing, "Hesap erişimi doğrulanıyor...");
            var accessOperation = isUpdate ? AccountAccessOperation.PatchUpdate : AccountAccessOperation.Install;
            var access = await _accountAccess.CheckAccessAsync(accessOperation, false, ct, game.GameId);
            if (!access.Allows(accessOperation))
                return AccessDeniedResult(access);

            stage = "Manifest";
            Report(progress, InstallState.FetchingManifest, "Yama bilgileri alınıyor...");
            var manifest = await _deliveryService.GetManifestAsync(game, ct);
            if (manifest is null || !IsValidManifestForGame(manifest, game.GameId))
                return InstallResult.Fail("Yama bilgileri güvenle doğrulanamadı.", "MANIFEST_INVALID", stage);
            // A native manifest must also still be the one selected for this release.
            var signature = await _signatureVerifier.VerifyAsync(manifest, ct);
            if (!signature.IsConfigured || !signature.IsVerified
                || (_deliveryService is INativeManifestBinding binding && !await binding.MatchesSelectionAsync(game, manifest, ct)))
                return InstallResult.Fail("Yama bilgileri güvenle doğrulanamadı.", "MANIFEST_SIGNATURE_INVALID", stage);
            if (!_strategies.TryGetValue(manifest.InstallStrategy, out var strategy))
                return InstallResult.Fail("Bu yama için kurulum yöntemi desteklenmiyor.", "INSTALL_STRATEGY_UNSUPPORTED", stage);

            stage = "GameFolderValidation";
            Report(progress, InstallState.DetectingGame, "Oyun klasörü doğrulanıyor...");
            var snapshot = CreateValidationSnapshotHashProvider(game, gameFolderPath, options);
            if (!snapshot.Success)
            {
                var stale = InstallResult.Fail(snapshot.ErrorMessage!, snapshot.ReasonCode, stage);
                stale.VerifyStep = snapshot.StaleReason;
                return stale;
            }

            var installRecord = await LoadInstallRecordAsync(game.GameId, gameFolderPath, ct, game.Slug);
            var decision = _compatibilityEngine.Inspect(game, gameFolderPath, storeProvider, _compatibilityLocators,
                snapshot.HashProvider, installRecord is not null, ct);
            // A repair of this folder's recorded install whose patch files are partly gone first puts the originals back
            // from its backup, which stays, so the folder is checked as the folder the patch was installed on.
            if (decision.State == GameCompatibilityState.MissingFiles && options?.ForceReinstall == true && installRecord?.BackupId is { } repairBackupId
                && _backupEngine.BackupExists(repairBackupId) && (await _backupEngine.RestoreWithoutDeletingBackupAsync(repairBackupId, log, ct)).Success)
                decision = _compatibilityEngine.Inspect(game, gameFolderPath, storeProvider, _compatibilityLocators, null, true, ct);
            // The user's "install anyway" after a compatibility warning lets an incompatible folder
            // through; it never reinstalls a current patch without a repair request.
            var installAnyway = options?.AllowUnsupportedBuildAfterUserWarning == true || options?.AllowTargetHashMismatchAfterUserWarning == true;
            if (decision.State == GameCompatibilityState.InstalledCurrent && options?.ForceReinstall != true)
                return InstallResult.Fail("Güncel Türkçe yama zaten kurulu.", "PATCH_ALREADY_CURRENT", "ReleaseSelection");
            if (!decision.IsCompatible && !installAnyway)
            {
                var incompatible = InstallResult.Fail(decision.Message, "GAME_COMPATIBILITY_UNVERIFIED", stage);
                incompatible.VerifyStep = decision.ReasonCode;
                if (decision.Observation.ValidationResult is { } validation)
                    PopulateValidationMismatchEvidence(incompatible, game, validation, storeProvider);
                return incompatible;
            }
            if (decision.Selection.TargetRelease is { } targetRelease && !installAnyway
                && !string.Equals(targetRelease.PatchVersion, manifest.PatchVersion, StringComparison.OrdinalIgnoreCase))
                return InstallResult.Fail("Oyun dosyaları seçili yama sürümüyle eşleşmiyor.", "RELEASE_RESOLUTION_FAILED", "ReleaseSelection");

            stage = "PreInstallCompatibility";
            IReadOnlyDictionary<string, PatchCompatibilityFileRule>? approvedRules = null;
            // Without a detected build, a Steam install records the manifest's single numeric build.
            var installedSteamBuildId = storeProvider == StoreProvider.Steam
                ? decision.Observation.DetectedSteamBuildId ?? ResolveSingleNumericBuildId(manifest.SupportedGameVersions)
                : null;
            if (manifest.CompatibilityProfile is { } profile)
            {
                var compatibility = await _operationCompatibility.EvaluateAsync(gameFolderPath, manifest, profile, ct, installAnyway);
                if (!compatibility.ApprovedForValidatedPayload)
                    return InstallResult.Fail("Dosya uyumluluk kuralları doğrulanamadı.", compatibility.ReasonCode, stage);
                approvedRules = compatibility.ApprovedFileRules;
                installedSteamBuildId = compatibility.RegisteredSteamBuildId ?? installedSteamBuildId;
            }
            else if (HasLegacyCompatibilityRules(game.DetectionDefinition))
            {
                approvedRules = BuildLegacyApprovedFileRules(manifest, game.DetectionDefinition);
            }

            // Over an existing install, files whose originals are known (approved replacement
            // sources, delta sources) must be clean on disk or in a verified launcher backup of this
            // folder; the strategy then writes them from that proof instead of the live file. A
            // fresh install reads them from the folder itself.
            var expectedOriginals = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (path, rule) in approvedRules ?? new Dictionary<string, PatchCompatibilityFileRule>())
                if (rule.ApprovedSourceSha256.Length > 0) expectedOriginals[path] = rule.ApprovedSourceSha256;
            foreach (var file in manifest.Files.Where(f => f.Delta is not null))
                expectedOriginals[file.RelativePath.Replace('\\', '/')] = [file.Delta!.SourceSha256];
            var clean = expectedOriginals.Count == 0 || installRecord is null ? null : await _backupEngine.TryResolveVerifiedCleanBackupAsync(
                game.GameId, game.Slug, gameFolderPath, storeProvider, installRecord?.BackupId, expectedOriginals, ct);

            // The original backup stays the record's backup across updates and repairs. A folder
            // already back in its original state reuses it as the rollback source; over a patched
            // folder a separate "-rollback" snapshot is taken and kept as the previous patch.
            string? originalBackupId = null;
            string? previousPatchVersion = null;
            if (installRecord is not null
                && await ResolveRestoredOriginalBackupAsync(installRecord, game.GameId, manifest.PatchVersion, gameFolderPath, ct) is { } restoredOriginal)
            {
                originalBackupId = rollbackBackupId = restoredOriginal;
            }
            else
            {
                originalBackupId = clean?.BackupId;
                if (originalBackupId is null && installRecord?.BackupId is { } recordedBackupId && _backupEngine.BackupExists(recordedBackupId))
                {
                    // Where release evidence names the patch on disk, the record must be that patch.
                    if (decision.Selection.InstalledRelease is not null && !TryResolveOriginalBackupId(installRecord, decision.Selection, gameFolderPath, out _))
                        return InstallResult.Fail("Kurulu yama kaydı klasördeki yamayla eşleşmiyor.", "PATCH_TRANSITION_UNVERIFIED", "ReleaseSelection");
                    originalBackupId = recordedBackupId;
                }
                if (originalBackupId is not null)
                    previousPatchVersion = installRecord?.InstalledPatchVersion;
            }
            if (originalBackupId is null && decision.Selection.IsKnownInstalledPatch)
                return InstallResult.Fail("Kurulu yamanın özgün dosya yedeği doğrulanamadı.", "PATCH_TRANSITION_UNVERIFIED", "ReleaseSelection");

            stage = "StoragePreflight";
            if (!InstallationSpacePreflight.TryCheckSpace(_config, gameFolderPath, manifest, _availableSpace, out var requiredBytes, out var availableBytes))
                return InstallResult.Fail(
                    $"Hedef oyun diskinde yeterli boş alan yok. Gereken: {FormatBytes(requiredBytes)}, boş: {FormatBytes(availableBytes)}.",
                    "INSUFFICIENT_DISK_SPACE",
                    stage);

            stage = "PackageDownload";
            Directory.CreateDirectory(_config.PackageCacheRoot);
            string packagePath;
            if (_deliveryService is INativeContentDelivery native)
            {
                // Native delivery downloads the ciphertext, releases the key and returns the
                // decrypted zip.
                packagePath = await native.DownloadContentAsync(game, manifest, _config.PackageCacheRoot, progress, ct);
                packageFiles.Add(packagePath);
            }
            else
            {
                var download = await DownloadPackageWithFreshAuthorizationAsync(game, manifest, _config.PackageCacheRoot, isUpdate, progress, ct);
                if (!download.Result.Success || download.PackagePath is null || download.Authorization is null)
                    return DownloadFailure(download.Result);
                packagePath = download.PackagePath;
                packageFiles.Add(packagePath);
                if (download.Authorization.IsEncryptedR2Package)
                {
                    stage = "PackageDecrypt";
                    Report(progress, InstallState.Verifying, "Şifreli yama paketi çözülüyor...");
                    using var material = await _deliveryService.GetDecryptionMaterialAsync(game, manifest, download.Authorization, ct)
                        ?? throw NativeDeliveryDiagnostics.Attach(new InvalidDataException("Paket çözme anahtarı alınamadı."), "KeyRelease", "PACKAGE_DECRYPT_FAILED");
                    packagePath = Path.Combine(_config.PackageCacheRoot, $"{game.GameId}-{manifest.PatchVersion}-{Guid.NewGuid():N}.zip");
                    packageFiles.Add(packagePath);
                    await PermanentEncryptedPackage.DecryptAsync(download.PackagePath, packagePath, material.Key, download.Authorization.EncryptedPackage!, ct);
                }
            }

            stage = "PackageVerify";
            Report(progress, InstallState.Verifying, "Yama paketi doğrulanıyor...");
            extractDirectory = Path.Combine(_config.TempRoot, $"{game.GameId}-extract-{Guid.NewGuid():N}");
            // The marker stays open for the whole transaction, so a startup cleanup of another
            // launcher never deletes this extraction.
            activeMarker = InstallationTempCleaner.CreateActiveMarker(extractDirectory);
            var extraction = await ExtractPackageAsync(packagePath, extractDirectory, manifest, log, ct);
            if (extraction.Package is null)
                return ExtractionFailure(extraction, manifest, packagePath);

            stage = "Backup";
            Report(progress, InstallState.BackingUp, "Özgün dosyalar yedekleniyor...");
            var targets = manifest.Files
                .Select(f => manifest.TargetRules.GetValueOrDefault(f.RelativePath, f.RelativePath).Replace('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An update also snapshots the prior patch's files, because obsolete ones are cleaned.
            List<string> priorFiles = previousPatchVersion is not null && installRecord is not null
                ? installRecord.Files.Select(f => f.Replace('\\', '/')).Where(f => !targets.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList()
                : [];
            if (rollbackBackupId is null)
            {
                var backup = await _backupEngine.BackupFilesAsync(
                    game.GameId,
                    gameFolderPath,
                    storeProvider,
                    originalBackupId is null ? manifest.PatchVersion : manifest.PatchVersion + "-rollback",
                    targets.Concat(priorFiles).ToList(),
                    log,
                    ct);
                if (!backup.Success || backup.BackupId is null)
                {
                    var backupFailure = InstallResult.Fail("Özgün dosyalar yedeklenemedi: " + LauncherDiagnostics.RedactText(backup.ErrorMessage, true), "BACKUP_FAILED", stage);
                    backupFailure.BackupStatus = "FAILED";
                    return backupFailure;
                }
                rollbackBackupId = backup.BackupId;
                originalBackupId ??= backup.BackupId;
            }

            stage = "FileApply";
            Report(progress, InstallState.Installing, "Yama dosyaları uygulanıyor...");
            changedFiles = [];
            var applied = await strategy.InstallAsync(new InstallContext
            {
                ApprovedFileRules = approvedRules,
                VerifiedCleanBackupSourcePaths = clean?.CleanSourcePathsByRelativePath,
                ExpectedPreInstallTargetHashes = clean?.CurrentDiskHashesByRelativePath,
                GameFolderPath = gameFolderPath,
                ExtractedPackagePath = extractDirectory,
                Manifest = manifest,
                Log = log,
                Progress = progress,
                CancellationToken = ct
            });
            changedFiles = applied.ModifiedFiles.ToList();
            if (!applied.Success)
            {
                applied.FailureStage ??= stage;
                return await RollbackWithProgressAsync(applied);
            }

            stage = "Verify";
            Report(progress, InstallState.Validating, "Kurulan dosyalar doğrulanıyor...");
            foreach (var (relativePath, expectedSha256) in applied.InstalledOutputHashes ?? new Dictionary<string, string>())
            {
                ct.ThrowIfCancellationRequested();
                var exists = ReadOnlyGamePathPolicy.TryResolve(gameFolderPath, relativePath, out var outputPath) && File.Exists(outputPath);
                if (exists)
                {
                    await using var output = File.OpenRead(outputPath);
                    if (string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(output, ct)), expectedSha256, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                var verifyFailure = InstallResult.Fail("Kurulan yama dosyası doğrulanamadı.", "PATCH_VERIFY_FAILED", stage);
                verifyFailure.VerifyStep = exists ? "verify-output-hash" : "verify-output-existence";
                verifyFailure.FailedRelativePath = relativePath;
                verifyFailure.ModifiedFiles = changedFiles;
                return await RollbackWithProgressAsync(verifyFailure);
            }

            if (priorFiles.Count > 0)
            {
                // Cleaning may restore or delete any prior file, all of which the snapshot holds.
                changedFiles = changedFiles.Concat(priorFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var cleanup = await _backupEngine.CleanupObsoletePriorPatchFilesAsync(
                    originalBackupId!,
                    installRecord!.Files,
                    targets.ToHashSet(StringComparer.OrdinalIgnoreCase),
                    gameFolderPath,
                    log,
                    ct);
                if (!cleanup.Success)
                    throw new IOException(cleanup.ErrorMessage ?? "Önceki yama dosyaları temizlenemedi.");
            }

            stage = "InstallRecord";
            await SaveInstallRecordAsync(
                game,
                gameFolderPath,
                storeProvider,
                manifest,
                applied.InstalledFiles,
                applied.InstalledOutputHashes,
                originalBackupId,
                previousPatchVersion is null ? null : rollbackBackupId,
                previousPatchVersion,
                installedSteamBuildId,
                ct);
            // The State record is the backup metadata as just saved, so both name the same files.
            var savedMetadata = await _backupEngine.GetBackupMetadataAsync(originalBackupId!)
                ?? throw new IOException("Kurulum yedeği metadatası okunamadı.");
            var record = BuildInstallRecordFromBackupMetadata(game.GameId, gameFolderPath, savedMetadata);
            var recordPath = Path.Combine(_config.StateRoot, $"{game.GameId}-install.json");
            await WriteInstallRecordAtomicallyAsync(recordPath, record, ct);
            await VerifyInstallRecordReadBackAsync(recordPath, record, ct);
            // The snapshot kept for the patch before the previous one is no longer referenced.
            if (installRecord?.PreviousPatchBackupId is { } superseded && superseded != rollbackBackupId && superseded != originalBackupId)
                _backupEngine.TryDeleteBackup(superseded);

            Report(progress, InstallState.Completed, isUpdate ? "Türkçe yama güncellendi." : "Türkçe yama kuruldu.");
            applied.RequestedPatchVersion = manifest.PatchVersion;
            applied.BackupPathIdentifier = originalBackupId;
            return applied;
        }
        catch (OperationCanceledException) when (changedFiles is { Count: > 0 })
        {
            var cancelled = InstallResult.Fail("Kurulum iptal edildi.", "INSTALL_CANCELLED", stage);
            cancelled.ModifiedFiles = changedFiles;
            await RollbackWithProgressAsync(cancelled);
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = LauncherDiagnostics.RedactText(ex.Message, true);
            var failure = NativeDeliveryDiagnostics.PopulateInstallFailure(
                InstallResult.Fail(string.IsNullOrWhiteSpace(message) ? "Kurulum tamamlanamadı." : message),
                ex,
                stage,
                operationCorrelationId,
                game.PatchVersion);
            if (changedFiles is null)
                return failure;
            failure.ModifiedFiles = changedFiles;
            return await RollbackWithProgressAsync(failure);
        }
        finally
        {
            DisposeTempActiveMarker(ref activeMarker);
            TryDeleteDirectory(extractDirectory);
            foreach (var file in packageFiles)
                DeleteDownloadFiles(file);
        }

        Task<InstallResult> RollbackWithProgressAsync(InstallResult failure)
        {
            Report(progress, InstallState.Restoring, isUpdate ? "Önceki yama geri yükleniyor..." : "Önceki durum geri yükleniyor...");
            return RollbackAsync(failure, failure.ErrorMessage ?? "Kurulum tamamlanamadı.", rollbackBackupId, isUpdate, log);
        }
    }

    /// <summary>
    /// The package must have the manifest size before its SHA-256 and per-file hashes are checked
    /// during the extraction.
    /// </summary>
    private async Task<PackageExtractionResult> ExtractPackageAsync(
        string packagePath,
        string extractDirectory,
        PatchManifest manifest,
        IProgress<string> log,
        CancellationToken ct)
    {
        if (new FileInfo(packagePath).Length != manifest.PackageSize)
            return PackageExtractionResult.Fail("PACKAGE_SIZE_MISMATCH", "PackageSize", "MISMATCH", "VERIFIED", "VERIFIED");
        var package = await _packageBuilder.ExtractAndVerifyAsync(packagePath, extractDirectory, manifest, log, ct);
        // The builder reports every failure, cancellation included, as null.
        ct.ThrowIfCancellationRequested();
        return package is null
            ? PackageExtractionResult.Fail("PACKAGE_SHA_MISMATCH", "ManifestFileHashes", "MISMATCH", "VERIFIED", "VERIFIED")
            : PackageExtractionResult.Ok(package);
    }

    private static InstallResult ExtractionFailure(PackageExtractionResult extraction, PatchManifest manifest, string packagePath)
    {
        var failure = InstallResult.Fail("İndirilen paket doğrulanamadı. Lütfen yeniden deneyin.", extraction.FailureCode, "PackageVerify");
        failure.PackageFailureCode = extraction.FailureCode;
        failure.VerifyStep = extraction.VerifyStep;
        failure.PackageIdentityStatus = extraction.PackageIdentityStatus;
        failure.ManifestStatus = extraction.ManifestStatus;
        failure.GrantStatus = extraction.GrantStatus;
        failure.SafeExceptionType = extraction.SafeExceptionType;
        failure.ExpectedPackageSha = manifest.PackageSha256;
        failure.ExpectedSize = manifest.PackageSize;
        failure.ObservedSize = File.Exists(packagePath) ? new FileInfo(packagePath).Length : null;
        return failure;
    }

    private static InstallResult DownloadFailure(DownloadResult download)
    {
        var failure = InstallResult.Fail(
            download.ErrorMessage ?? "Yama indirilemedi. Lütfen tekrar deneyin.",
            download.FailureReasonCode,
            download.FailureStage ?? "PackageDownload");
        failure.PackageFailureCode = download.FailureReasonCode;
        failure.HttpStatus = download.HttpStatusCode;
        failure.BackendReasonCode = download.BackendReasonCode;
        failure.DiagnosticCorrelationId = download.TraceId;
        failure.SafeExceptionType = download.ExceptionType;
        failure.ExpectedSize = download.ExpectedBytes;
        failure.ObservedSize = download.BytesReceived;
        failure.RetryAttempt = download.Attempt;
        failure.RetryMax = PackageDownloadMaxAttempts;
        return failure;
    }
}
