/*
 * Keeps the launcher's quota, maintenance and release-variant state in step with the quota service
 * and the local game folders. Quota snapshots from sync, refresh and uninstall calls all flow
 * through ApplyQuotaSnapshot, which updates the cached quota and active-installation list that
 * FindQuotaBlockingGame reads to decide whether an install must first free a slot.
 * SwapQuotaAndInstallAsync acts on that decision: it rolls back the blocking game's patch, resyncs
 * quota and then runs the normal install for the detail game. During global maintenance, catalog
 * entries and game definitions are built from already-loaded cards, local installation records and
 * configured game folders instead of the server. The variant methods pick and apply the release
 * variant shown in the detail view.
 */
using System.Text.Json;
using EVVETEC.Installation;
using EVVETEC.Installation.Validation;
using EVVETEC.Infrastructure;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Advances the maintenance retry countdown by one step and returns true only on the tick that
    /// reaches zero. Starting from 3, successive calls return false, false, true; later calls
    /// return false because the remaining count is no longer positive.
    /// </summary>
    public bool TickMaintenanceCountdown()
    {
        if (!_isGlobalMaintenance || _globalMaintenanceRetryRemaining <= 0)
        {
            return false;
        }

        _globalMaintenanceRetryRemaining--;
        Raise(nameof(GlobalMaintenanceRetryRemaining));
        Raise(nameof(GlobalMaintenanceCountdownText));
        return _globalMaintenanceRetryRemaining == 0;
    }

    /// <summary>
    /// A null snapshot is ignored. A snapshot without Quota or ActiveInstallations keeps the
    /// previously cached values instead of clearing them.
    /// </summary>
    public void ApplyQuotaSnapshot(PatchQuotaSnapshotResponse snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        if (snapshot.Quota is not null)
        {
            _currentQuota = snapshot.Quota;
            // An "owner" or "role" quota source turns test-proof submission on; no branch here
            // turns it back off.
            if (snapshot.Quota.Source == "owner" || snapshot.Quota.Source == "role")
            {
                _userCanSubmitTestProof = true;
            }
        }

        if (snapshot.ActiveInstallations is not null)
        {
            _activeQuotaInstallations = snapshot.ActiveInstallations;
        }

        // The forum-related properties are raised only when the bypass flag actually changes,
        // which avoids redundant change notifications on every refresh.
        if (_hasForumReplyBypass != snapshot.ForumReplyBypass)
        {
            _hasForumReplyBypass = snapshot.ForumReplyBypass;
            Raise(nameof(IsForumReplyBypassed));
            Raise(nameof(RequiresForumReply));
            Raise(nameof(CommunityParticipation));
            Raise(nameof(CommunityParticipationLabel));
        }

        RaiseQuotaProperties();
        Raise(nameof(CanSubmitTestProof));
    }

    /// <summary>
    /// Does nothing when no quota service is configured or the user is not signed in.
    /// </summary>
    public async Task SyncInstallationsAndRefreshQuotaAsync(IEnumerable<string>? snapshotInstalledIds, CancellationToken ct)
    {
        if (Services.Quota is null || !SignedIn)
        {
            return;
        }

        PatchQuotaSnapshotResponse? lastSynced = null;
        // Installed ids are pushed to the server only when a snapshot list is supplied; a null
        // list skips the sync and just refreshes.
        if (snapshotInstalledIds is not null)
        {
            lastSynced = await Services.Quota.SyncSnapshotAsync(snapshotInstalledIds, ct);
        }

        var fresh = await Services.Quota.GetQuotaAsync(ct);
        // The fresh quota is preferred, with the sync response as fallback. If both are null,
        // ApplyQuotaSnapshot's null guard makes this a no-op.
        ApplyQuotaSnapshot(fresh ?? lastSynced!);
    }

    /// <summary>
    /// Returns null when no cards are loaded, so callers can tell "nothing to check" apart from "no
    /// verified installs".
    /// </summary>
    private async Task<List<string>?> CollectVerifiedActiveGameIdsAsync(CancellationToken ct)
    {
        if (_all.Count == 0)
        {
            return null;
        }

        var activeIds = new List<string>();
        // Iterates over a copied array, so the loop runs over a snapshot of the card collection.
        foreach (var card in _all.ToArray())
        {
            ct.ThrowIfCancellationRequested();
            var folder = Services.Settings.Value.GameFolders.GetValueOrDefault(card.Id)
                         ?? card.Entry.LocalInstallPath;
            // Cards that are not marked installed and have no known folder are skipped. Installed
            // cards are always checked, even without a folder.
            if (!card.IsInstalled && string.IsNullOrWhiteSpace(folder))
            {
                continue;
            }

            var record = await Task.Run(() => Services.ReadInstallationAsync(card.Id, folder, ct, card.Entry.Slug), ct);
            // Only an installation record whose status is exactly "INSTALLED" counts toward the
            // active list.
            if (record?.Status == "INSTALLED")
            {
                activeIds.Add(card.Id);
            }
            else if (card.IsInstalled)
            {
                // Installation card state is stale; clear UI flag so the user can retry install.
                card.Entry.ClientPatchState = card.Entry.DownloadAvailable ? CatalogPatchState.Ready : CatalogPatchState.UnsupportedGame;
                card.Entry.InstalledPatchVersion = null;
                card.Update(card.Entry);
            }
        }

        return activeIds;
    }

    /// <summary>
    /// Returns null when the target can be installed without freeing a slot: the quota is unknown
    /// or unlimited, the target already holds a slot, or the active count is below the limit.
    /// </summary>
    public (string GameId, string GameName, int MaxActive)? FindQuotaBlockingGame(string targetGameId)
    {
        if (string.IsNullOrWhiteSpace(targetGameId) || _currentQuota is null || _currentQuota.IsUnlimited)
        {
            return null;
        }

        // A missing or zero MaxActive is treated as 1, so a limited quota always allows at least
        // one game.
        var maxActive = Math.Max(1, _currentQuota.MaxActive ?? 1);
        // A target that is already active on the server or installed locally does not need a new
        // slot, so it is never blocked.
        if (_activeQuotaInstallations.Any(x => string.Equals(x.GameId, targetGameId, StringComparison.OrdinalIgnoreCase))
            || _all.Any(c => c.IsInstalled && string.Equals(c.Id, targetGameId, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Takes the larger of the server's active count and the number of other locally installed
        // cards. With MaxActive 2, ActiveCount 1 and two other installed cards, the count is 2,
        // which is not below 2, so a blocker is searched.
        var installedCount = Math.Max(_currentQuota.ActiveCount, _all.Count(c => c.IsInstalled && !string.Equals(c.Id, targetGameId, StringComparison.OrdinalIgnoreCase)));
        if (installedCount < maxActive)
        {
            return null;
        }

        // Quota is at capacity; Pick the best installed blocker to offer in the modal (prefer server-enumerated active slug)
        var server = _activeQuotaInstallations.FirstOrDefault(x => !string.Equals(x.GameId, targetGameId, StringComparison.OrdinalIgnoreCase));
        if (server is not null)
        {
            // The server-supplied name wins, then the loaded card title, then a generic fallback
            // label.
            var name = !string.IsNullOrWhiteSpace(server.Name)
                ? server.Name
                : (_cards.TryGetValue(server.GameId, out var c) ? c.Title : "Kurulu Oyun");
            return (server.GameId, name, maxActive);
        }

        var card = _all.FirstOrDefault(c => c.IsInstalled && !string.Equals(c.Id, targetGameId, StringComparison.OrdinalIgnoreCase));
        // Falls back to a locally installed card when the server lists no other active game.
        // Returns null if none exists, even though the quota is full.
        return card is null ? null : (card.Id, card.Title, maxActive);
    }

    public Task SwapQuotaAndInstallAsync(QuotaSwapPromptInfo swap, CancellationToken ct) => RunAsync(async token =>
    {
        // The pending swap prompt is consumed up front, so it is not offered again even if the
        // swap later fails.
        _pendingQuotaSwap = null;
        Services.Quota?.ClearLastQuotaExceeded();

        // 1) Roll back the old game's Türkçe patch so it falls back to original files and stops consuming quota.
        if (!string.IsNullOrWhiteSpace(swap.ActiveGameId) && LauncherServices.IsSafeGameId(swap.ActiveGameId))
        {
            _cards.TryGetValue(swap.ActiveGameId, out var otherCard);
            var otherFolder = Services.Settings.Value.GameFolders.GetValueOrDefault(swap.ActiveGameId) ?? otherCard?.Entry.LocalInstallPath;
            var otherRecord = await Task.Run(() => Services.ReadInstallationAsync(swap.ActiveGameId, otherFolder, token, otherCard?.Entry.Slug), token);

            GameDefinition? otherDef = null;
            // With no installation record, the folder is inspected directly. For add-only patches
            // that appear applied, a record listing the add-only target files is synthesized so
            // the removal below can still run.
            if (otherRecord is null && !string.IsNullOrWhiteSpace(otherFolder) && Directory.Exists(otherFolder))
            {
                // A failed definition lookup is swallowed and leaves otherDef null, which skips
                // the add-only inspection.
                try { otherDef = await Services.Catalog.GetGameDefinitionAsync(swap.ActiveGameId, token); } catch { }
                if (otherDef is not null && GameFolderPatchInspector.IsAddOnlyPatch(otherDef))
                {
                    var evaluation = await Task.Run(() => GameFolderPatchInspector.EvaluateGameFolder(otherDef, otherFolder, null, null, _targetHashCache, token), token);
                    var addOnlyTargets = GameFolderPatchInspector.GetAddOnlyTargetRelativePaths(otherDef);
                    if ((evaluation.Presence is GameFolderPatchPresence.FullyPatched or GameFolderPatchPresence.NoExpectedOriginalTargetsButModifiedAddOnlyTargets)
                        && addOnlyTargets.Count > 0)
                    {
                        // The synthesized record marks the status as installed and uses a fixed
                        // BackupId value instead of a real backup identifier.
                        otherRecord = new InstalledPatchRecord
                        {
                            GameId = swap.ActiveGameId,
                            GamePath = otherFolder,
                            StoreProvider = Services.Settings.Value.GameFolderProviders.GetValueOrDefault(swap.ActiveGameId, StoreProvider.Manual),
                            InstalledPatchVersion = evaluation.MatchedPatchVersion ?? otherDef.PatchVersion,
                            InstalledAt = DateTimeOffset.UtcNow,
                            BackupId = "__evvetec_add_only_direct_remove__",
                            Files = addOnlyTargets,
                            InstallStrategy = otherDef.InstallDefinition.Strategy,
                            Status = "INSTALLED",
                        };
                    }
                }
            }

            // Removal runs only when the record reports an original backup. Otherwise the patch is
            // left in place and only the quota is resynced.
            if (otherRecord is not null && otherRecord.HasOriginalBackup)
            {
                Status = $"{swap.ActiveGameTitle} Türkçe yaması kaldırılıyor ve özgün yedeği geri yükleniyor…";
                if (otherDef is null)
                {
                    // The definition is fetched lazily, only when the inspection branch above did
                    // not already load it.
                    try { otherDef = await Services.Catalog.GetGameDefinitionAsync(swap.ActiveGameId, token); } catch { }
                }
                // Progress reports still queued after RemoveAsync returns must not overwrite the status.
                bool acceptingProgress = true;
                var removeProgress = new Progress<string>(((string p) =>
                { if (acceptingProgress) Status = p; }));
                try
                {
                    // RemoveAsync runs on a worker thread; progress reaches Status through the
                    // Progress instance created above.
                    await Task.Run(() => Services.RemoveAsync(otherRecord, removeProgress, token, otherDef), token);
                }
                finally
                {
                    // The finally block stops progress updates and invalidates the hash cache and
                    // version monitor for that folder even if removal throws. That keeps stale
                    // hashes of partly restored files from being reused.
                    acceptingProgress = false;
                    _targetHashCache.InvalidateFolder(otherRecord.GameId, otherRecord.GamePath, "quota-swap-remove");
                    Services.VersionMonitoring.Invalidate(otherRecord.GameId, otherRecord.GamePath);
                }
                // Reporting happens only after RemoveAsync completes; an exception propagates past
                // these lines and skips the install step below.
                Services.Reporting.SetPatchState(otherRecord.GameId, otherRecord.InstalledPatchVersion, "REMOVED");
                Services.Reporting.Track(AnalyticsEventType.PatchRemoved, otherDef, AnalyticsResultKind.Success);
                
                // Update the dashboard card for the rolled-back game (clear installed flag and unlock Install button)
                if (otherCard is not null)
                {
                    // The card drops back to Ready or UnsupportedGame depending on download
                    // availability, so its Install button is usable again.
                    otherCard.Entry.ClientPatchState = otherCard.Entry.DownloadAvailable ? CatalogPatchState.Ready : CatalogPatchState.UnsupportedGame;
                    otherCard.Entry.InstalledPatchVersion = null;
                    otherCard.Update(otherCard.Entry);
                    RaiseCatalogSummary();
                    ApplyFilter();
                }
            }

            if (Services.Quota is not null)
            {
                // The uninstall sync runs even when nothing was removed locally, so the server
                // frees the slot either way.
                var uninstallSnap = await Services.Quota.SyncUninstallAsync(swap.ActiveGameId, token);
                var fresh = await Services.Quota.GetQuotaAsync(token);
                // As with the refresh path, the fresh quota is preferred and a null from both
                // calls is ignored.
                ApplyQuotaSnapshot(fresh ?? uninstallSnap!);
            }
        }

        // 2) Install the new game using the same path as a normal install request
        if (Detail is not null && string.Equals(Detail.GameId, swap.TargetGameId, StringComparison.OrdinalIgnoreCase))
        {
            // Installs only when the detail view still shows the swap target, so a swap prompt for
            // a game the user navigated away from installs nothing.
            await InstallCoreAsync(token, installAnyway: swap.InstallAnyway);
        }
    }, ct);

    private async Task<LauncherCatalog> BuildOfflineMaintenanceCatalogAsync(CancellationToken ct)
    {
        // When cards are already loaded, their entries, announcements and sponsors are reused
        // unchanged under a preserved-version label.
        if (_all.Count > 0)
        {
            return new LauncherCatalog
            {
                Version = "maintenance-preserved",
                GeneratedAt = DateTimeOffset.UtcNow,
                Announcements = [.. _announcements],
                SponsorCampaigns = [.. _catalogSponsors],
                Games = [.. _all.Select(static c => c.Entry)],
            };
        }

        var records = await Services.ListLocalActiveInstallationsAsync(ct);
        var games = new List<GameCatalogEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Without loaded cards, entries are built from local installation records first and then
        // from configured folders. The case-insensitive set keeps one entry per game id, and the
        // record-based entry wins when both exist.
        foreach (var record in records)
        {
            if (!seen.Add(record.GameId)) continue;
            // The folder name becomes the display title; the trailing separator is trimmed first
            // so a path ending in a separator still yields the last folder name rather than an
            // empty string.
            var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(record.GamePath));
            games.Add(new GameCatalogEntry
            {
                GameId = record.GameId,
                Slug = record.GameId,
                DisplayName = string.IsNullOrWhiteSpace(title) ? "Kurulu Oyun" : title,
                PatchVersion = record.InstalledPatchVersion,
                InstalledPatchVersion = record.InstalledPatchVersion,
                IsLocallyInstalled = true,
                LocalInstallPath = record.GamePath,
                DownloadAvailable = false,
                AvailabilityStatus = "MAINTENANCE",
                AvailabilityLabel = GlobalMaintenanceTitle,
                AvailabilityReason = GlobalMaintenanceMessage,
                ClientPatchState = CatalogPatchState.Installed,
                Store = record.StoreProvider.ToString().ToUpperInvariant(),
            });
        }

        foreach (var folder in Services.Settings.Value.GameFolders)
        {
            var gameId = folder.Key;
            var path = folder.Value;
            // Configured folders are included only if the path exists and the id passes the safety
            // check.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) || !LauncherServices.IsSafeGameId(gameId)) continue;
            if (!seen.Add(gameId)) continue;
            var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            games.Add(new GameCatalogEntry
            {
                GameId = gameId,
                Slug = gameId,
                DisplayName = string.IsNullOrWhiteSpace(title) ? "Kayıtlı Oyun" : title,
                PatchVersion = "1.0.0",
                IsLocallyInstalled = true,
                LocalInstallPath = path,
                DownloadAvailable = false,
                AvailabilityStatus = "MAINTENANCE",
                AvailabilityLabel = GlobalMaintenanceTitle,
                AvailabilityReason = GlobalMaintenanceMessage,
                ClientPatchState = CatalogPatchState.UnsupportedGame,
                Store = Services.Settings.Value.GameFolderProviders.GetValueOrDefault(gameId, StoreProvider.Manual).ToString().ToUpperInvariant(),
            });
        }

        // This locally built catalog carries announcements but no sponsor campaigns.
        return new LauncherCatalog
        {
            Version = "maintenance-local",
            GeneratedAt = DateTimeOffset.UtcNow,
            Announcements = [.. _announcements],
            Games = games
        };
    }

    /// <summary>
    /// Builds a maintenance-mode definition from the loaded card and the local installation record.
    /// It returns null only when neither exists.
    /// </summary>
    private async Task<GameDefinition?> BuildLocalMaintenanceGameDefinitionAsync(string gameId, CancellationToken ct)
    {
        _cards.TryGetValue(gameId, out var card);
        var folder = Services.Settings.Value.GameFolders.GetValueOrDefault(gameId) ?? card?.Entry.LocalInstallPath;
        var record = await Services.ReadInstallationAsync(gameId, folder, ct, card?.Entry.Slug);
        if (card is null && record is null) return null;
        // The record's game path takes precedence over the configured or card folder.
        var path = record?.GamePath ?? folder;
        string? executable = null;
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
        {
            // Picks the first top-level executable enumerated, skipping names that start with the
            // crash-handler or uninstaller prefixes. The result stays null when the folder holds
            // no other .exe.
            var exe = Directory.EnumerateFiles(path, "*.exe", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(p => !Path.GetFileName(p).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase)
                    && !Path.GetFileName(p).StartsWith("unins", StringComparison.OrdinalIgnoreCase));
            executable = exe is null ? null : Path.GetFileName(exe);
        }

        var provider = record?.StoreProvider ?? Services.Settings.Value.GameFolderProviders.GetValueOrDefault(gameId, StoreProvider.Manual);

        return new GameDefinition
        {
            GameId = gameId,
            Slug = card?.Entry.Slug ?? gameId,
            DisplayName = card?.Title ?? (path is null ? "Kurulu Oyun" : Path.GetFileName(Path.TrimEndingDirectorySeparator(path))),
            Description = card?.Description is { Length: > 0 } description ? description : GlobalMaintenanceMessage,
            PatchVersion = record?.InstalledPatchVersion ?? card?.PatchVersion ?? "1.0.0",
            DownloadAvailable = false,
            AvailabilityStatus = "MAINTENANCE",
            AvailabilityLabel = GlobalMaintenanceTitle,
            AvailabilityReason = GlobalMaintenanceMessage,
            CoverImageUrl = card?.Entry.CoverImageUrl,
            CoverImageSha256 = card?.Entry.CoverImageSha256,
            CatalogCoverUrl = card?.Entry.CatalogCoverUrl,
            CatalogCoverSha256 = card?.Entry.CatalogCoverSha256,
            StoreDefinitions =
            [
                new StoreDefinition { Provider = provider, IsEnabled = true, SteamAppId = card?.Entry.SteamAppId, ExpectedExecutable = executable },
                new StoreDefinition { Provider = StoreProvider.Manual, IsEnabled = true, ExpectedExecutable = executable }
            ]
        };
    }

    /// <summary>
    /// Mirrors the definition's variants into the Variants collection and chooses the selected one.
    /// </summary>
    private void SyncDetailVariants(GameDefinition game)
    {
        Reconcile(Variants, game.Variants);
        // Selection precedence is the stored variant key, then the stored release id, then the
        // primary variant, then the first variant. The result is null only when the list is empty.
        _selectedVariant = game.Variants.FirstOrDefault(v => string.Equals(v.VariantKey, game.SelectedVariantKey, StringComparison.OrdinalIgnoreCase))
            ?? game.Variants.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v.ReleaseId) && string.Equals(v.ReleaseId, game.SelectedReleaseId, StringComparison.OrdinalIgnoreCase))
            ?? game.Variants.FirstOrDefault(v => v.IsPrimary)
            ?? game.Variants.FirstOrDefault();
        if (_selectedVariant is not null)
        {
            // Writes the chosen key and release id back into the definition so later reads of
            // SelectedVariantKey agree with _selectedVariant.
            game.SelectedVariantKey = _selectedVariant.VariantKey;
            if (!string.IsNullOrWhiteSpace(_selectedVariant.ReleaseId))
            {
                game.SelectedReleaseId = _selectedVariant.ReleaseId;
            }
        }

        Raise(nameof(HasMultipleVariants));
        Raise(nameof(SelectedVariant));
    }

    public Task SelectVariantAsync(GameReleaseVariantDefinition variant, CancellationToken ct) => RunAsync(async token =>
    {
        if (Detail is null || variant is null)
        {
            return;
        }

        // Records an explicit user choice before any await, so the flag is already set if the
        // release fetch below fails.
        _userExplicitlySelectedVariant = true;
        _selectedVariant = variant;
        Detail.SelectedVariantKey = variant.VariantKey;
        if (!string.IsNullOrWhiteSpace(variant.ReleaseId))
        {
            Detail.SelectedReleaseId = variant.ReleaseId;
        }

        // Outside maintenance, a variant with a release id loads its own release definition.
        // During maintenance, or without a release id, only the patch version on the current
        // detail is changed.
        if (!_isGlobalMaintenance && !string.IsNullOrWhiteSpace(variant.ReleaseId))
        {
            var release = await Services.Catalog.GetGameDefinitionForReleaseAsync(Detail.GameId, variant.ReleaseId, token);
            if (release is not null)
            {
                // The release keeps the previous forum entitlement when it carries none, and it is
                // cached with the chosen variant already recorded.
                release.ForumEntitlement ??= Detail.ForumEntitlement;
                release.SelectedVariantKey = variant.VariantKey;
                release.SelectedReleaseId = variant.ReleaseId;
                Detail = release;
                UpdateDetailAvailability(release, null);
                _detailCache.Store(release, DateTimeOffset.UtcNow);
            }
        }
        else if (!string.IsNullOrWhiteSpace(variant.PatchVersion))
        {
            Detail.PatchVersion = variant.PatchVersion;
        }

        // Runs on whichever definition is now Detail, so the Variants list and selection match the
        // fetched release.
        SyncDetailVariants(Detail);

        // The selected folder is revalidated when it exists, so the validation result reflects the
        // newly selected definition.
        if (!string.IsNullOrWhiteSpace(Folder) && Directory.Exists(Folder))
        {
            await ValidateFolderCoreAsync(Folder, _provider, token);
        }

        RaiseDetailPresentation();
        RaiseInstallation();
        Status = $"Yama sürümü seçildi: {variant.DisplayLabel}";
    }, ct);
}
