/*
 * Handles what happens when a session ends, and keeps the launcher's timed content current:
 * announcements, sponsor slots, patch-update alerts and the notification list. It also covers
 * sponsor analytics, feedback submission, user capabilities and platform status. Session-ending
 * signals from HTTP responses or the native auth service go through
 * TriggerExternalSessionTermination, which moves the work onto the captured UI context.
 * ExecuteExternalSessionTermination then wipes per-account state with ClearWorkspace, and after a
 * ban it queues patch removal behind the shared mutation gate. RefreshTimedContent is the central
 * recompute. Operation changes, dismiss and mark-seen calls, and platform-status merges all call
 * it, and it reads the dismissed and seen id lists kept in settings. The Raise* helpers group
 * property-change notifications so bindings re-read the values they derive.
 */
using System.Diagnostics; using System.Collections.Specialized; using EVVETEC.Shared; using EVVETEC.Shared.Interfaces; using EVVETEC.Shared.Models; using EVVETEC.Installation;
namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Puts every per-account field and collection back to its signed-out default, then raises
    /// change notifications. The fields are reset before the notifications fire so getters already
    /// read the cleared values. The sponsor impression set is not touched here, so impressions
    /// already tracked stay deduplicated across sessions.
    /// </summary>
    private void ClearWorkspace()
    {
        Allowed = false;
        CanInstall = false;
        _detailCache.Clear();
        _verifiedForumByGame.Clear();
        _announcements = new List<NativeAnnouncementDefinition>();
        _catalogSponsors = new List<SponsorCampaignDefinition>();
        _topAnnouncement = null;
        _catalogSponsor = null;
        _homeHeroSponsor = null;
        _detailSponsor = null;
        _unreadNotificationCount = 0;
        _currentQuota = null;
        _activeQuotaInstallations = new List<ActivePatchInstallationItem>();
        _pendingQuotaSwap = null;
        _hasForumReplyBypass = false;
        _userCanSubmitTestProof = false;
        _isGlobalMaintenance = false;
        _globalMaintenanceTitle = string.Empty;
        _globalMaintenanceMessage = string.Empty;
        _globalMaintenanceRetryRemaining = 0;
        _selectedVariant = null;
        _userExplicitlySelectedVariant = false;
        Variants.Clear();
        Games.Clear();
        Operations.Clear();
        Notifications.Clear();
        PatchUpdateGames.Clear();
        _cards.Clear();
        _all.Clear();
        Detail = null;
        Candidates.Clear();
        Folder = "";
        _installed = null;
        _installedOutputsVerified = false;
        _detectedPatch = null;
        _folderValidationSupported = false;
        LatestSupportDiagnostic = null;
        _patchRepairRequired = false;
        _validatedExecutable = null;
        // The grouped raise helpers run after all fields are cleared; raising earlier would let
        // bindings read half-reset state.
        RaiseInstallation();
        RaiseCatalogSummary();
        RaiseQuotaProperties();
        RaiseGlobalMaintenance();
        Raise(nameof(CountText));
        Raise(nameof(TopAnnouncement));
        Raise(nameof(HasTopAnnouncement));
        Raise(nameof(TopAnnouncementBadgeText));
        Raise(nameof(TopAnnouncementTitle));
        Raise(nameof(TopAnnouncementMessage));
        Raise(nameof(IsTopAnnouncementMarquee));
        Raise(nameof(IsTopAnnouncementStatic));
        Raise(nameof(TopAnnouncementScrollSpeed));
        Raise(nameof(TopAnnouncementMarqueeText));
        Raise(nameof(TopAnnouncementActionLabel));
        Raise(nameof(HasTopAnnouncementAction));
        Raise(nameof(HomeHeroSponsor));
        Raise(nameof(HasHomeHeroSponsor));
        Raise(nameof(CatalogSponsor));
        Raise(nameof(HasCatalogSponsor));
        Raise(nameof(DetailSponsor));
        Raise(nameof(HasDetailSponsor));
        Raise(nameof(UnreadNotificationCount));
        Raise(nameof(HasUnreadNotifications));
        Raise(nameof(UnreadNotificationBadgeText));
        Raise(nameof(HasPatchUpdatesAlert));
        Raise(nameof(PatchUpdatesAlertTitle));
        Raise(nameof(PatchUpdatesAlertSubtitle));
        // Query and both filters go back to their defaults, and Query and Filter are raised after
        // the reset, so search boxes and filter pickers show the cleared values.
        _query = string.Empty;
        _filter = "Tümü";
        _availabilityFilter = "Tümü";
        Raise(nameof(Query));
        Raise(nameof(Filter));
        Raise(nameof(TotalCount));
        Raise(nameof(Featured));
        Raise(nameof(IsEmptySearchResult));
    }

    /// <summary>
    /// Notifies every install-panel property whose value is derived from install fields.
    /// ClearWorkspace and ApplyPlatformStatus call it after they change those inputs.
    /// </summary>
    private void RaiseInstallation()
    {
        Raise(nameof(PatchIsCurrent));
        Raise(nameof(HasCompatibilityWarning));
        Raise(nameof(CanOpenFolder));
        Raise(nameof(CanLaunch));
        Raise(nameof(CanLaunchSteamUri));
        Raise(nameof(CanVerify));
        Raise(nameof(CanInstall));
        Raise(nameof(CanRemove));
        Raise(nameof(CanRemoveAction));
        Raise(nameof(HasInstalledRecord));
        Raise(nameof(IsSteamDriftDetected));
        Raise(nameof(ShowUninstallPrimaryButton));
        Raise(nameof(ShowUninstallButton));
        Raise(nameof(ShowPostInstallActions));
        Raise(nameof(ShowPrimaryInstallButton));
        Raise(nameof(CanRepairPatch));
        Raise(nameof(PrimaryButtonReinstalls));
        Raise(nameof(CanPrimaryAction));
        Raise(nameof(PrimaryActionButtonLabel));
        Raise(nameof(CanPatchAction));
        Raise(nameof(PatchActionRemoves));
        Raise(nameof(InstallLabel));
        Raise(nameof(InstalledText));
    }

    /// <summary>
    /// The Operations collection can change off the UI thread. If a UI context was captured and
    /// this is not it, the refresh is posted there, because RefreshTimedContent changes bound
    /// collections. With no captured context it runs inline.
    /// </summary>
    private void OnOperationsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_uiContext != null && SynchronizationContext.Current != _uiContext)
            _uiContext.Post(_ => RefreshTimedContent(), null);
        else
            RefreshTimedContent();
    }

    private void OnHttpSessionTerminationObserved(int statusCode, bool isBanned, string reasonCode)
    {
        // A ban is recognised either from the flag or from the reason code, compared
        // case-insensitively.
        bool banned = isBanned || string.Equals(reasonCode, "ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase);
        // When authentication is the native service, non-ban terminations seen over HTTP are
        // ignored here; only bans go on to termination.
        if (!banned && Services.Authentication is EVVETEC.Infrastructure.Auth.NativeAuthenticationService)
            return;

        // A ban is always reported with the canonical code, and a null reason falls back to
        // SESSION_INVALID, so the later ban comparisons see a stable value.
        string normalizedCode = banned
            ? "ACCOUNT_BANNED"
            : reasonCode ?? "SESSION_INVALID";
        TriggerExternalSessionTermination(normalizedCode, message: null);
    }

    /// <summary>
    /// Maps the native service's invalidation onto the same two reason codes. Its message, if any,
    /// overrides the default status text.
    /// </summary>
    private void OnNativeAuthSessionInvalidated(bool isBanned, string? message)
    {
        TriggerExternalSessionTermination(
            isBanned ? "ACCOUNT_BANNED" : "SESSION_INVALID",
            message);
    }

    private void TriggerExternalSessionTermination(string reasonCode, string? message)
    {
        // Termination changes bound properties and collections, so calls made from other threads
        // are posted to the UI context and return right away.
        if (_uiContext != null && SynchronizationContext.Current != _uiContext)
        {
            _uiContext.Post(_ => ExecuteExternalSessionTermination(reasonCode, message), null);
            return;
        }
        ExecuteExternalSessionTermination(reasonCode, message);
    }

    private void ExecuteExternalSessionTermination(string reasonCode, string? message)
    {
        // If the user is already signed out there is nothing to tear down, so repeated signals do
        // not clear the workspace twice or raise the event again.
        if (!SignedIn && Phase == ExperiencePhase.SignedOut)
            return;
        // Guards against re-entry. If termination is already running, for example when a handler
        // fired during the reset raises another signal, the nested call returns. The flag is reset
        // in finally so a later session can still be terminated.
        if (System.Threading.Interlocked.Exchange(ref _externalTerminationHandling, 1) == 1)
            return;

        try
        {
            _sessionEpoch++;
            _operation?.Cancel();
            Services.Reporting.DeactivateAsync();
            // Logout runs on the thread pool without being awaited and any exception is swallowed,
            // so the UI reset never waits on the network or fails because of it.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try { await Services.Authentication.LogoutAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            });
            // The workspace is cleared before SignedIn and Phase change, so anything reacting to
            // the sign-out already sees empty per-account state.
            ClearWorkspace();
            SignedIn = false;
            Username = "Misafir";
            AvatarUrl = null;
            Phase = ExperiencePhase.SignedOut;
            bool banned = string.Equals(reasonCode, "ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase);
            // A ban is shown as an error, while an ordinary expiry sets SessionEndedNotice
            // instead; the two are never both true.
            HasError = banned;
            SessionEndedNotice = !banned;
            // The status text comes from the caller's message if it has one, otherwise from the
            // ban text, otherwise from the generic session-expired line.
            Status = !string.IsNullOrWhiteSpace(message)
                ? message
                : string.Equals(reasonCode, "ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase)
                    ? AccessFailurePresentation.Message(AccountAccessStatus.AccountBanned)
                    : "Oturumunuz sona erdi. Devam etmek için yeniden giriş yapın.";
            // Subscribers receive the final status text chosen above.
            SessionTerminatedExternally?.Invoke(Status);
            // A ban the server reports here rolls the installed patches back as a denied access
            // check does, once the cancelled operation has released the mutation gate.
            if (banned) _ = RemovePatchesAfterBanAsync();
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _externalTerminationHandling, 0);
        }
    }

    /// <summary>
    /// Waits for the shared mutation gate so the patch rollback never overlaps an install or
    /// removal still winding down. It passes CancellationToken.None so the sign-out cancellation
    /// does not abort it, and the gate is released even if the removal throws.
    /// </summary>
    private async Task RemovePatchesAfterBanAsync()
    {
        await Services.MutationGate.WaitAsync();
        try { await RemovePatchesAfterAccountRestrictionAsync(CancellationToken.None); }
        finally { Services.MutationGate.Release(); }
    }

    /// <summary>
    /// Recomputes every time-dependent view from the current UTC time. Each section compares the
    /// new selection with the cached one and raises notifications only when they differ, so calling
    /// this repeatedly is cheap for bindings.
    /// </summary>
    public void RefreshTimedContent()
    {
        var now = DateTimeOffset.UtcNow;
        // A null id list in settings counts as empty, so nothing is dismissed or seen.
        var dismissed = Services.Settings.Value.DismissedAnnouncementIds ?? new List<string>();
        var seenNotifs = Services.Settings.Value.SeenNotificationIds ?? new List<string>();

        // 1. Native Announcements
        var activeAnns = _announcements
            .Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Id) && a.IsActiveAt(now))
            .ToList();

        // The top banner is the first active, undismissed announcement in _announcements order.
        var topAnn = activeAnns.FirstOrDefault(a => !dismissed.Contains(a.Id, StringComparer.Ordinal));
        // Five fields are compared, not just Id, so an announcement edited under the same id still
        // refreshes the banner.
        if (!string.Equals(_topAnnouncement?.Id, topAnn?.Id, StringComparison.Ordinal) ||
            !string.Equals(_topAnnouncement?.Title, topAnn?.Title, StringComparison.Ordinal) ||
            !string.Equals(_topAnnouncement?.Message, topAnn?.Message, StringComparison.Ordinal) ||
            !string.Equals(_topAnnouncement?.DisplayMode, topAnn?.DisplayMode, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(_topAnnouncement?.ScrollSpeed, topAnn?.ScrollSpeed, StringComparison.OrdinalIgnoreCase))
        {
            _topAnnouncement = topAnn;
            Raise(nameof(TopAnnouncement));
            Raise(nameof(HasTopAnnouncement));
            Raise(nameof(TopAnnouncementBadgeText));
            Raise(nameof(TopAnnouncementTitle));
            Raise(nameof(TopAnnouncementMessage));
            Raise(nameof(IsTopAnnouncementMarquee));
            Raise(nameof(IsTopAnnouncementStatic));
            Raise(nameof(TopAnnouncementScrollSpeed));
            Raise(nameof(TopAnnouncementMarqueeText));
            Raise(nameof(TopAnnouncementActionLabel));
            Raise(nameof(HasTopAnnouncementAction));
        }

        // 2. Native Sponsors
        var homeSponsor = _catalogSponsors
            .Where(s => s is not null && s.Placement == SponsorPlacement.HomeHeroSecondary && s.IsActiveAt(now))
            .OrderByDescending(s => s.Priority)
            .FirstOrDefault();
        // The highest-priority active HomeHeroSecondary campaign wins. Only the Id is compared, so
        // edits to the same campaign do not re-raise. An impression is tracked only while Phase is
        // Ready.
        if (!string.Equals(_homeHeroSponsor?.Id, homeSponsor?.Id, StringComparison.Ordinal))
        {
            _homeHeroSponsor = homeSponsor;
            Raise(nameof(HomeHeroSponsor));
            Raise(nameof(HasHomeHeroSponsor));
            Raise(nameof(HomeHeroSponsorName));
            Raise(nameof(HomeHeroSponsorTitle));
            Raise(nameof(HomeHeroSponsorShortText));
            Raise(nameof(HomeHeroSponsorCtaLabel));
            if (homeSponsor is not null && Phase == ExperiencePhase.Ready)
                TrackSponsorImpression(homeSponsor);
        }

        // The catalog banner uses the same rules as the home slot, with the CatalogBanner
        // placement.
        var catalogSponsor = _catalogSponsors
            .Where(s => s is not null && s.Placement == SponsorPlacement.CatalogBanner && s.IsActiveAt(now))
            .OrderByDescending(s => s.Priority)
            .FirstOrDefault();
        if (!string.Equals(_catalogSponsor?.Id, catalogSponsor?.Id, StringComparison.Ordinal))
        {
            _catalogSponsor = catalogSponsor;
            Raise(nameof(CatalogSponsor));
            Raise(nameof(HasCatalogSponsor));
            Raise(nameof(CatalogSponsorName));
            Raise(nameof(CatalogSponsorTitle));
            Raise(nameof(CatalogSponsorShortText));
            Raise(nameof(CatalogSponsorCtaLabel));
            if (catalogSponsor is not null && Phase == ExperiencePhase.Ready)
                TrackSponsorImpression(catalogSponsor);
        }

        // Campaigns attached to the open game's detail come first. If none is active, it falls
        // back to catalog campaigns with the GameDetailSponsor placement whose GameId is empty or
        // matches the detail's GameId or Slug, ignoring case. With no Detail the result is null.
        var detailSponsor = (Detail?.SponsorCampaigns.Where(s => s is not null && s.Placement == SponsorPlacement.GameDetailSponsor && s.IsActiveAt(now)).OrderByDescending(s => s.Priority).FirstOrDefault())
            ?? (Detail is null ? null : _catalogSponsors
                .Where(s => s is not null && s.Placement == SponsorPlacement.GameDetailSponsor && s.IsActiveAt(now) &&
                           (string.IsNullOrEmpty(s.GameId) || string.Equals(s.GameId, Detail.GameId, StringComparison.OrdinalIgnoreCase) || string.Equals(s.GameId, Detail.Slug, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(s => s.Priority)
                .FirstOrDefault());
        if (!string.Equals(_detailSponsor?.Id, detailSponsor?.Id, StringComparison.Ordinal))
        {
            _detailSponsor = detailSponsor;
            Raise(nameof(DetailSponsor));
            Raise(nameof(HasDetailSponsor));
            Raise(nameof(DetailSponsorName));
            Raise(nameof(DetailSponsorTitle));
            Raise(nameof(DetailSponsorShortText));
            Raise(nameof(DetailSponsorCtaLabel));
            // Detail-sponsor impressions need an open Detail but, unlike the two catalog slots, no
            // Ready phase.
            if (detailSponsor is not null && Detail is not null)
                TrackSponsorImpression(detailSponsor);
        }

        // 3. Patch Updates for Downloaded Games
        var downloadedGames = _all.Where(c => c.Entry.ClientPatchState == CatalogPatchState.UpdateAvailable).ToList();
        int oldUpdatesCount = PatchUpdateGames.Count;
        Reconcile(PatchUpdateGames, downloadedGames);
        // The alert properties are raised when the count changed and also whenever updates exist,
        // so their text refreshes even at a steady count.
        if (oldUpdatesCount != PatchUpdateGames.Count || PatchUpdateGames.Count > 0)
        {
            Raise(nameof(HasPatchUpdatesAlert));
            Raise(nameof(PatchUpdatesAlertTitle));
            Raise(nameof(PatchUpdatesAlertSubtitle));
        }

        // 4. Compile Notifications list
        var newItems = new List<LauncherNotificationItem>();

        // The same dismissed filter as the top banner, so the list and the banner agree.
        var activeAnnouncements = activeAnns
            .Where(a => !dismissed.Contains(a.Id, StringComparer.Ordinal))
            .ToList();
        foreach (var ann in activeAnnouncements)
        {
            // Notification ids carry a kind prefix so ids of different kinds cannot collide. Seen
            // ids are stored with this prefix, while DismissAnnouncementAsync strips it.
            var id = "ann:" + ann.Id;
            newItems.Add(new LauncherNotificationItem
            {
                Id = id,
                Kind = LauncherNotificationKind.Announcement,
                Badge = "Duyuru",
                Title = ann.Title,
                Subtitle = ann.Message,
                TargetGameId = ann.TargetGameId,
                ActionUrl = ann.TargetUrl,
                ActionLabel = !string.IsNullOrWhiteSpace(ann.ActionLabel) ? ann.ActionLabel : (!string.IsNullOrWhiteSpace(ann.TargetGameId) || !string.IsNullOrWhiteSpace(ann.TargetUrl) ? "İncele" : null),
                CanDismiss = true,
                IsUnread = !seenNotifs.Contains(id, StringComparer.Ordinal)
            });
        }

        foreach (var card in downloadedGames)
        {
            // The patch version is part of the id, so a newer release makes a fresh unread item.
            // For example, game "x" at 2.1 gives "upd:x:2.1".
            var id = "upd:" + card.Id + ":" + card.PatchVersion;
            newItems.Add(new LauncherNotificationItem
            {
                Id = id,
                Kind = LauncherNotificationKind.PatchUpdate,
                Badge = "Yama Güncellemesi",
                Title = $"Kurulu Yamanıza Güncelleme Geldi (v{card.Entry.InstalledPatchVersion ?? "1.0"} → v{card.PatchVersion})",
                Subtitle = $"{card.Title} için yeni Türkçe yama sürümü hazır.",
                TargetGameId = card.Id,
                ActionLabel = "Oyuna Git",
                CanDismiss = false,
                IsUnread = !seenNotifs.Contains(id, StringComparer.Ordinal)
            });
        }

        // The "İşlem bildirimleri" setting turned off leaves operations out of the list.
        var recentOps = Operations.Take(Services.Settings.Value.OperationNotifications ? 10 : 0).ToList();
        // Takes the first ten entries in Operations order, or none when the
        // operation-notifications setting is off.
        foreach (var op in recentOps)
        {
            // Active is part of the id, so a finished operation appears as a different item. Its
            // unread state comes only from Active, never from the seen list.
            var id = $"op:{op.GameId}:{op.Title}:{op.Active}";
            newItems.Add(new LauncherNotificationItem
            {
                Id = id,
                Kind = LauncherNotificationKind.Operation,
                Badge = op.Active ? "Aktarım" : "İşlem",
                Title = op.Title,
                Subtitle = op.Active ? (op.StageText + " · " + op.Message) : op.Message,
                TargetGameId = op.GameId,
                ActionLabel = !string.IsNullOrWhiteSpace(op.GameId) ? "Ayrıntı" : null,
                CanDismiss = false,
                IsUnread = op.Active,
                Operation = op
            });
        }

        // Avoid clearing and re-adding static announcements to reduce visual state tear.
        string oldNotes = string.Join("|", Notifications.Select(n => $"{n.Id}:{n.Subtitle}:{n.IsUnread}"));
        // The signature covers only Id, Subtitle and IsUnread. When it is unchanged the collection
        // is left alone, so a change to Title alone does not rebuild the list.
        string newNotes = string.Join("|", newItems.Select(n => $"{n.Id}:{n.Subtitle}:{n.IsUnread}"));
        if (!string.Equals(oldNotes, newNotes, StringComparison.Ordinal))
        {
            Notifications.Clear();
            foreach (var ni in newItems)
                Notifications.Add(ni);
        }

        // The unread count comes from the freshly built items, so it stays correct even when the
        // collection was not rebuilt.
        int unreadCount = newItems.Count(i => i.IsUnread);
        if (_unreadNotificationCount != unreadCount)
        {
            _unreadNotificationCount = unreadCount;
            Raise(nameof(UnreadNotificationCount));
            Raise(nameof(HasUnreadNotifications));
            Raise(nameof(UnreadNotificationBadgeText));
        }
    }

    /// <summary>
    /// Accepts either a raw announcement id or a notification id; for example "ann:42" becomes
    /// "42". Settings are saved only for a new id, but the view is refreshed every time.
    /// </summary>
    public async Task DismissAnnouncementAsync(string? announcementId)
    {
        if (string.IsNullOrWhiteSpace(announcementId)) return;
        string id = announcementId.StartsWith("ann:", StringComparison.Ordinal) ? announcementId[4..] : announcementId;
        if (!Services.Settings.Value.DismissedAnnouncementIds.Contains(id, StringComparer.Ordinal))
        {
            Services.Settings.Value.DismissedAnnouncementIds.Add(id);
            await Services.Settings.SaveAsync();
        }
        RefreshTimedContent();
    }

    /// <summary>
    /// Marks announcement and patch-update items as seen, with a single save even when several are
    /// new. Operation items are skipped because their unread state follows Active.
    /// </summary>
    public async Task MarkNotificationsSeenAsync()
    {
        bool saved = false;
        foreach (var n in Notifications.Where(n => n.Kind == LauncherNotificationKind.Announcement || n.Kind == LauncherNotificationKind.PatchUpdate))
        {
            if (!Services.Settings.Value.SeenNotificationIds.Contains(n.Id, StringComparer.Ordinal))
            {
                Services.Settings.Value.SeenNotificationIds.Add(n.Id);
                saved = true;
            }
        }
        if (saved)
            await Services.Settings.SaveAsync();

        RefreshTimedContent();
    }

    /// <summary>
    /// Impressions are deduplicated per campaign and placement by the set's Add result. A campaign
    /// shown again in the same slot is not tracked twice, while the same campaign in another
    /// placement counts separately.
    /// </summary>
    public void TrackSponsorImpression(SponsorCampaignDefinition campaign)
    {
        if (campaign is null || string.IsNullOrWhiteSpace(campaign.Id)) return;
        var key = $"{campaign.Id}:{campaign.Placement}";
        if (!_impressedSponsors.Add(key)) return;
        Services.Reporting.Track(new AnalyticsEvent
        {
            EventType = AnalyticsEventType.SponsorImpression,
            CampaignId = campaign.Id,
            Placement = campaign.Placement,
            GameId = Detail?.GameId,
            Result = AnalyticsResultKind.Success
        });
    }

    /// <summary>
    /// Clicks are not deduplicated. Each one is tracked locally and then recorded on the server,
    /// and the server call can throw or be cancelled through ct.
    /// </summary>
    public async Task ClickSponsorAsync(SponsorCampaignDefinition campaign, CancellationToken ct)
    {
        if (campaign is null || string.IsNullOrWhiteSpace(campaign.Id)) return;
        Services.Reporting.Track(new AnalyticsEvent
        {
            EventType = AnalyticsEventType.SponsorClick,
            CampaignId = campaign.Id,
            Placement = campaign.Placement,
            GameId = Detail?.GameId,
            Result = AnalyticsResultKind.Success
        });
        await Services.RecordSponsorClickAsync(campaign.Id, Detail?.GameId, ct);
    }

    public async Task<bool> SubmitFeedbackAsync(string category, string reasonLabel, string message, byte[]? screenshotBytes, string? screenshotMimeType, CancellationToken ct)
    {
        // Feedback needs a selected game; without one this throws before anything is sent.
        var game = Detail ?? throw new InvalidOperationException("Önce oyun seçin.");
        string finalMessage = string.IsNullOrWhiteSpace(message) ? reasonLabel : message.Trim();
        // Messages have at least eight characters. For example, reason "X" with an empty message
        // becomes "X", then "X — X" (5 characters), then is padded to "X — X...".
        if (finalMessage.Length < 8) finalMessage = (reasonLabel + " — " + finalMessage).PadRight(8, '.');

        // Any provider not listed is reported as "manual".
        string storefront = _provider switch
        {
            StoreProvider.Steam => "steam",
            StoreProvider.Epic => "epic",
            StoreProvider.GOG => "gog",
            StoreProvider.Microsoft => "microsoft",
            _ => "manual"
        };

        // A screenshot is attached only when it has bytes; its MIME type then defaults to
        // image/png.
        var request = new GameFeedbackSubmissionRequest
        {
            GameId = game.GameId,
            PatchVersion = game.PatchVersion,
            SteamBuildId = _detectedSteamBuildId,
            Storefront = storefront,
            Category = category,
            ReasonLabel = reasonLabel,
            Message = finalMessage,
            ScreenshotBase64 = screenshotBytes is { Length: > 0 } ? Convert.ToBase64String(screenshotBytes) : null,
            ScreenshotMimeType = screenshotBytes is { Length: > 0 } ? (screenshotMimeType ?? "image/png") : null,
            ClientVersion = LauncherServices.Version
        };

        var result = await Services.SubmitGameFeedbackWithReceiptAsync(request, ct);
        // Only an accepted submission stores the receipt id and sets Status. A rejection returns
        // false and leaves both unchanged.
        if (result.Accepted)
        {
            LastSubmittedFeedbackId = result.FeedbackId;
            Status = string.Equals(category, "TEST_PROOF", StringComparison.OrdinalIgnoreCase)
                ? "Test onayınız ve oyun içi Türkçe kanıtınız EVVETEC ekibine iletildi."
                : "Geri bildiriminiz EVVETEC ekibine iletildi. Teşekkür ederiz.";
        }
        return result.Accepted;
    }
    /// <summary>
    /// Test-proof rights come from the explicit flag or from an "owner" or "role" quota source. A
    /// user with no quota keeps the previously stored quota rather than clearing it.
    /// </summary>
    private void ApplyUserCapabilities(UserInfo user)
    {
        _hasForumReplyBypass = user.ForumReplyBypass;
        _userCanSubmitTestProof = user.CanSubmitTestProof || user.PatchQuota?.Source is "owner" or "role";
        if (user.PatchQuota is not null)
            _currentQuota = user.PatchQuota;
        RaiseQuotaProperties();
        Raise(nameof(IsForumReplyBypassed));
        Raise(nameof(RequiresForumReply));
        Raise(nameof(CanSubmitTestProof));
    }

    private void RaiseQuotaProperties()
    {
        Raise(nameof(CurrentQuota));
        Raise(nameof(ActiveQuotaInstallations));
        Raise(nameof(HasQuotaBadge));
        Raise(nameof(IsQuotaUnlimited));
        Raise(nameof(IsQuotaFull));
        Raise(nameof(QuotaBadgeText));
        Raise(nameof(QuotaTooltipText));
    }

    private void RaiseGlobalMaintenance()
    {
        Raise(nameof(IsGlobalMaintenance));
        Raise(nameof(GlobalMaintenanceTitle));
        Raise(nameof(GlobalMaintenanceMessage));
        Raise(nameof(GlobalMaintenanceRetryRemaining));
        Raise(nameof(GlobalMaintenanceCountdownText));
        Raise(nameof(IsPatchInMaintenance));
        Raise(nameof(MaintenanceBadgeText));
        Raise(nameof(MaintenanceReasonText));
    }

    /// <summary>
    /// Merges a platform status poll into the maintenance state and the announcement list; a null
    /// snapshot is ignored.
    /// </summary>
    public void ApplyPlatformStatus(Shared.Models.NativePlatformStatusSnapshot status)
    {
        if (status is null) return;

        // Maintenance is active when the platform reports it is not operational, or when
        // maintenance is switched on.
        bool isMaintenance = !status.Operational || status.MaintenanceEnabled;

        _isGlobalMaintenance = isMaintenance;
        if (isMaintenance)
        {
            _globalMaintenanceTitle = status.MaintenanceTitle;
            _globalMaintenanceMessage = status.MaintenanceMessage;
            // The countdown is seeded only if none is running, with a floor of five seconds. For
            // example, RetryAfterSeconds 0 gives 5, and repeated polls do not restart a running
            // countdown.
            if (_globalMaintenanceRetryRemaining <= 0)
                _globalMaintenanceRetryRemaining = Math.Max(5, status.RetryAfterSeconds);
        }
        else
        {
            _globalMaintenanceRetryRemaining = 0;
        }

        // Incoming announcements replace entries with the same id or are appended; entries missing
        // from the snapshot are kept. Timed content is recomputed only when some arrive.
        if (status.Announcements != null && status.Announcements.Count > 0)
        {
            foreach (var ann in status.Announcements)
            {
                int idx = _announcements.FindIndex(x => string.Equals(x.Id, ann.Id, StringComparison.Ordinal));
                if (idx >= 0)
                    _announcements[idx] = ann;
                else
                    _announcements.Add(ann);
            }
            RefreshTimedContent();
        }

        // Maintenance and install properties are raised on every poll, since maintenance feeds the
        // install panel's state.
        RaiseGlobalMaintenance();
        RaiseInstallation();
    }
}
