namespace EVVETEC.Shared.Models;

/// <summary>
/// Launcher güncelleme yüzdesini indirme boyutu ve aşamaya göre hesaplar.
///
/// İndirme aşaması %5 - %80 aralığında gerçek ilerleme gösterir.
/// Doğrulama %80 - %92, hazırlık %92 - %98, son kontroller %98 - %99,
/// tamamlama %100 olarak sabitlenir.
///
/// Kullanım:
///   var calculator = new LauncherUpdateProgressCalculator();
///   var progress = calculator.ReportPreparing("Manifest okunuyor...");
///   progress = calculator.ReportDownload(bytesDownloaded, totalBytes);
///   progress = calculator.ReportVerifying();
/// </summary>
public sealed class LauncherUpdateProgressCalculator
{
    /// <summary>
    /// Holds the highest percentage reported so far; every stage except Completed and Failed takes
    /// the max with it, so the bar never moves backwards within a stage.
    /// </summary>
    private int _lastPercentage;

    /// <summary>
    /// Hesaplanmış son yüzde.
    /// </summary>
    public int CurrentPercentage => _lastPercentage;

    /// <summary>
    /// Hesaplayıcıyı sıfırlar.
    /// </summary>
    public void Reset()
    {
        _lastPercentage = 0;
    }

    /// <summary>
    /// Hazırlık aşaması için yüzde hesaplar.
    /// </summary>
    public LauncherUpdateProgress ReportPreparing(
        string? customStatus = null)
    {
        // Preparing never goes below 5, but keeps a higher earlier value, so calling it after a
        // download leaves the bar where it was.
        var percentage = Math.Max(_lastPercentage, 5);
        _lastPercentage = percentage;

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Preparing,
            StageTitle = "GÜNCELLEME BİLGİSİ ALINIYOR",
            Percentage = percentage,
            StatusText = customStatus
                ?? "Güncelleme bilgisi alınıyor ve doğrulanıyor..."
        };
    }

    /// <summary>
    /// İndirme aşaması yüzdesini hesaplar (%5 - %80).
    /// İndirilen byte ve toplam boyuta göre gerçek yüzde gösterir.
    /// </summary>
    public LauncherUpdateProgress ReportDownload(
        long downloadedBytes,
        long totalBytes,
        string? customStatus = null)
    {
        int percentage;

        // A zero or negative total means the size is unknown, and dividing by it would give
        // infinity or NaN.
        if (totalBytes > 0)
        {
            // The ratio is clamped so that a byte count above the total or below zero cannot push
            // the bar out of the 5 to 80 band.
            var ratio = Math.Clamp(
                (double)downloadedBytes / totalBytes,
                0.0,
                1.0
            );

            // %5 - %80 aralığında indirme
            percentage = 5 + (int)Math.Round(ratio * 75.0);
        }
        else
        {
            // Toplam boyut bilinmiyorsa %40'ta bekle
            percentage = 40;
        }

        // İndirme bitince %80 civarında olsun
        percentage = Math.Clamp(
            Math.Max(_lastPercentage, percentage),
            5,
            80
        );

        _lastPercentage = percentage;

        var statusText = customStatus
            ?? "Yeni sürüm indiriliyor...";

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Downloading,
            StageTitle = "GÜNCELLEME İNDİRİLİYOR",
            Percentage = percentage,
            DownloadedBytes = downloadedBytes,
            TotalBytes = totalBytes,
            StatusText = statusText
        };
    }

    /// <summary>
    /// Doğrulama aşaması yüzdesini hesaplar (%80 - %92).
    /// </summary>
    public LauncherUpdateProgress ReportVerifying(
        string? customStatus = null)
    {
        // Verifying jumps straight to 85 and stays inside 80 to 92. Since earlier stages stop at
        // 80, it always reports 85 unless a later stage already raised the value.
        var percentage = Math.Clamp(
            Math.Max(_lastPercentage, 85),
            80,
            92
        );
        _lastPercentage = percentage;

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Verifying,
            StageTitle = "DOĞRULANIYOR",
            Percentage = percentage,
            StatusText = customStatus
                ?? "Paket bütünlüğü ve dijital imza doğrulanıyor..."
        };
    }

    /// <summary>
    /// Uygulama aşaması yüzdesini hesaplar (%92 - %98).
    /// </summary>
    public LauncherUpdateProgress ReportApplying(
        string? customStatus = null)
    {
        // Applying reports 95, or up to 98 if a higher value was already recorded.
        var percentage = Math.Clamp(
            Math.Max(_lastPercentage, 95),
            92,
            98
        );
        _lastPercentage = percentage;

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Applying,
            StageTitle = "UYGULANIYOR",
            Percentage = percentage,
            StatusText = customStatus
                ?? "Güncelleme uygulanmaya hazırlanıyor..."
        };
    }

    /// <summary>
    /// Son kontroller aşaması yüzdesini hesaplar (%98 - %99).
    /// Bu aşama tamamlama hazırlığı için kullanılır.
    /// </summary>
    public LauncherUpdateProgress ReportFinalizing(
        string? customStatus = null)
    {
        // Finalizing is effectively fixed at 99, because the max with 99 always meets the upper
        // clamp bound.
        var percentage = Math.Clamp(
            Math.Max(_lastPercentage, 99),
            98,
            99
        );
        _lastPercentage = percentage;

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Finalizing,
            StageTitle = "SON KONTROLLER",
            Percentage = percentage,
            StatusText = customStatus
                ?? "Son kontroller tamamlanıyor..."
        };
    }

    /// <summary>
    /// Tamamlanma aşaması %100 ile bitirilir.
    /// </summary>
    public LauncherUpdateProgress ReportCompleted(
        string? customStatus = null)
    {
        // Completed sets 100 unconditionally, so a later Preparing or Download report starts from
        // 100 until Reset is called.
        _lastPercentage = 100;

        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Completed,
            StageTitle = "TAMAMLANDI",
            Percentage = 100,
            StatusText = customStatus
                ?? "Güncelleme tamamlandı. Launcher yeniden başlatılıyor..."
        };
    }

    /// <summary>
    /// Hata aşaması - yüzde son değerde kalır.
    /// </summary>
    public LauncherUpdateProgress ReportFailed(string? errorMessage = null)
    {
        return new LauncherUpdateProgress
        {
            Stage = LauncherUpdateStage.Failed,
            StageTitle = "HATA",
            Percentage = Math.Min(_lastPercentage, 99),
            StatusText = string.IsNullOrWhiteSpace(errorMessage)
                ? "Güncelleme tamamlanamadı."
                : errorMessage
        };
    }

    /// <summary>
    /// byte /1024^n biçimlendirme yardımcı metot.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // The thresholds are binary multiples. 1536 gives "1.5 KB" and 1073741824 gives "1.00 GB".
        // The text uses the current culture's decimal separator.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
        };
    }
}
