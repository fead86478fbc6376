/*
 * Installs, updates, repairs and removes a game's patch, decides whether the detail view may offer
 * the patch, and builds the support diagnostic report. InstallAsync and RepairPatchAsync pass
 * through RunAsync into InstallCoreAsync. InstallCoreAsync checks policy, maintenance and the
 * folder, then account access and the forum reply under a 30-second deadline, then runs the
 * installer on the thread pool and feeds its progress into a LauncherOperation. After the
 * installer returns, the folder's hash cache and version monitoring are invalidated, the folder is
 * validated again and the quota is synced. RemoveAsync follows the same invalidate, validate and
 * quota steps. Operations keeps the newest entry first and is trimmed to 50.
 */
using System.Collections.ObjectModel; using EVVETEC.Installation.Validation; using EVVETEC.Infrastructure.Diagnostics; using EVVETEC.Infrastructure.Delivery; using EVVETEC.Shared.Models; using EVVETEC.Shared.Interfaces; using System.Globalization; using System.Collections.Concurrent; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; namespace EVVETEC.Application;
public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Sets _detailAvailable. A MAINTENANCE or PATCH_DISABLED status always makes it false.
    /// Otherwise a test-mode game with installed manifest files is available even when
    /// DownloadAvailable is false: hasPatchPackage makes both releasePublished and
    /// hasVisibleReleaseEntry true.
    /// </summary>
    private void UpdateDetailAvailability(GameDefinition game, GameCard? selected = null)
    {
        // When no card is found, selected stays null and hasVisibleReleaseEntry is then true.
        selected ??= _cards.GetValueOrDefault(game.GameId);
        var isTestMode = game.IsTestMode || game.ReleaseChannel == ReleaseChannel.Qa || selected?.IsTestMode == true || game.AvailabilityStatus is "TEST_MODE" or "REVIEW_PENDING" or "TESTING";
        var hasPatchPackage = (game.InstalledOutputManifest?.Files?.Count ?? 0) > 0;
        var isPatchDisabled = game.AvailabilityStatus is "MAINTENANCE" or "PATCH_DISABLED";
        // Without native services the publication test always passes.
        var releasePublished = !Services.UsesNativeServices
            || game.PublishStatus == GamePublishStatus.DownloadOnly
            || hasPatchPackage
            || (game.DownloadAvailable && (isTestMode || game.AvailabilityStatus is "PUBLISHED" or "AVAILABLE" or "TEST_MODE" or "REVIEW_PENDING" or "TESTING"));
        var hasVisibleReleaseEntry = selected is null || (!isPatchDisabled && hasPatchPackage) || (selected.Entry.DownloadAvailable && selected.Entry.IsAccessible);
        // Because && binds tighter than ||, the middle term reads DownloadAvailable || (isTestMode
        // && hasPatchPackage).
        _detailAvailable = !isPatchDisabled && (game.DownloadAvailable || isTestMode && hasPatchPackage) && hasVisibleReleaseEntry && releasePublished;
    }

    public GameCompatibilityDecision LastCompatibilityDecision { get; private set; }

    /// <summary>
    /// The game version wins over the Steam build id, and the chosen value is trimmed. For example
    /// (null, " 12345 ") gives "12345". When both are blank, a fixed Turkish "could not be
    /// determined" text is returned.
    /// </summary>
    public static string DetectedVersionText(string? detectedGameVersion, string? detectedSteamBuildId)
    {
        if (!string.IsNullOrWhiteSpace(detectedGameVersion))
        {
            return detectedGameVersion.Trim();
        }
        if (!string.IsNullOrWhiteSpace(detectedSteamBuildId))
        {
            return detectedSteamBuildId.Trim();
        }
        return "Belirlenemedi";
    }

    /// <summary>
    /// Builds LatestSupportDiagnostic for the folder that was just checked. The target release is
    /// the selection's release, or else the first active release whose version equals
    /// game.PatchVersion and that has source hashes. With no target, the report has no files.
    /// </summary>
    private void RecordFolderDiagnostics(GameDefinition game, StoreLocatorResult result, GamePatchReleaseSelection selection)
    {
        var target = selection.TargetRelease ?? game.PatchReleases.FirstOrDefault(r => r.IsActive && r.PatchVersion == game.PatchVersion && r.SourceFileSha256.Count > 0);
        var files = new List<SupportFileDiagnostic>();
        if (target is not null)
        {
            // Source and installed hash lists are merged per path, ignoring case. For example
            // "a.dll"→[h1] and "A.DLL"→[h2,h1] become one entry with [h1,h2] after Distinct.
            var paths = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in target.SourceFileSha256.Concat(target.InstalledFileSha256))
            {
                if (!paths.TryGetValue(pair.Key, out var releases)) paths[pair.Key] = releases = [];
                releases.AddRange(pair.Value);
            }
            // At most 64 paths are reported, taken in the dictionary's enumeration order. A path
            // whose hash is not in _targetHashCache for this Folder is reported with a null hash.
            foreach (var path in paths.Take(64))
            {
                var hash = _targetHashCache.TryGetSha256(game.GameId, Folder, path.Key, CancellationToken.None, out var evidence) ? evidence.Sha256 : null;
                files.Add(new(path.Key, path.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), hash));
            }
        }
        // PATCH_ALREADY_CURRENT takes precedence; GAME_COMPATIBILITY_UNVERIFIED is used only when
        // the patch is not current.
        LatestSupportDiagnostic = new SupportDiagnosticReport
        {
            GameId = game.GameId,
            Release = selection.TargetRelease?.PatchVersion ?? game.PatchVersion,
            LauncherVersion = LauncherServices.Version,
            SteamBuildId = result.DetectedSteamBuildId,
            ErrorCode = PatchIsCurrent ? "PATCH_ALREADY_CURRENT" : !_folderValidationSupported ? "GAME_COMPATIBILITY_UNVERIFIED" : "PATCH_READY",
            Files = files
        };
        // The whole report is logged as JSON, and a structured PATCH_STATE event is emitted:
        // WARNING when folder validation is unsupported, otherwise SUCCESS.
        Services.Logger.Info("Yama tanısı: " + JsonSerializer.Serialize(LatestSupportDiagnostic));
        LauncherDiagnostics.Emit("LauncherViewModel", "ValidateFolder", "PATCH_STATE", _folderValidationSupported ? "SUCCESS" : "WARNING", ("gameId", game.GameId), ("patchVersion", selection.TargetRelease?.PatchVersion), ("selectionKind", selection.Kind), ("detectedSteamBuildId", result.DetectedSteamBuildId), ("errorCode", LatestSupportDiagnostic.ErrorCode));
    }

    /// <summary>Creates the opt-in diagnostic envelope; consent stays false in the wire JSON until the user selects it.</summary>
    public string CreateSupportDiagnosticJson(bool userConsent)
        => JsonSerializer.Serialize(EnsureSupportDiagnostic().WithConsent(userConsent), new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });

    /// <summary>
    /// Returns the cached report when one exists, so repeated calls give the same object until
    /// another path replaces it. Without Detail it throws InvalidOperationException. The fallback
    /// report has no files, and unlike RecordFolderDiagnostics it lowercases GameId.
    /// </summary>
    public SupportDiagnosticReport EnsureSupportDiagnostic()
    {
        if (LatestSupportDiagnostic is not null) return LatestSupportDiagnostic;
        var game = Detail ?? throw new InvalidOperationException("Önce oyun seçin.");
        // The version must be 1–48 letters, digits, '.', '_' or '-'. "2.1-beta" passes, while "v
        // 2" or a null version (tested as "") becomes "1.0.0".
        var release = Regex.IsMatch(game.PatchVersion ?? "", "\\A[0-9A-Za-z._-]{1,48}\\z") ? game.PatchVersion : "1.0.0";
        LatestSupportDiagnostic = new SupportDiagnosticReport
        {
            GameId = game.GameId.ToLowerInvariant(),
            Release = release,
            LauncherVersion = LauncherServices.Version,
            SteamBuildId = _detectedSteamBuildId,
            ErrorCode = "USER_INITIATED_DIAGNOSTIC",
            Stage = "GameDetail",
            Files = []
        };
        return LatestSupportDiagnostic;
    }

    /// <summary>
    /// The protected session is prepared before the report is sent. Status changes only after a
    /// successful submit; any exception propagates with Status unchanged. The receipt string from
    /// the reporting service is returned as is.
    /// </summary>
    public async Task<string> SubmitSupportDiagnosticAsync(CancellationToken ct)
    {
        var report = EnsureSupportDiagnostic();
        await Services.PrepareProtectedSessionAsync(ct);
        var receipt = await Services.Reporting.SubmitSupportReportAsync(report, ct);
        Status = "Destek raporu EVVETEC merkezine iletildi."; return receipt;
    }

    public GameTargetFileState? LastPatchVerification { get; private set; }

    /// <summary>
    /// A null game is ignored. Otherwise an operation that is already finished as failed goes to
    /// the top of Operations, and the list is trimmed to its 50 newest entries.
    /// </summary>
    private void RecordFailedMaintenanceOperation(GameDefinition? game, string message)
    {
        if (game is null) return;
        var operation = new LauncherOperation(game.DisplayName, game.CoverImageUrl, game.CoverImageSha256, game.CoverImageRevision, game.GameId);
        operation.Finish(message, false);
        Operations.Insert(0, operation);
        while (Operations.Count > 50) Operations.RemoveAt(Operations.Count - 1);
    }

    /// <summary>
    /// The property names are plain strings, so renaming one of these properties needs the matching
    /// string changed here too.
    /// </summary>
    private void RaiseDetailPresentation()
    {
        foreach (var p in new[]{"DetectedVersion","Compatibility","StoreSource","FolderDiscoveryLabel","FolderDiscoveryGlyph","FolderDiscoveryHint","FolderIdentityVerified","CanOpenFolder","CanLaunch","CanVerify","SupportedVersions","PatchVersionLabel","StoreNames","PublicSupporters","CommunityInstalls","CommunityInstallLabel","CommunityViews","CommunityViewsLabel","CommunityParticipation","CommunityParticipationLabel","IsPatchInMaintenance","MaintenanceBadgeText","MaintenanceReasonText","IsDetailTestMode","DetailAvailability","ShowDetailAvailabilityBadge","RequiresForumReply","IsForumReplyBypassed","HasMultipleVariants","SelectedVariant","CanSubmitTestProof"}) Raise(p);
    }

    private void RaiseCatalogSummary()
    {
        Raise(nameof(AllGames));
        Raise(nameof(CatalogSummary));
        Raise(nameof(AllFilterText));
        Raise(nameof(InstalledFilterText));
        Raise(nameof(LocalInstalledCount));
        Raise(nameof(LocalInstalledFilterText));
        Raise(nameof(ReadyFilterText));
    }

    /// <summary>
    /// If an installation for the detail game is already running, it is only focused. An
    /// unacknowledged compatibility warning writes its text to Validation and returns without
    /// running anything.
    /// </summary>
    public Task InstallAsync(CancellationToken ct, bool installAnyway = false)
    {
        if (FocusActiveInstallation(Detail?.GameId)) return Task.CompletedTask;
        if (RequiresCompatibilityWarning && !installAnyway)
        {
            Validation = CompatibilityWarningText;
            return Task.CompletedTask;
        }
        return RunAsync(token => InstallCoreAsync(token, installAnyway, false), ct);
    }

    /// <summary>
    /// Repair skips the compatibility warning and always forces a reinstall, which also bypasses
    /// the _canInstall check in InstallCoreAsync.
    /// </summary>
    public Task RepairPatchAsync(CancellationToken ct)
    {
        if (FocusActiveInstallation(Detail?.GameId)) return Task.CompletedTask;
        return RunAsync(token => InstallCoreAsync(token, false, true), ct);
    }

    /// <summary>
    /// The order matters: preconditions, access and forum checks, then the operation is listed,
    /// then the installer runs, then cleanup, validation and quota sync. Failures before the
    /// operation is listed still update op, but it never appears in Operations.
    /// </summary>
    private async Task InstallCoreAsync(CancellationToken token, bool installAnyway, bool forceReinstall = false)
    {
        Services.RequireNativeMutationPolicy();
        if (IsPatchInMaintenance) throw new InvalidOperationException(MaintenanceReasonText);
        if (Detail is null || string.IsNullOrWhiteSpace(Folder) || !Directory.Exists(Folder)) throw new InvalidOperationException("Oyun klasörü bulunamadı. Önce Klasör Seç ile oyun klasörünü seçip doğrulayın.");
        if (!forceReinstall && !_canInstall) throw new InvalidOperationException("Önce uyumlu oyun klasörünü doğrulayın.");
        // These values are copied into locals, so the later awaits keep using them even if Detail,
        // Folder or the flags change during the run.
        var game = Detail!; var folder = Folder; var provider = _provider; var updating = _patchUpdateAvailable; var repairing = _patchRepairRequired || forceReinstall;
        // Repair wins over update, and update wins over install, for the label used in failure
        // messages.
        var actionLabel = repairing ? "Onarım" : updating ? "Güncelleme" : "Kurulum";
        // The unsupported-build override is set only when the user chose to proceed and a warning
        // applies. The correlation id is a fresh 32-hex-digit GUID.
        var options = new InstallationRequestOptions
        {
            AllowUnsupportedBuildAfterUserWarning = installAnyway && RequiresCompatibilityWarning,
            ForceReinstall = forceReinstall || _patchRepairRequired,
            CompatibilityUserDecision = installAnyway ? "ProceedAnyway" : null,
            CompatibilityCorrelationId = installAnyway ? Guid.NewGuid().ToString("N") : null
        };
        var op = new LauncherOperation(game.DisplayName, game.CoverImageUrl, game.CoverImageSha256, game.CoverImageRevision, game.GameId);
        try
        {
            ProtectedPaths.Reject(folder);
            // The linked 30-second deadline covers only the access and forum checks; the installer
            // itself gets the caller's token.
            using var accessDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            accessDeadline.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                await Services.RequireAccessAsync(updating ? AccountAccessOperation.PatchUpdate : AccountAccessOperation.Install, accessDeadline.Token, game.GameId, true);
                if (RequiresForumReply)
                {
                    var forumCheck = await Services.Forum.CheckAsync(game.GameId, true, accessDeadline.Token);
                    SetForumResult(forumCheck); TrackForumResult(forumCheck); ForumFeedbackVisible = true;
                // The detail may have switched to another game during the await; that case, like
                // an unconfirmed reply, is denied using the game's stored entitlement or an empty
                // one.
                if (Detail?.GameId != game.GameId || !ForumConfirmed)
                {
                    var failure = game.ForumEntitlement ?? new ForumReplyEntitlementResult { GameId = game.GameId };
                    var (status, reason) = ForumReplyFailure(failure);
                    throw new AccountAccessException(status, reason, null, game.GameId);
                }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Only a cancellation caused by the 30-second deadline, not by the caller, becomes
                // a BACKEND_TIMEOUT access failure.
                throw new AccountAccessException(AccountAccessStatus.BackendUnavailable, "BACKEND_TIMEOUT", null, game.GameId);
            }
            token.ThrowIfCancellationRequested();
            // Checked again after the awaits, because another installation of this game may have
            // started meanwhile.
            if (FocusActiveInstallation(game.GameId)) return;
            Operations.Insert(0, op); while (Operations.Count > 50) Operations.RemoveAt(Operations.Count - 1);
            RaiseInstallation();
            if (Services.Settings.Value.OpenDownloadsOnTransfer) InstallationFocusRequested?.Invoke(op);
            var downloadStarted = false;
            var downloadCompleted = false;
            // Each analytics event is tracked at most once. "Started" fires on the first
            // Downloading report with more than zero bytes, and "Completed" fires only after that.
            // An install that never reports downloaded bytes therefore tracks neither.
            var progress = new Progress<InstallationProgress>(p =>
            {
                if (!downloadStarted && p.State == InstallState.Downloading && (p.DownloadedBytes ?? 0) > 0)
                {
                    downloadStarted = true;
                    Services.Reporting.Track(AnalyticsEventType.PatchDownloadStarted, game, AnalyticsResultKind.Success);
                }
                if (downloadStarted && !downloadCompleted && p.State == InstallState.Completed)
                {
                    downloadCompleted = true;
                    Services.Reporting.Track(AnalyticsEventType.PatchDownloadCompleted, game, AnalyticsResultKind.Success);
                }
                op.Report(p); Status = p.Message; Indeterminate = op.IsIndeterminate; Progress = op.Percentage;
            });
            Services.Reporting.Track(AnalyticsEventType.PatchInstallStarted, game, AnalyticsResultKind.Success);
            InstallResult result;
            // The finally block invalidates the hash cache and version monitoring for this folder
            // whether the installer succeeded, failed or threw, because files may have changed or
            // been rolled back.
            try
            {
                result = await Task.Run(() => updating ? Services.Installation.UpdateAsync(game, folder, provider, progress, options, token) : Services.Installation.InstallAsync(game, folder, provider, progress, options, token), token);
            }
            finally
            { _targetHashCache.InvalidateFolder(game.GameId, folder, "install-or-rollback"); Services.VersionMonitoring.Invalidate(game.GameId, folder); }
            // The result is reported before success is checked, so failures are recorded as well.
            Services.Reporting.InstallationResult(game, result, updating, repairing);
            if (!result.Success)
            {
                // A full quota is not an error. The operation is removed and the quota snapshot is
                // refreshed, from the last quota exception or else from the server. A swap prompt
                // is stored and the method returns without throwing.
                if (string.Equals(result.FailureReasonCode, "ACTIVE_PATCH_QUOTA_EXCEEDED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(result.BackendReasonCode, "ACTIVE_PATCH_QUOTA_EXCEEDED", StringComparison.OrdinalIgnoreCase))
                {
                    Operations.Remove(op);
                    var quotaEx = Services.Quota?.LastQuotaExceeded;
                    if (quotaEx is not null)
                    {
                        ApplyQuotaSnapshot(new PatchQuotaSnapshotResponse
                        {
                            SchemaVersion = 1,
                            Quota = quotaEx.Quota ?? _currentQuota,
                            ActiveInstallations = [.. quotaEx.ActiveInstallations]
                        });
                    }
                    else if (Services.Quota is not null)
                    {
                        ApplyQuotaSnapshot(await Services.Quota.GetQuotaAsync(token));
                    }

                    var blocking = FindQuotaBlockingGame(game.GameId);
                    // Without an identified blocking game, the first active installation is used,
                    // with a generic title and a maximum of at least 1. A MaxActive of 0 or null
                    // becomes 1.
                    var blockTuple = blocking is null
                        ? (
                            _activeQuotaInstallations.FirstOrDefault()?.GameId ?? string.Empty,
                            _activeQuotaInstallations.FirstOrDefault()?.Name ?? "Kurulu Oyun",
                            Math.Max(1, _currentQuota?.MaxActive ?? 1))
                        : blocking.Value;
                    _pendingQuotaSwap = new QuotaSwapPromptInfo(
                        blockTuple.Item1,
                        string.IsNullOrWhiteSpace(blockTuple.Item2) ? "Kurulu Oyun" : blockTuple.Item2,
                        game.GameId,
                        game.DisplayName,
                        blockTuple.Item3,
                        installAnyway);
                    HasError = false;
                    Status = "Aktif yama kurulum kotanız dolu (" + _pendingQuotaSwap.ActiveGameTitle + "). Devam etmek için mevcut yamayı kaldırıp bu yamayı kurabilirsiniz.";
                    RefreshTimedContent();
                    return;
                }
                // The failure report keeps the previous report's Steam build id and carries 25
                // masked log lines.
                LatestSupportDiagnostic = SupportDiagnosticReport.FromInstallFailure(game.GameId, game.PatchVersion, LatestSupportDiagnostic?.SteamBuildId, LauncherServices.Version, result, Services.Logger.GetMaskedTailLines(25));
                // Reason codes that map to an access status other than StatusUnknown or SessionExpired
                // are rethrown as access failures, so the operation is shown as denied rather than
                // as a generic install failure.
                var backendAccessStatus = AccountAccessResult.FromReasonCode(result.FailureReasonCode);
                if (backendAccessStatus is not AccountAccessStatus.StatusUnknown and not AccountAccessStatus.SessionExpired)
                    throw new AccountAccessException(backendAccessStatus, result.FailureReasonCode, null, game.GameId);
                Services.Logger.Warning("Kurulum teknik sonucu: " + JsonSerializer.Serialize(result));
                // For these three codes the installer's own message is shown when it is not blank;
                // other failures get a formatted message with stage, HTTP status, codes and
                // correlation id.
                var message = result.FailureReasonCode is "GAME_PROCESS_RUNNING" or "INSUFFICIENT_DISK_SPACE" or "CLEAN_BACKUP_SOURCE_MISSING" && !string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? result.ErrorMessage
                    : LauncherUserMessages.FormatOperationFailure(actionLabel, result.FailureStage, result.HttpStatus, result.FailureReasonCode, result.BackendReasonCode, result.DiagnosticCorrelationId, true);
                throw new LauncherUserException(result.FailureReasonCode ?? "INSTALL_FAILED", message) { Data = { ["EVVETEC.Reporting"] = true } };
            }
            // The folder is validated again, so the view reflects the newly written files.
            await ValidateFolderCoreAsync(folder, provider, token);
            if (Services.Quota is not null)
            {
                // The quota is synced in steps: the install sync, then a snapshot of verified
                // active games when they are known, then an authoritative fetch. The first
                // non-null of authoritative, reconciled and install snapshot is applied.
                var syncSnap = await Services.Quota.SyncInstallAsync(game.GameId, game.SelectedReleaseId, game.SelectedVariantKey ?? _selectedVariant?.VariantKey ?? "primary", game.PatchVersion, token);
                var verifiedIds = await CollectVerifiedActiveGameIdsAsync(token);
                var reconciledSnap = verifiedIds is not null
                    ? await Services.Quota.SyncSnapshotAsync(verifiedIds, token)
                    : null;
                var authoritative = await Services.Quota.GetQuotaAsync(token);
                ApplyQuotaSnapshot(authoritative ?? reconciledSnap ?? syncSnap);
            }
            Status = forceReinstall ? "Türkçe yama onarıldı; dosyalar ve kurulum kaydı doğrulandı." : "Türkçe yama kuruldu; dosyalar ve kurulum kaydı doğrulandı.";
            op.Finish(Status, true);
            RefreshTimedContent();
        }
        catch (OperationCanceledException)
        {
            op.Cancel("İşlem iptal edildi. Ayrıntılar için yerel günlükleri inceleyin.");
            RefreshTimedContent();
            throw;
        }
        catch (AccountAccessException accessFailure)
        {
            op.Deny(accessFailure.Status, AccessFailurePresentation.Message(accessFailure.Status, accessFailure.ReasonCode), game.ForumUrl);
            RefreshTimedContent();
            throw;
        }
        catch (LauncherUserException userFailure)
        {
            op.Finish(LauncherUserMessages.FromException(userFailure), false);
            RefreshTimedContent();
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is reported and replaced by an INSTALL_FAILED
            // LauncherUserException carrying the correlation id. The original exception is not
            // attached as its inner exception.
            var correlationId = Services.Reporting.Failure(ex, repairing ? "patch-repair" : updating ? "patch-update" : "patch-install", game, false);
            var message = LauncherUserMessages.FormatExceptionFailure(actionLabel, ex, "Authorize", correlationId, true);
            op.Finish(message, false);
            RefreshTimedContent();
            throw new LauncherUserException("INSTALL_FAILED", message) { Data = { ["EVVETEC.Reporting"] = true } };
        }
    }

    /// <summary>
    /// Needs an install record. The record and the detail game are captured first, so the whole
    /// removal uses them even if the fields change.
    /// </summary>
    public Task RemoveAsync(CancellationToken ct)
    => RunAsync(async token =>
{
    if (_installed is null) throw new InvalidOperationException("Kurulum kaydı bulunamadı.");
    var record = _installed;
    var targetGame = Detail;
    Status = "Yama kaldırılıyor; özgün dosyalar yedekten geri yükleniyor…";
    var acceptingProgress = true;
    // Progress<T> posts its callbacks asynchronously, so late messages could arrive after the
    // removal returns. The flag, cleared in the finally, keeps them from overwriting the final
    // Status.
    var progress = new Progress<string>(p => { if (acceptingProgress) Status = p; });
    try
    {
        try { await Task.Run(() => Services.RemoveAsync(record, progress, token, targetGame), token); }
        finally { acceptingProgress = false; _targetHashCache.InvalidateFolder(record.GameId, record.GamePath, "remove-or-rollback"); Services.VersionMonitoring.Invalidate(record.GameId, record.GamePath); }
        Services.Reporting.SetPatchState(record.GameId, record.InstalledPatchVersion, "REMOVED");
        Services.Reporting.Track(AnalyticsEventType.PatchRemoved, targetGame, AnalyticsResultKind.Success);
        // The folder is validated again with the recorded path and provider, not the current
        // Folder.
        await ValidateFolderCoreAsync(record.GamePath, record.StoreProvider, token);
        if (Services.Quota is not null)
        {
            // The same three-step quota reconciliation as after an install, starting from the
            // uninstall sync.
            var syncSnap = await Services.Quota.SyncUninstallAsync(record.GameId, token);
            var verifiedIds = await CollectVerifiedActiveGameIdsAsync(token);
            var reconciledSnap = verifiedIds is not null
                ? await Services.Quota.SyncSnapshotAsync(verifiedIds, token)
                : null;
            var authoritative = await Services.Quota.GetQuotaAsync(token);
            ApplyQuotaSnapshot(authoritative ?? reconciledSnap ?? syncSnap);
        }
        // A successful removal updates Status only; no entry is added to Operations.
        Status = "Yama kaldırıldı ve özgün dosyalar yedekten geri yüklendi.";
        RefreshTimedContent();
    }
    catch (LauncherUserException notSafe) when (notSafe.Code == "GAME_PROCESS_RUNNING")
    {
        // A running game is listed as a failed operation and rethrown unchanged, keeping its own
        // message.
        RecordFailedMaintenanceOperation(targetGame, notSafe.Message);
        throw;
    }
    catch (Exception ex) when (ex is not OperationCanceledException and not AccountAccessException)
    {
        // Cancellations and access failures pass through without a failed-operation entry.
        // Everything else gets native delivery diagnostics, is reported, and is wrapped as
        // PATCH_REMOVE_FAILED.
        NativeDeliveryDiagnostics.Attach(ex, "Uninstall");
        var correlationId = Services.Reporting.Failure(ex, "patch-remove", targetGame, false);
        var message = LauncherUserMessages.FormatExceptionFailure("Kaldırma", ex, "Uninstall", correlationId, true);
        RecordFailedMaintenanceOperation(targetGame, message);
        throw new LauncherUserException("PATCH_REMOVE_FAILED", message) { Data = { ["EVVETEC.Reporting"] = true } };
    }
}, ct);
}
