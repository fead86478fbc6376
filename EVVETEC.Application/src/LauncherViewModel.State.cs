/*
 * Holds the launcher view model's state: private backing fields for session, catalog, game detail,
 * install quota, maintenance, sponsor, announcement and notification data, and the read-only
 * properties the UI binds to. The constructor captures the current synchronization context, builds
 * the distribution-update model and subscribes to update, operation-collection and
 * session-termination events. Most public properties are recomputed on every read from private
 * fields and Detail, so whatever code changes those fields must also raise change notifications
 * for the dependent properties. Catalog counts are read from the unfiltered _all list, while Games
 * holds only the filtered view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVVETEC.Application;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Models;
using EVVETEC.Infrastructure.Auth;

namespace EVVETEC.Application
{
    public sealed partial class LauncherViewModel : ObservableObject
    {
        /// <summary>
        /// Captured once in the constructor from SynchronizationContext.Current, so it is null when
        /// the view model is built on a thread that has no context.
        /// </summary>
        private readonly SynchronizationContext? _uiContext;
    private bool _sessionEndedNotice;
    private NativeAnnouncementDefinition? _topAnnouncement;
    private SponsorCampaignDefinition? _catalogSponsor;
    private SponsorCampaignDefinition? _homeHeroSponsor;
    private SponsorCampaignDefinition? _detailSponsor;
    private PatchQuotaState? _currentQuota;
    private QuotaSwapPromptInfo? _pendingQuotaSwap;
    private bool _hasForumReplyBypass;
    private bool _userCanSubmitTestProof;
    private bool _isGlobalMaintenance;
    /// <summary>
    /// Held in seconds; GlobalMaintenanceCountdownText splits it into minutes and seconds.
    /// </summary>
    private int _globalMaintenanceRetryRemaining;
    private GameReleaseVariantDefinition? _selectedVariant;
    private bool _userExplicitlySelectedVariant;
    private int _unreadNotificationCount;
    private int _externalTerminationHandling;
    private CancellationTokenSource? _operation;

        public LauncherServices Services { get; }
    public Updates.DistributionUpdateModel Distribution { get; }
    public LauncherFailureKind LastFailure { get; private set; }
        public ObservableCollection<GameCard> Games { get; } = new();
        public ObservableCollection<LauncherOperation> Operations { get; } = new();
    public ObservableCollection<LauncherNotificationItem> Notifications { get; } = new();
        public ObservableCollection<GameCard> PatchUpdateGames { get; } = new();
    /// <summary>
    /// Exposes the unfiltered _all list, unlike Games, which only holds the cards that pass the
    /// current filter.
    /// </summary>
    public IReadOnlyList<GameCard> AllGames => _all;
    private List<NativeAnnouncementDefinition> _announcements = new();
    private List<SponsorCampaignDefinition> _catalogSponsors = new();
/// <summary>
/// Ordinal comparison, so two identifiers that differ only in letter case count as separate
/// entries.
/// </summary>
private readonly HashSet<string> _impressedSponsors = new(StringComparer.Ordinal);
    private List<ActivePatchInstallationItem> _activeQuotaInstallations = new();
    private string _globalMaintenanceTitle = string.Empty;
    private string _globalMaintenanceMessage = string.Empty;
    public event Action<LauncherOperation>? InstallationFocusRequested;
    public event Action<string>? SessionTerminatedExternally;
    public bool SessionEndedNotice
    {
        get => _sessionEndedNotice;
        private set => Set(ref _sessionEndedNotice, value);
    }
    private readonly SelectionTargetFileHashCache _targetHashCache = new();
    public ObservableCollection<StoreLocatorResult> Candidates { get; } = new();
        public ObservableCollection<GameReleaseVariantDefinition> Variants { get; } = new();
    // ── Data structures ──
    private readonly Dictionary<string, GameCard> _cards = new();
    private readonly List<GameCard> _all = new();
    private readonly GameDetailMemoryCache _detailCache = new();
    /// <summary>
    /// Case-insensitive keys, so game ids that differ only in letter case share one cached forum
    /// result.
    /// </summary>
    private readonly Dictionary<string, ForumReplyEntitlementResult> _verifiedForumByGame = new(StringComparer.OrdinalIgnoreCase);

    // ── View state ──
    private string _status = "EVVETEC hesabınızla güvenli giriş yapın.";
    private string _username = "Misafir";
    private string _query = "";
    private string _filter = "Tümü";
    private string _folder = "";
    private string _validation = "Oyun klasörünü bulun veya kendiniz seçin.";
    private bool _busy;
    private bool _indeterminate = true;
    private bool _signedIn;
    private bool _allowed;
    private CatalogDiscoverySortMode _sort;
    private double _progress;
    private string _compatibilityReason = "";
    private bool _canInstall;
    private GameDefinition? _detail;
    private InstalledPatchRecord? _installed;
    private bool _patchUpdateAvailable;
    private bool _patchRepairRequired;
    private GamePatchReleaseSelection? _detectedPatch;
    private bool _folderValidationSupported;
    private bool _canInstallAfterCompatibilityWarning;
    private bool _installedOutputsVerified;
    private string? _detectedSteamBuildId;
    private StoreProvider? _verifiedStoreProvider;
    private bool _heartbeatInFlight;
    private int _sessionEpoch;
    private ExperiencePhase _phase;
    /// <summary>
    /// Starts as Manual, so StoreSource shows the manually-chosen-folder label until a store is
    /// detected.
    /// </summary>
    private StoreProvider _provider = StoreProvider.Manual;
    private string? _validatedExecutable;
    private bool _folderIdentityVerified;
    private string? _avatarUrl;
    private string _updateInfo = "Sürüm bilgisi henüz denetlenmedi.";
    private string _forumInfo = "Konu katılımı henüz denetlenmedi.";
    private string _detectedVersion = "Henüz denetlenmedi";
    private string _compatibility = "Oyun klasörü seçilmedi";
    private bool _hasError;
    private bool _detailAvailable;
    private GameCard? _preparedCard;
    private bool _mandatoryUpdate;
    private bool _executableMandatory;
    private Task? _versionCheck;
    private bool _forumChecking;
    private bool _forumFeedbackVisible;
    private bool _forumCheckFailed;
    private string _availabilityFilter = "Tümü";

        /// <summary>
        /// Needs to run on the UI thread, because the SynchronizationContext captured here is the
        /// one later callbacks are posted to.
        /// </summary>
        public LauncherViewModel(LauncherServices services)
        {
            Services = services;
            _uiContext = SynchronizationContext.Current;
            Distribution = new Updates.DistributionUpdateModel(
                services.DistributionUpdates,
                LauncherServices.Version,
                (error, operation) => services.Reporting.Failure(error, operation),
                services.Reporting.Track);
            // Any change in the distribution model re-raises CanAct and the installation state
            // through PostToUi, because the handler may fire off the UI thread.
            Distribution.PropertyChanged += (_, _) => PostToUi(() => { Raise(nameof(CanAct)); RaiseInstallation(); });
            Operations.CollectionChanged += OnOperationsCollectionChanged;
            Services.Http.SessionTerminationObserved += OnHttpSessionTerminationObserved;
            // Only the native authentication implementation exposes SessionInvalidated, so other
            // implementations get no subscription here.
            if (Services.Authentication is NativeAuthenticationService nas)
                nas.SessionInvalidated += OnNativeAuthSessionInvalidated;
        }
        /// <summary>
        /// A blank or whitespace id returns null without scanning; otherwise this returns the first
        /// active operation whose GameId matches exactly (case-sensitive).
        /// </summary>
        public LauncherOperation? ActiveInstallation(string gameId) => string.IsNullOrWhiteSpace(gameId) ? null : Operations.FirstOrDefault(operation => operation.Active && operation.GameId == gameId);

        /// <summary>
        /// Returns true once the focus event has been raised, even when no handler is attached;
        /// returns false only when the game has no active operation.
        /// </summary>
        public bool FocusActiveInstallation(string gameId)
        {
            var operation = ActiveInstallation(gameId);
            if (operation is null) return false;
            InstallationFocusRequested?.Invoke(operation);
            return true;
        }
        // ── Public properties ──
        public LauncherUpdateManifest? VerifiedLauncherUpdate { get; private set; }
        public DateTimeOffset? LastUpdateCheck { get; private set; }
        public bool HasMultipleVariants => Variants.Count > 1;
        public GameReleaseVariantDefinition? SelectedVariant => _selectedVariant;
        public PatchQuotaState? CurrentQuota => _currentQuota;
        public IReadOnlyList<ActivePatchInstallationItem> ActiveQuotaInstallations => _activeQuotaInstallations;
        public QuotaSwapPromptInfo? PendingQuotaSwap => _pendingQuotaSwap;
        /// <summary>
        /// Clears the prompt without raising any change notification.
        /// </summary>
        public void ClearPendingQuotaSwap() => _pendingQuotaSwap = null;
        /// <summary>
        /// The quota badge needs both a signed-in session and a loaded quota.
        /// </summary>
        public bool HasQuotaBadge => SignedIn && _currentQuota != null;
        public bool IsQuotaUnlimited => _currentQuota?.IsUnlimited == true;
        /// <summary>
        /// A missing or non-positive MaxActive is treated as 1. Example: ActiveCount 1 with
        /// MaxActive null is full; ActiveCount 2 with MaxActive 3 is not.
        /// </summary>
        public bool IsQuotaFull => _currentQuota != null && !_currentQuota.IsUnlimited && _currentQuota.ActiveCount >= Math.Max(1, _currentQuota.MaxActive ?? 1);
        public string QuotaBadgeText
        {
            get
            {
                if (_currentQuota == null) return string.Empty;
                if (_currentQuota.IsUnlimited) return "Çoklu Kurulum İzni Aktif";
                // Uses the same clamp as IsQuotaFull, e.g. ActiveCount 2 and MaxActive 3 yields
                // "Kurulu Yama: 2 / 3".
                return $"Kurulu Yama: {_currentQuota.ActiveCount} / {Math.Max(1, _currentQuota.MaxActive ?? 1)}";
            }
        }
        public string QuotaTooltipText
        {
            get
            {
                if (_currentQuota == null) return string.Empty;
                // For unlimited quotas the expiry, when present, is converted to local time and
                // shown as day.month.year.
                return _currentQuota.IsUnlimited
                    ? (_currentQuota.ExpiresAt.HasValue ? $"Çoklu yama kurulum izni aktif (Bitiş: {_currentQuota.ExpiresAt.Value.ToLocalTime():dd.MM.yyyy})" : "Birden fazla oyuna aynı anda Türkçe yama kurabilirsiniz.")
                    : $"Aynı anda en fazla {Math.Max(1, _currentQuota.MaxActive ?? 1)} oyunda aktif Türkçe yama kurulu olabilir.";
            }
        }
        public bool IsGlobalMaintenance => _isGlobalMaintenance;
        /// <summary>
        /// A blank or whitespace server title falls back to the built-in text;
        /// GlobalMaintenanceMessage below works the same way.
        /// </summary>
        public string GlobalMaintenanceTitle => !string.IsNullOrWhiteSpace(_globalMaintenanceTitle) ? _globalMaintenanceTitle : "Planlı Bakım Çalışması";
        public string GlobalMaintenanceMessage => !string.IsNullOrWhiteSpace(_globalMaintenanceMessage) ? _globalMaintenanceMessage : "EVVETEC sunucusunda kısa süreli bakım çalışması yapılıyor. Kurulu oyunlarınızı başlatabilir veya mevcut Türkçe yamayı kaldırabilirsiniz.";
        public int GlobalMaintenanceRetryRemaining => _globalMaintenanceRetryRemaining;
        /// <summary>
        /// Zero or a negative count shows the retry-now text; otherwise minutes and seconds are
        /// zero-padded, e.g. 125 seconds gives "02:05".
        /// </summary>
        public string GlobalMaintenanceCountdownText => _globalMaintenanceRetryRemaining <= 0 ? "Şimdi yeniden deneyebilirsiniz" : $"Yeniden deneme: {_globalMaintenanceRetryRemaining / 60:00}:{_globalMaintenanceRetryRemaining % 60:00}";
        /// <summary>
        /// Test mode on the current detail also allows proof submission, even when the user flag is
        /// off.
        /// </summary>
        public bool CanSubmitTestProof => _userCanSubmitTestProof || IsDetailTestMode;
    public string? LastSubmittedFeedbackId { get; private set; }
        public bool RequiresCompatibilityWarning => _canInstallAfterCompatibilityWarning;
        /// <summary>
        /// The supported-versions line becomes empty when Detail is null, because an empty list is
        /// joined instead.
        /// </summary>
        public string CompatibilityWarningText => "Bu Türkçe yama, oyunun mevcut sürümünde doğrulanmadı.\n" + _compatibilityReason +
               $"\nYamanın destek listesi: {string.Join(", ", Detail?.SupportedGameVersions ?? new List<string>())}" +
               "\n\nYine De Kur seçerseniz kurulum denenecek. Paket doğrulaması, bütünlük kontrolü, yedekleme ve hata halinde geri alma denetimleri korunur.";
        /// <summary>
        /// Needs a verified folder and no pending repair, then one of two paths. Path one: the
        /// detected patch is known and its version matches Detail's (ignoring case), and its
        /// package hash also matches, unless Detail has no hash. Path two: an installed record
        /// whose outputs were verified carries the same version. Example: detected "1.2", Detail
        /// "1.2", Detail hash empty gives true whatever the installed hash is.
        /// </summary>
        public bool PatchIsCurrent => _folderIdentityVerified && !_patchRepairRequired && ((_detectedPatch?.IsKnownInstalledPatch == true &&
            (string.Equals(_detectedPatch.InstalledRelease?.PatchVersion, Detail?.PatchVersion, StringComparison.OrdinalIgnoreCase) &&
             (string.IsNullOrWhiteSpace(Detail?.PackageSha256) || string.Equals(_detectedPatch.InstalledRelease?.PackageSha256, Detail.PackageSha256, StringComparison.OrdinalIgnoreCase))))
            || (_installed is not null && _installedOutputsVerified && string.Equals(_installed.InstalledPatchVersion, Detail?.PatchVersion, StringComparison.OrdinalIgnoreCase)));
        /// <summary>
        /// A warning only applies once a patch has been detected and the folder could not be
        /// validated.
        /// </summary>
        public bool HasCompatibilityWarning => _detectedPatch is not null && !_folderValidationSupported;
        public SupportDiagnosticReport? LatestSupportDiagnostic { get; private set; }
        public long LastCatalogReadyMilliseconds { get; private set; }
        public string AvailabilityFilter
        {
            get => _availabilityFilter;
            set
            {
                // Set returns true only when the value actually changed, so assigning the same
                // filter does not re-run ApplyFilter.
                if (Set(ref _availabilityFilter, value))
                    ApplyFilter();
            }
        }

        /// <summary>
        /// Every read enumerates _all again for each count, so these summaries always reflect the
        /// full catalog, not the filtered Games list.
        /// </summary>
        public string CatalogSummary => $"{TotalCount} oyun  ·  {_all.Count(c => c.IsInstalled)} kurulu  ·  {LocalInstalledCount} bilgisayarda yüklü  ·  {_all.Count(c => c.Entry.DownloadAvailable)} yama hazır";
        public string AllFilterText => $"Tümü ({TotalCount})";
        public string InstalledFilterText => $"Kurulu ({_all.Count(c => c.IsInstalled)})";
        public int LocalInstalledCount => _all.Count(c => c.IsLocallyInstalled);
        public string LocalInstalledFilterText => $"Bilgisayarımda Yüklü ({LocalInstalledCount})";
        public string ReadyFilterText => $"Yama hazır ({_all.Count(c => c.Entry.DownloadAvailable)})";
        /// <summary>
        /// True only when the catalog has loaded cards, the filtered view is empty, and a non-blank
        /// query is the reason.
        /// </summary>
        public bool IsEmptySearchResult => SignedIn && Phase == ExperiencePhase.Ready && _all.Count > 0 && Games.Count == 0 && !string.IsNullOrWhiteSpace(Query);

        /// <summary>
        /// Wraps the trimmed query in curly quotes, and is empty when there is no query.
        /// </summary>
        public string EmptySearchQueryLabel => string.IsNullOrWhiteSpace(Query) ? string.Empty : "“" + Query.Trim() + "”";
        /// <summary>
        /// A null query becomes empty, and the trimmed query is escaped before it is appended as a
        /// query-string value.
        /// </summary>
        public string EmptySearchRequestUrl => "https://yama.evvetec.example/yama-istekleri?q=" + Uri.EscapeDataString((Query ?? string.Empty).Trim());

    public NativeAnnouncementDefinition? TopAnnouncement => _topAnnouncement;
    public bool HasTopAnnouncement => _topAnnouncement is not null;
    /// <summary>
    /// A blank badge falls back to the default label.
    /// </summary>
    public string TopAnnouncementBadgeText => string.IsNullOrWhiteSpace(_topAnnouncement?.Badge) ? "DUYURU" : _topAnnouncement!.Badge;
    public string TopAnnouncementTitle => _topAnnouncement?.Title ?? string.Empty;
    public string TopAnnouncementMessage => _topAnnouncement?.Message ?? string.Empty;
    /// <summary>
    /// Only a DisplayMode of "marquee" (any letter case) scrolls; any other value, including null,
    /// renders statically.
    /// </summary>
    public bool IsTopAnnouncementMarquee => HasTopAnnouncement && string.Equals(_topAnnouncement?.DisplayMode, "marquee", StringComparison.OrdinalIgnoreCase);
    public bool IsTopAnnouncementStatic => HasTopAnnouncement && !IsTopAnnouncementMarquee;
    public string TopAnnouncementScrollSpeed => _topAnnouncement?.ScrollSpeed ?? "normal";
    /// <summary>
    /// The title is shown alone when the message is blank, so no dangling separator appears.
    /// </summary>
    public string TopAnnouncementMarqueeText => !string.IsNullOrWhiteSpace(TopAnnouncementMessage) ? TopAnnouncementTitle + "  —  " + TopAnnouncementMessage : TopAnnouncementTitle;
    public string TopAnnouncementActionLabel => string.IsNullOrWhiteSpace(_topAnnouncement?.ActionLabel) ? "İncele" : _topAnnouncement!.ActionLabel;
    /// <summary>
    /// An action exists only when the announcement targets a game id or a URL.
    /// </summary>
    public bool HasTopAnnouncementAction => _topAnnouncement is not null && (!string.IsNullOrWhiteSpace(_topAnnouncement.TargetGameId) || !string.IsNullOrWhiteSpace(_topAnnouncement.TargetUrl));

    public SponsorCampaignDefinition? HomeHeroSponsor => _homeHeroSponsor;
    public bool HasHomeHeroSponsor => _homeHeroSponsor is not null;
    /// <summary>
    /// Each of the three sponsor slots (home hero, catalog, detail) uses the same pattern: a
    /// default name, empty title and text, and a default call-to-action label when the field is
    /// blank.
    /// </summary>
    public string HomeHeroSponsorName => string.IsNullOrWhiteSpace(_homeHeroSponsor?.SponsorName) ? "Sponsor" : _homeHeroSponsor!.SponsorName;
    public string HomeHeroSponsorTitle => _homeHeroSponsor?.Title ?? string.Empty;
    public string HomeHeroSponsorShortText => _homeHeroSponsor?.ShortText ?? string.Empty;
    public string HomeHeroSponsorCtaLabel => string.IsNullOrWhiteSpace(_homeHeroSponsor?.CtaText) ? "İncele ↗" : _homeHeroSponsor!.CtaText;

    public SponsorCampaignDefinition? CatalogSponsor => _catalogSponsor;
    public bool HasCatalogSponsor => _catalogSponsor is not null;
    public string CatalogSponsorName => string.IsNullOrWhiteSpace(_catalogSponsor?.SponsorName) ? "Sponsor" : _catalogSponsor!.SponsorName;
    public string CatalogSponsorTitle => _catalogSponsor?.Title ?? string.Empty;
    public string CatalogSponsorShortText => _catalogSponsor?.ShortText ?? string.Empty;
    public string CatalogSponsorCtaLabel => string.IsNullOrWhiteSpace(_catalogSponsor?.CtaText) ? "İncele ↗" : _catalogSponsor!.CtaText;

    public SponsorCampaignDefinition? DetailSponsor => _detailSponsor;
    public bool HasDetailSponsor => _detailSponsor is not null;
    public string DetailSponsorName => string.IsNullOrWhiteSpace(_detailSponsor?.SponsorName) ? "Sponsor" : _detailSponsor!.SponsorName;
    public string DetailSponsorTitle => _detailSponsor?.Title ?? string.Empty;
    public string DetailSponsorShortText => _detailSponsor?.ShortText ?? string.Empty;
    public string DetailSponsorCtaLabel => string.IsNullOrWhiteSpace(_detailSponsor?.CtaText) ? "İncele ↗" : _detailSponsor!.CtaText;

    public int UnreadNotificationCount => _unreadNotificationCount;
    public bool HasUnreadNotifications => _unreadNotificationCount > 0;
    /// <summary>
    /// Counts above 9 collapse to "9+", e.g. 12 shows "9+".
    /// </summary>
    public string UnreadNotificationBadgeText => _unreadNotificationCount <= 9 ? _unreadNotificationCount.ToString() : "9+";

    // ── Yama Güncellemeleriniz Varmi Banner Alert ──
    public bool HasPatchUpdatesAlert => PatchUpdateGames.Count > 0;
    /// <summary>
    /// One update shows the installed and new versions, with a missing installed version shown as
    /// "1.0"; several updates show only the count; no updates gives empty text.
    /// </summary>
    public string PatchUpdatesAlertTitle => PatchUpdateGames.Count == 1
        ? $"Kurulu Yamanıza Güncelleme Geldi (v{PatchUpdateGames[0].Entry.InstalledPatchVersion ?? "1.0"} → v{PatchUpdateGames[0].PatchVersion})"
        : PatchUpdateGames.Count > 1 ? $"{PatchUpdateGames.Count} Kurulu Yamanıza Güncelleme Geldi" : string.Empty;
    /// <summary>
    /// With several updates the subtitle lists every game with its version step, separated by
    /// middle dots.
    /// </summary>
    public string PatchUpdatesAlertSubtitle => PatchUpdateGames.Count == 1
        ? $"{PatchUpdateGames[0].Title} için yeni Türkçe yama sürümü kurulum için hazır."
        : PatchUpdateGames.Count > 1 ? string.Join(" · ", PatchUpdateGames.Select(g => $"{g.Title} (v{g.Entry.InstalledPatchVersion ?? "1.0"} → v{g.PatchVersion})")) : string.Empty;
        public string DetectedVersion => _detectedVersion;
        public string Compatibility => _compatibility;
        /// <summary>
        /// A blank folder shows the not-selected text whatever the provider; unrecognized providers
        /// get the generic folder label.
        /// </summary>
        public string StoreSource => string.IsNullOrWhiteSpace(Folder) ? "Henüz seçilmedi" :
            (_provider switch
            {
                StoreProvider.Steam => "Steam",
                StoreProvider.Epic => "Epic Games",
                StoreProvider.GOG => "GOG",
                StoreProvider.Microsoft => "Microsoft Store",
                StoreProvider.Manual => "Elle seçilen klasör",
                _ => "Oyun klasörü"
            });
        public string? ValidatedExecutable => _validatedExecutable;
        /// <summary>
        /// Prefers the app id from Detail's Steam store entry and falls back to the catalog card's
        /// entry; it stays null when neither exists.
        /// </summary>
        public string? SteamAppId => Detail?.GetStore(StoreProvider.Steam)?.SteamAppId ?? (Detail is not null && _cards.TryGetValue(Detail.GameId, out var card) ? card.Entry.SteamAppId : null);

        /// <summary>
        /// A Steam launch needs the Steam provider, a known app id and a chosen folder.
        /// </summary>
        public bool CanLaunchSteamUri => _provider == StoreProvider.Steam && !string.IsNullOrWhiteSpace(SteamAppId) && !string.IsNullOrWhiteSpace(Folder);
        public bool FolderIdentityVerified => _folderIdentityVerified && !string.IsNullOrWhiteSpace(Folder);
        public string FolderDiscoveryLabel => VerifiedFolderPresentation.Label(_verifiedStoreProvider);
        /// <summary>
        /// Any verified store other than Manual selects the first glyph; a manual or unverified
        /// folder gets the second.
        /// </summary>
        public string FolderDiscoveryGlyph => _verifiedStoreProvider is { } detectedStore && detectedStore != StoreProvider.Manual
            ? "\uE7FC"
            : "\uE8B7";
        public string FolderDiscoveryHint => _verifiedStoreProvider is { } detectedStore && detectedStore != StoreProvider.Manual
            ? $"{FolderDiscoveryLabel} oyun klasörü ve mağaza kaydı doğrulandı."
            : "Seçilen oyun klasörü doğrulandı.";
        public bool CanOpenFolder => !IsBusy && !string.IsNullOrWhiteSpace(Folder);
        public bool CanLaunch => !IsBusy && (_validatedExecutable is not null || CanLaunchSteamUri);

        public (bool UseShellExecute, string? FileName, string? WorkingDirectory) GetLaunchTarget()
        {
            if (CanLaunchSteamUri)
            {
                var uri = $"steam://rungameid/{SteamAppId}";
                return (true, uri, null);
            }
            if (!string.IsNullOrWhiteSpace(_validatedExecutable) && File.Exists(_validatedExecutable))
            {
                return (false, _validatedExecutable, Path.GetDirectoryName(_validatedExecutable));
            }
            return (false, null, null);
        }

        /// <summary>
        /// With an output manifest, this is true when no file carries a delta. Without one, it is
        /// true when Detail is null, has no releases, or every release lists no source-file hashes.
        /// </summary>
        public bool IsFullFilePatch => Detail?.InstalledOutputManifest is { } outputs
            ? outputs.Files.All(file => file.Delta is null)
            : Detail?.PatchReleases.Count is 0 or null || Detail.PatchReleases.All(release => release.SourceFileSha256.Count == 0);
        /// <summary>
        /// Verification needs an idle state, a chosen folder and some evidence of a patch: an
        /// install record, a known detected patch, a current patch or a pending repair.
        /// </summary>
        public bool CanVerify => !IsBusy && !string.IsNullOrWhiteSpace(Folder) && (_installed is not null
            || _detectedPatch?.IsKnownInstalledPatch == true || PatchIsCurrent || _patchRepairRequired);
        /// <summary>
        /// Empty while no detail is loaded; an empty server list shows an explicit no-version text.
        /// </summary>
        public string SupportedVersions => Detail is null ? "" : Detail.SupportedGameVersions.Count == 0
            ? "Sunucu sürüm belirtmedi"
            : string.Join(", ", Detail.SupportedGameVersions);

        /// <summary>
        /// Empty while no detail is loaded.
        /// </summary>
        public string PatchVersionLabel => Detail is null ? "" : $"Türkçe yama v{Detail.PatchVersion}";
    }
}
