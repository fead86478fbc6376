/*
 * Restricts package downloads to one object-key layout in one R2 bucket. ObjectKey builds the key
 * from checked parts. IsValid accepts a download URL only if it is an HTTPS link to exactly that
 * key, carries exactly the six expected signing parameters, and expires within 60 seconds of
 * signing while still being live at now.
 */
using System.Text.RegularExpressions;

namespace EVVETEC.Infrastructure.Delivery;

/// <summary>İstemci tarafında kuyruklanmadan önce güncelleme yolunu R2 nesne anahtarıyla sınırlar.</summary>
public static class R2PackageUrlPolicy
{
    /// <summary>
    /// Example: ("mygame", "1.2.0", "full", 64 upper-case hex characters) gives
    /// packages/v2/mygame/1.2.0/full/&lt;same hex, lower-cased&gt;.zip. A null variant fails the
    /// pattern test, and null game, version or sha are caught before the regexes run.
    /// </summary>
    public static string ObjectKey(string game, string version, string variant, string sha)
    {
        if (string.IsNullOrEmpty(game) || string.IsNullOrEmpty(version) ||
            string.IsNullOrEmpty(sha) ||
            !Regex.IsMatch(game, "^[a-z0-9][a-z0-9-]{0,79}$") ||
            !Regex.IsMatch(version, "^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$") ||
            (variant is not ("full" or "xdelta3")) || sha.Length != 64 || !sha.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("R2 paket kimliği geçersiz.");
        return $"packages/v2/{game}/{version}/{variant}/{sha.ToLowerInvariant()}.zip";
    }

    internal static bool IsValid(string? value, string key, DateTimeOffset now,
        DateTimeOffset expiresAt, string? expectedHost = null)
    {
        // The port must be 443, explicit or the HTTPS default. The path must equal the bucket
        // prefix plus the key exactly, so any extra or different segment rejects the URL.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            uri.Port != 443 || uri.UserInfo != "" || uri.Fragment != "" ||
            !Regex.IsMatch(uri.Host,
                @"^[a-f0-9]{32}(?:\.(?:eu|fedramp))?\.r2\.cloudflarestorage\.com$",
                RegexOptions.IgnoreCase) ||
            (expectedHost != null && !uri.Host.Equals(expectedHost, StringComparison.OrdinalIgnoreCase)) ||
            uri.AbsolutePath != "/ofpatch-private/" + key)
            return false;

        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        // A part without '=', or a name that repeats after unescaping, rejects the URL. An empty
        // query gives one empty part, which also fails.
        foreach (var part in uri.Query.TrimStart('?').Split('&'))
        {
            var pair = part.Split('=', 2);
            if (pair.Length != 2 || !query.TryAdd(Uri.UnescapeDataString(pair[0]),
                    Uri.UnescapeDataString(pair[1]))) return false;
        }

        // Exactly six parameters are allowed, so any extra one rejects the URL. The credential's
        // date segment must equal the first eight characters of X-Amz-Date, and signing may lie up
        // to 30 s ahead of now. Example: signed at 12:00:00, now 12:00:20, expiry 12:00:50 passes;
        // an expiry of 12:01:05 fails because it is past signing plus 60 s.
        return query.Count == 6 &&
            query.TryGetValue("X-Amz-Algorithm", out var algorithm) &&
            algorithm == "AWS4-HMAC-SHA256" &&
            query.TryGetValue("X-Amz-Expires", out var lifetime) && lifetime == "60" &&
            query.TryGetValue("X-Amz-SignedHeaders", out var signedHeaders) && signedHeaders == "host" &&
            query.TryGetValue("X-Amz-Credential", out var credential) &&
            Regex.IsMatch(credential,
                "^[A-Za-z0-9]{16,128}/[0-9]{8}/auto/s3/aws4_request$") &&
            query.TryGetValue("X-Amz-Signature", out var signature) &&
            Regex.IsMatch(signature, "^[a-fA-F0-9]{64}$") &&
            query.TryGetValue("X-Amz-Date", out var amzDate) &&
            DateTimeOffset.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out var signedAt) &&
            credential.Split('/')[1] == amzDate[..8] &&
            signedAt <= now.AddSeconds(30) &&
            expiresAt > now && expiresAt <= signedAt.AddSeconds(60) &&
            expiresAt - now <= TimeSpan.FromSeconds(60);
    }
}
