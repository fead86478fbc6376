using System.Linq;
using System.Reflection;

namespace EVVETEC.Shared.Branding;

public static class EvvetecBranding
{
    public const string AppName = "EVVETEC";
    public const string CenterName = "EVVETEC Çeviri Merkezi";
    public const string LauncherName = "EVVETEC Türkçe Yama Launcher";
    public const string PublicLauncherFileName = "EVVETEC-Turkce-Yama-Launcher.exe";
    /// <summary>
    /// Built from PublicLauncherFileName, so renaming the file also changes this URL.
    /// </summary>
    public const string PublicLauncherDownloadUrl =
        "https://ceviri.evvetec.example/" + PublicLauncherFileName;
    public const string PublicLauncherPageUrl =
        "https://ceviri.evvetec.example/turkce-yama-launcher/";
    public const string FooterText = "EVVETEC ÇEVİRİ  •  evvetec.example  •  SampleTranslator";
    public const string AuthorName = "SampleTranslator";
    public const string SiteUrl = "https://evvetec.example";
    public const string RegisterUrl = "https://evvetec.example/register";

    /// <summary>
    /// Avatar image used for development previews.
    /// </summary>
    public const string DevelopmentPreviewAvatarUrl =
        "https://evvetec.example/data/avatars/m/0/1.jpg";

    /// <summary>
    /// SiteHost is not used by IsAllowedUrl; only AllowedUrlHosts decides which hosts pass.
    /// </summary>
    public const string SiteHost = "evvetec.example";

    /// <summary>Hosts accepted by <see cref="IsAllowedUrl"/>.</summary>
    public static readonly string[] AllowedUrlHosts =
    {
        "evvetec.example",
        "www.evvetec.example",
        "ceviri.evvetec.example",
        "launcher.evvetec.example",
        "portal.evvetec.example",
        "yama.evvetec.example",
        // The forum hosts that the catalog accepts for a game's forum thread link.
        "forum.example",
        "www.forum.example"
    };

    /// <summary>
    /// Launcher version = the running entry assembly's own version.
    /// </summary>
    public static string LauncherVersion => GetEntryVersion();

    private static string GetEntryVersion()
    {
        var v = Assembly.GetEntryAssembly()?.GetName().Version;
        return v is not null
            ? $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}.{Math.Max(v.Revision, 0)}"
            : "0.1.0.0";
    }

    /// <summary>True for absolute HTTPS URLs whose host is one of <see cref="AllowedUrlHosts"/>.</summary>
    public static bool IsAllowedUrl(string? url)
    {
        // Null, empty, and whitespace-only input are all rejected.
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Only absolute URLs are accepted, so relative links are refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Plain http on an allowed host is still refused.
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return false;
        // The host must match exactly, ignoring case. Subdomains that are not in the list, such as
        // "x.evvetec.example", fail.
        return AllowedUrlHosts.Any(h =>
            string.Equals(uri.Host, h, StringComparison.OrdinalIgnoreCase));
    }
}
