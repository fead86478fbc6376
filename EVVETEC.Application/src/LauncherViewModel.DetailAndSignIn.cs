/*
 * Exposes the launcher's game-detail, forum-gating, maintenance, install-button and sign-in state
 * as bindable properties. Most are computed on demand from Detail, the prepared card and private
 * install flags, not stored. Setters that change an input also raise change notifications for the
 * computed properties that read it, so bindings re-query them. PrepareDetail and the Detail setter
 * are the main places that fan out these notifications. InitializeAsync, LoginAsync and
 * LogoutAsync run inside RunAsync and move Phase through sign-in states; on success they apply
 * user capabilities, activate reporting and load the catalog.
 */
using System.Globalization;
using EVVETEC.Application.Updates;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application
{
    public sealed partial class LauncherViewModel : ObservableObject
    {
        /// <summary>
        /// Only enabled store definitions are joined, separated by " · ". Unknown providers fall to
        /// a generic label, and a null Detail gives an empty string.
        /// </summary>
        public string StoreNames => Detail is null ? "" : string.Join(" · ", Detail.StoreDefinitions.Where(s => s.IsEnabled).Select(s => s.Provider switch {
            StoreProvider.Manual => "Elle seçim",
            StoreProvider.Steam => "Steam",
            StoreProvider.Epic => "Epic Games",
            StoreProvider.GOG => "GOG",
            StoreProvider.Microsoft => "Microsoft Store",
            _ => "Diğer"
        }));

        /// <summary>
        /// A null Detail yields an empty array. Otherwise the result is the enabled, publicly
        /// displayed supporters sorted by DisplayOrder.
        /// </summary>
        public IReadOnlyList<SupporterDefinition> PublicSupporters => Detail?.Supporters.Where(s => s.Enabled && s.DisplayPublicly).OrderBy(s => s.DisplayOrder).ToArray() ?? [];
        /// <summary>
        /// Falls back in order: total install count, then successful install count, then install
        /// operations only when flagged as present. Returns null when Detail is missing or none is
        /// set. Example: TotalInstallCount null and TotalSuccessfulInstallCount 1200 gives 1200.
        /// </summary>
        private int? CommunityInstallTotal
        {
            get
            {
                if (Detail?.Discovery is not { } discovery) return null;
                if (discovery.TotalInstallCount is { } installedGames) return installedGames;
                if (discovery.TotalSuccessfulInstallCount is { } successes) return successes;
                return discovery.HasTotalInstallOperations ? discovery.TotalInstallOperations : null;
            }
        }
        /// <summary>
        /// Null and negative values render as a dash. Other values are grouped with Turkish
        /// culture, so 12345 becomes "12.345".
        /// </summary>
        private static string CommunityNumber(int? value)
            => value is { } number && number >= 0 ? number.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) : "—";
        public string CommunityInstalls => CommunityNumber(CommunityInstallTotal);
        /// <summary>
        /// Uses the same null-or-negative rule as CommunityNumber, so the label and the dashed
        /// number always agree.
        /// </summary>
        public string CommunityInstallLabel => Detail is null ? "Yükleniyor…" : CommunityInstallTotal is null or < 0 ? "Bilgi paylaşılmadı" : "Toplam kurulum";
        public string CommunityViews => CommunityNumber(Detail?.Discovery.ForumViewCount);
        public string CommunityViewsLabel => Detail is null
            ? "Yükleniyor…"
            : Detail.Discovery.ForumViewCount is null or < 0 ? "Bilgi paylaşılmadı" : "Görüntülenme";
        /// <summary>
        /// With Detail loaded, test mode comes from the flag, the QA channel or one of three
        /// availability status strings. Before that, only the prepared card's flag counts.
        /// </summary>
        public bool IsDetailTestMode => Detail is { } detail
            ? (detail.IsTestMode || detail.ReleaseChannel == ReleaseChannel.Qa || detail.AvailabilityStatus is "TEST_MODE" or "REVIEW_PENDING" or "TESTING")
            : _preparedCard?.IsTestMode == true;
        /// <summary>
        /// Bypass requires being signed in; then either the local flag or the entitlement's Bypass
        /// is enough.
        /// </summary>
        public bool IsForumReplyBypassed => SignedIn && (_hasForumReplyBypass || Detail?.ForumEntitlement?.Bypass == true);
        /// <summary>
        /// The decision is delegated to ForumThreadGatePolicy using the thread id, URL, test mode
        /// and bypass. It is always false until Detail is loaded.
        /// </summary>
        public bool RequiresForumReply => Detail is not null && ForumThreadGatePolicy.RequiresForumReply(Detail.ForumThreadId, Detail.ForumUrl, IsDetailTestMode, IsForumReplyBypassed);
        /// <summary>
        /// Precedence is bypass, no reply needed, check in flight, failed check, confirmed, and
        /// finally the entitlement status. A ReplyVerified status only reaches the switch when
        /// ForumConfirmed rejected it, for example because its thread id differs from the detail's.
        /// </summary>
        public string CommunityParticipation => IsForumReplyBypassed && Detail is not null ? "Muaf — Doğrudan Kurulum Açık" : !RequiresForumReply && Detail is not null ? "Açık erişim" : ForumChecking ? "Denetleniyor…" : _forumCheckFailed ? "Alınamadı" : ForumConfirmed ? "Doğrulandı" : Detail?.ForumEntitlement?.Status switch { ForumReplyEntitlementStatus.ReplyRequired => "Yorum gerekli", ForumReplyEntitlementStatus.ThreadNotConfigured => "Konu yok", ForumReplyEntitlementStatus.ReplyVerified or ForumReplyEntitlementStatus.CheckUnavailable => "Alınamadı", _ => Detail is null ? "Yükleniyor…" : "Denetlenmedi" };
        /// <summary>
        /// Follows the same branch order as CommunityParticipation, so the value and its label stay
        /// paired; change both together.
        /// </summary>
        public string CommunityParticipationLabel => IsForumReplyBypassed && Detail is not null
            ? "Forum yorum şartı aranmıyor"
            : !RequiresForumReply && Detail is not null
            ? IsDetailTestMode ? "Test modu — forum yanıtı gerekmiyor" : "Doğrudan kurulum açık"
            : ForumChecking
            ? "Sunucudan denetleniyor"
            : _forumCheckFailed
                ? "Yeniden denetleyin"
                : ForumConfirmed
                    ? "Forum erişimi aktif"
                    : Detail?.ForumEntitlement?.Status switch
                    {
                        ForumReplyEntitlementStatus.ReplyRequired => "Forum yorumu bekleniyor",
                        ForumReplyEntitlementStatus.ThreadNotConfigured => "Forum konusu tanımlanmamış",
                        ForumReplyEntitlementStatus.ReplyVerified or ForumReplyEntitlementStatus.CheckUnavailable => "Yeniden denetleyin",
                        _ => "Yeniden Denetle ile kontrol edin"
                    };

        public bool ForumConfirmed
        {
            get
            {
                // No gate, or a bypass, counts as confirmed without looking at the entitlement.
                if (!RequiresForumReply || IsForumReplyBypassed) return true;
                ForumReplyEntitlementResult? e = Detail?.ForumEntitlement;
                // A bypass entitlement is accepted whatever its thread. A normal verified
                // entitlement counts only if its ForumThreadId matches the detail's, so a reply
                // verified on another thread does not unlock this game.
                return e is
                {
                    Verified: true,
                    Status: ForumReplyEntitlementStatus.ReplyVerified,
                    Bypass: true
                }
                || e is
                {
                    Verified: true,
                    Status: ForumReplyEntitlementStatus.ReplyVerified,
                    Bypass: false
                } && e.ForumThreadId == Detail?.ForumThreadId;
            }
        }
        /// <summary>
        /// The check button needs actions to be allowed and the forum gate to apply.
        /// </summary>
        public bool CanCheckForum => CanAct && RequiresForumReply;
        /// <summary>
        /// The participation texts read ForumChecking, so they are re-raised only when the flag
        /// actually changes.
        /// </summary>
        public bool ForumChecking { get => _forumChecking; private set { if (Set(ref _forumChecking, value)) { Raise(nameof(CommunityParticipation)); Raise(nameof(CommunityParticipationLabel)); } } }
        public bool ForumFeedbackVisible { get => _forumFeedbackVisible; private set => Set(ref _forumFeedbackVisible, value); }
        public ExperiencePhase Phase { get => _phase; private set => Set(ref _phase, value); }
        public string? AvatarUrl { get => _avatarUrl; private set => Set(ref _avatarUrl, value); }
        public bool HasError { get => _hasError; private set => Set(ref _hasError, value); }

        public int TotalCount => _all.Count;
        /// <summary>
        /// Sorts every catalog entry by popularity and maps the first back to its card through
        /// _cards by GameId. Returns null for an empty catalog.
        /// </summary>
        public GameCard? Featured => CatalogDiscoveryOrdering.Sort(_all.Select(c => c.Entry), CatalogDiscoverySortMode.Popularity)
            .Select(e => _cards[e.GameId]).FirstOrDefault();
        /// <summary>
        /// Global maintenance overrides everything. Otherwise the detail is in maintenance when
        /// downloads are unavailable or its status is MAINTENANCE or PATCH_DISABLED; without Detail
        /// the result is false.
        /// </summary>
        public bool IsPatchInMaintenance => _isGlobalMaintenance ||
            (Detail is not null && (!Detail.DownloadAvailable ||
             Detail.AvailabilityStatus is "MAINTENANCE" or "PATCH_DISABLED"));

        /// <summary>
        /// Priority is global title, then empty without Detail, then the server label, then a
        /// default chosen by whether the status is PATCH_DISABLED.
        /// </summary>
        public string MaintenanceBadgeText => _isGlobalMaintenance
            ? GlobalMaintenanceTitle
            : Detail is null
                ? ""
                : string.IsNullOrWhiteSpace(Detail.AvailabilityLabel)
                    ? Detail.AvailabilityStatus == "PATCH_DISABLED" ? "Geçici Kapalı" : "Bakımda"
                    : Detail.AvailabilityLabel;

        /// <summary>
        /// Same priority as the badge text, with a fixed default message when the server gives no
        /// reason.
        /// </summary>
        public string MaintenanceReasonText => _isGlobalMaintenance
            ? GlobalMaintenanceMessage
            : Detail is null
                ? ""
                : string.IsNullOrWhiteSpace(Detail.AvailabilityReason)
                    ? "Bu Türkçe yama şu anda güncelleniyor, kısa süre içinde tekrar açılacaktır."
                    : Detail.AvailabilityReason;

        public string DetailAvailability
        {
            get
            {
                if (Detail is null)
                {
                    // Before detail loads, the prepared card supplies the text; its test label is
                    // used only when the card is not also in maintenance.
                    return _preparedCard is null ? string.Empty : _preparedCard.IsTestMode && !_preparedCard.IsInMaintenance ? "Test Modu" : _preparedCard.Availability;
                }
                // Maintenance wins over test mode, and test mode wins over normal availability; a
                // blank server label picks the default text for each case.
                if (IsPatchInMaintenance) return MaintenanceBadgeText;
                if (IsDetailTestMode) return string.IsNullOrWhiteSpace(Detail.AvailabilityLabel) ? "Test Modu" : Detail.AvailabilityLabel;
                return string.IsNullOrWhiteSpace(Detail.AvailabilityLabel)
                    ? _detailAvailable ? "Yayında" : "İndirilemiyor"
                    : Detail.AvailabilityLabel;
            }
        }
        /// <summary>
        /// In plain test mode the badge is hidden even though DetailAvailability still returns a
        /// test label. Maintenance shows it again.
        /// </summary>
        public bool ShowDetailAvailabilityBadge => !string.IsNullOrWhiteSpace(DetailAvailability) && (!IsDetailTestMode || IsPatchInMaintenance);

        /// <summary>
        /// CanAct and installation state derive from IsBusy, so they are re-raised when it changes;
        /// Allowed below follows the same pattern.
        /// </summary>
        public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) { Raise(nameof(CanAct)); RaiseInstallation(); } } }
        public bool SignedIn { get => _signedIn; private set => Set(ref _signedIn, value); }
        public bool Allowed { get => _allowed; private set { if (Set(ref _allowed, value)) { Raise(nameof(CanAct)); RaiseInstallation(); } } }
        /// <summary>
        /// Blocks on busy, not allowed, a mandatory update from either source, or a distribution
        /// update that is being applied.
        /// </summary>
        public bool CanAct => !IsBusy && Allowed && !MandatoryUpdate && !Distribution.Mandatory && Distribution.Stage != DistributionStage.Applying;
        public bool MandatoryUpdate { get => _mandatoryUpdate; private set { if (Set(ref _mandatoryUpdate, value)) { Raise(nameof(CanAct)); Raise(nameof(CanInstall)); RaiseInstallation(); } } }
        /// <summary>
        /// The assigned text passes through LauncherUserMessages.ForDisplay before it is stored, so
        /// Status can differ from what callers assigned.
        /// </summary>
        public string Status { get => _status; private set => Set(ref _status, LauncherUserMessages.ForDisplay(value)); }
        public string Username { get => _username; private set => Set(ref _username, value); }
        public string? Folder { get => _folder; private set => Set(ref _folder, value); }
        public string? Validation { get => _validation; private set => Set(ref _validation, value); }
        public double Progress { get => _progress; private set => Set(ref _progress, value); }
        public bool Indeterminate { get => _indeterminate; private set => Set(ref _indeterminate, value); }
        /// <summary>
        /// The getter combines the stored flag with maintenance, CanAct and native mutation
        /// permission. The setter raises on every assignment, even an unchanged one, and also
        /// notifies the patch and primary action properties.
        /// </summary>
        public bool CanInstall { get => !IsPatchInMaintenance && _canInstall && CanAct && Services.NativeMutationsAllowed; private set { _canInstall = value; Raise(nameof(CanInstall)); Raise(nameof(CanPatchAction)); Raise(nameof(CanPrimaryAction)); } }
        /// <summary>
        /// Removal requires an install record that kept an original backup.
        /// </summary>
        public bool CanRemove => _installed is { HasOriginalBackup: true } && !IsBusy;
        public bool CanRemoveAction => CanRemove && CanAct;
        public bool HasInstalledRecord => _installed is { HasOriginalBackup: true };
        public bool IsSteamDriftDetected => _patchRepairRequired;
        /// <summary>
        /// Uninstall is the primary button only for a backed-up install with no pending update or
        /// repair. ShowPrimaryInstallButton is its exact negation.
        /// </summary>
        public bool ShowUninstallPrimaryButton => !IsPatchInMaintenance && _installed is { HasOriginalBackup: true } && !_patchUpdateAvailable && !_patchRepairRequired;
        /// Yama bakımı da kullanıcının kendi kaynak dosyalarını orijinale çevirebilmeli.
        public bool ShowUninstallButton => ShowUninstallPrimaryButton || (IsPatchInMaintenance && HasInstalledRecord);
        /// <summary>
        /// Requires a folder and some evidence of an install: a record, a recognized installed
        /// patch, or PatchIsCurrent.
        /// </summary>
        public bool ShowPostInstallActions => !IsPatchInMaintenance
            && !string.IsNullOrWhiteSpace(Folder)
            && (_installed is not null || _detectedPatch?.IsKnownInstalledPatch == true || PatchIsCurrent);
        public bool ShowPrimaryInstallButton => !ShowUninstallPrimaryButton;
        /// <summary>
        /// Besides the common action checks, repair needs a folder plus a record, a required
        /// repair, or a detected or current full-file patch.
        /// </summary>
        public bool CanRepairPatch => !IsBusy && CanAct && Services.NativeMutationsAllowed && !IsPatchInMaintenance && !string.IsNullOrWhiteSpace(Folder)
            && (_installed is not null || _patchRepairRequired || ((_detectedPatch?.IsKnownInstalledPatch == true || PatchIsCurrent) && IsFullFilePatch));
        // Steam ve yakın bir haritalama değiştiyse bilinen EVVETEC yaması yine takılabilir.
        public bool PrimaryButtonReinstalls => !ShowUninstallPrimaryButton && !_patchUpdateAvailable && _patchRepairRequired;
        /// <summary>
        /// An active installation for the shown game keeps the primary action enabled regardless of
        /// install flags. Otherwise the reinstall case defers to CanRepairPatch and the rest to
        /// CanInstall.
        /// </summary>
        public bool CanPrimaryAction => !IsPatchInMaintenance && (ActiveInstallation(Detail?.GameId) is not null || (PrimaryButtonReinstalls ? CanRepairPatch : CanInstall));
        /// <summary>
        /// During maintenance the label says update only when the recorded version differs from the
        /// detail's, compared case-insensitively; installed 1.2 against 1.3 gives update. Outside
        /// maintenance the order is update, then repair, then install.
        /// </summary>
        public string PrimaryActionButtonLabel => IsPatchInMaintenance
            ? _installed is null
                || string.Equals(_installed.InstalledPatchVersion, Detail?.PatchVersion, StringComparison.OrdinalIgnoreCase)
                ? "Yamayı Kur"
                : "Yamayı Güncelle"
            : _patchUpdateAvailable ? "Yamayı Güncelle" : _patchRepairRequired ? "Onar" : "Yamayı Kur";
        public bool PatchActionRemoves => ShowUninstallPrimaryButton;
        public bool CanPatchAction => PatchActionRemoves ? CanRemoveAction : CanPrimaryAction;
        /// <summary>
        /// Extends the primary label with the remove case and the up-to-date case when
        /// PatchIsCurrent.
        /// </summary>
        public string InstallLabel => PatchActionRemoves ? "Yamayı Kaldır" : _patchUpdateAvailable ? "Yamayı Güncelle" : _patchRepairRequired ? "Onar" : !PatchIsCurrent ? "Yamayı Kur" : "Yama Güncel";
        /// <summary>
        /// The repair message comes first, then the detected release version, then the recorded
        /// version; with none of these the text is empty.
        /// </summary>
        public string InstalledText => _patchRepairRequired
            ? "Yama dosyalarında kısmi değişiklik algılandı; Onar ile Türkçe yamayı onarabilirsiniz."
            : _detectedPatch?.InstalledRelease is { } installed
                ? "Kurulu yama: " + installed.PatchVersion
                : _installed is null ? "" : "Kurulu yama: " + _installed.InstalledPatchVersion;

        /// <summary>
        /// Lets the detail page show card data before the full definition arrives.
        /// </summary>
        public void PrepareDetail(GameCard card)
        {
            _preparedCard = card;
            // The cached detail is dropped only when it belongs to another game, so reopening the
            // same game keeps its loaded definition.
            if (!string.Equals(_detail?.GameId, card.Id, StringComparison.Ordinal))
            {
                _detail = null;
                _detailAvailable = false;
                Raise(nameof(Detail)); Raise(nameof(DetailTitle)); Raise(nameof(DetailDescription));
                Raise(nameof(DetailNotes)); Raise(nameof(DetailMetadata)); Raise(nameof(Community));
                Raise(nameof(RequiresForumReply));
                Raise(nameof(ForumConfirmed));
                Raise(nameof(CanCheckForum));
                Raise(nameof(CommunityParticipation));
                Raise(nameof(CommunityParticipationLabel));
            }
            // These are raised in every case because they fall back to _preparedCard while Detail
            // is null.
            Raise(nameof(IsPatchInMaintenance));
            Raise(nameof(MaintenanceBadgeText));
            Raise(nameof(MaintenanceReasonText));
            Raise(nameof(IsDetailTestMode));
            Raise(nameof(DetailAvailability));
            Raise(nameof(ShowDetailAvailabilityBadge));
        }

        public GameDefinition? Detail
        {
            get => _detail;
            // Each dependent property is raised on every assignment, whether or not Set saw a
            // change.
            private set
            {
                Set(ref _detail, value);
                Raise(nameof(DetailTitle));
                Raise(nameof(DetailDescription));
                Raise(nameof(DetailNotes));
                Raise(nameof(DetailMetadata));
                Raise(nameof(Community));
                Raise(nameof(IsPatchInMaintenance));
                Raise(nameof(MaintenanceBadgeText));
                Raise(nameof(MaintenanceReasonText));
                Raise(nameof(IsDetailTestMode));
                Raise(nameof(DetailAvailability));
                Raise(nameof(ShowDetailAvailabilityBadge));
                Raise(nameof(RequiresForumReply));
                Raise(nameof(ForumConfirmed));
                Raise(nameof(CanCheckForum));
                Raise(nameof(CommunityParticipation));
                Raise(nameof(CommunityParticipationLabel));
            }
        }
        /// <summary>
        /// The title falls back to the prepared card's title, then to generic text.
        /// </summary>
        public string? DetailTitle => Detail?.DisplayName ?? _preparedCard?.Title ?? "Oyun ayrıntıları";
        public string DetailDescription => Detail?.Description ?? "";
        public string DetailNotes => Detail?.ReleaseNotesMarkdown ?? "Sürüm notu bulunmuyor.";
        /// <summary>
        /// Example: PatchVersion "1.4" with versions "1.0" and "1.1" gives "Türkçe yama 1.4  •
        /// 1.0, 1.1".
        /// </summary>
        public string DetailMetadata => Detail is null ? "" : $"Türkçe yama {Detail.PatchVersion}  •  {string.Join(", ", Detail.SupportedGameVersions)}";
        /// <summary>
        /// Applies the same filter and order as PublicSupporters, one line per supporter.
        /// </summary>
        public string Community => Detail is null ? "" : string.Join("\n", Detail.Supporters.Where(s => s.Enabled && s.DisplayPublicly).OrderBy(s => s.DisplayOrder).Select(s => s.DisplayName + " · " + s.RoleOrTier));
        public string UpdateInfo { get => _updateInfo; private set { if (Set(ref _updateInfo, value)) Raise(nameof(LoginVersionInfo)); } }
        public string ApplicationVersion => "v" + LauncherServices.Version;
        public string LoginVersionInfo => "Mevcut sürüm: " + LauncherServices.Version;
        public string ForumInfo { get => _forumInfo; private set => Set(ref _forumInfo, value); }

        /// <summary>
        /// Example: 5 shown of 20 gives "5 / 20 oyun"; equal counts drop the fraction.
        /// </summary>
        public string CountText => Games.Count == TotalCount ? $"{TotalCount} oyun" : $"{Games.Count} / {TotalCount} oyun";
        /// <summary>
        /// Query, Filter and Sort each reapply the filter only when their value actually changes.
        /// </summary>
        public string Query { get => _query; set { if (Set(ref _query, value)) ApplyFilter(); } }
        public string Filter { get => _filter; set { if (Set(ref _filter, value)) ApplyFilter(); } }
        public CatalogDiscoverySortMode Sort { get => _sort; set { if (Set(ref _sort, value)) ApplyFilter(); } }
        public async Task InitializeAsync(CancellationToken ct)
        {
            // Settings load before RunAsync, so the sign-in flow sees them.
            await Services.Settings.LoadAsync(ct);
            await RunAsync(async token =>
            {
                UserInfo? user = null;
                // Up to three attempts are made. A retry happens only when the native service
                // reports a recoverable session and a transient failure, waiting 1.5, 3 and 4.5
                // seconds after successive failures. Any other authentication type stops after the
                // first attempt.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    user = await Task.Run(() => Services.Authentication.GetCurrentUserAsync(token), token);
                    if (user is not null) break;
                    if (Services.Authentication is not EVVETEC.Infrastructure.Auth.NativeAuthenticationService nativeService ||
                        !nativeService.HasRecoverableSession || !nativeService.LastFailureWasTransient) break;
                    await Task.Delay(TimeSpan.FromSeconds(1.5 * (attempt + 1)), token);
                }
                // For other authentication implementations native is null, so the pattern below
                // falls to the plain sign-in message.
                var native = Services.Authentication as EVVETEC.Infrastructure.Auth.NativeAuthenticationService;
                if (user is null)
                {
                    // A stored session the server ended meanwhile keeps the message shown for its end.
                    if (Phase == ExperiencePhase.SignedOut) return;
                    Phase = ExperiencePhase.SignedOut;
                    Status = native is { HasRecoverableSession: true, LastFailureWasTransient: true }
                        ? "EVVETEC sunucusuna şu an ulaşılamıyor. Oturumunuz korunuyor; bağlantı düzelince kaldığınız yerden devam edebilirsiniz."
                        : "EVVETEC hesabınızla kütüphanenizi açın.";
                    return;
                }
                // Identity is set before capabilities and reporting, and the catalog loads last.
                Username = user.DisplayName;
                AvatarUrl = user.AvatarUrl;
                SignedIn = true;
                ApplyUserCapabilities(user);
                await Services.Reporting.ActivateAsync(user, token);
                await LoadCatalogCoreAsync(token);
            }, ct);
        }

        public Task LoginAsync(CancellationToken ct) => RunAsync(async token =>
        {
            // Configuration and mandatory updates are checked before any session state is touched.
            Services.RequireNativeCatalogConfiguration();
            if (MandatoryUpdate || Distribution.Mandatory)
            {
                throw new InvalidOperationException("Devam etmek için gereken doğrulanmış güncelleme tamamlanmalıdır.");
            }
            // Bumping the epoch and clearing the detail and verified-forum caches drops
            // per-session state before the new login starts.
            _sessionEpoch++;
            SessionEndedNotice = false;
            Phase = ExperiencePhase.Authenticating;
            _detailCache.Clear();
            _verifiedForumByGame.Clear();
            Status = Services.Authentication.IsAuthenticated
                ? "Mevcut EVVETEC oturumunuz doğrulanıyor…"
                : "Tarayıcıda EVVETEC girişini tamamlayın. İptal etmek için işlem düğmesini kullanabilirsiniz.";
            var result = await Task.Run(() => Services.Authentication.LoginAsync(token), token);
            // Cancellation is checked again after the off-thread login so a cancelled flow never
            // applies its result.
            token.ThrowIfCancellationRequested();
            // A failure surfaces as a LauncherUserException with code LOGIN_FAILED and the
            // service's message.
            if (!result.Success) throw new LauncherUserException("LOGIN_FAILED", result.ErrorMessage);
            SignedIn = true; Username = result.User.DisplayName; AvatarUrl = result.User.AvatarUrl;
            ApplyUserCapabilities(result.User);
            await Services.Reporting.ActivateAsync(result.User, token);
            // Backing fields are set directly, bypassing the setters and their ApplyFilter calls,
            // then raised by hand before the catalog reload.
            _query = ""; _filter = "Tümü"; _availabilityFilter = "Tümü"; Raise(nameof(Query)); Raise(nameof(Filter));
            await LoadCatalogCoreAsync(token);
        }, ct);
        public Task LogoutAsync(CancellationToken ct) => RunAsync(async token =>
        {
            _sessionEpoch++;
            await Services.Reporting.DeactivateAsync();
            // The finally block makes sure the workspace is cleared and the signed-out state is
            // shown even if the logout call throws; reporting is deactivated before it.
            try { await Task.Run(() => Services.Authentication.LogoutAsync(token), token); }
            finally
            {
                ClearWorkspace(); SignedIn = false; Username = "Misafir"; AvatarUrl = null;
                Phase = ExperiencePhase.SignedOut; Status = "Oturum kapatıldı. Yeniden giriş yapabilirsiniz.";
            }
        }, ct);
        /// <summary>
        /// Reuses the catalog load under RunAsync, so refresh gets the same busy handling as
        /// sign-in.
        /// </summary>
        public Task RefreshCatalogAsync(CancellationToken ct) => RunAsync(LoadCatalogCoreAsync, ct);
    }
}
