/*
 * Builds a forum avatar image URL for a supporter from the stored forum user id and the profile
 * link.
 */
using System.Globalization;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public static class ForumAvatarUrl
{
    public static string? FromSupporter(SupporterDefinition person)
    {
        int? id = null;
        var parsed = Uri.TryCreate(person.ForumProfileUrl,
            UriKind.Absolute, out var uri)
            && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && uri.Host is "evvetec.com" or "www.evvetec.com";
        string[] pathSegments = [];
        if (parsed)
        {
            pathSegments = uri.AbsolutePath.Trim('/')
                .Split('/');
            parsed = pathSegments.Length == 2 && pathSegments[0] is
                "kullanicilar" or "uyeler" or "members";
        }
        // The id is the digits after the last dot of the second segment, so members/name.123 gives
        // 123.
        if (parsed && int.TryParse(pathSegments[1].Split('.').Last(),
            NumberStyles.None, CultureInfo.InvariantCulture, out var parsedId) &&
            parsedId > 0)
        {
            id = parsedId;
        }
        var avatarId = person.ForumUserId is > 0 ? person.ForumUserId : id;
        // A positive stored ForumUserId is preferred but must agree with any id parsed from the
        // link. For id 4321 the folder is 4321 / 1000 = 4.
        return avatarId is { } resolvedId && (!id.HasValue || id == resolvedId)
            ? $"https://evvetec.com/data/avatars/m/{resolvedId / 1000}/{resolvedId}.jpg"
            : null;
    }
}
