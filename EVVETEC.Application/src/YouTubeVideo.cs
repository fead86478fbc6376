using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>
/// The video tab's view of a catalog video link and of the origins its embedded player may load.
/// </summary>
public static class YouTubeVideo
{
    private static readonly string[] PlayerOrigins = ["evvetec.launcher.new", "www.youtube-nocookie.com", "www.youtube.com"];

    /// <summary>
    /// The 11-character video id of a public YouTube link, or null for anything else.
    /// </summary>
    public static string? GetId(string? url) =>
        YouTubeVideoReference.TryParse(url, out var video) ? video!.VideoId : null;

    /// <summary>
    /// True for https on the default port at the player page's virtual host or the two YouTube
    /// player hosts, the origins the player's autoplay permission is set for.
    /// </summary>
    public static bool IsTrustedPlayerOrigin(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
        && parsed.IsDefaultPort && parsed.UserInfo.Length == 0
        && PlayerOrigins.Contains(parsed.Host, StringComparer.OrdinalIgnoreCase);
}
