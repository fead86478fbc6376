/*
 * Validates a game folder the user picked for the selected game and turns the result into the
 * launcher's install, update and repair state. It first clears every per-folder flag. It then runs
 * a compatibility inspection, which may be repeated against catalog definitions fetched again from
 * the network, and may switch to a better-matching variant. Next it rebuilds an installed-patch
 * record from backup metadata or from add-only target files, classifies how far the folder is
 * patched and looks for a validated executable. From these results it derives the install,
 * warning, update and repair flags and the texts shown to the user. Last, it saves the folder and
 * provider in settings, reports the observation and refreshes the game's catalog card.
 * `_targetHashCache` is shared by every inspection, and each inspection runs in a new cache
 * generation.
 */
using EVVETEC.Application.Updates;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using EVVETEC.Shared.Models;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Installation.Validation;

namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Works on the local `game` variable, which can be replaced twice by definitions fetched from
    /// the catalog. Every later step uses whichever definition was fetched last.
    /// </summary>
    public async Task SelectExistingFolderAsync(string folder, StoreProvider provider = default, StoreLocatorResult? detectedCandidate = null, CancellationToken ct = default)
    {
        // Throws when no game is selected, so a folder is never validated without a game
        // definition.
        var game = Detail ?? throw new InvalidOperationException("Önce oyun seçin.");
        // Version metadata is refreshed only when native services are used but mutations are not
        // allowed, the user is signed in, and no mandatory update or global maintenance is active.
        // `_versionCheck` is cleared first so that `RefreshVersionMetadataAsync` does not reuse
        // the previous check.
        if (Services.UsesNativeServices && !Services.NativeMutationsAllowed && Services.Authentication.IsAuthenticated && !MandatoryUpdate && !Distribution.Mandatory && !_isGlobalMaintenance)
        {
            _versionCheck = null;
            await RefreshVersionMetadataAsync(ct);
        }
        // Every per-folder flag is reset and raised before the first inspection await. While this
        // method is running, the UI then shows no install, update or repair state left over from a
        // previous folder.
        CanInstall = false;
        _canInstallAfterCompatibilityWarning = false;
        _installedOutputsVerified = false;
        _detectedSteamBuildId = null;
        _installed = null;
        _detectedPatch = null;
        _folderValidationSupported = false;
        LatestSupportDiagnostic = null;
        _patchUpdateAvailable = false;
        _patchRepairRequired = false;
        RaiseInstallation();
        _verifiedStoreProvider = null;
        _folderIdentityVerified = false;
        _validatedExecutable = null;
        RaiseDetailPresentation();
        // `ProtectedPaths.Reject` is called on the raw input, before the path is normalized and
        // stored in `Folder`.
        ProtectedPaths.Reject(folder);
        var normalizedFolder = Path.GetFullPath(folder);
        // Cached hashes of the previous folder are dropped only when the normalized path really
        // differs, compared without case. Selecting the same folder again keeps them.
        if (!string.IsNullOrWhiteSpace(Folder) &&
            !string.Equals(Folder, normalizedFolder, StringComparison.OrdinalIgnoreCase))
        {
            _targetHashCache.InvalidateFolder(game.GameId, Folder, "folder-change");
        }
        Folder = normalizedFolder;
        // Each inspection opens a new cache generation keyed by a fresh GUID in "N" format (32 hex
        // digits, no hyphens), plus the game id and folder. Each re-inspection below opens another
        // generation.
        _targetHashCache.BeginGeneration(Guid.NewGuid().ToString("N"), game.GameId, Folder);
        _provider = provider;
        Validation = "Oyun kimliği, sürüm ve dosya bütünlüğü inceleniyor…";
        // The inspection runs on the thread pool. The token goes to both `Inspect` and `Task.Run`,
        // so a cancellation before the work starts skips it entirely.
        GameCompatibilityDecision decision = await Task.Run(
            () => Services.Compatibility.Inspect(game, Folder, provider, Services.Locators, _targetHashCache, ct: ct), ct);
        // An incompatible verdict gets one retry against the exact catalog definition, and only
        // when the user is signed in. A network failure turns the verdict into MetadataUnavailable
        // instead of leaving a plain incompatibility.
        if (!decision.IsCompatible && Services.Authentication.IsAuthenticated)
        {
            try
            {
                var exactGame = await Services.Catalog.GetGameDefinitionAsync(
                    game.GameId, ct);
                if (exactGame is not null)
                {
                    // The fetched definition may come without forum entitlement. It is filled from
                    // the current `Detail`, or else from `_verifiedForumByGame`, but only when the
                    // stored forum thread id equals the definition's id.
                    exactGame.ForumEntitlement ??= Detail?.ForumEntitlement ??
                        (_verifiedForumByGame.TryGetValue(exactGame.GameId, out var verifiedForum) &&
                         verifiedForum.ForumThreadId == exactGame.ForumThreadId
                            ? verifiedForum : null);
                    // `game`, `Detail`, availability and the detail cache are all switched before
                    // the second inspection, so its decision describes the exact catalog
                    // definition.
                    game = exactGame;
                    Detail = exactGame;
                    UpdateDetailAvailability(exactGame);
                    _detailCache.Store(exactGame, DateTimeOffset.UtcNow);
                    _targetHashCache.BeginGeneration(
                        Guid.NewGuid().ToString("N"), game.GameId, Folder);
                    decision = await Task.Run(
                        () => Services.Compatibility.Inspect(game, Folder, provider, Services.Locators, _targetHashCache, ct: ct), ct);
                }
            }
            catch (HttpRequestException)
            {
                // The `with` expression keeps the first decision's `Observation` and `Selection`;
                // only the state, reason code and message change.
                decision = decision with
                {
                    State = GameCompatibilityState.MetadataUnavailable,
                    ReasonCode = "COMPATIBILITY_METADATA_UNAVAILABLE",
                    Message = "Güncel uyumluluk bilgisi alınamadı; kurulum uyumluluğu doğrulanmadı."
                };
            }
        }
        // A variant is chosen automatically only when the user has not picked one and the game has
        // more than one.
        if (!_userExplicitlySelectedVariant && game.Variants.Count > 1)
        {
            // The resolver uses the verified store provider when one was found, and otherwise the
            // provider passed in. It also uses the detected build id, the detected game version
            // and the current selection.
            var resolved = GamePatchReleaseResolver.ResolveBestVariant(
                game.Variants,
                decision.Observation.VerifiedStoreProvider ?? provider,
                decision.Observation.DetectedSteamBuildId,
                decision.Observation.DetectedGameVersion,
                decision.Selection);
            // Nothing changes when the resolved variant key equals the current one, compared
            // without case.
            if (resolved is not null && !string.Equals(
                resolved.VariantKey,
                _selectedVariant?.VariantKey,
                StringComparison.OrdinalIgnoreCase))
            {
                _selectedVariant = resolved;
                game.SelectedVariantKey = resolved.VariantKey;
                // A release-specific definition is fetched only when the variant names a different
                // release id, the user is signed in and no global maintenance is active. Otherwise
                // the else branch just records the release id on the current definition.
                if (!string.IsNullOrWhiteSpace(resolved.ReleaseId) &&
                    !string.Equals(resolved.ReleaseId, game.SelectedReleaseId, StringComparison.OrdinalIgnoreCase) &&
                    Services.Authentication.IsAuthenticated &&
                    !_isGlobalMaintenance)
                {
                    // A network failure is swallowed here, which leaves `game` and `decision` as
                    // they were after the earlier steps.
                    try
                    {
                        var exactRelease = await Services.Catalog.GetGameDefinitionForReleaseAsync(
                            game.GameId, resolved.ReleaseId!, ct);
                        if (exactRelease is not null)
                        {
                            // Only `Detail` supplies the forum entitlement here. The variant and
                            // release keys are copied onto the fetched definition so the selection
                            // survives replacing `game`.
                            exactRelease.ForumEntitlement ??= Detail?.ForumEntitlement;
                            exactRelease.SelectedVariantKey = resolved.VariantKey;
                            exactRelease.SelectedReleaseId = resolved.ReleaseId;
                            game = exactRelease;
                            Detail = exactRelease;
                            UpdateDetailAvailability(exactRelease);
                            SyncDetailVariants(exactRelease);
                            _detailCache.Store(exactRelease, DateTimeOffset.UtcNow);
                            _targetHashCache.BeginGeneration(
                                Guid.NewGuid().ToString("N"), game.GameId, Folder);
                            decision = await Task.Run(
                                () => Services.Compatibility.Inspect(game, Folder, provider, Services.Locators, _targetHashCache, ct: ct), ct);
                        }
                    }
                    catch (HttpRequestException)
                    {
                    }
                }
                else
                {
                    // Nothing is refetched in this branch, so `decision` still comes from the
                    // earlier inspection.
                    if (!string.IsNullOrWhiteSpace(resolved.ReleaseId))
                    {
                        game.SelectedReleaseId = resolved.ReleaseId!;
                    }
                    Raise(nameof(SelectedVariant));
                }
            }
        }
        var observation = decision.Observation;
        var selection = decision.Selection;
        // For Epic, when the caller gave no candidate and confidence is not "HIGH", a full locator
        // scan runs and the first store-accepted result is used. If none is accepted,
        // `detectedCandidate` stays null.
        if (provider == StoreProvider.Epic && detectedCandidate is null &&
            observation.DetectionConfidence != "HIGH")
        {
            var sessionResult = await Task.Run(
                () => Services.Locators.DetectAllAsync(game, null, ct), ct);
            detectedCandidate = sessionResult.AllResults.FirstOrDefault(static r => r.StoreAccepted);
        }
        // Runs even when `detectedCandidate` is still null.
        EpicManifestVersionPropagation.Apply(detectedCandidate, observation);
        // The verified store provider takes precedence over the one passed in.
        _provider = observation.VerifiedStoreProvider ?? provider;
        _verifiedStoreProvider = observation.VerifiedStoreProvider;
        _detectedPatch = selection;
        // Backup metadata is looked up by game path first. When none is found, every backup is
        // listed and the first whose path matches `Folder` is used.
        var discoveredBackupMeta = await Task.Run(
            () => Services.Backups.TryLoadMetadataForGamePath(Folder, game), ct);
        if (discoveredBackupMeta is null && !string.IsNullOrWhiteSpace(Folder))
        {
            var backups = await Task.Run(() => Services.Backups.List(), ct);
            discoveredBackupMeta = backups.FirstOrDefault(
                metadata => metadata.GamePath.SamePathAs(Folder));
        }
        // The record is rebuilt only from backup metadata. An empty patch version becomes "1.0.0"
        // and a missing manifest hash becomes an empty string.
        InstalledPatchRecord? candidateRecord = discoveredBackupMeta is not null
            ? new InstalledPatchRecord
            {
                GameId = game.GameId, GamePath = Folder, StoreProvider = discoveredBackupMeta.StoreProvider,
                InstalledPatchVersion = string.IsNullOrWhiteSpace(discoveredBackupMeta.PatchVersion) ? "1.0.0" : discoveredBackupMeta.PatchVersion,
                InstalledAt = discoveredBackupMeta.Timestamp, ManifestHash = discoveredBackupMeta.ManifestHash ?? string.Empty,
                BackupId = discoveredBackupMeta.BackupId,
                Files = discoveredBackupMeta.InstalledStrategyFilesOrTrackedFiles(),
                InstalledFileHashes = discoveredBackupMeta.InstalledFileHashes,
                InstallStrategy = discoveredBackupMeta.InstallStrategy,
                InstalledSteamBuildId = discoveredBackupMeta.InstalledSteamBuildId,
                PreviousPatchVersion = discoveredBackupMeta.PreviousPatchVersion,
                PreviousPatchBackupId = discoveredBackupMeta.PreviousPatchBackupId,
                Status = "INSTALLED"
            }
            : null;
        // Uses the candidate record and metadata, which may both be null, to classify the folder's
        // patch presence.
        var evaluation = await Task.Run(
            () => GameFolderPatchInspector.EvaluateGameFolder(
                game, Folder, candidateRecord, discoveredBackupMeta, _targetHashCache, ct), ct);

        // For an add-only patch with no backup, a fully patched or historical-match folder still
        // gets a record. Its files are the add-only targets and its BackupId is a fixed sentinel.
        // When the patch has no add-only targets, no record is made.
        if (candidateRecord is null &&
            evaluation.Presence is GameFolderPatchPresence.FullyPatched or GameFolderPatchPresence.CompatibleHistoricalMatch &&
            GameFolderPatchInspector.IsAddOnlyPatch(game))
        {
            var addOnlyTargets = GameFolderPatchInspector.GetAddOnlyTargetRelativePaths(game);
            if (addOnlyTargets.Count > 0)
            {
                candidateRecord = new InstalledPatchRecord
                {
                    GameId = game.GameId, GamePath = Folder, StoreProvider = _provider,
                    InstalledPatchVersion = evaluation.MatchedPatchVersion ?? game.PatchVersion,
                    InstalledAt = DateTimeOffset.UtcNow,
                    BackupId = "__evvetec_add_only_direct_remove__",
                    Files = addOnlyTargets,
                    InstallStrategy = game.InstallDefinition.Strategy,
                    InstalledSteamBuildId = observation.DetectedSteamBuildId,
                    Status = "INSTALLED"
                };
            }
        }

        // A partially changed folder has its orphan artifacts cleaned and is treated as not
        // installed.
        if (evaluation.Presence == GameFolderPatchPresence.PartiallyChanged)
        {
            await GameFolderPatchInspector.CleanOrphanArtifactsWhenUninstalledAsync(
                Services.Backups, game.GameId, Folder, game.Slug);
            _installed = null;
            _installedOutputsVerified = false;
            _patchUpdateAvailable = false;
            _patchRepairRequired = false;
        }
        else if (evaluation.Presence == GameFolderPatchPresence.CleanUnpatched)
        {
            // A clean, unpatched folder loses any backup stored for it.
            Services.Backups.DeleteGameFolderBackupIfExists(Folder);
            _installed = null;
            _installedOutputsVerified = false;
            _patchUpdateAvailable = false;
            _patchRepairRequired = false;
        }
        else if (evaluation.Presence == GameFolderPatchPresence.FullyPatched)
        {
            _installed = candidateRecord;
            _installedOutputsVerified = true;
            _patchRepairRequired = false;
            // Example: matched version "1.2.0", catalog version "1.3.0" and no installed release
            // gives true. The update flag is also true whenever the selection reports an update,
            // because `||` binds looser than the `&&` chain.
            _patchUpdateAvailable = selection.IsUpdateAvailable ||
                _installed is not null &&
                !string.IsNullOrWhiteSpace(game.PatchVersion) &&
                !string.Equals(
                    evaluation.MatchedPatchVersion ?? _installed.InstalledPatchVersion,
                    game.PatchVersion, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(
                    selection.InstalledRelease?.PatchVersion,
                    game.PatchVersion, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // Any other presence keeps the record; all but a folder without this game's executable
            // require a repair.
            _installed = candidateRecord;
            _installedOutputsVerified = false;
            _patchUpdateAvailable = false;
            _patchRepairRequired = evaluation.Presence != GameFolderPatchPresence.MissingFolderOrExecutable;
        }

        // Builds the shown version text from both the detected game version and the build id.
        _detectedVersion = DetectedVersionText(
            observation.DetectedGameVersion, observation.DetectedSteamBuildId);
        _validatedExecutable = null;
        // Identity counts as verified when either the observation or its validation result says
        // so.
        _folderIdentityVerified = observation.IsIdentityVerified ||
            observation.ValidationResult?.IsIdentityVerified == true;
        // The unbraced `if` guards the whole `foreach`. The first enabled store whose expected
        // executable meets all the checks wins. The executable must resolve inside `Folder`, so
        // `..\Other\x.exe` from `C:\Games\X` fails the prefix test. It must also end in ".exe" and
        // exist.
        if (observation.IsIdentityVerified || observation.ValidationResult?.IsIdentityVerified == true)
            foreach (var store in game.StoreDefinitions.Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.ExpectedExecutable)))
        {
            var executablePath = Path.GetFullPath(Path.Combine(Folder, store.ExpectedExecutable));
            if (executablePath.StartsWith(Path.TrimEndingDirectorySeparator(Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                Path.GetExtension(executablePath).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(executablePath))
            { ProtectedPaths.Reject(executablePath); _validatedExecutable = executablePath; break; }
        }

        // This fallback runs only during global maintenance when no executable was validated. It
        // takes the first top-level .exe whose name does not start with the crash-handler or
        // uninstaller prefixes, in enumeration order, and marks identity as verified.
        if (_isGlobalMaintenance
            && !_validatedExecutable.IsExistingFile()
            && !string.IsNullOrWhiteSpace(Folder)
            && Directory.Exists(Folder))
        {
            // Bakım modunda klasördeki gerçek ana .exe'yi doğrudan oku.
            var mainExe = Directory.EnumerateFiles(Folder, "*.exe", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(p =>
                    !Path.GetFileName(p).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase) &&
                    !Path.GetFileName(p).StartsWith("unins", StringComparison.OrdinalIgnoreCase));
            if (mainExe is not null)
            {
                ProtectedPaths.Reject(mainExe); _validatedExecutable = mainExe; _folderIdentityVerified = true;
            }
        }

        // Clears the progress text set before inspection; the final text is set further down.
        Validation = "";
        _detectedSteamBuildId = observation.DetectedSteamBuildId;
        LastCompatibilityDecision = decision;
        _compatibilityReason = decision.Message;
        Services.Logger.Info(
            $"Oyun uyumluluk kararı gameId={game.GameId} patchVersion={game.PatchVersion} buildId={_detectedSteamBuildId ?? "UNKNOWN"} reason={decision.ReasonCode} releaseSelected={selection.TargetRelease?.PatchVersion ?? "NONE"} locatorStatus={observation.Status}.");
        var unsupportedHistoricalProfile = decision.State == GameCompatibilityState.CompatibleHistoricalProfile;
        var nativeSupported = decision.IsCompatible;
        // True when the patch is current and the provider is Manual, a build id is known, the game
        // declares build constraints, and that build is not among them.
        var patchCurrentOnUnsupportedBuild = PatchIsCurrent &&
            (_provider == StoreProvider.Manual ||
             _verifiedStoreProvider == StoreProvider.Manual) &&
            !string.IsNullOrWhiteSpace(_detectedSteamBuildId) &&
            GameVersionIdentity.HasSteamBuildConstraints(game.SupportedGameVersions, game.DetectionDefinition) &&
            !GameVersionIdentity.SupportsSteamBuild(game.SupportedGameVersions, game.DetectionDefinition, _detectedSteamBuildId);
        // Installing after a warning needs all of these: no maintenance, the patch not current and
        // not natively supported, one of the three states, a validation result with zero errors (a
        // null list fails), and a found status. It also needs one of the four allowances.
        var compatibilityWarningCanInstall = !IsPatchInMaintenance &&
            !PatchIsCurrent && !nativeSupported &&
            decision.State is GameCompatibilityState.CompatibleHistoricalProfile
                or GameCompatibilityState.CompatibleProfile
                or GameCompatibilityState.UnknownVersion &&
            decision.Observation.ValidationResult?.Errors?.Count == 0 &&
            decision.Observation.Status is
                StoreLocatorStatus.FoundValid or StoreLocatorStatus.FoundUnsupportedVersion &&
            (decision.Observation.CanInstallAfterCompatibilityWarning ||
             unsupportedHistoricalProfile ||
             decision.State == GameCompatibilityState.CompatibleProfile ||
             !decision.Selection.IsSupported);
        _canInstallAfterCompatibilityWarning = compatibilityWarningCanInstall;
        // Folder validation counts as supported only for a native verdict that is not a current
        // patch on an unsupported manual build.
        _folderValidationSupported = nativeSupported && !patchCurrentOnUnsupportedBuild;
        // An update is never offered for a folder that is not natively supported.
        _patchUpdateAvailable = _patchUpdateAvailable && nativeSupported;
        // The badge is chosen by priority: maintenance first, then a current patch, then native
        // support.
        _compatibility = IsPatchInMaintenance
            ? MaintenanceBadgeText
            : PatchIsCurrent
                ? patchCurrentOnUnsupportedBuild || !nativeSupported
                    ? "Yama güncel · Oyun sürümü doğrulanmadı"
                    : "Türkçe yama kurulu ve doğrulandı"
            : nativeSupported ? "Bu oyun sürümü destekleniyor" :
              "Oyun sürümü kontrol ediliyor";
        // Installing needs no maintenance, an available detail, native support or the warning
        // allowance, and a patch that is not already current.
        CanInstall = !IsPatchInMaintenance &&
            _detailAvailable &&
            (nativeSupported || _canInstallAfterCompatibilityWarning) &&
            !PatchIsCurrent;
        // Continuing also needs permission, no mandatory update, no distribution being applied and
        // native mutations allowed.
        var canContinue = !IsPatchInMaintenance &&
            _canInstall && Allowed && !MandatoryUpdate &&
            !Distribution.Mandatory &&
            Distribution.Stage != DistributionStage.Applying &&
            Services.NativeMutationsAllowed;
        // The message is chosen by a fixed priority: maintenance, current patch, repair needed,
        // warning install, normal install, then the reason installing is blocked, with a mismatch
        // text as the fallback.
        Validation = IsPatchInMaintenance
            ? MaintenanceReasonText
            : PatchIsCurrent
            ? nativeSupported
                ? "Türkçe yama kurulu ve doğrulandı."
                : "Türkçe yama kurulu ve doğrulandı. Farklı bir oyun güncellemesi algılandı."
            : _patchRepairRequired
                ? "Yama dosyalarında kısmi değişiklik algılandı; Onar ile Türkçe yamayı onarabilirsiniz."
            : _canInstallAfterCompatibilityWarning && canContinue
                ? CompatibilityWarningText
            : nativeSupported && canContinue
                ? "Oyun klasörü doğrulandı, Türkçe yamayı tek tıkla kurabilirsiniz."
                : nativeSupported || _canInstallAfterCompatibilityWarning
                    ? !Services.NativeMutationsAllowed
                        ? UpdateInfo
                        : !_detailAvailable
                            ? !string.IsNullOrWhiteSpace(game.AvailabilityReason)
                                ? game.AvailabilityReason!
                                : "Bu Türkçe yama şu anda kuruluma açık değil."
                            : "Hesap erişimi doğrulanmadan kurulum başlatılamaz."
                    : "Seçilen klasördeki oyun dosyaları bu yama sürümüyle eşleşmiyor.";
        // After diagnostics are recorded, the folder and effective provider overwrite this game's
        // settings entries and are saved.
        RecordFolderDiagnostics(game, observation, selection);
        Services.Settings.Value.GameFolders[game.GameId] = Folder;
        Services.Settings.Value.GameFolderProviders[game.GameId] = _provider;
        await Services.Settings.SaveAsync();
        UpdateMonitoringTargets();
        // Patch state is reported only when a record exists. A folder that needs repair is
        // reported as "RESTORED_BY_STORE".
        if (_installed is not null)
            Services.Reporting.SetPatchState(
                game.GameId, _installed.InstalledPatchVersion,
                _patchRepairRequired ? "RESTORED_BY_STORE" : "INSTALLED");
        // The last argument is true when the selection knows the installed patch or a record
        // exists.
        await Services.Reporting.ObserveAsync(
            game, observation,
            Services.Settings.Value.ShareCompatibilityObservations,
            ct, selection.IsKnownInstalledPatch || _installed is not null);
        // The card is marked as locally installed. Its state becomes installed or update-available
        // only when no repair is needed and the patch is known. When native services are used and
        // no download is available, the existing state is kept; otherwise the state becomes Ready.
        if (_cards.TryGetValue(game.GameId, out var current))
        {
            current.Entry.IsLocallyInstalled = true;
            current.Entry.LocalInstallPath = Folder;
            current.Entry.ClientPatchState = !_patchRepairRequired && (_installed is not null || selection.IsKnownInstalledPatch)
                ? (selection.IsUpdateAvailable
                    ? CatalogPatchState.UpdateAvailable
                    : CatalogPatchState.Installed)
                : Services.UsesNativeServices && !current.Entry.DownloadAvailable
                    ? current.Entry.ClientPatchState
                    : CatalogPatchState.Ready;
            // The installed release's version takes precedence over the record's.
            current.Entry.InstalledPatchVersion =
                selection.InstalledRelease?.PatchVersion ?? _installed?.InstalledPatchVersion;
            current.Update(current.Entry);
            RaiseCatalogSummary();
            ApplyFilter();
            RefreshTimedContent();
        }
        // Raised again so the UI reflects the final flags computed above.
        RaiseInstallation();
        RaiseDetailPresentation();
    }
}
