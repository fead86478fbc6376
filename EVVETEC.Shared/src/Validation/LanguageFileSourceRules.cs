/*
 * Validates language file source definitions and converts them into manifest entries.
 * ValidateSource checks one definition, and ValidateSources runs it on each item and adds
 * duplicate checks across the list. Problems are collected as user-facing Turkish messages rather
 * than thrown, so an empty list means the input passed. ToManifestEntry does not validate, so
 * callers are expected to validate first. Both regexes are source-generated and stored in static
 * fields.
 */
using System.Text.RegularExpressions;
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Validation;

public static partial class LanguageFileSourceRules
{
    private static readonly Regex LanguageCodePattern = LanguageCodeRegex();
    private static readonly Regex Sha256Pattern = Sha256Regex();

    public static IReadOnlyList<string> ValidateSources(IEnumerable<LanguageFileSourceDefinition> sources)
    {
        var errors = new List<string>();
        // A null collection returns an empty list, which looks the same as valid input.
        if (sources is null)
            return errors;

        var sourceList = sources.ToList();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tuples = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sourceList)
        {
            // Runs before the null check, so a null entry still adds its "empty source" error.
            errors.AddRange(ValidateSource(source));
            if (source is null)
                continue;
            // IDs are compared after trimming and without regard to case: "abc" and " ABC " count
            // as duplicates. The message shows the untrimmed ID.
            if (!string.IsNullOrWhiteSpace(source.Id) && !ids.Add(source.Id.Trim()))
                errors.Add($"Dil kaynağı ID yineleniyor: {source.Id}");
            // The key joins the trimmed language code and file name with '|'. It is only checked
            // when both parts are non-blank.
            var tuple = $"{source.LanguageCode?.Trim()}|{source.FileName?.Trim()}";
            if (!string.IsNullOrWhiteSpace(source.LanguageCode) &&
                !string.IsNullOrWhiteSpace(source.FileName) &&
                !tuples.Add(tuple))
            {
                errors.Add($"Aynı dil ve dosya adı için yinelenen kaynak var: {source.LanguageCode} / {source.FileName}");
            }
        }

        return errors;
    }

    public static IReadOnlyList<string> ValidateSource(LanguageFileSourceDefinition source)
    {
        var errors = new List<string>();
        if (source is null)
        {
            errors.Add("Dil kaynağı boş olamaz.");
            return errors;
        }

        if (string.IsNullOrWhiteSpace(source.Id))
            errors.Add("Dil kaynağı ID zorunludur.");
        if (string.IsNullOrWhiteSpace(source.DisplayName))
            errors.Add("Dil kaynağı görünen adı zorunludur.");
        // Null counts as empty and fails. "tr" and "tr-TR" match, while "TR", "tr-tr" and " tr" do
        // not, since nothing is trimmed.
        if (!LanguageCodePattern.IsMatch(source.LanguageCode ?? string.Empty))
            errors.Add("Dil kodu BCP-47 kısa biçiminde olmalıdır (ör. tr-TR).");
        // Comparing with GetFileName rejects any directory part: "sub/a.json" yields "a.json",
        // which differs from the input. Which characters count as invalid depends on the platform.
        if (string.IsNullOrWhiteSpace(source.FileName) ||
            Path.GetFileName(source.FileName) != source.FileName ||
            source.FileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            errors.Add("Dil dosyası adı geçersiz.");
        }
        // A null size passes; only negative values fail.
        if (source.Size is < 0)
            errors.Add("Dil dosyası boyutu negatif olamaz.");
        // The hash is optional, but when present it must be exactly 64 hex digits in either case.
        if (!string.IsNullOrWhiteSpace(source.Sha256) && !Sha256Pattern.IsMatch(source.Sha256))
            errors.Add("Dil dosyası SHA-256 değeri 64 hex karakter olmalıdır.");

        // All three local and remote types read their location from SourceUrl.
        switch (source.SourceType)
        {
            case LanguageFileSourceType.LocalFile:
            case LanguageFileSourceType.LocalFolder:
            case LanguageFileSourceType.RemoteUrl:
                if (string.IsNullOrWhiteSpace(source.SourceUrl))
                    errors.Add("Seçilen kaynak türü için kaynak yolu veya URL zorunludur.");
                break;
            // A backend source needs a ResourceId and must have RequiresAuthorization set.
            case LanguageFileSourceType.AuthorizedBackend:
                if (string.IsNullOrWhiteSpace(source.ResourceId))
                    errors.Add("Authorized Backend kaynağı için resource ID zorunludur.");
                if (!source.RequiresAuthorization)
                    errors.Add("Authorized Backend kaynağı yetkilendirme gerektirmelidir.");
                break;
            // Catches enum values that are not defined, for example a cast integer.
            default:
                errors.Add("Dil dosyası kaynak türü geçersiz.");
                break;
        }

        return errors;
    }

    /// <summary>
    /// A blank ResourceId falls back to Id. RequiresAuthorization is forced true for
    /// AuthorizedBackend even when its flag is false. Strings are copied without trimming.
    /// </summary>
    public static LanguageFileManifestEntry ToManifestEntry(LanguageFileSourceDefinition source) => new()
    {
        LanguageCode = source.LanguageCode,
        SourceType = source.SourceType,
        ResourceId = string.IsNullOrWhiteSpace(source.ResourceId) ? source.Id : source.ResourceId,
        FileName = source.FileName,
        Size = source.Size,
        Sha256 = source.Sha256,
        Version = source.Version,
        Optional = source.Optional,
        RequiresAuthorization = source.RequiresAuthorization || source.SourceType == LanguageFileSourceType.AuthorizedBackend
    };

    /// <summary>
    /// Two or three lowercase letters, optionally followed by a hyphen and two uppercase letters.
    /// </summary>
    [GeneratedRegex("^[a-z]{2,3}(?:-[A-Z]{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex LanguageCodeRegex();

    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();
}
