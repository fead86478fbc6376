using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>
/// Turns account-access outcomes into the text shown before a download is allowed.
/// </summary>
public static class AccessFailurePresentation
{
    /// <summary>
    /// reason is read only for BackendUnavailable and for unlisted statuses. Under BackendUnavailable, timeout
    /// codes and network-error codes each get their own wording, and any other or null reason gets
    /// a generic one. Under unlisted statuses only FORUM_THREAD_NOT_CONFIGURED differs. Matching is
    /// exact and case-sensitive.
    /// </summary>
    public static string Message(
        AccountAccessStatus status,
        string? reason = null) => status switch
    {
        AccountAccessStatus.ForumReplyRequired =>
            "Yamayı indirmek için forum konusuna kısa bir mesaj bırakın. " +
            "“Teşekkürler” yazarak çeviri ekibine destek olabilirsiniz. " +
            "Mesajınızı gönderdikten sonra “Yeniden Denetle”ye basın.",
        AccountAccessStatus.SessionExpired =>
            "Oturumunuz geçersiz veya süresi dolmuş. Yeniden giriş yapın.",
        AccountAccessStatus.AccountBanned =>
            "Hesabınız yasaklı. Hesap durumunu forumdan inceleyebilirsiniz.",
        AccountAccessStatus.AccountInvalid =>
            "Sunucu hesabınızın geçersiz olduğunu bildirdi. Destek ile iletişime geçin.",
        AccountAccessStatus.AccountRestricted =>
            "Sunucu hesabınızın erişimini kısıtladı. Destek ile iletişime geçin.",
        AccountAccessStatus.EntitlementDenied =>
            "Sunucu bu yama için indirme izni vermedi. Destek ile iletişime geçin.",
        AccountAccessStatus.RateLimited =>
            "Çok sık deneme yapıldı. Biraz bekleyip yeniden denetleyin.",
        AccountAccessStatus.BackendUnavailable => reason is
            "BACKEND_TIMEOUT" or "FORUM_TIMEOUT"
                ? "Denetim zaman aşımına uğradı. Bağlantınızı kontrol edip yeniden denetleyin."
                : reason is "FORUM_NETWORK_ERROR" or "BACKEND_NETWORK_ERROR"
                    ? "Sunucuya güvenli bağlantı kurulamadı. " +
                      "Bağlantınızı kontrol edip yeniden denetleyin."
                    : "Erişim denetimi şu anda tamamlanamıyor. Biraz sonra yeniden denetleyin.",
        _ => reason == "FORUM_THREAD_NOT_CONFIGURED"
            ? "Bu oyun için forum konusu panelde tanımlanmamış. Destek ile iletişime geçin."
            : "Sunucudan geçerli bir erişim sonucu alınamadı. " +
              "İndirme başlatılmadı; yeniden denetleyin."
    };
}
