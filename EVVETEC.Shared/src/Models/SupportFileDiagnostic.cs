/*
 * Validates and normalizes a per-file hash diagnostic before it goes into a support report,
 * throwing InvalidDataException on any bad field.
 */
using System.Text.RegularExpressions;

namespace EVVETEC.Shared.Models;

public sealed record SupportFileDiagnostic(
    string RelativePath,
    List<string> ExpectedSha256,
    string? ActualSha256)
{
    public SupportFileDiagnostic Sanitize()
    {
        var path = RelativePath.Replace('\\', '/');
        // Backslashes become slashes first, so Data\a.pak is checked as Data/a.pak. Rooted or
        // drive-qualified paths are rejected, as are empty, dot or dot-dot segments and characters
        // outside the allowed set.
        if (path.Length is < 1 or > 240 || path.StartsWith('/') || path.Contains(':') ||
            path.Any(char.IsControl) ||
            path.Split('/').Any(part => part is "" or "." or "..") ||
            !Regex.IsMatch(path, @"\A[a-zA-Z0-9_ .()/\-]+\z"))
        {
            throw new InvalidDataException("Destek raporunda özel veya güvensiz yol reddedildi.");
        }

        if (ExpectedSha256.Count > 16 ||
            ExpectedSha256.Any(h => !IsSha256(h)) ||
            (ActualSha256 is not null && !IsSha256(ActualSha256)))
        {
            throw new InvalidDataException("Destek raporu hash alanı geçersiz.");
        }

        return new(path,
            ExpectedSha256.Select(h => h.ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToList(),
            ActualSha256?.ToUpperInvariant());
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both upper- and lower-case hex letters.
    /// </summary>
    internal static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
}
