/*
 * Provides a JSON converter for InstallStrategyKind and a support diagnostic record built from a
 * failed InstallResult. The converter accepts either an integer or a name but always writes the
 * integer. FromInstallFailure adds at most one file entry, chosen from source hashes, package
 * hashes or the failed path. It passes build ids, hashes, error codes and stage names through
 * fixed patterns and keeps the last 25 non-blank log lines. WithConsent is the step that sets
 * UserConsent; it rejects identifiers that fail their patterns and caps the file list at 64
 * sanitized entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Shared.Models;

public sealed class InstallStrategyKindJsonConverter
    : JsonConverter<InstallStrategyKind>
{
    /// <summary>
    /// Tries three shapes in order: a JSON number that fits Int32 and is a defined member, a string
    /// holding such an integer in invariant culture, or a string naming a member. Null tokens,
    /// empty or whitespace strings and other token kinds reach the JsonException at the end.
    /// </summary>
    public override InstallStrategyKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Enum.IsDefined stops an undefined number such as 999 from being cast; because that token
        // is not a string, it then falls through to the throw.
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var numericValue)
            && Enum.IsDefined(typeof(InstallStrategyKind), numericValue))
        {
            return (InstallStrategyKind)numericValue;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString()?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                if (int.TryParse(
                        text,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var parsedValue)
                    && Enum.IsDefined(typeof(InstallStrategyKind), parsedValue))
                {
                    return (InstallStrategyKind)parsedValue;
                }

                // Dropping hyphens and underscores lets spellings such as a-b or a_b match a
                // member named AB, case-insensitively.
                var normalized = text.Replace("-", string.Empty).Replace("_", string.Empty);
                if (Enum.TryParse<InstallStrategyKind>(
                           normalized,
                           ignoreCase: true,
                           out var namedValue))
                {
                    return namedValue;
                }
            }
        }

        throw new JsonException("Kurulum stratejisi değeri geçersiz.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        InstallStrategyKind value,
        JsonSerializerOptions options)
    {
        // Always writes the numeric value, never the name, so written output is read back by the
        // Number branch of Read.
        writer.WriteNumberValue((int)value);
    }
}

/// <summary>
/// Masked local diagnostics for one failed install. It never
/// contains tokens or absolute paths.
/// </summary>
public sealed record SupportDiagnosticReport
{
    public int SchemaVersion { get; init; } = 1;
    public string Kind { get; init; } = "PATCH_DIAGNOSTIC";
    public string ReportId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string GameId { get; init; } = "";
    public string Release { get; init; } = "";
    public string? SteamBuildId { get; init; }
    /// <summary>Patch target's public release/source tag; not a user's local game version.</summary>
    public string? ExpectedSteamBuildId { get; init; }
    public string? DetectedGameVersion { get; init; }
    public string? ExpectedGameVersion { get; init; }
    public string? TargetRelativePath { get; init; }
    public string? ExpectedSha256 { get; init; }
    public string? ActualSha256 { get; init; }
    public string ErrorCode { get; init; } = "GAME_COMPATIBILITY_UNVERIFIED";
    public string Stage { get; init; } = "FolderValidation";
    public string LauncherVersion { get; init; } = "";
    public bool UserConsent { get; init; }
    public List<SupportFileDiagnostic> Files { get; init; } = [];
    public List<string> RecentLogLines { get; init; } = [];

    /// <summary>
    /// File entry priority is a target or failed path with at least one valid source hash, else the
    /// fixed name patch-package with package hashes, else the bare failed path with no hashes. Path
    /// entries go through Sanitize, and an InvalidDataException from it only drops that entry.
    /// </summary>
    public static SupportDiagnosticReport FromInstallFailure(
        string gameId,
        string release,
        string? buildId,
        string launcherVersion,
        InstallResult result,
        IReadOnlyList<string>? maskedRecentLogs = null)
    {
        var files = new List<SupportFileDiagnostic>();
        // TargetRelativePath wins over FailedRelativePath when both are set.
        var failedPath = result.TargetRelativePath ?? result.FailedRelativePath;
        if (!string.IsNullOrWhiteSpace(failedPath) &&
            (IsSha256(result.ExpectedSourceSha256) ||
             IsSha256(result.DetectedSourceSha256)))
        {
            try
            {
                files.Add(new SupportFileDiagnostic(
                    failedPath,
                    IsSha256(result.ExpectedSourceSha256)
                        ? [result.ExpectedSourceSha256!]
                        : [],
                    IsSha256(result.DetectedSourceSha256)
                        ? result.DetectedSourceSha256
                        : null).Sanitize());
            }
            catch (InvalidDataException)
            {
                // A platform-valid but unusual staging or canonical path may
                // exceed this schema's bounded identity limits. Support-report
                // generation must not turn an already failed install into a
                // second exception; preserve the install failure and send only
                // schema-bounded build/version/error/log diagnostics below.
            }
        }
        else if (IsSha256(result.ExpectedPackageSha) ||
            IsSha256(result.ObservedPackageSha))
        {
            // This entry skips Sanitize here; WithConsent sanitizes every kept entry later.
            files.Add(new SupportFileDiagnostic(
                "patch-package",
                IsSha256(result.ExpectedPackageSha)
                    ? [result.ExpectedPackageSha!]
                    : [],
                IsSha256(result.ObservedPackageSha)
                    ? result.ObservedPackageSha
                    : null));
        }
        else if (failedPath is not null)
        {
            // Older install results may carry only the failed canonical
            // path.  Keep that path if it is schema-bounded, but tolerate
            // an OS-valid unusual filename the same way as analyzed paths.
            try
            {
                files.Add(new SupportFileDiagnostic(
                    failedPath,
                    [],
                    null).Sanitize());
            }
            catch (InvalidDataException)
            {
                // Preserve the original install failure: support
                // diagnostics must not amplify it with a generation error.
            }
        }

        // The result's detected build id takes priority over the buildId argument and survives
        // only as 1 to 20 ASCII digits: 12345 is kept, while 12a45 becomes null.
        var safeBuildId = (result.DetectedSteamBuildId ?? buildId) is { Length: > 0 } candidateBuild &&
                System.Text.RegularExpressions.Regex.IsMatch(candidateBuild, "\\A[0-9]{1,20}\\z")
            ? candidateBuild
            : null;
        var safeExpectedBuildId = result.ExpectedSteamBuildId is { Length: > 0 } candidateExpected &&
                System.Text.RegularExpressions.Regex.IsMatch(candidateExpected, "\\A[0-9]{1,20}\\z")
            ? candidateExpected
            : null;
        // Each side independently prefers the source hash over the package hash and upper-cases
        // what it keeps, so the expected hash may come from the source while the actual one comes
        // from the package.
        var expectedSha256 = IsSha256(result.ExpectedSourceSha256)
            ? result.ExpectedSourceSha256!.ToUpperInvariant()
            : IsSha256(result.ExpectedPackageSha)
                ? result.ExpectedPackageSha!.ToUpperInvariant()
                : null;
        var actualSha256 = IsSha256(result.DetectedSourceSha256)
            ? result.DetectedSourceSha256!.ToUpperInvariant()
            : IsSha256(result.ObservedPackageSha)
                ? result.ObservedPackageSha!.ToUpperInvariant()
                : null;
        // Blank lines are removed before TakeLast, so 30 lines with 10 blanks keep all 20
        // non-blank ones, while 40 non-blank lines keep only the last 25.
        var recentLogLines = (maskedRecentLogs ?? Array.Empty<string>())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .TakeLast(25)
            .ToList();
        return new SupportDiagnosticReport
        {
            GameId = gameId,
            Release = release,
            SteamBuildId = safeBuildId,
            ExpectedSteamBuildId = safeExpectedBuildId,
            DetectedGameVersion = result.DetectedGameVersion,
            ExpectedGameVersion = result.ExpectedGameVersion ?? result.SupportedGameVersion,
            TargetRelativePath = files.FirstOrDefault()?.RelativePath,
            ExpectedSha256 = expectedSha256,
            ActualSha256 = actualSha256,
            LauncherVersion = launcherVersion,
            ErrorCode = SafeToken(result.FailureReasonCode, "INSTALL_FAILED", "\\A[A-Z0-9_]{1,64}\\z"),
            Stage = SafeToken(result.FailureStage, "Installation", "\\A[A-Za-z0-9_-]{1,48}\\z"),
            Files = files,
            RecentLogLines = recentLogLines
        };
    }

    /// <summary>Enforces the explicit consent boundary and bounds uploaded arrays.</summary>
    public SupportDiagnosticReport WithConsent(bool consent)
    {
        // Consent is checked first, so a declined call throws InvalidOperationException before any
        // field is validated.
        if (!consent)
            throw new InvalidOperationException("Destek raporu için açık onay gerekir.");
        // Each identifier must match its whole pattern: GameId uses lower-case letters, digits and
        // hyphens, cannot start with a hyphen, and has at most 96 characters. LauncherVersion
        // needs four dot-separated numbers such as 1.2.3.4. The empty defaults of GameId, Release
        // and LauncherVersion fail these checks.
        if (!System.Text.RegularExpressions.Regex.IsMatch(GameId, "\\A[a-z0-9][a-z0-9-]{0,95}\\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(Release, "\\A[0-9A-Za-z._-]{1,48}\\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(LauncherVersion, "\\A\\d+\\.\\d+\\.\\d+\\.\\d+\\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(ErrorCode, "\\A[A-Z0-9_]{1,64}\\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(Stage, "\\A[A-Za-z0-9_-]{1,48}\\z") ||
            (SteamBuildId is not null && !System.Text.RegularExpressions.Regex.IsMatch(SteamBuildId, "\\A[0-9]{1,20}\\z")))
            throw new InvalidDataException("Destek raporu kimliği doğrulanamadı.");
        // Entries beyond the first 64 are dropped and each kept one is sanitized again; a Sanitize
        // exception here propagates, unlike in FromInstallFailure.
        var safeFiles = Files.Take(64).Select(file => file.Sanitize()).ToList();
        // The with expression returns a copy, leaving UserConsent and Files on this instance
        // unchanged.
        return this with { UserConsent = true, Files = safeFiles };
    }

    /// <summary>
    /// Returns value only when it matches the whole pattern; null or any mismatch yields fallback.
    /// </summary>
    internal static string SafeToken(string? value, string fallback, string pattern) =>
        value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, pattern)
            ? value
            : fallback;

    /// <summary>
    /// Requires exactly 64 characters, each 0-9, a-f or A-F; a 63-character value or one with a
    /// prefix fails.
    /// </summary>
    internal static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
