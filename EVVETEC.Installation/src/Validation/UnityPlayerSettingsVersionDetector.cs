/*
 * Guesses a game's product version from Unity metadata without running game code. It looks in the
 * first eight top-level `*_Data` folders, sorted case-insensitively, for globalgamemanagers and
 * globalgamemanagers.assets. It reads at most 16 MiB of each file and scans the bytes for
 * length-prefixed UTF-8 strings. A string becomes a candidate only if it looks like a product
 * version rather than a Unity engine version and the strings within 2048 bytes resemble
 * player-settings metadata. Within a file, candidates are ranked by context score times 1000 plus
 * a shape score, and the best value across files wins; null means nothing qualified.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Reads product-version diagnostics from Unity player metadata without invoking targeted-game code.
/// </summary>
public static class UnityPlayerSettingsVersionDetector
{
    /// <summary>
    /// Limits how many `*_Data` directories are examined; each can contribute two files.
    /// </summary>
    private const int MaxCandidateFiles = 8;
    private const int MaxSerializedStringLength = 256;
    private const long MaxMetadataBytes = 16L * 1024 * 1024;

    public static string? TryDetectProductVersion(string gameFolderPath)
    {
        if (string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath))
            return null;

        // Across files only the shape score is compared, not the per-file context score, and ties
        // keep the earlier file.
        var best = string.Empty;
        var bestScore = int.MinValue;
        foreach (var metadataFile in CandidateMetadataFiles(gameFolderPath))
        {
            var value = TryReadProductVersion(metadataFile);
            if (string.IsNullOrWhiteSpace(value))
                continue;

            var score = ScoreVersionCandidate(value!);
            if (score > bestScore)
            {
                best = value!;
                bestScore = score;
            }
        }

        return best.Length > 0 ? best : null;
    }

    private static IEnumerable<string> CandidateMetadataFiles(string gameFolderPath)
    {
        string[] dataDirectories;
        try
        {
            // Materialized inside the try because C# forbids yield return in a try block that has
            // a catch clause; an enumeration error ends the sequence empty.
            dataDirectories = Directory
                .EnumerateDirectories(gameFolderPath, "*_Data", SearchOption.TopDirectoryOnly)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Take(MaxCandidateFiles)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            yield break;
        }

        foreach (var dataDirectory in dataDirectories)
        {
            foreach (var name in new[] { "globalgamemanagers", "globalgamemanagers.assets" })
            {
                var candidate = Path.Combine(dataDirectory, name);
                if (File.Exists(candidate))
                    yield return candidate;
            }
        }
    }

    private static string? TryReadProductVersion(string metadataPath)
    {
        byte[] bytes;
        try
        {
            var length = new FileInfo(metadataPath).Length;
            if (length <= 0)
                return null;

            // Larger files are truncated to their first 16 MiB, and the int cast stays in range
            // because the minimum is at most MaxMetadataBytes.
            var bytesToRead = (int)Math.Min(length, MaxMetadataBytes);
            bytes = new byte[bytesToRead];
            using var stream = File.OpenRead(metadataPath);
            // A single Read may return fewer bytes than requested; the buffer is trimmed to what
            // arrived, with no retry.
            var read = stream.Read(bytes, 0, bytesToRead);
            if (read <= 0)
                return null;
            if (read != bytes.Length)
                Array.Resize(ref bytes, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }

        var best = string.Empty;
        var bestScore = int.MinValue;
        // Materialized once so context scoring can look at neighbours on both sides of each
        // candidate.
        var serializedStrings = SerializedUtf8Strings(bytes).ToArray();
        foreach (var candidate in serializedStrings)
        {
            var value = candidate.Value.Trim();
            if (!LooksLikeProductVersion(value))
                continue;

            var contextScore = UnityPlayerSettingsContextScore(candidate, serializedStrings);
            if (contextScore <= 0)
                continue;

            // For example, "1.2.3" with context 3 scores 3000 + (2 dots × 30 + 3 groups × 10 + 5
            // chars) = 3095.
            var score = contextScore * 1000 + ScoreVersionCandidate(value);
            if (score > bestScore)
            {
                best = value;
                bestScore = score;
            }
        }

        return best.Length > 0 ? best : null;
    }

    /// <summary>
    /// Treats every byte offset as a little-endian int32 length followed by that many bytes, and
    /// accepts lengths 1–256 that decode to printable UTF-8. For example, bytes 05 00 00 00
    /// followed by "1.2.3" yield "1.2.3". Overlapping or spurious hits can occur; the later checks
    /// weed them out. The loop bound leaves room for a 4-byte prefix plus at least one byte.
    /// </summary>
    private static IEnumerable<SerializedStringCandidate> SerializedUtf8Strings(byte[] bytes)
    {
        for (var offset = 0; offset <= bytes.Length - 5; offset++)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, sizeof(int)));
            if (length <= 0 || length > MaxSerializedStringLength)
                continue;
            if (offset + sizeof(int) + length > bytes.Length)
                continue;

            var valueBytes = bytes.AsSpan(offset + sizeof(int), length);
            if (!LooksPrintableUtf8(valueBytes))
                continue;

            var value = Encoding.UTF8.GetString(valueBytes);
            if (!string.IsNullOrWhiteSpace(value))
                yield return new SerializedStringCandidate(offset, value);
        }
    }

    /// <summary>
    /// The neighbourhood is every string within 2048 bytes, the candidate included. It scores 0
    /// with fewer than four neighbours, or with no descriptive string after the candidate and fewer
    /// than two overall. Otherwise the base is 3 if a descriptive string follows, else 1, plus 2
    /// for a GUID-like neighbour, 1 for at least two version-like strings (the candidate counts as
    /// one) and 1 for six or more neighbours, for at most 7.
    /// </summary>
    private static int UnityPlayerSettingsContextScore(
        SerializedStringCandidate candidate,
        IReadOnlyCollection<SerializedStringCandidate> strings)
    {
        var nearby = strings
            .Where(item => Math.Abs(item.Offset - candidate.Offset) <= 2048)
            .ToArray();
        if (nearby.Length < 4)
            return 0;

        var descriptiveAfterCount = nearby.Count(item =>
            item.Offset > candidate.Offset && LooksLikeDescriptiveUnityMetadataString(item.Value));
        var descriptiveCount = nearby.Count(item => LooksLikeDescriptiveUnityMetadataString(item.Value));
        if (descriptiveAfterCount == 0 && descriptiveCount < 2)
            return 0;

        var score = descriptiveAfterCount > 0 ? 3 : 1;
        if (nearby.Any(item => LooksLikeUnityGuidString(item.Value)))
            score += 2;
        if (nearby.Count(item => LooksLikeProductVersion(item.Value.Trim())) >= 2)
            score += 1;
        if (nearby.Length >= 6)
            score++;

        return score;
    }

    /// <summary>
    /// Encoding.UTF8 substitutes U+FFFD for invalid sequences rather than throwing, so the U+FFFD
    /// check is what rejects malformed bytes; tabs and newlines count as control characters and
    /// also fail.
    /// </summary>
    private static bool LooksPrintableUtf8(ReadOnlySpan<byte> valueBytes)
    {
        string value;
        try
        {
            value = Encoding.UTF8.GetString(valueBytes);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        if (value.IndexOf('\uFFFD') >= 0)
            return false;

        foreach (var ch in value)
        {
            if (char.IsControl(ch))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Needs 3–80 chars, at least three digit runs, no match as an engine version, and the shape of
    /// an optional v, one to five separated numeric parts and an optional suffix. For example,
    /// "v1.2.3" passes, "1.2" has only two digit groups, and "2021.3.5f1" is an engine version.
    /// </summary>
    private static bool LooksLikeProductVersion(string value)
    {
        if (value.Length is < 3 or > 80)
            return false;
        if (LooksLikeUnityEngineVersion(value))
            return false;

        var numericGroups = Regex.Matches(value, @"\d+");
        if (numericGroups.Count < 3)
            return false;

        return Regex.IsMatch(
            value,
            @"^[vV]?\d+[A-Za-z]?(?:[._-]\d+[A-Za-z0-9]*){1,5}(?:[-_][A-Za-z0-9][A-Za-z0-9.-]*)?$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Accepts 2–80 chars after trimming, with at least two letters and no path separators. It must
    /// not look like a version, engine version or GUID, and may use only letters, digits,
    /// whitespace and ._:'!()+-.
    /// </summary>
    private static bool LooksLikeDescriptiveUnityMetadataString(string value)
    {
        value = value.Trim();
        if (value.Length is < 2 or > 80)
            return false;
        if (LooksLikeProductVersion(value) ||
            LooksLikeUnityEngineVersion(value) ||
            LooksLikeUnityGuidString(value))
            return false;
        if (value.Contains('/') || value.Contains('\\'))
            return false;
        if (value.Count(char.IsLetter) < 2)
            return false;

        return Regex.IsMatch(
            value,
            @"^[\p{L}\p{N}\s._:'!()+-]+$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Either 32 hex digits or the hyphenated 8-4-4-4-12 form.
    /// </summary>
    private static bool LooksLikeUnityGuidString(string value)
    {
        return Regex.IsMatch(
            value.Trim(),
            @"^(?:[A-Fa-f0-9]{32}|[A-Fa-f0-9]{8}(?:-[A-Fa-f0-9]{4}){3}-[A-Fa-f0-9]{12})$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// A major of 20xx, 6000 or 5, two more numbers, a release letter a, b, f or p and a number,
    /// matched case-insensitively. It is anchored only at the start, so trailing text after a space
    /// or parenthesis still matches, as in "2022.3.10f1 (x)".
    /// </summary>
    internal static bool LooksLikeUnityEngineVersion(string value)
    {
        return Regex.IsMatch(
            value,
            @"^(?:20\d{2}|6000|5)\.\d+\.\d+[abfp]\d+[A-Za-z0-9]*(?:\b|\s|\()",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    private static int ScoreVersionCandidate(string value)
    {
        var dots = value.Count(ch => ch == '.');
        var numericGroups = Regex.Matches(value, @"\d+").Count;
        var score = dots * 30 + numericGroups * 10 + value.Length;
        if (string.Equals(value, "1.0", StringComparison.OrdinalIgnoreCase))
            score -= 20;
        return score;
    }

    /// <summary>
    /// Offset is the position of the 4-byte length prefix, not of the text.
    /// </summary>
    private readonly record struct SerializedStringCandidate(
        int Offset,
        string Value);
}
