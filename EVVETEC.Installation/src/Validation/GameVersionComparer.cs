/*
 * Canonicalizes and orders game version strings without any shared state. Normalize trims the
 * text, drops one leading v or V, strips leading zeroes from all-digit components and lowercases
 * the rest, and IsSupported is exact equality of those normalized forms. TryCompare zero-pads the
 * shorter version and compares component by component, splitting each component into digit and
 * letter runs. RelateToSupported tries an exact match first, then orders against the greatest
 * supported entry, and gives Unknown whenever any pair cannot be ordered.
 */
using System.Numerics;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Shared game-version comparison. Prefix matching is deliberately absent: `1.4` must not
/// approve `1.40`.
/// </summary>
public static class GameVersionComparer
{
    /// <summary>
    /// Compares only normalized complete versions. Leading zeroes of numeric components are
    /// ignored.
    /// </summary>
    public static bool IsSupported(
        string? detectedVersion,
        IEnumerable<string> supportedVersions)
    {
        // Each supported entry is normalized inside the lambda, so an entry that fails to
        // normalize yields null and never matches. "1.4" and "1.4.0" stay different here because
        // no zero padding happens.
        var normalizedDetected = Normalize(detectedVersion);
        return normalizedDetected is not null &&
               supportedVersions.Any(supported =>
                   string.Equals(normalizedDetected, Normalize(supported), StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null for blank input, for an empty component as in "1..2" or "1.", or for a
    /// character outside ASCII letters, digits, '-' and '_'; " V01.020.Beta " becomes "1.20.beta".
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var normalized = value.Trim();
        if (normalized.Length > 0 && normalized[0] is 'v' or 'V')
            normalized = normalized[1..].TrimStart();
        if (normalized.Length == 0)
            return null;

        var components = normalized.Split('.');
        if (components.Length == 0 || components.Any(component => component.Length == 0))
            return null;
        var normalizedComponents = new string[components.Length];
        for (var index = 0; index < components.Length; index++)
        {
            var component = components[index];
            // An all-digit component is reparsed as an integer so "007" and "7" normalize alike,
            // and BigInteger avoids overflow on very long digit runs.
            if (component.All(static character => character is >= '0' and <= '9'))
            {
                if (!BigInteger.TryParse(component, out var numeric) || numeric.Sign < 0)
                    return null;
                normalizedComponents[index] = numeric.ToString();
                continue;
            }

            // Mixed components such as "rc01" are kept as text and only lowercased, so their
            // digits keep any leading zeroes.
            if (!component.All(static character =>
                    char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
            {
                return null;
            }
            normalizedComponents[index] = component.ToLowerInvariant();
        }
        return string.Join('.', normalizedComponents);
    }

    /// <summary>
    /// Establishes whether a complete normalized value equals a supported version, or is older
    /// or newer than the newest comparable supported version. Incomparable metadata returns
    /// <c>Unknown</c> rather than fabricating an order.
    /// </summary>
    public static GameVersionRelation RelateToSupported(
        string? detectedVersion,
        IEnumerable<string> supportedVersions)
    {
        // Blank entries are dropped and duplicates that differ only in case are collapsed before
        // any comparison, so an all-blank list gives Unknown.
        var supported = supportedVersions
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (supported.Length == 0 || Normalize(detectedVersion) is null)
            return GameVersionRelation.Unknown;
        // The exact normalized match is tried before ordering, so a version containing '-' or '_'
        // can still be Current even though TryCompare cannot order it.
        if (IsSupported(detectedVersion, supported))
            return GameVersionRelation.Current;

        // This loop keeps the greatest supported version; one incomparable pair makes the whole
        // relation Unknown.
        var newest = supported[0];
        // Only the greatest entry is kept, so a detected version between supported ones, such as
        // 1.3 against 1.2 and 1.5, reports Older.
        for (var index = 1; index < supported.Length; index++)
        {
            if (!TryCompare(supported[index], newest, out var comparison))
                return GameVersionRelation.Unknown;
            if (comparison > 0)
                newest = supported[index];
        }
        if (!TryCompare(detectedVersion, newest, out var comparisonToNewest))
            return GameVersionRelation.Unknown;
        // Current here covers zero-padded equality, for example detected "1.10.0" against a newest
        // "1.10", which IsSupported rejected.
        return comparisonToNewest < 0 ? GameVersionRelation.Older :
            comparisonToNewest > 0 ? GameVersionRelation.Newer : GameVersionRelation.Current;
    }

    /// <summary>
    /// Compares two complete game versions without truncating oversized components. Existing
    /// adapter behavior zero-completes either side, so <c>1.10</c> and <c>1.10.0</c> are equal.
    /// Returns false if either value is empty or contains a malformed component; callers must
    /// treat that as an untrusted compatibility failure.
    /// </summary>
    public static bool TryCompare(string? left, string? right, out int comparison)
    {
        comparison = 0;
        var normalizedLeft = Normalize(left);
        var normalizedRight = Normalize(right);
        if (normalizedLeft is null || normalizedRight is null)
            return false;

        var leftComponents = normalizedLeft.Split('.');
        var rightComponents = normalizedRight.Split('.');
        // The loop counts down but componentIndex runs upward from 0, and missing components are
        // read as "0". For "1.4" against "1.40" the components 4 and 40 give -1. "1" against
        // "1.beta" fails because the padded "0" is numeric and "beta" is text.
        for (var index = Math.Max(leftComponents.Length, rightComponents.Length); index > 0; index--)
        {
            var componentIndex = Math.Max(leftComponents.Length, rightComponents.Length) - index;
            var leftComponent = componentIndex < leftComponents.Length ? leftComponents[componentIndex] : "0";
            var rightComponent = componentIndex < rightComponents.Length ? rightComponents[componentIndex] : "0";
            if (!TryCompareComponent(leftComponent, rightComponent, out comparison))
                return false;
            if (comparison != 0)
                return true;
        }
        comparison = 0;
        return true;
    }

    /// <summary>
    /// Every value other than the three named relations, Unknown included, maps to "UNKNOWN".
    /// </summary>
    public static string ToTelemetryValue(GameVersionRelation relation) => relation switch
    {
        GameVersionRelation.Older => "OLDER",
        GameVersionRelation.Current => "CURRENT",
        GameVersionRelation.Newer => "NEWER",
        _ => "UNKNOWN"
    };

    /// <summary>
    /// Runs are compared in order, numbers by value and text case-insensitively. When one side runs
    /// out first, the side with more runs is greater, so "2" is below "2rc1". A number facing text,
    /// as in "2" against "rc2", returns false.
    /// </summary>
    private static bool TryCompareComponent(string left, string right, out int comparison)
    {
        comparison = 0;
        if (!TryTokenizeComponent(left, out var leftTokens) ||
            !TryTokenizeComponent(right, out var rightTokens)) return false;
        for (var index = Math.Max(leftTokens.Count, rightTokens.Count); index > 0; index--)
        {
            var tokenIndex = Math.Max(leftTokens.Count, rightTokens.Count) - index;
            if (tokenIndex >= leftTokens.Count || tokenIndex >= rightTokens.Count)
            {
                comparison = leftTokens.Count.CompareTo(rightTokens.Count);
                return true;
            }
            var leftToken = leftTokens[tokenIndex];
            var rightToken = rightTokens[tokenIndex];
            if (leftToken.IsNumeric != rightToken.IsNumeric) return false;
            comparison = leftToken.IsNumeric ? leftToken.NumericValue.CompareTo(rightToken.NumericValue) :
                string.Compare(leftToken.TextValue, rightToken.TextValue, StringComparison.OrdinalIgnoreCase);
            if (comparison != 0)
                return true;
        }
        return true;
    }

    /// <summary>
    /// Splits a component into maximal digit and non-digit runs, so "10beta2" gives 10, "beta" and
    /// 2. Any character that is not an ASCII letter or digit fails the whole component, including
    /// the '-' and '_' that Normalize accepts.
    /// </summary>
    private static bool TryTokenizeComponent(
        string component,
        out List<VersionToken> tokens)
    {
        tokens = [];
        if (component.Length == 0 || component.Any(static character =>
                !char.IsAsciiLetterOrDigit(character)))
        {
            return false;
        }

        for (var start = 0; start < component.Length;)
        {
            var numeric = char.IsAsciiDigit(component[start]);
            var end = start + 1;
            while (end < component.Length && char.IsAsciiDigit(component[end]) == numeric) end++;
            var token = component[start..end];
            if (numeric)
            {
                if (!BigInteger.TryParse(token, out var value) || value.Sign < 0)
                    return false;
                tokens.Add(new VersionToken(true, value, string.Empty));
            }
            else
            {
                tokens.Add(new VersionToken(false, BigInteger.Zero, token));
            }
            start = end;
        }
        return tokens.Count > 0;
    }

    private readonly record struct VersionToken(bool IsNumeric, BigInteger NumericValue, string TextValue);
}
