/*
 * Holds launcher settings and derives its working directories from them. CreateDevelopment and
 * CreateProduction build preset instances, and CreateProductionFromEnvironment starts from the
 * production preset and lets environment variables override the API URL, refresh interval,
 * download host list and update-manifest key. Validate rejects a production instance that has mock
 * auth, non-matching OAuth settings, a set but non-HTTPS API URL, or a bad host list; it also
 * rejects a bad host list in any environment. Persistent paths (State, Backups) sit under
 * CacheRoot. Logs, Temp and the default Packages folder sit under a system-temp subfolder whose
 * name is the first 12 hex characters of the SHA-256 of CacheRoot's full path.
 */
namespace EVVETEC.Infrastructure.Config;

/// <summary>
/// Uygulama geneli konfigurasyon.
/// Source level'de hardcoded hassas değerler burada toplanır.
/// </summary>
public sealed class AppConfiguration
{
    /// <summary>
    /// CreateProduction uses this as the API URL, and the EVVETEC_API_BASE_URL variable can replace
    /// it in CreateProductionFromEnvironment.
    /// </summary>
    public const string ProductionApiBaseUrl = "https://launcher.evvetec.com/api/native/v1/";

    /// <summary>
    /// API base URL.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "TODO_CONFIGURE";

    /// <summary>
    /// Ortam (development / production).
    /// </summary>
    public AppEnvironment Environment { get; set; } = AppEnvironment.Development;

    public bool IsProduction => Environment == AppEnvironment.Production;

    public bool IsDevelopment => Environment == AppEnvironment.Development;

    /// <summary>
    /// Geçerli indirme URL host'ları. Normal katalog host'unun dışına çıkılmaz.
    /// </summary>
    public string[] AllowedDomains { get; set; } = ["evvetec.com"];

    /// <summary>
    /// Production SPKI imza doğrulama açık anahtarı.
    /// </summary>
    public string? UpdateManifestSigningPublicKeySpkiBase64 { get; set; }

    /// <summary>Aktif imza anahtarı kimliği.</summary>
    public string? UpdateManifestSigningKeyId { get; set; }

    /// <summary>
    /// Production XenForo OAuth yapılandırması.
    /// Sadece açık endpoint'ler kabul edilir; wildcard redirect yoktur.
    /// </summary>
    public AuthenticationConfiguration Authentication { get; set; } = new();

    /// <summary>
    /// Mock auth etkin mi? Production'da ZORUNLU false.
    /// </summary>
    public bool IsMockAuthEnabled { get; set; } = false;

    /// <summary>
    /// Debug log etkin mi?
    /// </summary>
    public bool IsDebugLoggingEnabled { get; set; } = false;

    /// <summary>Anlık analizör modülü repo/manifest kökü.</summary>
    public string AnalyzerModuleRepositoryUrl { get; set; } = "https://launcher.evvetec.com/assets/launcher/modules/";

    /// <summary>SPKI modül imza açık anahtarı.</summary>
    public string? AnalyzerModulePublicKeySpkiBase64 { get; set; }

    /// <summary>Analizör modülü signature key id alanı.</summary>
    public string? AnalyzerModuleKeyId { get; set; }

    /// <summary>Kalıcı kurulum kökü; varsayılanı LocalApplicationData altındadır.</summary>
    public string CacheRoot { get; set; } = DefaultCacheRoot;

    /// <summary>Açıkça seçilen paket önbelleği dizini.</summary>
    public string? PackageCacheDirectory { get; set; }
    /// <summary>Log, temp ve paket artıkları için geçici dizin kökü.</summary>
    public string EphemeralRuntimeRoot =>
        Path.Combine(Path.GetTempPath(), "EVVETEC-OfLauncher",
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(CacheRoot)))).Substring(0, 12));

    /// <summary>
    /// The default keeps install state per user under LocalApplicationData\EVVETEC\OfLauncher.
    /// </summary>
    private static string DefaultCacheRoot => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "EVVETEC", "OfLauncher");

    /// <summary>
    /// An explicit PackageCacheDirectory wins and is normalized to a full path. Otherwise packages
    /// go to Packages under the ephemeral root. Because that root's name hashes the full CacheRoot
    /// path, two different CacheRoot values get separate temp trees, while the same CacheRoot
    /// always maps back to the same one.
    /// </summary>
    public string PackageCacheRoot =>
        !string.IsNullOrWhiteSpace(PackageCacheDirectory) ? Path.GetFullPath(PackageCacheDirectory)
        : Path.Combine(EphemeralRuntimeRoot, "Packages");
    /// <summary>
    /// Logs live under the system temp folder, unlike State and Backups, which stay under the
    /// persistent CacheRoot.
    /// </summary>
    public string LogRoot => Path.Combine(EphemeralRuntimeRoot, "Logs");
    /// <summary>Durum dosyalarının kökü.</summary>
    public string StateRoot => Path.Combine(CacheRoot, "State");
    /// <summary>Yedeklerin kökü.</summary>
    public string BackupRoot => Path.Combine(CacheRoot, "Backups");
    /// <summary>
    /// EnsureDirectoriesExist creates this folder, which also creates the ephemeral root above it.
    /// </summary>
    public string TempRoot => Path.Combine(EphemeralRuntimeRoot, "Temp");

    /// <summary>Catalog/event/remote-install yenileme aralığı.</summary>
    public TimeSpan CatalogRefreshInterval { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Uyumluluk gözlemlerini paylaşma izni.</summary>
    public bool ShareCompatibilityObservations { get; set; } = true;
    /// <summary>Geliştirme veri kökü.</summary>
    public string LauncherDevDataRoot { get; set; } = string.Empty;

    /// <summary>
    /// The API URL is left at its unconfigured default, so Validate's HTTPS check is skipped, and
    /// mock auth passes because the production-only checks do not apply. The single default allowed
    /// domain satisfies the host-list check.
    /// </summary>
    public static AppConfiguration CreateDevelopment(string devDataRoot = "") => new()
    {
        Environment = AppEnvironment.Development,
        ApiBaseUrl = "TODO_CONFIGURE",
        IsMockAuthEnabled = true,
        IsDebugLoggingEnabled = true,
        ShareCompatibilityObservations = false,
        LauncherDevDataRoot = devDataRoot
    };

    /// <summary>
    /// Authentication comes from the fixed public-client preset, so Authentication.IsConfigured
    /// holds unless a caller changes it. CatalogRefreshInterval keeps its 5-minute default and
    /// ShareCompatibilityObservations stays true.
    /// </summary>
    public static AppConfiguration CreateProduction() => new()
    {
        Environment = AppEnvironment.Production,
        ApiBaseUrl = ProductionApiBaseUrl,
        AllowedDomains =
        [
            "evvetec.com",
            "launcher.evvetec.com",
            "portal.evvetec.com",
            "download.evvetec.com"
        ],
        UpdateManifestSigningPublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==",
        UpdateManifestSigningKeyId = "package-release-2026-01",
        AnalyzerModulePublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE42frmov5uY+xgdVjcOHrSH5TFAWuErkCTiLudiuZc+sfgTwskKw56q1AfbGP6Efxg8Se6XD9KNRYxUrTnvKEjw==",
        AnalyzerModuleKeyId = "of-gie-module-20261021",
        Authentication = AuthenticationConfiguration.CreateXenForoLauncherPublicClient(),
        IsMockAuthEnabled = false,
        IsDebugLoggingEnabled = false
    };

    /// <summary>
    /// Nothing here calls Validate, so overridden values are checked only when the caller runs it.
    /// </summary>
    public static AppConfiguration CreateProductionFromEnvironment()
    {
        var configuration = CreateProduction();
        // ReadEnvironment turns an unset or whitespace-only variable into null, so the preset
        // value is kept.
        configuration.ApiBaseUrl = ReadEnvironment("EVVETEC_API_BASE_URL") ?? configuration.ApiBaseUrl;
        // This always replaces the interval: a parsed value is clamped, and anything else gives 5
        // minutes.
        configuration.CatalogRefreshInterval = ReadCatalogRefreshInterval();
        var hosts = ReadEnvironment("EVVETEC_ALLOWED_DOWNLOAD_HOSTS");
        // Example: "a.com, A.com ,,b.com" becomes ["a.com", "b.com"], because Distinct keeps the
        // first spelling. A value of "," is not whitespace but splits to an empty array, which
        // Validate then rejects.
        if (!string.IsNullOrWhiteSpace(hosts))
            configuration.AllowedDomains = hosts.Split(',', StringSplitOptions.TrimEntries |
                StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The key and its key id are overridden independently, and neither is parsed or matched
        // against the other here.
        configuration.UpdateManifestSigningPublicKeySpkiBase64 =
            ReadEnvironment("EVVETEC_UPDATE_MANIFEST_PUBLIC_KEY_SPKI_BASE64") ??
            configuration.UpdateManifestSigningPublicKeySpkiBase64;
        configuration.UpdateManifestSigningKeyId =
            ReadEnvironment("EVVETEC_UPDATE_MANIFEST_SIGNING_KEY_ID") ??
            configuration.UpdateManifestSigningKeyId;
        return configuration;
    }

    /// <summary>Production için temel güvenlik parametre kontrolleri.</summary>
    public void Validate()
    {
        // Every check here throws InvalidOperationException at the first failing rule, so only one
        // problem is reported per call.
        if (IsProduction && IsMockAuthEnabled)
        {
            throw new InvalidOperationException(
                "GÜVENLIK HATASI: Production ortamında mock auth etkinleştirilemez.");
        }

        // IsConfigured demands an exact match with the fixed endpoint contract, so any edited
        // endpoint, client id or scope fails here.
        if (IsProduction && !Authentication.IsConfigured)
        {
            throw new InvalidOperationException(
                "GÜVENLIK HATASI: Production XenForo OAuth yapılandırması izinli " +
                "public-client sözleşmesiyle eşleşmiyor.");
        }

        // A URL that is blank or equal to the default value passes. Only a URL that is set but not
        // absolute HTTPS fails.
        if (IsProduction &&
            !IsNotConfigured(ApiBaseUrl) &&
            !IsHttpsAbsoluteUrl(ApiBaseUrl))
        {
            throw new InvalidOperationException(
                "GÜVENLIK HATASI: Production API URL yalnızca HTTPS olabilir.");
        }

        // This rule is not limited to production: an empty list, or any null or whitespace entry,
        // throws.
        if (AllowedDomains.Length == 0 ||
            AllowedDomains.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException(
                "GÜVENLIK HATASI: İzinli indirme host listesi geçersiz.");
        }
    }

    /// <summary>
    /// Gerekli dizinlerin varlığını sağlar.
    /// </summary>
    public void EnsureDirectoriesExist()
    {
        // The Logs folder and the default Packages folder are not created by this method.
        Directory.CreateDirectory(CacheRoot);
        Directory.CreateDirectory(TempRoot);
        // PackageCacheRoot is created only when an explicit directory was chosen; otherwise it
        // would resolve under the ephemeral root.
        if (!string.IsNullOrWhiteSpace(PackageCacheDirectory))
            Directory.CreateDirectory(PackageCacheRoot);
    }

    /// <summary>
    /// Production backend konfigürasyonu hazır mı?
    /// </summary>
    public bool IsProductionBackendConfigured =>
        IsProduction && IsHttpsAbsoluteUrl(ApiBaseUrl) && IsProductionAuthenticationConfigured;

    /// <summary>
    /// This is true only in production and only when Authentication matches the fixed contract.
    /// IsProductionBackendConfigured adds a stricter URL test than Validate: an API URL left at its
    /// default makes that property false.
    /// </summary>
    public bool IsProductionAuthenticationConfigured =>
        IsProduction && Authentication.IsConfigured;

    public static bool IsHttpsAbsoluteUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is true for null, empty, whitespace, or the default literal in any letter case.
    /// </summary>
    public static bool IsNotConfigured(string? value) =>
        string.IsNullOrWhiteSpace(value) ||
        string.Equals(value, "TODO_CONFIGURE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The value is trimmed, and an unset or whitespace-only variable yields null, so callers can
    /// fall back with ??.
    /// </summary>
    private static string? ReadEnvironment(string name) =>
        System.Environment.GetEnvironmentVariable(name)?.Trim() is { Length: > 0 } value ? value : null;

    private static TimeSpan ReadCatalogRefreshInterval()
    {
        // Examples: "30" gives 60 s, "3600" gives 1800 s, "-5" gives 60 s, and "abc" or an unset
        // variable gives 5 minutes.
        return int.TryParse(ReadEnvironment("EVVETEC_CATALOG_REFRESH_INTERVAL_SECONDS"),
            out var seconds)
            ? TimeSpan.FromSeconds(Math.Clamp(seconds, 60, 1800))
            : TimeSpan.FromMinutes(5);
    }
}
