/*
 * Loads the game catalog for a signed-in account and turns it into the card list, announcements
 * and detail view that the UI binds to. LoadCatalogCoreAsync checks the session, any pending
 * update and the platform status. It then fetches the catalog alongside an access check, or builds
 * an offline one during global maintenance, and hands the result to ReconcileCatalogAsync. That
 * method probes each entry's local install in the background, merges announcements, syncs saved
 * game folders, reuses or replaces cards keyed by game id and refreshes the open detail.
 * ApplyFilter and Reconcile push the filtered, sorted cards into the observable Games collection
 * in place, and the remaining public methods open a detail and choose or validate its folder
 * through RunAsync.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using EVVETEC.Application.Updates;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Installation.Validation;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>LauncherViewModel type.</summary>
public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>LoadCatalogCoreAsync member.</summary>
    private async Task LoadCatalogCoreAsync(CancellationToken ct)
    {
        Services.RequireNativeCatalogConfiguration();
        // The session is prepared before IsAuthenticated is read; if it is still not authenticated
        // afterwards, the failure surfaces as BackendUnavailable rather than as a catalog error.
        await Services.PrepareProtectedSessionAsync(ct);
        if (!Services.Authentication.IsAuthenticated)
        {
            throw new AccountAccessException(AccountAccessStatus.BackendUnavailable);
        }

        // The cached version check is cleared and refreshed here, so the MandatoryUpdate and
        // Distribution gate just below reads current metadata instead of a stale result.
        if (Services.UsesNativeServices && !Services.NativeMutationsAllowed)
        {
            _versionCheck = null;
            await RefreshVersionMetadataAsync(ct);
        }

        // Any pending mandatory update stops the load before the stopwatch, phase or status
        // change, so the library is never shown while that update is outstanding.
        if (MandatoryUpdate || Distribution.Mandatory)
        {
            throw new CatalogLoadException("Devam etmek için gereken doğrulanmış güncelleme tamamlanmalıdır.");
        }

        // Timing runs from here to the end of the method and is reported as
        // LastCatalogReadyMilliseconds, so it excludes the session and update checks above.
        Stopwatch elapsed = Stopwatch.StartNew();
        Phase = ExperiencePhase.Authorizing;
        Status = "Hesap erişimi ve oyun kataloğu denetleniyor…";
        // The preflight status is applied before _isGlobalMaintenance is read on the next branch.
        if (Services.Catalog is NativeCatalogService native)
        {
            NativePlatformStatusSnapshot preflight = await native.GetPlatformStatusAsync(ct);
            ApplyPlatformStatus(preflight);
        }
        LauncherCatalog catalog;
        if (_isGlobalMaintenance)
        {
            // In global maintenance only Login access is required, with a forced refresh, and the
            // catalog is built offline instead of being fetched from the server.
            await Services.RequireAccessAsync(AccountAccessOperation.Login, ct, forceRefresh: true);
            Allowed = true;
            Phase = ExperiencePhase.LoadingCatalog;
            catalog = await BuildOfflineMaintenanceCatalogAsync(ct);
        }
        else
        {
            try
            {
                // The access check and the catalog fetch start together and are awaited as one, so
                // neither waits for the other.
                Task access = Services.RequireAccessAsync(AccountAccessOperation.Catalog, ct, forceRefresh: true);
                Task<LauncherCatalog> catalogTask = Services.Catalog.GetCatalogAsync(ct);
                try { await Task.WhenAll(access, catalogTask); }
                catch
                {
                    // WhenAll rethrows only one inner failure, so an access denial is rethrown
                    // explicitly; it is not masked by a catalog error, and the outer filter lets
                    // it propagate unchanged.
                    if (access.Exception?.InnerException is AccountAccessException denied) throw denied;
                    throw;
                }
                Allowed = true;
                Phase = ExperiencePhase.LoadingCatalog;
                // Allowed and the loading phase are set before the null check, so a null catalog
                // still fails as a CatalogLoadException after access was granted.
                catalog = await catalogTask ?? throw new CatalogLoadException("Katalog sunucudan alınamadı. Bağlantınızı denetleyip yeniden deneyin.");
                ValidateCatalog(catalog);
                // Status gathered during the catalog fetch, when the native service recorded one,
                // replaces the preflight snapshot applied earlier.
                if (Services.Catalog is NativeCatalogService cataloged && cataloged.LastPlatformStatus is { } status)
                {
                    ApplyPlatformStatus(status);
                }
            }
            catch (Exception exception) when (exception is not AccountAccessException and not OperationCanceledException)
            {
                // Any other failure, including a ValidateCatalog rejection, re-reads the platform
                // status; if maintenance is now reported, the load falls back to the offline
                // catalog instead of failing. An exception from this status call itself
                // propagates.
                if (Services.Catalog is NativeCatalogService cataloged)
                {
                    NativePlatformStatusSnapshot status = await cataloged.GetPlatformStatusAsync(ct);
                    ApplyPlatformStatus(status);
                }

                if (_isGlobalMaintenance)
                {
                    Allowed = true;
                    Phase = ExperiencePhase.LoadingCatalog;
                    catalog = await BuildOfflineMaintenanceCatalogAsync(ct);
                }
                else
                {
                    // CatalogLoadException passes through with its own message, while other
                    // exceptions are logged by type name only and wrapped with a generic retry
                    // message.
                    if (exception is CatalogLoadException) throw;
                    Services.Logger.Error($"Katalog yüklenemedi stage=load exception={exception.GetType().Name}; ayrıntılar katalog tanı kaydındadır.");
                    throw new CatalogLoadException("Sunucunun katalog yanıtı yüklenemedi. Yeniden deneyin.", exception);
                }
            }
        }

        // The current _sessionEpoch is captured here so reconciliation can discard its results if
        // the session changes while the background probing runs.
        await ReconcileCatalogAsync(catalog, ct, _sessionEpoch);
        Services.Reporting.Track(AnalyticsEventType.CatalogViewed);
        UpdateMonitoringTargets();
        Phase = ExperiencePhase.Ready;
        RefreshTimedContent();
        Raise(nameof(IsEmptySearchResult));
        LastCatalogReadyMilliseconds = elapsed.ElapsedMilliseconds;
        Services.Logger.Info($"Hesap ve katalogdan hazır kütüphaneye: {LastCatalogReadyMilliseconds} ms.");
        // The status is the maintenance message, an empty-catalog notice, or the count; for
        // example, 12 games yields "12 oyun sunucudan yüklendi. Kütüphaneniz güncel."
        Status = _isGlobalMaintenance ? GlobalMaintenanceMessage : catalog.Games.Count == 0 ? "Sunucu bu hesap için henüz oyun döndürmedi." : $"{catalog.Games.Count} oyun sunucudan yüklendi. Kütüphaneniz güncel.";
    }
    /// <summary>ReconcileCatalogAsync member.</summary>
    private async Task ReconcileCatalogAsync(LauncherCatalog catalog, CancellationToken ct, int epoch)
    {
        // Validating again here keeps a catalog with a null, unsafe or duplicated game id out of
        // the card dictionary keyed by GameId, whichever caller supplied it.
        ValidateCatalog(catalog);
        // Disk and store probing runs on a thread-pool task. Entries are changed in place and
        // returned in catalog order, and no view-model state is touched until the epoch check
        // below.
        List<GameCatalogEntry> staged = await Task.Run(async () =>
        {
            var entries = new List<GameCatalogEntry>();
            foreach (GameCatalogEntry entry in catalog.Games)
            {
                InstalledPatchRecord? installed = await Services.ReadInstallationAsync(entry.GameId, null, ct, entry.Slug);
                // With no install record, the state is kept as the server sent it when native
                // services are in use and no download is offered; otherwise it is Ready. With a
                // record, a matching version gives Installed and any other gives UpdateAvailable,
                // so installed 1.2 against catalog 1.3 gives UpdateAvailable.
                entry.ClientPatchState = installed is null ? Services.UsesNativeServices && !entry.DownloadAvailable ? entry.ClientPatchState : CatalogPatchState.Ready : installed.InstalledPatchVersion == entry.PatchVersion ? CatalogPatchState.Installed : CatalogPatchState.UpdateAvailable;
                entry.InstalledPatchVersion = installed?.InstalledPatchVersion;
                // Bootstrap stays shallow: only the cached install record, the
                // persisted game folder setting and known store lookups are probed.
                string? detectedLocalPath = null;
                // The first source whose folder exists and holds a game executable wins: the
                // install record's path, then the saved folder setting, then the store lookup
                // below.
                if (installed is not null && !string.IsNullOrWhiteSpace(installed.GamePath) && Directory.Exists(installed.GamePath) && GameFolderPatchInspector.HasAnyGameExecutable(installed.GamePath, null))
                {
                    detectedLocalPath = installed.GamePath;
                }
                else if (Services.Settings.Value.GameFolders.TryGetValue(entry.GameId, out string? savedPath) && !string.IsNullOrWhiteSpace(savedPath))
                {
                    if (Directory.Exists(savedPath) && GameFolderPatchInspector.HasAnyGameExecutable(savedPath, null))
                    {
                        detectedLocalPath = savedPath;
                    }
                    else
                    {
                        // A saved folder that is gone or has no executable gets its leftover
                        // artifacts cleaned; the setting itself is dropped later in the migration
                        // loop.
                        await GameFolderPatchInspector.CleanOrphanArtifactsWhenUninstalledAsync(Services.Backups, entry.GameId, savedPath, entry.Slug);
                    }
                }
                if (detectedLocalPath is null)
                {
                    // Only stores for which the entry carries an identifier are probed; Epic is
                    // included when either its catalog item id or its app name is present.
                    List<StoreDefinition> knownStores = [];
                    if (!string.IsNullOrWhiteSpace(entry.SteamAppId)) knownStores.Add(new StoreDefinition { Provider = StoreProvider.Steam, IsEnabled = true, SteamAppId = entry.SteamAppId });
                    if (!string.IsNullOrWhiteSpace(entry.EpicCatalogItemId) || !string.IsNullOrWhiteSpace(entry.EpicAppName)) knownStores.Add(new StoreDefinition { Provider = StoreProvider.Epic, IsEnabled = true, EpicCatalogItemId = entry.EpicCatalogItemId, EpicAppName = entry.EpicAppName });
                    if (!string.IsNullOrWhiteSpace(entry.GogProductId)) knownStores.Add(new StoreDefinition { Provider = StoreProvider.GOG, IsEnabled = true, GogProductId = entry.GogProductId });
                    if (knownStores.Count > 0)
                    {
                        try
                        {
                            GameDefinition shallow = new() { GameId = entry.GameId, Slug = entry.Slug, DisplayName = entry.DisplayName, StoreDefinitions = knownStores };
                            DetectionSessionResult session = await Services.Locators.DetectAllAsync(shallow, ct: ct);
                            // The first locator result whose install path exists on disk is used;
                            // any exception from the lookup is swallowed, leaving the entry
                            // treated as not installed locally.
                            StoreLocatorResult? foundShallow = session.AllResults.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.InstallPath) && Directory.Exists(r.InstallPath));
                            if (foundShallow is not null) detectedLocalPath = foundShallow.InstallPath;
                        }
                        catch { /* cheap store lookup only */ }
                    }
                }
                if (!string.IsNullOrWhiteSpace(detectedLocalPath))
                {
                    entry.IsLocallyInstalled = true;
                    entry.LocalInstallPath = detectedLocalPath;
                    // With no cached record, the install state is re-read from the detected
                    // folder; when that succeeds, it overrides the state set from the missing
                    // record above.
                    if (installed is null)
                    {
                        InstalledPatchRecord? fromDisk = await Services.ReadInstallationAsync(entry.GameId, detectedLocalPath, ct, entry.Slug);
                        if (fromDisk is not null)
                        {
                            entry.InstalledPatchVersion = fromDisk.InstalledPatchVersion;
                            entry.ClientPatchState = fromDisk.InstalledPatchVersion == entry.PatchVersion ? CatalogPatchState.Installed : CatalogPatchState.UpdateAvailable;
                        }
                    }
                }

                entries.Add(entry);
            }
            return entries;
        }, ct);
        // After the background work, a cancelled token throws, and a changed epoch or a signed-out
        // user discards the staged entries without touching any visible state.
        ct.ThrowIfCancellationRequested();
        if (epoch != _sessionEpoch || !SignedIn) return;
        List<NativeAnnouncementDefinition> announcements = [];
        // Catalog announcements come first, and platform announcements replace those with the same
        // Id (ordinal) or are appended. For example, catalog [a, b] with platform [b2, c], where
        // b2 has b's Id, yields [a, b2, c].
        if (catalog.Announcements is { Count: > 0 }) announcements.AddRange(catalog.Announcements);
        if (Services.Catalog is NativeCatalogService nativeAnnouncements && nativeAnnouncements.LastPlatformStatus?.Announcements is { Count: > 0 } platformAnnouncements)
        {
            foreach (NativeAnnouncementDefinition announcement in platformAnnouncements)
            {
                int existing = announcements.FindIndex(x => string.Equals(x.Id, announcement.Id, StringComparison.Ordinal));
                if (existing >= 0) announcements[existing] = announcement; else announcements.Add(announcement);
            }
        }
        _announcements = announcements;
        // A null sponsor list from the catalog becomes an empty list.
        _catalogSponsors = catalog.SponsorCampaigns?.ToList() ?? [];
        bool migrated = false;
        foreach (GameCatalogEntry entry in staged)
        {
            // An entry with no detected folder loses both its saved folder and its provider when
            // the saved folder is blank, missing or has no executable.
            if (string.IsNullOrWhiteSpace(entry.LocalInstallPath) && Services.Settings.Value.GameFolders.TryGetValue(entry.GameId, out string? staleFolder) && (string.IsNullOrWhiteSpace(staleFolder) || !Directory.Exists(staleFolder) || !GameFolderPatchInspector.HasAnyGameExecutable(staleFolder, null)))
            {
                Services.Settings.Value.GameFolders.Remove(entry.GameId);
                Services.Settings.Value.GameFolderProviders.Remove(entry.GameId);
                migrated = true;
                continue;
            }
            // A detected folder that is not yet saved is stored, and a provider is recorded only
            // for the store names STEAM, EPIC and GOG, compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(entry.LocalInstallPath) && !Services.Settings.Value.GameFolders.ContainsKey(entry.GameId))
            {
                Services.Settings.Value.GameFolders[entry.GameId] = entry.LocalInstallPath;
                if (entry.Store.Equals("STEAM", StringComparison.OrdinalIgnoreCase)) Services.Settings.Value.GameFolderProviders[entry.GameId] = StoreProvider.Steam;
                else if (entry.Store.Equals("EPIC", StringComparison.OrdinalIgnoreCase)) Services.Settings.Value.GameFolderProviders[entry.GameId] = StoreProvider.Epic;
                else if (entry.Store.Equals("GOG", StringComparison.OrdinalIgnoreCase)) Services.Settings.Value.GameFolderProviders[entry.GameId] = StoreProvider.GOG;
                migrated = true;
            }
        }

        // Settings are written once, and only when the loop above changed them.
        if (migrated) await Services.Settings.SaveAsync();
        // The set of incoming ids is used below to prune cards and cached details for games no
        // longer in the catalog and to decide whether the open detail is refreshed.
        HashSet<string> seen = staged.Select(e => e.GameId).ToHashSet(StringComparer.Ordinal);
        _all.Clear();
        foreach (var entry in staged)
        {
            // Existing cards keep their object identity for the UI. A changed entry clears that
            // game's cached detail and updates the card in place, while an unchanged entry keeps
            // both.
            if (_cards.TryGetValue(entry.GameId, out GameCard? card))
            {
                // Legacy connect responses keep the same game_id across
                // schema-compatible catalog refreshes. Metadata/store regressions
                // must reset the heavyweight detail cache and replace the card so
                // installation status and install actions cannot mix old detail
                // data with a new catalog entry on one login.
                if (JsonSerializer.Serialize(card.Entry) != JsonSerializer.Serialize(entry) || card.Entry.ClientPatchState != entry.ClientPatchState || card.Entry.InstalledPatchVersion != entry.InstalledPatchVersion || card.Entry.IsLocallyInstalled != entry.IsLocallyInstalled || card.Entry.LocalInstallPath != entry.LocalInstallPath)
                {
                    _detailCache.Remove(entry.GameId);
                    card.Update(entry);
                }
            }
            else
            {
                _cards[entry.GameId] = card = new GameCard(entry);
            }

            _all.Add(card);
        }

        // The keys are copied with ToArray first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (string removed in _cards.Keys.Where(k => !seen.Contains(k)).ToArray()) { _cards.Remove(removed); _detailCache.Remove(removed); }
        ApplyFilter();
        Raise(nameof(TotalCount));
        Raise(nameof(Featured));
        RaiseCatalogSummary();
        // Games marked Installed or UpdateAvailable are passed to the installation sync and quota
        // refresh, which is skipped during global maintenance.
        string[] staleSelections = staged.Where(e => e.ClientPatchState is CatalogPatchState.Installed or CatalogPatchState.UpdateAvailable).Select(e => e.GameId).ToArray();
        if (!_isGlobalMaintenance)
        {
            await SyncInstallationsAndRefreshQuotaAsync(staleSelections, ct);
        }
        RefreshTimedContent();
        // The open detail is refreshed only outside maintenance and only when its game is still in
        // the new catalog.
        if (!_isGlobalMaintenance && Detail is { } selected && seen.Contains(selected.GameId))
        {
            // The fresh definition is the release of the variant shown, not the primary one.
            string? variantRelease = staged.First(e => e.GameId == selected.GameId).Variants.FirstOrDefault(v => string.Equals(v.VariantKey, selected.SelectedVariantKey, StringComparison.OrdinalIgnoreCase))?.ReleaseId;
            // If the selected variant key matches no variant, the release id is null and the
            // definition is requested without a specific release.
            GameDefinition? fresh = await Services.Catalog.GetGameDefinitionForReleaseAsync(selected.GameId, variantRelease, ct);
            // The detail view is replaced only if the same game is still selected in the same
            // session and its metadata fingerprint actually changed, or its folder verdict was
            // given during a global maintenance that has since ended.
            if (fresh is not null && epoch == _sessionEpoch && Detail?.GameId == selected.GameId && (GameCompatibilityEngine.MetadataFingerprint(fresh) != GameCompatibilityEngine.MetadataFingerprint(selected) || Validation == GlobalMaintenanceMessage))
            {
                // The forum entitlement is kept from the fresh definition, else taken from the
                // current detail, else taken from the verified cache when its thread id matches
                // the fresh definition's thread id.
                fresh.ForumEntitlement ??= Detail?.ForumEntitlement is not null ? Detail.ForumEntitlement : (_verifiedForumByGame.TryGetValue(fresh.GameId, out ForumReplyEntitlementResult? verified) && verified.ForumThreadId == fresh.ForumThreadId ? verified : null);
                UpdateDetailAvailability(fresh);
                Detail = fresh;
                _detailCache.Store(fresh, DateTimeOffset.UtcNow);
                // The current folder is re-validated against the new definition only if it still
                // exists on disk.
                if (!string.IsNullOrWhiteSpace(Folder) && Directory.Exists(Folder)) await ValidateFolderCoreAsync(Folder, _provider, ct, null);
                RaiseDetailPresentation();
                RefreshTimedContent();
            }
        }
    }
    public static void ValidateCatalog(LauncherCatalog catalog)
    {
        // The catalog is rejected when the list is null or has a null entry, an unsafe id or a
        // duplicate id under ordinal comparison; for example, ids [a, a] give one distinct id
        // against a count of two.
        if (catalog.Games is null || catalog.Games.Any(e => e is null || !LauncherServices.IsSafeGameId(e.GameId)) || catalog.Games.Select(e => e.GameId).Distinct(StringComparer.Ordinal).Count() != catalog.Games.Count)
        {
            throw new CatalogLoadException("Katalogdaki oyun kimlikleri doğrulanamadı. Eksik liste gösterilmedi; yeniden deneyin.");
        }
    }
    private void ApplyFilter()
    {
        // The query is trimmed and matched case-insensitively against the title and tags.
        // "İndirilebilir" keeps downloadable games and any other Filter value except "Tümü" is
        // matched as a store name. For availability, "Kurulu" uses IsInstalled, "Yüklü" uses
        // IsLocallyInstalled and any other value except "Tümü" keeps downloadable games. Sorted
        // entries map back to their cards through _cards, which needs a card for every entry in
        // _all.
        GameCard[] desired = EVVETEC.Shared.Models.CatalogDiscoveryOrdering.Sort(_all.Where(c => string.IsNullOrWhiteSpace(Query) || (c.Title + " " + string.Join(" ", c.Entry.Tags)).Contains(Query.Trim(), StringComparison.CurrentCultureIgnoreCase)).Where(c => Filter == "Tümü" || (Filter == "İndirilebilir" ? c.Entry.DownloadAvailable : c.Store.Equals(Filter, StringComparison.OrdinalIgnoreCase))).Where(c => AvailabilityFilter == "Tümü" || (AvailabilityFilter == "Kurulu" ? c.IsInstalled : AvailabilityFilter == "Yüklü" ? c.IsLocallyInstalled : c.Entry.DownloadAvailable)).Select(c => c.Entry), Sort).Select(e => _cards[e.GameId]).ToArray();
        Reconcile(Games, desired);
        Raise(nameof(CountText));
        Raise(nameof(IsEmptySearchResult));
        Raise(nameof(EmptySearchQueryLabel));
        Raise(nameof(EmptySearchRequestUrl));
    }
    /// <summary>Preserves ObservableCollection item identity/order while inserting or removing.</summary>
    public static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
    {
        // Items not wanted are removed from the end, so earlier indices stay valid. For target [A,
        // B, C] and desired [C, A], B is removed to give [A, C], then C moves from index 1 to 0 to
        // give [C, A], and A already matches at index 1.
        var desiredSet = desired.ToHashSet();
        for (int i = target.Count - 1; i >= 0; i--) if (!desiredSet.Contains(target[i])) target.RemoveAt(i);
        for (int i = 0; i < desired.Count; i++)
        {
            if (i >= target.Count || !ReferenceEquals(target[i], desired[i]))
            {
                int old = target.IndexOf(desired[i]);
                if (old >= 0) target.Move(old, i); else target.Insert(i, desired[i]);
            }
        }
    }
    /// <summary>OpenDetailAsync member.</summary>
    public Task OpenDetailAsync(string gameId, CancellationToken ct) => RunAsync(async token =>
    {
        // A cached detail is shown directly, and the related-content preload is started without
        // being awaited.
        GameDefinition? cached = _detailCache.Get(gameId, DateTimeOffset.UtcNow);
        if (cached is not null)
        {
            await DisplayGameAsync(cached, ct, false, true);
            _ = PreloadDetailRelatedAsync(ct);
            return;
        }
        // During global maintenance the detail is built from the local install instead of the
        // catalog.
        await DisplayGameAsync((_isGlobalMaintenance ? await BuildLocalMaintenanceGameDefinitionAsync(gameId, ct)
            : await Services.Catalog.GetGameDefinitionAsync(gameId, ct)) ?? throw new InvalidOperationException("Katalogda bu oyun bulunamadı."), ct);
        // As with the cached path, the preload is not awaited, so its failures do not reach the
        // caller.
        _ = PreloadDetailRelatedAsync(ct);
    }, ct);
    /// <summary>ResolveDetailFolderAsync member.</summary>
    public Task ResolveDetailFolderAsync(CancellationToken ct)
    {
        // With no detail open, DetectAsync is called, which itself returns without doing anything.
        if (Detail is null) return DetectAsync(ct);
        // A saved folder that still exists comes first, with its saved provider, or Manual if
        // none was saved.
        if (Services.Settings.Value.GameFolders.TryGetValue(Detail.GameId, out string? configured) && !string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
        {
            return ValidateFolderAsync(configured, Services.Settings.Value.GameFolderProviders.GetValueOrDefault(Detail.GameId, StoreProvider.Manual), ct);
        }
        // When no saved folder is usable, the folder already chosen in the view is validated again
        // with its current provider before store detection is tried.
        if (!string.IsNullOrWhiteSpace(Folder) && Directory.Exists(Folder)) return ValidateFolderAsync(Folder, _provider, ct);
        return DetectAsync(ct);
    }
    /// <summary>DetectAsync member.</summary>
    public Task DetectAsync(CancellationToken ct) => RunAsync(async token =>
    {
        if (Detail is null) return;
        GameDefinition game = Detail;
        // Detection runs on the thread pool and candidates with an empty path are dropped. Exactly
        // one candidate is validated automatically, none sets the not-found verdict, and two or
        // more are left for the user to choose from.
        DetectionSessionResult result = await Task.Run(() => Services.Locators.DetectAllAsync(game, ct: token), token);
        Candidates.Clear(); foreach (var candidate in result.AllResults.Where(c => !string.IsNullOrWhiteSpace(c.InstallPath))) Candidates.Add(candidate);
        if (Candidates.Count == 1) await ValidateFolderCoreAsync(Candidates[0].InstallPath, Candidates[0].Provider, token, Candidates[0]);
        if (Candidates.Count == 0) { _compatibility = "Oyun otomatik bulunamadı"; RaiseDetailPresentation(); }
        Status = Candidates.Count switch { 0 => "Oyun otomatik bulunamadı. Klasörü kendiniz seçebilirsiniz.", 1 => "Oyun klasörü denetlendi.", _ => $"{Candidates.Count} oyun klasörü bulundu. Kullanılacak klasörü seçin." };
    }, ct);
    /// <summary>ValidateFolderAsync member.</summary>
    public Task ValidateFolderAsync(string folder, StoreProvider provider, CancellationToken ct) => RunAsync(async token =>
    {
        await ValidateFolderCoreAsync(folder, provider, token);
        Status = "Oyun klasörü denetlendi.";
    }, ct);
    /// <summary>ValidateCandidateAsync member.</summary>
    public Task ValidateCandidateAsync(StoreLocatorResult candidate, CancellationToken ct) => RunAsync(async token =>
    {
        // Only a candidate from the current detection list is accepted, so a selection left over
        // from an earlier detection is rejected.
        if (!Candidates.Contains(candidate) || string.IsNullOrWhiteSpace(candidate.InstallPath)) throw new InvalidDataException("Seçilen kurulum güncel algılama sonucuna ait değil.");
        await ValidateFolderCoreAsync(candidate.InstallPath, candidate.Provider, token, candidate);
        Status = "Oyun klasörü denetlendi.";
    }, ct);
}
