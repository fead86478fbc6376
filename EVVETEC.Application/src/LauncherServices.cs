/*
 * Builds and owns the launcher's service graph. The private constructor validates configuration,
 * purges or migrates legacy app data, then picks native services when no integration API handler
 * is given and legacy backend services otherwise, and wires HTTP, authentication, access, catalog,
 * delivery, installation, update and reporting objects to one another. The static factories run
 * that constructor on a thread-pool thread with the production root, an isolated UI-test setup or
 * an integration-test root. Instance methods then use the graph: protected calls refresh the
 * session first, installation state is rebuilt from settings folders and backups, and removal
 * restores a backup and rewrites the install record. DisposeAsync flushes reporting before it
 * disposes the remaining services.
 */
using EVVETEC.Application.Native;
using EVVETEC.Application.Updates;
using EVVETEC.Infrastructure.Auth;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Infrastructure.Updates;
using EVVETEC.Installation.Engine;
using EVVETEC.Installation.InstallStrategies;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVVETEC.Application;

/// <summary>
/// Production kompozisyon kökü. Tüm somut bağımlılıklar burada tek bir yerde kurulur; UI, yönetici ve
/// oyun süreçlerinin hiçbiri altyapı sınıfını tanımaz.
/// </summary>
public sealed class LauncherServices : IAsyncDisposable
{
    /// <summary>
    /// Taken from the four-part assembly version; if the assembly has none, the throw happens
    /// during static initialization, so the first use of the class fails with a
    /// TypeInitializationException.
    /// </summary>
    public static string Version { get; } = typeof(LauncherServices).Assembly.GetName().Version?.ToString(4)
        ?? throw new InvalidOperationException("Launcher derleme sürümü okunamadı.");

    /// <summary>
    /// State root used whenever the constructor receives a null stateRoot; that null also marks the
    /// root as the default AppData root for purging and token persistence.
    /// </summary>
    public static string DefaultCacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EVVETEC",
        "OfLauncher");

    /// <summary>
    /// Sibling folder under the same EVVETEC folder in local AppData as the default root.
    /// </summary>
    public static string LegacyLauncherNewCacheRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EVVETEC",
        "LauncherNew");

    public AppConfiguration Configuration { get; }
    public EvvetecHttpClientFactory Http { get; }
    public IAuthenticationService Authentication { get; }
    public IAccountAccessService Access { get; }
    /// <summary>
    /// Set by the constructor and by SetNativeUpdatePolicy. NativeAccountAccessService reads it
    /// through a delegate, so later changes affect access checks immediately.
    /// </summary>
    public bool NativeMutationsAllowed { get; private set; }
    /// <summary>
    /// True exactly when the constructor received no integration API handler.
    /// </summary>
    public bool UsesNativeServices { get; }

    private readonly NativeClientOptions _nativeOptions;
    /// <summary>
    /// A non-empty pin list makes the constructor start native mode with mutations disallowed.
    /// </summary>
    public bool HasNativeUpdatePins => _nativeOptions.UpdatePins.Count > 0;
    public bool IsNativeDeliveryConfigured => _nativeOptions.IsDeliveryConfigured;

    /// <summary>
    /// Does nothing in legacy mode; in native mode the options object decides whether to throw.
    /// </summary>
    public void RequireNativeCatalogConfiguration()
    {
        if (UsesNativeServices)
            _nativeOptions.RequireCatalogConfiguration();
    }

    /// <summary>
    /// In legacy mode the result is always true whatever is passed; in native mode it follows the
    /// argument, so native with false yields false.
    /// </summary>
    internal void SetNativeUpdatePolicy(bool allowed) => NativeMutationsAllowed = !UsesNativeServices || allowed;

    /// <summary>
    /// Throws only in native mode while mutations are not allowed.
    /// </summary>
    public void RequireNativeMutationPolicy()
    {
        if (UsesNativeServices && !NativeMutationsAllowed)
            throw new LauncherUserException("UPDATE_POLICY_UNVERIFIED");
    }
    public ICatalogService Catalog { get; }
    public IForumReplyEntitlementService Forum { get; }
    /// <summary>
    /// Null in legacy mode, which also hands the encrypted delivery client no quota-exceeded
    /// callback.
    /// </summary>
    public NativeInstallationQuotaClient? Quota { get; }
    public GameCompatibilityEngine Compatibility { get; } = new();
    public InstallationEngine Installation { get; }
    /// <summary>Operations that must be serialized, such as update checks.</summary>
    public SemaphoreSlim MutationGate { get; } = new(1, 1);
    public BackupEngine Backups { get; }
    public GameStoreLocatorRegistry Locators { get; }
    public ILauncherUpdateService Updates { get; }
    public DistributionUpdateService DistributionUpdates { get; }
    public EvvetecLogger Logger { get; }
    public ImageDiskCache Images { get; }
    public SettingsStore Settings { get; }
    public DownloadService DownloadTransport { get; }
    public LauncherReporting Reporting { get; }
    public GameVersionMonitoring VersionMonitoring { get; }
    /// <summary>
    /// Result of the legacy purge and migration that runs before any directory is created.
    /// </summary>
    public LegacyAppDataPurgeReport StartupPurgeReport { get; }

    private readonly ProductionAnalyzerCoordinator _analyzers;
    /// <summary>
    /// Kept so DisposeAsync can clear the static analyzer hook only when it still points at this
    /// instance's delegate.
    /// </summary>
    private readonly Func<GameEngineKind, string, string, string?, CancellationToken, Task<AnalyzerWorkerResponse?>> _analyzerExecutor;

    // UI thread'i sync-over-async ile çökebilir; arka plandan oluştur.
    public static Task<LauncherServices> CreateAsync(string? isolatedStateRoot = null, ISystemBrowserLauncher? browser = null)
        => Task.Run(() => new LauncherServices(isolatedStateRoot, browser));

    /// <summary>
    /// Runs in native mode because no integration API handler is passed, and uses the test file's
    /// options, loopback transport and Steam root.
    /// </summary>
    public static Task<LauncherServices> CreateIsolatedUiTestAsync(string configJsonPath)
    {
        var cfg = IsolatedUiTestRuntime.LoadFromTempFile(configJsonPath);
        var nativeOptions = IsolatedUiTestRuntime.ReadNativeOptions(cfg);
        // Sends native HTTP traffic to the local mock server port from the test configuration.
        var transport = new IsolatedUiTestRuntime.LoopbackTestRoutingHandler(cfg.MockServerPort);
        var browser = new IsolatedUiTestRuntime.IsolatedBrowserLauncher();
        // A non-null state root means native token storage is created without persistence and the
        // legacy AppData root is not treated as the default.
        return Task.Run(() => new LauncherServices(cfg.StateRoot, browser, null, null, cfg.SteamRoot,
            true, nativeOptions, transport));
    }

    /// <summary>
    /// Passing an API handler selects legacy backend services; the identity handler goes to the
    /// backend authentication service.
    /// </summary>
    public static Task<LauncherServices> CreateIsolatedIntegrationAsync(
        string stateRoot,
        HttpMessageHandler api,
        HttpMessageHandler identity,
        string? steamRoot = null)
    {
        // The full path is checked and later passed on, so a relative or dotted root cannot
        // resolve outside the approved prefixes.
        var path = Path.GetFullPath(stateRoot);
        var artifactsPrefix = Path.Combine(DevelopmentPaths.ModuleRoot, "artifacts") + Path.DirectorySeparatorChar;
        // Both prefixes end in a separator, so a temp path such as C:\Temp\ does not also admit a
        // sibling folder like C:\TempOther.
        var tempPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
        // The comparison ignores case, matching Windows path rules.
        bool WithinApprovedTestRoot(string candidate) =>
            candidate.StartsWith(artifactsPrefix, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(tempPrefix, StringComparison.OrdinalIgnoreCase);
        if (!WithinApprovedTestRoot(path))
            throw new InvalidOperationException("Entegrasyon durumu yalnız çalışma alanının artifacts veya geçici test dizininde tutulabilir.");
        // The handler null checks run only after the state root has passed the prefix check.
        ArgumentNullException.ThrowIfNull(api); ArgumentNullException.ThrowIfNull(identity);
        // An optional test Steam library must sit under the same approved roots as the state root.
        if (steamRoot is not null && !WithinApprovedTestRoot(Path.GetFullPath(steamRoot)))
            throw new InvalidOperationException("Test Steam kitaplığı izinli test dizininde olmalıdır.");
        // The normalized path becomes the state root; the Steam root is passed as given.
        return Task.Run(() => new LauncherServices(path, null, api, identity, steamRoot));
    }

    /// <summary>
    /// Builds every service in dependency order. publishAnalyzerExecutor and the isolated native
    /// options and transport are set only by the UI-test factory; the integration handlers only by
    /// the integration factory.
    /// </summary>
    private LauncherServices(string? stateRoot, ISystemBrowserLauncher? browser = null,
        HttpMessageHandler? integrationApi = null, HttpMessageHandler? integrationIdentity = null,
        string? integrationSteamRoot = null, bool publishAnalyzerExecutor = true,
        NativeClientOptions? isolatedNativeOptions = null, HttpMessageHandler? isolatedNativeTransport = null)
    {
        Configuration = AppConfiguration.CreateProduction();
        // Every later root (logs, backups, temp, state) derives from this, so it must be set
        // before Validate and before any disk work.
        Configuration.CacheRoot = stateRoot ?? DefaultCacheRoot;
        Configuration.ShareCompatibilityObservations = true;
        Configuration.Validate();
        // Only isolated roots migrate from a LegacyLauncherNew folder inside the state root. The
        // default root passes null and is treated as the default AppData root.
        IReadOnlyList<string>? migrationSources = stateRoot is null
            ? null
            : [Path.Combine(Configuration.CacheRoot, "LegacyLauncherNew")];
        // Runs before EnsureDirectoriesExist, so migration sees the old layout before new folders
        // are created.
        StartupPurgeReport = LegacyAppDataPurger.PurgeAndMigrate(
            Configuration.CacheRoot,
            isDefaultAppDataRoot: stateRoot is null,
            additionalLegacyAppRoots: migrationSources);
        Configuration.EnsureDirectoriesExist();
        Logger = new EvvetecLogger(Configuration.LogRoot, "OfLauncher", true);
        // Legacy mode is chosen only when an integration API handler is supplied; both the
        // production and UI-test paths stay native.
        bool native = integrationApi is null; UsesNativeServices = native;
        // The isolated transport wins over the integration handler; in production both are null
        // and the factory uses its own. The channel string tells the server which mode the client
        // is in.
        Http = new EvvetecHttpClientFactory(Configuration.ApiBaseUrl, messageHandler: isolatedNativeTransport ?? integrationApi,
                clientVersion: Version, clientChannel: native ? "native" : "legacy");
        var nativeOptions = isolatedNativeOptions ?? NativeClientOptions.Production();
        _nativeOptions = nativeOptions;
        // Registers the package pins on a static classifier, so the registration applies
        // process-wide, not just to this instance.
        GameTargetFileClassifier.RegisterTrustedPackagePins(nativeOptions.PackagePins);
        var nativeMetadata = new NativeInstallationClient(Http, nativeOptions);
        // One proof object is shared by native authentication and the encrypted delivery client;
        // it is null in legacy mode.
        var nativeSessionProof = native ? new NativeSessionProof() : null;
        // Native tokens persist only on the default root. Legacy tokens also persist when an
        // integration identity handler is supplied.
        Authentication = native ? new NativeAuthenticationService(nativeOptions, Http,
            new TokenStorage(Configuration.CacheRoot, stateRoot is null), browser,
            isolatedNativeTransport, nativeSessionProof)
            : new BackendAuthenticationService(Configuration.Authentication,
            new TokenStorage(Configuration.CacheRoot, persist: stateRoot is null || integrationIdentity is not null),
            Http, browser, integrationIdentity, logger: Logger);
        // Native barındırmanın gerçek doğrulamadan önce ürün ara yüzüne erişmesi engellenmez;
        // ancak yalnız çok noktadan onaylanmış delivery yapılandırmasında başlangıçtan çalışanlar güvenilir sayılır.
        NativeMutationsAllowed = !native || nativeOptions.IsDeliveryConfigured && nativeOptions.UpdatePins.Count == 0;
        // The native access service gets a delegate rather than the current flag, so
        // SetNativeUpdatePolicy takes effect without rebuilding it.
        Access = native
            ? new NativeAccountAccessService(Authentication, nativeOptions.IsDeliveryConfigured,
                () => NativeMutationsAllowed)
            : new BackendAccountAccessService(Http, Logger, Version);
        // Each delegate forwards one more argument (bytes, then release id) to ForGameAsync and
        // returns null when no metadata comes back.
        Catalog = native
            ? new NativeCatalogService(Http, nativeOptions,
                async (id, ct) => (await nativeMetadata.ForGameAsync(id, ct).ConfigureAwait(false))?.Game,
                async (id, bytes, ct) => (await nativeMetadata.ForGameAsync(id, ct, bytes).ConfigureAwait(false))?.Game,
                async (id, bytes, releaseId, ct) =>
                    (await nativeMetadata.ForGameAsync(id, ct, bytes, releaseId).ConfigureAwait(false))?.Game)
            : new HttpCatalogService(Http, Logger);
        Forum = native ? new NativeForumReplyEntitlementService(Http) : new BackendForumReplyEntitlementService(Http);
        // The quota client refreshes the session through this instance's
        // PrepareProtectedSessionAsync before its own protected calls.
        Quota = native ? new NativeInstallationQuotaClient(Http, PrepareProtectedSessionAsync) : null;
        // Steam yalnız test kökünde, path override keşif başarısızken kullanılan yapılandırılmış test kurulu
        // — dışarıdan taşan ortam değişkeni gerçek kullanıcı dizinine yazmaz.
        var validator = new GameFolderValidator();
        // The environment variable is read only when an isolated root is in use and no integration
        // Steam root was given, so the default production root never reads it.
        var steamTestRaw = integrationSteamRoot is null && stateRoot is not null
            ? Environment.GetEnvironmentVariable("EVVETEC_TEST_STEAM_ROOT") : null;
        // An unset value or a folder that does not exist yields null, leaving the Steam locator to
        // normal discovery.
        var steamTestRoot = integrationSteamRoot ?? (string.IsNullOrEmpty(steamTestRaw) || !Directory.Exists(steamTestRaw)
            ? null
            : Path.GetFullPath(steamTestRaw));
        // One validator instance is shared by every store locator and later by the installation
        // engine.
        Locators = new GameStoreLocatorRegistry(
            new SteamGameLocator(validator, steamTestRoot), new EpicGameLocator(validator), new GogGameLocator(validator),
            new MicrosoftGameLocator(validator), new ManualGameLocator(validator));
        Backups = new BackupEngine(Configuration.BackupRoot);
        // In native mode delivery hosts are added to the configured domains with a
        // case-insensitive Distinct that keeps the first spelling; for example a.com plus A.com
        // and cdn.example gives a.com and cdn.example.
        var allowedDomains = native && nativeOptions.DeliveryHosts.Count > 0
            ? Configuration.AllowedDomains.Concat(nativeOptions.DeliveryHosts)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : Configuration.AllowedDomains;
        // The local copy is captured by the delivery client's rate delegate, so a limit later set
        // by ApplyDownloadPreferences is read on each call.
        var download = DownloadTransport = new DownloadService(Http, allowedHosts: allowedDomains);
        // Mode decides the delivery service and package signature verifier; the download service,
        // backups, validator, configuration and locators are the same objects exposed as
        // properties.
        Installation = new InstallationEngine(Authentication, Access, Catalog,
            native ? new NativeGameDeliveryService(nativeMetadata,
                    new NativeEncryptedDeliveryClient(Http, nativeOptions, nativeSessionProof, PrepareProtectedSessionAsync,
                        Quota is null ? null : Quota.RecordQuotaExceeded, () => download.MaximumBytesPerSecond))
                : new HttpGameDeliveryService(Http, Version),
            download, new PackageBuilder(), Backups, validator,
            [new FileOverlayInstallStrategy(), new PatchworkTextInstallStrategy(), new BepInExPluginInstallStrategy(), new UnityAssetInjectionInstallStrategy()],
            Configuration, Logger,
            signatureVerifier: native ? new NativePackageSignatureVerifier(nativeOptions)
                : new EcdsaPackageSignatureVerifier(Configuration.UpdateManifestSigningPublicKeySpkiBase64,
                    Configuration.UpdateManifestSigningKeyId), compatibilityLocators: Locators);
        // Native mode with artifact pins verifies update manifests against those pins; otherwise
        // the configured signing key and key id are used.
        var updateVerifier = native && nativeOptions.ArtifactPins.Count > 0
            ? new EcdsaManifestSignatureVerifier(nativeOptions.ArtifactPins)
            : new EcdsaManifestSignatureVerifier(Configuration.UpdateManifestSigningPublicKeySpkiBase64,
                Configuration.UpdateManifestSigningKeyId);
        // The legacy branch verifies distribution manifests with an embedded public key and key id
        // instead of configuration.
        var distributionVerifier = native && nativeOptions.ArtifactPins.Count > 0
            ? new DistributionManifestVerifier(nativeOptions.ArtifactPins, allowedDomains)
            : new DistributionManifestVerifier(
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==",
                "package-release-2026-01", allowedDomains);
        // Native mode asks the private executable channel and requires device publication
        // evidence; legacy mode uses the launcher version endpoint.
        Updates = new HttpLauncherUpdateService(Http, download, allowedDomains: allowedDomains, verifier: updateVerifier,
            logger: Logger,
            updateCatalogPath: native ? "updates/executable?schema_version=1&channel=private" : "launcher/version",
            devicePublicationEvidenceRequired: native,
            nativeOptions: nativeOptions);
        // Downloaded launcher updates are staged under LauncherUpdates inside the state root.
        DistributionUpdates = new DistributionUpdateService(Http, download,
            Path.Combine(Configuration.CacheRoot, "LauncherUpdates"), distributionVerifier,
            manifestPath: native ? "updates/executable?schema_version=1&channel=private" : "launcher/version",
            nativeChannel: native, nativeOptions: nativeOptions);
        // Images go under the ephemeral runtime root and use the isolated transport when one is
        // given.
        Images = new ImageDiskCache(Path.Combine(Configuration.EphemeralRuntimeRoot, "Images"), isolatedNativeTransport);
        Settings = new SettingsStore(Configuration.CacheRoot);
        Reporting = new LauncherReporting(Http, Configuration.EphemeralRuntimeRoot, Logger);
        // The deactivation task is discarded, so the event handler returns without waiting for it.
        Http.SessionTerminationObserved += (_, _, _) => _ = Reporting.DeactivateAsync();
        // Receives this instance itself.
        VersionMonitoring = new GameVersionMonitoring(this);
        _analyzers = new ProductionAnalyzerCoordinator(Configuration, Http, code => Logger.Info($"İmzalı analiz: {code}"), Version);
        // Checked on every call: native mode or a signed-out session returns a completed null
        // result instead of running the analyzer.
        _analyzerExecutor = (engine, folder, kind, relativePath, ct) =>
            !native && Authentication.IsAuthenticated ? _analyzers.AnalyzeAsync(engine, folder, kind, relativePath, ct)
            : Task.FromResult<AnalyzerWorkerResponse?>(null);
        // Every factory in this class leaves the flag true, so each instance installs its executor
        // on the static hook and replaces any earlier one.
        if (publishAnalyzerExecutor)
            BoundedGameAnalyzer.IsolatedWorkerExecutor = _analyzerExecutor;
        // Clears stale extraction folders left in the temp root by earlier runs.
        InstallationTempCleaner.CleanupStaleExtractDirectories(Configuration.TempRoot);
    }

    /// <summary>Masaüstü Ayarlar'daki indirme tercihlerini transport ve paket önbelleğine uygular.</summary>
    public void ApplyDownloadPreferences()
    {
        var directory = Settings.Value.DownloadDirectory;
        // A blank setting skips validation and is stored as is, clearing the custom cache
        // directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Relative paths are rejected before normalization so they cannot resolve against the
            // current directory.
            if (!Path.IsPathFullyQualified(directory)) throw new InvalidDataException("İndirme klasörü mutlak yol olmalıdır.");
            directory = Path.GetFullPath(directory);
            ProtectedPaths.Reject(directory);
            // Walks from the folder up to the drive root; levels that do not exist yet are
            // skipped, and any existing level that is a junction or symlink throws.
            for (var current = new DirectoryInfo(directory); current is not null; current = current.Parent)
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("İndirme klasöründe yönlendirme bağlantısı kullanılamaz.");
        }
        Configuration.PackageCacheDirectory = directory;
        // Only 0, 5, 10, 25 and 50 are accepted, converted from MiB to bytes per second; 25 gives
        // 26214400, while any other value such as 7 becomes 0, the same as the 0 option.
        DownloadTransport.MaximumBytesPerSecond = new[] { 0, 5, 10, 25, 50 }.Contains(Settings.Value.DownloadLimitMbps)
            ? Settings.Value.DownloadLimitMbps * 1024L * 1024L
            : 0;
    }

    public async Task RequireAccessAsync(AccountAccessOperation operation, CancellationToken ct, string? gameId = null, bool forceRefresh = true)
    {
        // The session is refreshed first so the access check runs with current credentials.
        await PrepareProtectedSessionAsync(ct).ConfigureAwait(false);
        AccountAccessResult access = await Access.CheckAccessAsync(operation, forceRefresh, ct, gameId)
            .ConfigureAwait(false);
        // Carries the status, reason, diagnostics and game id so callers can tell which operation
        // and game were refused.
        if (!access.Allows(operation)) throw new AccountAccessException(access.Status, access.ReasonCode, access.Diagnostics, gameId);
    }

    public async Task PrepareProtectedSessionAsync(CancellationToken ct)
    {
        // Only the two known authentication types can request a refresh; any other implementation
        // goes straight through.
        if (Authentication is BackendAuthenticationService { ShouldRefreshBeforeProtectedCall: true }
            or NativeAuthenticationService { ShouldRefreshBeforeProtectedCall: true })
        {
            AuthResult refresh = await Authentication.RefreshAsync(ct).ConfigureAwait(false);
            // Cancellation is checked again so a cancelled call is not reported as an expired
            // session.
            ct.ThrowIfCancellationRequested();
            // A failed refresh counts as backend unavailable when the service still reports a
            // session or when native auth marks its failure transient and recoverable; otherwise
            // it is an expired session.
            bool transient = Authentication.IsAuthenticated ||
                Authentication is NativeAuthenticationService { HasRecoverableSession: true, LastFailureWasTransient: true };
            if (!refresh.Success) throw new AccountAccessException(transient
                ? AccountAccessStatus.BackendUnavailable : AccountAccessStatus.SessionExpired);
        }
    }

    public async Task<InstalledPatchRecord?> ReadInstallationAsync(string gameId, string? folder, CancellationToken ct, string? gameSlug = null)
    {
        // The id is later used as a settings key and in file names, so it is validated before any
        // lookup.
        if (!IsSafeGameId(gameId)) throw new InvalidDataException("Oyun kimliği geçersiz.");
        ct.ThrowIfCancellationRequested();
        // Caller folder wins; otherwise prefer the path the user explicitly picked and saved in settings.
        string? effectiveFolder = folder;
        if (string.IsNullOrWhiteSpace(effectiveFolder))
        {
            // The settings are tried by game id first and then by slug.
            Settings.Value.GameFolders.TryGetValue(gameId, out effectiveFolder);
            if (string.IsNullOrWhiteSpace(effectiveFolder) && !string.IsNullOrWhiteSpace(gameSlug))
                Settings.Value.GameFolders.TryGetValue(gameSlug, out effectiveFolder);
        }
        if (!string.IsNullOrWhiteSpace(effectiveFolder))
        {
            // A configured folder that no longer exists returns null without cleaning anything.
            if (!Directory.Exists(effectiveFolder)) return null;
            // Index/yedek var olsa bile oyun çalıştırılabilirleri yoksa kurulu sayılmaz.
            if (!GameFolderPatchInspector.HasAnyGameExecutable(effectiveFolder)) {
                await GameFolderPatchInspector.CleanOrphanArtifactsWhenUninstalledAsync(
                    Backups, gameId, effectiveFolder, gameSlug).ConfigureAwait(false);
                return null;
            }
            // Doğrudan klasörü yedek listesi ile karşılaştır: gameId/slug/yol varyantları
            // klasör eşleşmesinde buluşur.
            var indexMatch = await Backups.DiscoverGameFolderBackupAsync(gameId, effectiveFolder, gameSlug)
                .ConfigureAwait(false);
            indexMatch ??= (await Backups.GetBackupsForGameAsync(gameId, gameSlug).ConfigureAwait(false))
                .FirstOrDefault(b => !b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)
                    && SamePath(b.GamePath, effectiveFolder));
            // No matching backup means nothing is installed, even with game files present.
            if (indexMatch is null) return null;
            // Index stale olsa bile gerçek pakete ait dosya yoksa "yüklü" gösterme.
            if (!GameFolderPatchInspector.IsBackupStillActiveOnDisk(effectiveFolder, indexMatch))
            {
                // The stale folder backup is deleted so later reads do not match it again.
                Backups.DeleteGameFolderBackupIfExists(effectiveFolder);
                return null;
            }
            return BuildRecordFromBackup(gameId, effectiveFolder, indexMatch);
        }
        // Klasör bilinmiyorsa yedeklerde kayıtlı oyun yolları denenir.
        var backups = await Backups.GetBackupsForGameAsync(gameId, gameSlug).ConfigureAwait(false);
        foreach (var discovered in backups.Where(b =>
                     !b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)))
        {
            // Missing paths are skipped without cleanup, unlike folders that exist but lack
            // executables.
            if (string.IsNullOrWhiteSpace(discovered.GamePath) || !Directory.Exists(discovered.GamePath)) continue;
            if (!GameFolderPatchInspector.HasAnyGameExecutable(discovered.GamePath))
            {
                await GameFolderPatchInspector.CleanOrphanArtifactsWhenUninstalledAsync(
                    Backups, gameId, discovered.GamePath, gameSlug).ConfigureAwait(false);
                continue;
            }
            if (!GameFolderPatchInspector.IsBackupStillActiveOnDisk(discovered.GamePath, discovered))
            {
                Backups.DeleteGameFolderBackupIfExists(discovered.GamePath);
                continue;
            }
            return BuildRecordFromBackup(gameId, discovered.GamePath, discovered);
        }
        return null;
    }

    /// <summary>
    /// A blank patch version becomes "1.0.0" and a null manifest hash becomes empty; the status is
    /// always INSTALLED.
    /// </summary>
    private static InstalledPatchRecord BuildRecordFromBackup(string gameId, string gamePath, BackupMetadata discovered) => new()
    {
        GameId = gameId,
        GamePath = gamePath,
        StoreProvider = discovered.StoreProvider,
        InstalledPatchVersion = string.IsNullOrWhiteSpace(discovered.PatchVersion) ? "1.0.0" : discovered.PatchVersion,
        InstalledAt = discovered.Timestamp,
        ManifestHash = discovered.ManifestHash ?? string.Empty,
        BackupId = discovered.BackupId,
        Files = discovered.InstalledStrategyFilesOrTrackedFiles(),
        InstalledFileHashes = discovered.InstalledFileHashes,
        InstallStrategy = discovered.InstallStrategy,
        InstalledSteamBuildId = discovered.InstalledSteamBuildId,
        PreviousPatchVersion = discovered.PreviousPatchVersion,
        PreviousPatchBackupId = discovered.PreviousPatchBackupId,
        Status = "INSTALLED"
    };

    /// <summary>
    /// Refuses while the game is running, otherwise restores the original files and marks the
    /// game's install record removed.
    /// </summary>
    public async Task RemoveAsync(InstalledPatchRecord record, IProgress<string>? progress, CancellationToken ct,
        GameDefinition? game = null)
    {
        // Any matching running process blocks removal before any file is touched.
        if (InstallationEngine.FindRunningGameProcesses(game, record.GamePath).Count > 0)
            throw new LauncherUserException("GAME_PROCESS_RUNNING", "Lütfen devam etmeden önce açık olan oyunu kapatın.");
        // Sets the record's status to REMOVED and its removal time; if it throws, the saved record
        // is left unchanged.
        await RestoreInstallationAsync(record, progress, ct, game?.Slug).ConfigureAwait(false);
        // The record the install wrote is replaced through a temporary file, so it is never left half written.
        var recordPath = Path.Combine(Configuration.StateRoot, $"{record.GameId}-install.json");
        // When no record file exists, nothing new is written.
        if (!File.Exists(recordPath)) return;
        await File.WriteAllTextAsync(recordPath + ".tmp", JsonSerializer.Serialize(record, AppJsonContext.Default.InstalledPatchRecord), ct).ConfigureAwait(false);
        // Overwrite is allowed so the move replaces the existing record in one step.
        File.Move(recordPath + ".tmp", recordPath, true);
    }

    /// <summary>Kullanıcının oyun hakkındaki geri bildirimini arka uç DTO kontratıyla sunucuya iletir.</summary>
    public async Task<bool> SubmitGameFeedbackAsync(GameFeedbackSubmissionRequest request, CancellationToken ct)
        => (await SubmitGameFeedbackWithReceiptAsync(request, ct).ConfigureAwait(false)).Accepted;

    public async Task<GameFeedbackSubmissionResponse> SubmitGameFeedbackWithReceiptAsync(GameFeedbackSubmissionRequest request, CancellationToken ct)
    {
        // An invalid game id is refused locally without a network call, because the id becomes
        // part of the URL.
        if (!IsSafeGameId(request.GameId)) return new GameFeedbackSubmissionResponse { Accepted = false };
        await PrepareProtectedSessionAsync(ct).ConfigureAwait(false);
        var payload = JsonSerializer.Serialize(request, AppJsonContext.Default.GameFeedbackSubmissionRequest);
        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        // Native mode adds the schema version query; legacy mode posts to the bare path.
        var path = UsesNativeServices ? $"games/{request.GameId}/feedback?schema_version=1" : $"games/{request.GameId}/feedback";
        using var response = await Http.Client.PostAsync(path, content, ct).ConfigureAwait(false);
        // A non-success status returns not accepted without reading the body.
        if (!response.IsSuccessStatusCode) return new GameFeedbackSubmissionResponse { Accepted = false };
        try
        {
            // Reads at most 32 KiB of the body.
            var bytes = await NativeHttp.BytesAsync(response, 32 * 1024, ct).ConfigureAwait(false);
            // A receipt is returned only when the body is non-empty and parses; an empty body or
            // any read or parse error falls through.
            if (bytes.Length > 0 && JsonSerializer.Deserialize<GameFeedbackSubmissionResponse>(bytes,
                    AppJsonContext.Default.GameFeedbackSubmissionResponse) is { } receipt) return receipt;
        }
        catch { }
        // A success status without a readable receipt still counts as accepted.
        return new GameFeedbackSubmissionResponse { Accepted = true };
    }

    public async Task<IReadOnlyList<InstalledPatchRecord>> ListLocalActiveInstallationsAsync(CancellationToken ct)
    {
        // Keyed by game id ignoring case, so two folder entries that resolve to the same game keep
        // only the last record read.
        var results = new Dictionary<string, InstalledPatchRecord>(StringComparer.OrdinalIgnoreCase);
        // The folder map is copied to an array first, so the loop does not enumerate the live
        // settings collection across awaits.
        foreach (var (key, path) in Settings.Value.GameFolders.ToArray())
        {
            ct.ThrowIfCancellationRequested();
            if (IsSafeGameId(key) && !string.IsNullOrWhiteSpace(path))
            {
                // The folder is passed explicitly, so the settings lookup inside
                // ReadInstallationAsync is skipped and no slug is used.
                var record = await ReadInstallationAsync(key, path, ct).ConfigureAwait(false);
                if (record?.Status == "INSTALLED") results[record.GameId] = record;
            }
        }
        return results.Values.ToList();
    }

    public async Task RecordSponsorClickAsync(string campaignId, string? gameId, CancellationToken ct)
    {
        // Empty or over-80-character campaign ids are dropped; the id is escaped before it enters
        // the URL.
        if (string.IsNullOrWhiteSpace(campaignId) || campaignId.Length > 80) return;
        try
        {
            var payload = JsonSerializer.Serialize(new { campaign_id = campaignId, game_id = gameId, client_version = Version });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The response status is not inspected, and any exception from serialization or the
            // post is ignored.
            using var response = await Http.Client.PostAsync($"sponsors/{Uri.EscapeDataString(campaignId)}/click?schema_version=1", content, ct).ConfigureAwait(false);
        }
        catch { }
    }


    /// <summary>
    /// Sets status and removal time on the passed record and throws on any mismatch or failed
    /// restore.
    /// </summary>
    private async Task RestoreInstallationAsync(InstalledPatchRecord record, IProgress<string>? progress, CancellationToken ct, string? gameSlug = null)
    {
        // Without a valid id and a backup id there is nothing verified to restore from.
        if (!IsSafeGameId(record.GameId) || string.IsNullOrWhiteSpace(record.BackupId))
            throw new InvalidDataException("Doğrulanmış özgün yedek bulunamadı.");

        // If the folder was moved or deleted externally, stale state must become a recoverable missing install, never a crash.
        if (!string.IsNullOrWhiteSpace(record.GamePath) && !Directory.Exists(record.GamePath))
        {
            // The record is marked removed without touching files, so the caller can save it as a
            // missing install.
            Backups.DeleteGameFolderBackupIfExists(record.GamePath);
            record.Status = "REMOVED";
            record.RemovedAt = DateTimeOffset.UtcNow;
            return;
        }

        // WriteIfMissing dosyaları orijinal paketten yoktu; rollback'te sadece launcher belirtecini çıkarmak
        // yerine manifestteki tam dosyaları silinir ki sonraki kurulum hiçbir artık çöp görmesin.
        if (record.IsAddOnlyDirectRemove)
        {
            // The game path is checked against protected locations before any file is deleted.
            ProtectedPaths.Reject(record.GamePath);
            await GameFolderPatchInspector.RemoveAddOnlyFilesAsync(record.GamePath, record.Files, progress, ct).ConfigureAwait(false);
            Backups.DeleteGameFolderBackupIfExists(record.GamePath);
            record.Status = "REMOVED";
            record.RemovedAt = DateTimeOffset.UtcNow;
            return;
        }
        // Önce doğrudan klasör yedeğini aday listeye dâhil et; aksi halde aynı BackupId index dışındaki
        // bir yola saklandığı için sessizce geri alınamıyordu.
        await Backups.DiscoverGameFolderBackupAsync(record.GameId, record.GamePath, gameSlug).ConfigureAwait(false);
        var backup = await Backups.GetBackupMetadataAsync(record.BackupId).ConfigureAwait(false);
        // Steam taramasından keşfedilen yedekler GameId olarak slug kullanabilir; restore/uninstall her iki
        // anahtarı da kabul eder (kurulum klasör eşleşmesiyle ayrıca kapılanır).
        var gameIdMatch = backup is not null
            && (string.Equals(backup.GameId, record.GameId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(gameSlug) && string.Equals(backup.GameId, gameSlug, StringComparison.OrdinalIgnoreCase)));
        // The backup must also point at the same folder as the record, compared by SamePath.
        if (backup is null || !gameIdMatch || !SamePath(backup.GamePath, record.GamePath)) throw new InvalidDataException("Yedek ve kurulum kaydı eşleşmiyor.");
        // Geçersiz metadata kurulum yolunu taşıyorsa sabit canonical yol kullanılır.
        if (!SamePath(backup.GamePath, record.GamePath) || !string.Equals(backup.GamePath, record.GamePath, StringComparison.Ordinal))
            backup.GamePath = record.GamePath;

        // Checked again just before the restore writes to the folder.
        ProtectedPaths.Reject(record.GamePath);
        var result = await Backups.RestoreAsync(record.BackupId, progress, ct).ConfigureAwait(false);
        // A failed restore surfaces as an IOException carrying the engine's message, leaving the
        // status unchanged.
        if (!result.Success) throw new IOException(result.ErrorMessage);
        record.Status = "REMOVED"; record.RemovedAt = DateTimeOffset.UtcNow;
    }


    /// <summary>
    /// Accepts 1 to 80 ASCII letters, digits, hyphens or underscores; "half-life_2" passes and
    /// "../x" fails.
    /// </summary>
    public static bool IsSafeGameId(string id) => id.Length is > 0 and <= 80 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// Blank input is never equal. Both sides switch / to the platform separator, are made absolute
    /// and lose a trailing separator, then compare ignoring case, so C:/Games/X/ equals c:\games\x.
    /// </summary>
    internal static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            var left = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.Replace('/', Path.DirectorySeparatorChar)));
            var right = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.Replace('/', Path.DirectorySeparatorChar)));
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Order matters: monitoring stops first, reporting flushes and is always disposed, then the
    /// analyzer hook, images, authentication, HTTP, logger and gate are released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await VersionMonitoring.DisposeAsync().ConfigureAwait(false);
            // The final flush gets five seconds and honours the user's share-observations setting;
            // a timeout is ignored, while other errors propagate after reporting is disposed.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try { await Reporting.FlushAsync(Settings.Value.ShareCompatibilityObservations, timeout.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        finally
        {
            await Reporting.DisposeAsync().ConfigureAwait(false);
        }
        // Clears the static hook only if it still holds this instance's delegate, so a newer
        // instance's executor is left in place.
        if (ReferenceEquals(BoundedGameAnalyzer.IsolatedWorkerExecutor, _analyzerExecutor))
            BoundedGameAnalyzer.IsolatedWorkerExecutor = null;
        _analyzers.Dispose();
        Images.Dispose();
        (Authentication as IDisposable)?.Dispose();
        // The logger is flushed after HTTP is disposed, and the mutation gate is disposed last.
        Http.Dispose(); await Logger.FlushAsync().ConfigureAwait(false); MutationGate.Dispose();
    }
}
