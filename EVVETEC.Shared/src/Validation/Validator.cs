/*
 * Checks user-supplied strings and upload chunks against fixed formats before other code uses
 * them. Most string checks pair a null test with a source-generated, culture-invariant regex. Some
 * checks add length, separator or trim rules around that regex. The MessagePack check walks the
 * bytes without decoding them: each header step reports how many child values follow, and an outer
 * counter tracks values still owed until the span is used up. IsValidUploadChunk picks a check by
 * payload type.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace EVVETEC.Shared.Validation;

public static partial class Validator
{
    /// <summary>
    /// The first character plus 1–99 more gives 2–100 characters, so a single-character slug such
    /// as "a" is rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{1,99}$", RegexOptions.CultureInvariant)]
    private static partial Regex SlugPattern();

    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,79}$", RegexOptions.CultureInvariant)]
    private static partial Regex AssetKeyPattern();

    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9 ._+()-]*\z", RegexOptions.CultureInvariant)]
    private static partial Regex FileNamePattern();

    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex EffectNamePattern();

    public static bool IsValidSlug(string? value) =>
        value is not null && SlugPattern().IsMatch(value);

    public static bool IsValidAssetKey(string? value) =>
        value is not null && AssetKeyPattern().IsMatch(value);

    /// <summary>
    /// Backslashes count as separators. For example "ab\\cd" becomes "ab/cd" and splits into two
    /// valid slugs, while "a/bc" fails because "a" is too short for a slug.
    /// </summary>
    public static bool IsValidRelativeDirectory(string? value)
    {
        if (value is null || value.Length > 240 || value != value.Trim())
            return false;

        var normalized = value.Replace('\\', '/');
        // A leading slash would make the path absolute, and "//" would create an empty segment. A
        // trailing slash also yields an empty last segment, which the slug check rejects.
        if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains("//"))
            return false;

        var parts = normalized.Split('/');
        if (parts.Length > 8)
            return false;

        return parts.All(part =>
            part is not ("." or "/n")
            && part.Length <= 80
            && SlugPattern().IsMatch(part));
    }

    public static bool IsValidPortraitFileName(string? value)
    {
        if (value is null || string.IsNullOrWhiteSpace(value) || value.Length > 180)
            return false;

        if (value != value.Trim()
            || value.Contains('/', StringComparison.Ordinal)
            || value.Contains('\\', StringComparison.Ordinal)
            || value == "."
            || value == "..")
        {
            return false;
        }

        // FileNamePattern has no length bound of its own, so the 180-character limit above is the
        // only cap. The pattern also requires an alphanumeric first character.
        return FileNamePattern().IsMatch(value);
    }

    public static bool IsValidEffectName(string? value) =>
        value is not null && EffectNamePattern().IsMatch(value);

    public static bool IsValidExportNumber(string? value) =>
        value is not null && ExportNumberPattern().IsMatch(value);

    public static bool IsValidManagedCharacterId(string? value) =>
        value is not null && ManagedCharacterIdPattern().IsMatch(value);

    public static bool IsValidAvailabilityState(string? value) =>
        value is "available" or "blocked";

    public static bool IsValidSha256(string? value) =>
        value is not null && Sha256Pattern().IsMatch(value);

    [GeneratedRegex(@"^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    [GeneratedRegex(@"^[a-z]{2,3}(?:-[A-Z]{2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex LocaleNamePattern();

    [GeneratedRegex(@"^[1-9][0-9]{0,19}$", RegexOptions.CultureInvariant)]
    private static partial Regex ServerGameIdPattern();

    [GeneratedRegex(@"^[1-9][0-9]{0,9}$", RegexOptions.CultureInvariant)]
    private static partial Regex ExportNumberPattern();

    [GeneratedRegex(@"^[1-9][0-9]{0,9}$", RegexOptions.CultureInvariant)]
    private static partial Regex ManagedCharacterIdPattern();

    public static bool IsValidLocaleName(string? value) =>
        value is not null && LocaleNamePattern().IsMatch(value);

    public static bool IsValidServerGameId(string? value) =>
        value is not null && ServerGameIdPattern().IsMatch(value);

    /// <summary>
    /// Skips whole top-level values one after another and accepts when the loop stops with index
    /// exactly at the end. An empty span returns true because the loop never runs.
    /// </summary>
    public static bool IsValidMessagePackChunk(ReadOnlySpan<byte> chunk)
    {
        var index = 0;
        while (index < chunk.Length && TrySkipMessagePackValue(chunk, ref index))
        {
        }

        return index == chunk.Length;
    }

    private static bool TrySkipMessagePackValue(ReadOnlySpan<byte> chunk, ref int index)
    {
        // pending counts values still to be skipped. Each header consumes one and adds its
        // children, so [1, 2] (0x92 0x01 0x02) goes 1 → 2 → 1 → 0.
        long pending = 1;
        while (pending > 0)
        {
            if (!TrySkipMessagePackHeader(chunk, ref index, out var children))
                return false;

            pending += children - 1;
            // Every outstanding value needs at least one byte, so a count larger than the bytes
            // left cannot succeed. Failing here bounds the work for huge declared array or map
            // sizes. The counter is a long so that 2 × a 32-bit map count cannot overflow.
            if (pending > chunk.Length - index)
                return false;
        }

        return true;
    }

    private static bool TrySkipMessagePackHeader(ReadOnlySpan<byte> chunk, ref int index, out long children)
    {
        children = 0;
        if (index >= chunk.Length)
            return false;

        var marker = chunk[index++];
        switch (marker)
        {
            // Positive and negative fixints, nil, false and true carry no payload beyond the
            // marker byte.
            case <= 0x7F or >= 0xE0:
            case 0xC0 or 0xC2 or 0xC3:
                return true;
            // In a fixstr the length sits in the low five bits of the marker, giving 0–31 bytes.
            case >= 0xA0 and <= 0xBF:
                return TrySkip(chunk, ref index, (uint)(marker - 0xA0));
            case >= 0x90 and <= 0x9F:
                children = marker - 0x90;
                return true;
            // Each map entry is a key and a value, so a map contributes two children per entry.
            case >= 0x80 and <= 0x8F:
                children = 2L * (marker - 0x80);
                return true;
            // Each of these markers is followed by a big-endian length of 1, 2 or 4 bytes, then
            // that many payload bytes.
            case 0xC4 or 0xD9:
                return TryReadLength(chunk, ref index, 1, out var bytes) && TrySkip(chunk, ref index, bytes);
            case 0xC5 or 0xDA:
                return TryReadLength(chunk, ref index, 2, out bytes) && TrySkip(chunk, ref index, bytes);
            case 0xC6 or 0xDB:
                return TryReadLength(chunk, ref index, 4, out bytes) && TrySkip(chunk, ref index, bytes);
            // Extension payloads carry one extra type byte after the length, which the + 1
            // accounts for.
            case 0xC7:
                return TryReadLength(chunk, ref index, 1, out bytes) && TrySkip(chunk, ref index, bytes + 1);
            case 0xC8:
                return TryReadLength(chunk, ref index, 2, out bytes) && TrySkip(chunk, ref index, bytes + 1);
            case 0xC9:
                return TryReadLength(chunk, ref index, 4, out bytes) && TrySkip(chunk, ref index, bytes + 1);
            case 0xCA or 0xCE or 0xD2:
                return TrySkip(chunk, ref index, 4);
            case 0xCB or 0xCF or 0xD3:
                return TrySkip(chunk, ref index, 8);
            case 0xCC or 0xD0:
                return TrySkip(chunk, ref index, 1);
            case 0xCD or 0xD1 or 0xD4:
                return TrySkip(chunk, ref index, 2);
            // The fixext sizes are one type byte plus 1, 2, 4, 8 or 16 data bytes.
            case 0xD5:
                return TrySkip(chunk, ref index, 3);
            case 0xD6:
                return TrySkip(chunk, ref index, 5);
            case 0xD7:
                return TrySkip(chunk, ref index, 9);
            case 0xD8:
                return TrySkip(chunk, ref index, 17);
            case 0xDC:
                if (!TryReadLength(chunk, ref index, 2, out var count))
                    return false;
                children = count;
                return true;
            case 0xDE:
                if (!TryReadLength(chunk, ref index, 2, out count))
                    return false;
                children = 2L * count;
                return true;
            case 0xDD:
                if (!TryReadLength(chunk, ref index, 4, out count))
                    return false;
                children = count;
                return true;
            case 0xDF:
                if (!TryReadLength(chunk, ref index, 4, out count))
                    return false;
                children = 2L * count;
                return true;
            // This covers 0xC1, which MessagePack never assigns, so it is rejected.
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads width bytes as a big-endian unsigned value and advances index only when all of them
    /// are present.
    /// </summary>
    private static bool TryReadLength(ReadOnlySpan<byte> chunk, ref int index, int width, out uint value)
    {
        value = 0;
        if (index > chunk.Length - width)
            return false;
        for (var i = 0; i < width; i++)
            value = (value << 8) | chunk[index + i];

        index += width;
        return true;
    }

    private static bool TrySkip(ReadOnlySpan<byte> chunk, ref int index, uint length)
    {
        // The length is compared against int.MaxValue before the cast, so a large uint cannot turn
        // negative and pass the bounds test.
        if (length > int.MaxValue || index > chunk.Length - (int)length)
            return false;
        index += (int)length;
        return true;
    }

    private static bool TrySkipItems(ReadOnlySpan<byte> chunk, ref int index, uint count)
    {
        if ((long)count > chunk.Length - index)
            return false;
        for (uint i = 0; i < count; i++)
            if (!TrySkipMessagePackValue(chunk, ref index))
                return false;
        return true;
    }

    private static bool TrySkipPairs(ReadOnlySpan<byte> chunk, ref int index, uint count)
    {
        if ((long)count > chunk.Length - index)
            return false;
        for (uint i = 0; i < count * 2; i++)
            if (!TrySkipMessagePackValue(chunk, ref index))
                return false;
        return true;
    }

    /// <summary>
    /// The text types need only a fixed leading signature: "WAD", an opening brace, or the
    /// &lt;RSAKeyValue&gt; tag. The packet and block types are walked in full by the MessagePack
    /// check, and packet also refuses a leading zero byte. Any other payload type string is
    /// rejected.
    /// </summary>
    public static bool IsValidUploadChunk(byte[] chunk, string payloadType)
    {
        return payloadType switch
        {
            "dat" => chunk.Length >= 3 && chunk[0] == (byte)'W' && chunk[1] == (byte)'A' && chunk[2] == (byte)'D',
            "json" => chunk.Length >= 1 && chunk[0] == (byte)'{',
            "packet" => chunk.Length >= 1 && chunk[0] != 0x00 && IsValidMessagePackChunk(chunk),
            "block" => IsValidMessagePackChunk(chunk),
            "rsa" => chunk.Length >= 13 && chunk.AsSpan(0, 13).SequenceEqual("<RSAKeyValue>"u8),
            _ => false
        };
    }

    /// <summary>
    /// Accepts only "-" or "/n" exactly. The value must be unchanged by TrimAndNormalize and must
    /// contain no space, tab, carriage return or line feed.
    /// </summary>
    public static bool IsValidSkipSentinel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        var trimmedValue = Shared.Sanitization.HtmlSanitizer.TrimAndNormalize(value);
        if (trimmedValue is not ("-" or "/n"))
        {
            return false;
        }

        if (trimmedValue != value)
        {
            return false;
        }

        return !value.Contains(' ', StringComparison.Ordinal)
            && !value.Contains('\t', StringComparison.Ordinal)
            && !value.Contains('\n', StringComparison.Ordinal)
            && !value.Contains('\r', StringComparison.Ordinal);
    }
}
