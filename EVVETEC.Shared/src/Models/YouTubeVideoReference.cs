/*
 * Parses a pasted HTTPS YouTube link into an 11-character video id and rebuilds a canonical watch
 * URL from that id alone.
 */
using System.Text.RegularExpressions;

namespace EVVETEC.Shared.Models;

/// <summary>Canonical public YouTube video identity; playlist/list/private-secret URLs are unrepresentable.</summary>
public sealed record YouTubeVideoReference(string VideoId)
{
    public string WatchUrl => "https://www.youtube.com/watch?v=" + VideoId;

    public static bool TryParse(string? value, out YouTubeVideoReference? video)
    {
        video = null;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 500)
        {
            return false;
        }

        value = value.Trim();
        // Backslashes, percent escapes and control characters are rejected before parsing. So are
        // non-HTTPS schemes, embedded user info and explicit non-default ports.
        if (value.Any(c => char.IsControl(c) || c is '\\' or '%') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !uri.IsDefaultPort)
        {
            return false;
        }

        string? id = null;
        if (uri.Host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            id = uri.AbsolutePath.TrimStart('/');
        }
        else if (uri.Host.ToLowerInvariant() is "youtube.com" or "www.youtube.com" or "m.youtube.com")
        {
            if (uri.AbsolutePath == "/watch")
            {
                // Exactly one v parameter must be present; any other parameters are dropped, and a
                // query with two v parameters fails.
                var parts = uri.Query.TrimStart('?').Split('&')
                    .Where(p => p.StartsWith("v=", StringComparison.Ordinal)).ToArray();
                if (parts.Length == 1) id = parts[0][2..];
            }
            else
            {
                var path = uri.AbsolutePath.Split('/');
                // A path like /shorts/<id> splits into an empty first part, the kind and the id,
                // hence the length of three.
                if (path.Length == 3 && path[1] is "shorts" or "embed" or "live") id = path[2];
            }
        }

        // Every route ends in this same id check, so a short-link path with extra segments or a
        // missing id fails here.
        if (id is null || !Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{11}\z", RegexOptions.CultureInvariant))
        {
            return false;
        }

        video = new YouTubeVideoReference(id);
        return true;
    }
}
