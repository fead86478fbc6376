/*
 * Turns launcher failures into short Turkish text for the user. Reason codes map through ForCode,
 * exceptions through FromException, and operation failures are built by FormatOperationFailure
 * from an action, a stage label, an HTTP status label and a tracking id. ForDisplay is the final
 * filter: blank text, or text that LooksTechnical flags, becomes General, so paths, file names,
 * hashes, stack frames and credential-like text are not shown. LauncherUserException carries a
 * code and an optional custom message into this path.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;

namespace EVVETEC.Application;

public static class LauncherUserMessages
{
    public const string Compatibility = "Oyun dosyaları desteklenen sürümle eşleşmiyor. Değiştirilmiş veya farklı sürüme ait dosyalar olabilir. Kurulum başlatılmadı.";
    public const string CleanBackupMissing = "Orijinal oyun dosyası yedeği bulunamadı veya Steam güncellemesiyle değişti. Lütfen önce Steam üzerinden oyun dosyalarının bütünlüğünü doğrulayıp tekrar deneyin.";
    public const string General = "İşlem tamamlanamadı. Yeniden deneyin; sorun sürerse Hata Bildir penceresinden ekibe iletin.";

    /// <summary>
    /// Several codes share one message. Any code not listed here falls to General, including codes
    /// added elsewhere later.
    /// </summary>
    public static string ForCode(string code) => code switch
    {
        "PATCH_ALREADY_CURRENT" => "Güncel Türkçe yama zaten kurulu. Yeniden kurulum gerekmiyor.",
        "CLEAN_BACKUP_SOURCE_MISSING" => CleanBackupMissing,
        "PATCH_TRANSITION_UNVERIFIED" or "GAME_COMPATIBILITY_UNVERIFIED" or "RELEASE_RESOLUTION_FAILED" => Compatibility,
        "RELEASE_VALIDATION_SNAPSHOT_MISSING" or "RELEASE_VALIDATION_SNAPSHOT_STALE" or "RELEASE_VALIDATION_HASHES_MISSING"
            => "Oyun dosyaları yeniden denetlenmeli. Kurulum başlatılmadı; oyun klasörünü tekrar doğrulayın.",
        "GAME_PROCESS_RUNNING" => "Lütfen devam etmeden önce açık olan oyunu kapatın.",
        "INSUFFICIENT_DISK_SPACE" => "Hedef oyun diskinde yeterli boş alan yok. Yedekleme ve kurulum için ek boş alan açıp tekrar deneyin.",
        "PATCH_MAINTENANCE" => "Bu Türkçe yama şu anda güncelleniyor, kısa süre içinde tekrar açılacaktır.",
        "ACTIVE_PATCH_QUOTA_EXCEEDED" => "Aktif Türkçe yama kurulum kotanız dolu. Yeni bir oyuna kurulum yapmadan önce kurulu yamanızı kaldırabilirsiniz.",
        "MANIFEST_SIGNATURE_INVALID" or "MANIFEST_INVALID" => "Yama bilgileri güvenle doğrulanamadı. Kurulum başlatılmadı.",
        "PACKAGE_SIZE_MISMATCH" or "PACKAGE_SHA_MISMATCH" => "İndirilen paket doğrulanamadı. Lütfen yeniden deneyin.",
        "CATALOG_INVALID" => "Oyun listesi şu anda yüklenemiyor. Lütfen yeniden deneyin.",
        "NETWORK_UNAVAILABLE" => "Sunucuya bağlanılamadı. Bağlantınızı kontrol edip yeniden deneyin.",
        "UPDATE_POLICY_UNVERIFIED" => "Güvenli sürüm denetimi tamamlanmadı. Oyun listesi görüntülenebilir; dosya değiştiren işlemler henüz açılamaz.",
        _ => General
    };

    /// <summary>Teknik aşamayı kullanıcının anlayacağı sade bir ifadeye çevirir.</summary>
    public static string StageLabel(string? stage) => stage switch
    {
        "Authorize" => "Erişim Kontrolü",
        "ReleaseSelection" or "Preparation" => "Sürüm Seçimi",
        "GameFolderValidation" or "PreInstallCompatibility" => "Klasör Doğrulama",
        "ManifestFetch" or "Manifest" or "ManifestValidation" => "Paket Bilgisi Kontrolü",
        "KeyRelease" or "DownloadAuthorization" => "İndirme Hazırlığı",
        "R2Download" or "PackageDownload" => "Paket İndirme",
        "PackageVerify" => "Paket Doğrulama",
        "PackageDecrypt" => "Paket Hazırlama",
        "PackageExtract" => "Paket Açma",
        "GameProcessCheck" => "Açık Oyun Kontrolü",
        "StoragePreflight" => "Disk Alanı Kontrolü",
        "Backup" => "Yedekleme",
        "FileApply" => "Dosya Uygulama",
        "Verify" => "Yama Doğrulama",
        "Uninstall" => "Yama Kaldırma",
        _ => "Kurulum"
    };

    /// <summary>
    /// Arms are tried in order, so 502/504 and 503 must stay above the &gt;= 500 catch-all, and the
    /// specific 4xx codes must stay above &gt;= 400. For example, 500 gives the generic server text
    /// and 418 gives the generic request text. Null, or any code below 400, gives an empty string,
    /// which callers treat as "no segment".
    /// </summary>
    public static string HttpStatusLabel(int? status) => status switch
    {
        502 or 504 => "Sunucu geçici olarak yanıt vermedi",
        503 => "Hizmet geçici olarak kullanılamıyor",
        >= 500 => "Sunucu geçici bir sorun bildirdi",
        // 401/403/404 — destek için durum kodunu kullanıcıya sade açıklarla sun.
        401 => "Oturum doğrulanamadı",
        403 => "Erişim izni onaylanmadı",
        404 => "Yayın kaynağı bulunamadı",
        429 => "Çok sık istek gönderildi; kısa süre bekleyin",
        409 => "İşlem çakışması oluştu",
        >= 400 => "İstek tamamlanamadı",
        _ => ""
    };

    /// <summary>
    /// Joins segments with " · ". The action and stage header always comes first, then the status
    /// label, the tracking id and the auto-report note when each is present. For example, action
    /// "Kurulum", stage "Backup" and status 503 start with "Kurulum tamamlanamadı — Aşama:
    /// Yedekleme · Hizmet geçici olarak kullanılamıyor".
    /// </summary>
    public static string FormatOperationFailure(string actionLabel, string? stage, int? httpStatus, string? reasonCode, string? backendReasonCode, string? correlationId, bool autoReported = true)
    {
        // The capacity of 4 matches the largest number of segments this method can add.
        var segments = new List<string>(4)
        {
            $"{NormalizeActionLabel(actionLabel)} tamamlanamadı — Aşama: {StageLabel(stage)}"
        };
        var statusLabel = HttpStatusLabel(httpStatus);
        if (!string.IsNullOrEmpty(statusLabel)) segments.Add(statusLabel);
        // The tracking segment is added only when CleanToken returns non-empty text.
        var cleanCorrelationId = NativeDeliveryDiagnostics.CleanToken(correlationId, 24);
        if (!string.IsNullOrEmpty(cleanCorrelationId)) segments.Add($"Takip: {cleanCorrelationId}");
        if (autoReported) segments.Add("Teknik ayrıntılar EVVETEC ekibine otomatik iletildi.");
        // The whole joined line goes through ForDisplay. A slash in the action label, or a total
        // over 500 characters, therefore replaces the entire message with General, not just one
        // segment.
        return ForDisplay(string.Join(" · ", segments));
    }

    /// <summary>Bilinen hata tipleri için kullanıcı dostu Türkçe metin üretir. Bilinmeyenler General'e düşer.</summary>
    public static string FromException(Exception error)
    {
        // A blank custom message falls back to the code's text. A non-blank one is still filtered
        // by ForDisplay and may become General.
        if (error is LauncherUserException user)
            return string.IsNullOrWhiteSpace(user.CustomMessage) ? ForCode(user.Code) : ForDisplay(user.CustomMessage);

        if (error is NativeConfigurationException)
            return "Uygulama yapılandırması doğrulanamadı. Lütfen güncel OF Launcher sürümünü kullanın.";

        // Update feed yayınlanmadıysa tüm program akışı iptal olmasın: oyunlar kilitlenmeden katalogla devam et.
        if (error is NativeUpdateConfigurationException)
            return "Güncelleme kanalı henüz yayımlanmadı. Oyun listesini görüntüleyebilirsiniz; kurulum işlemleri kapalı kalır.";

        if (error is HttpRequestException http)
        {
            // An HttpRequestException with no status code is reported as a network outage.
            // Statuses not listed below get a generic server message.
            if (!http.StatusCode.HasValue)
                return ForCode("NETWORK_UNAVAILABLE");

            return http.StatusCode.Value switch
            {
                HttpStatusCode.Unauthorized => "Oturum doğrulanamadı. Yeniden giriş yapın.",
                HttpStatusCode.Forbidden => "Bu işlem için sunucu erişim izni vermedi.",
                HttpStatusCode.NotFound => "Launcher hizmet adresi sunucuda bulunamadı. Doğrulanmış Launcher sürümünü kullanın.",
                HttpStatusCode.TooManyRequests => "Sunucunun istek sınırına ulaşıldı. Bir süre bekleyip yeniden deneyin.",
                HttpStatusCode.ServiceUnavailable => "Launcher hizmeti sunucuda henüz kullanıma hazır değil. Bağlantı kuruldu ancak hizmet kullanılamıyor.",
                _ => "Launcher sunucusu isteği tamamlayamadı. Daha sonra yeniden deneyin."
            };
        }

        // Malformed JSON and catalog load failures both report that the game list cannot be
        // loaded.
        if (error is JsonException or CatalogLoadException)
            return ForCode("CATALOG_INVALID");

        if (error is UnauthorizedAccessException)
            return "Dosyalara erişilemiyor. Klasör izinlerini kontrol edin.";

        // TaskCanceledException derives from OperationCanceledException, so task cancellations
        // also land here.
        if (error is OperationCanceledException)
            return "İşlem iptal edildi.";

        return General;
    }

    /// <summary>Ekrana giden son savunma: bilinmeyen/teknik ifade kullanıcıya çıplak kalmaz.</summary>
    public static string ForDisplay(string? message) => string.IsNullOrWhiteSpace(message)
        ? General
        : LooksTechnical(message) ? General : message;

    /// <summary>
    /// Hands exception inspection to NativeDeliveryDiagnostics.Extract together with fallbackStage
    /// and correlationId. The captured stage, status and id are then formatted like any other
    /// operation failure.
    /// </summary>
    public static string FormatExceptionFailure(string actionLabel, Exception error, string fallbackStage, string? correlationId = null, bool autoReported = true)
    {
        var capture = NativeDeliveryDiagnostics.Extract(error, fallbackStage, correlationId);
        return FormatOperationFailure(actionLabel, capture.Stage, capture.HttpStatus, capture.ReasonCode, capture.BackendReasonCode, capture.CorrelationId, autoReported);
    }

    /// <summary>
    /// A null or blank label becomes the generic word for "operation"; any other label is trimmed.
    /// </summary>
    private static string NormalizeActionLabel(string? actionLabel) => string.IsNullOrWhiteSpace(actionLabel) ? "İşlem" : actionLabel.Trim();

    private static bool LooksTechnical(string text)
    {
        // Counts such as "12/40" or "3 / 10" (up to six digits on each side) become COUNT first,
        // so progress text is not caught by the slash rule below.
        var probe = Regex.Replace(text, @"\b\d{1,6}\s*/\s*\d{1,6}\b", "COUNT", RegexOptions.CultureInvariant);
        // Flags text over 500 characters. It also flags text that contains, ignoring case, any
        // slash or backslash, a 64-character hex run, a file name with one of the listed
        // extensions, "Exception" or "StackTrace", "$.", a stack-frame shape "at Name(", or a
        // Bearer/token/password/secret assignment. For example, "C:\Oyun" and "Data.json" are
        // flagged, but "12/40 dosya" is not.
        return text.Length > 500 || Regex.IsMatch(
            probe,
            @"[\\/]|\b[0-9a-fA-F]{64}\b|\b[\w.-]+\.(dll|exe|assets|txt|json|zip|oynpkg)\b|Exception|StackTrace|\$\.|\bat\s+[\w.]+\(|Bearer\s|token\s*[=:]|password\s*[=:]|secret\s*[=:]",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}

/// <summary>UI'nin tam verdiği, doğrudan kullanıcı mesajına dönüşen hata.</summary>
public sealed class LauncherUserException : Exception
{
    /// <summary>
    /// Without a custom message the exception's Message is the user text for the code.
    /// </summary>
    public LauncherUserException(string code, string? customMessage = null)
        : base(string.IsNullOrWhiteSpace(customMessage) ? LauncherUserMessages.ForCode(code) : customMessage)
    {
        // CustomMessage keeps the raw argument, blank or not, so FromException can choose between
        // ForCode and ForDisplay. Message already holds the resolved text.
        Code = code;
        CustomMessage = customMessage;
    }

    public string Code { get; }
    public string? CustomMessage { get; }
}
