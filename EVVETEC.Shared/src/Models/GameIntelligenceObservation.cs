/*
 * Validates a submitted game observation and reduces it to a normalized form with a content
 * digest. ValidateAndNormalize checks fields in a fixed order and returns at the first failure,
 * giving a null observation and digest with that check's reason code; the allow-lists, patterns
 * and helper predicates here feed those checks. On success, hashes are lowercased, fingerprints
 * are ordered by ordinal id, and the digest is the lowercase SHA-256 hex of the observation's JSON
 * with Technical cleared. The two records carry service replies and report outcomes.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EVVETEC.Shared.Models;

public sealed record GameIntelligenceObservationResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("id")] string? Id = null);
public sealed record GameIntelligenceObservationReportResult(
    bool Submitted,
    bool Deduplicated,
    bool RateLimited,
    string ReasonCode,
    string? ObservationId = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Fixed at false for every result, whatever the other fields say.
    /// </summary>
    public bool GrantsInstallationPermission => false;
}
public static partial class GameIntelligenceObservationValidator
{
    public static readonly IReadOnlySet<string> AllowedEngines = new HashSet<string>(StringComparer.Ordinal)
    { "Unknown", "Unity", "Unreal", "Godot", "GameMaker", "RenPy", "RpgMaker", "Source", "Source2", "Custom" };
    public static readonly IReadOnlySet<string> AllowedOperations = new HashSet<string>(StringComparer.Ordinal)
    { "UNKNOWN", "ADD_ONLY", "REPLACE_EXISTING", "BINARY_DELTA", "MIXED", "NO_CHANGES" };
    public static readonly IReadOnlySet<string> AllowedRoles = new HashSet<string>(StringComparer.Ordinal)
    { "GAME_EXECUTABLE", "RUNTIME", "PREREQUISITE", "ORIGINAL_TARGET" };
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,99}$", RegexOptions.CultureInvariant)] private static partial Regex GameIdRegex();
    /// <summary>
    /// Up to ten digits with no leading zero; a ten-digit value above uint range, e.g.
    /// "9999999999", passes here but fails the parse in ValidateAndNormalize.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{0,9}$", RegexOptions.CultureInvariant)] private static partial Regex SteamAppIdRegex();
    /// <summary>
    /// Twenty digits can exceed ulong, so "99999999999999999999" matches yet is rejected by the
    /// later TryParse.
    /// </summary>
    [GeneratedRegex("^[1-9][0-9]{0,19}$", RegexOptions.CultureInvariant)] private static partial Regex BuildIdRegex();
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex PatchVersionRegex();
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,79}$", RegexOptions.CultureInvariant)] private static partial Regex FingerprintIdRegex();
    /// <summary>
    /// No length bound here; \z rejects a trailing newline that $ would allow, and
    /// IsSafeTechnicalVersion adds the per-field maximum.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9 ._+()-]*\\z", RegexOptions.CultureInvariant)] private static partial Regex TechnicalVersionRegex();
    /// <summary>
    /// Any enum value not named here, including out-of-range casts, yields "UNKNOWN".
    /// </summary>
    public static string MapOperation(ObservedPatchOperation operation) => operation switch
    { ObservedPatchOperation.AddOnly => "ADD_ONLY", ObservedPatchOperation.ReplaceExisting => "REPLACE_EXISTING", ObservedPatchOperation.Mixed => "MIXED", ObservedPatchOperation.NoChanges => "NO_CHANGES", _ => "UNKNOWN" };
    public static (GameIntelligenceObservation? Observation, string Code, string? Digest) ValidateAndNormalize(GameIntelligenceObservation? candidate)
    {
        if (candidate is null || candidate.SchemaVersion != 1) return (null, "OBSERVATION_INVALID", null);
        if (string.IsNullOrWhiteSpace(candidate.GameId) || !GameIdRegex().IsMatch(candidate.GameId)) return (null, "GAME_UNKNOWN", null);
        if (string.IsNullOrWhiteSpace(candidate.SteamAppId) || !SteamAppIdRegex().IsMatch(candidate.SteamAppId) ||
            !uint.TryParse(candidate.SteamAppId, NumberStyles.None, CultureInfo.InvariantCulture, out var appId) || appId == 0) return (null, "APPID_MISMATCH", null);
        // A missing build id must be labelled UNKNOWN; a present one must come from
        // STEAM_APPMANIFEST and parse as a positive ulong.
        if (candidate.RegisteredBuildId is null)
        {
            if (!string.Equals(candidate.BuildIdSource, "UNKNOWN", StringComparison.Ordinal)) return (null, "BUILD_SOURCE_INVALID", null);
        }
        else if (!string.Equals(candidate.BuildIdSource, "STEAM_APPMANIFEST", StringComparison.Ordinal) ||
                 !BuildIdRegex().IsMatch(candidate.RegisteredBuildId) ||
                 !ulong.TryParse(candidate.RegisteredBuildId, NumberStyles.None, CultureInfo.InvariantCulture, out var build) || build == 0)
            return (null, "BUILD_SOURCE_INVALID", null);
        // Ordinal, case-sensitive membership, so "unity" is rejected.
        if (!AllowedEngines.Contains(candidate.Engine) || !AllowedOperations.Contains(candidate.Operation)) return (null, "ANALYSIS_INVALID", null);
        // Technical is optional; when present, each version may be null but otherwise must fit its
        // limit (32, 80 or 64 characters).
        if (candidate.Technical is { } technical &&
            (!IsSafeTechnicalVersion(technical.LauncherVersion, 32) || !IsSafeTechnicalVersion(technical.GameVersion, 80) ||
             !IsSafeTechnicalVersion(technical.EngineVersion, 64) || !IsSafeDetectionSource(technical.DetectionSource) ||
             technical.DetectionConfidence is not null and not ("UNKNOWN" or "LOW" or "MEDIUM" or "HIGH")))
            return (null, "TECHNICAL_OBSERVATION_INVALID", null);
        if (string.IsNullOrWhiteSpace(candidate.PatchVersion) || !PatchVersionRegex().IsMatch(candidate.PatchVersion) || !IsHexSha256(candidate.PackageSha256))
            return (null, "PACKAGE_REFERENCE_INVALID", null);
        // An empty list passes; a null list or one with more than 32 entries does not.
        if (candidate.Fingerprints is null || candidate.Fingerprints.Count > 32) return (null, "FINGERPRINT_LIMIT", null);
        // Keyed by ordinal id so entries come out sorted regardless of input order, keeping the
        // digest stable; the key check also catches duplicate ids.
        var entries = new SortedDictionary<string, GameIntelligenceFingerprint>(StringComparer.Ordinal);
        foreach (var item in candidate.Fingerprints)
        {
            // Failing any rule, including a repeated id, rejects the whole observation rather than
            // just that entry.
            if (item is null || string.IsNullOrWhiteSpace(item.Id) || !FingerprintIdRegex().IsMatch(item.Id) || item.Id.Contains("..", StringComparison.Ordinal) ||
                !AllowedRoles.Contains(item.Role) || !IsHexSha256(item.Sha256) || entries.ContainsKey(item.Id))
                return (null, "FINGERPRINT_INVALID", null);
            entries[item.Id] = new(item.Id, item.Role, item.Sha256.ToLowerInvariant());
        }
        // Schema version is pinned to 1 and ids are copied as given; only the hashes are
        // lowercased.
        var normalized = new GameIntelligenceObservation(1, candidate.GameId, candidate.SteamAppId, candidate.RegisteredBuildId,
            candidate.BuildIdSource, candidate.Engine, candidate.Operation, candidate.PatchVersion,
            candidate.PackageSha256.ToLowerInvariant(), entries.Values.ToArray()) {
            Technical = candidate.Technical };
        // Technical is dropped from the hashed copy, so observations differing only in technical
        // details share a digest.
        var digestObject = normalized with { Technical = null };
        var digest = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(digestObject, AppJsonContext.Default.GameIntelligenceObservation)));
        return (normalized, "OBSERVATION_VALID", digest);
    }
    /// <summary>
    /// Uri.IsHexDigit accepts both cases, so uppercase input passes here and is lowercased by
    /// ValidateAndNormalize.
    /// </summary>
    public static bool IsHexSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    public static bool IsSafeTechnicalVersion(string? value, int maxLength) =>
        value is null || (value.Length <= maxLength && TechnicalVersionRegex().IsMatch(value));
    /// <summary>
    /// Exact, case-sensitive match against the listed sources; null means the source was not
    /// reported.
    /// </summary>
    public static bool IsSafeDetectionSource(string? value) => value is null or "UNKNOWN" or "CONFIGURED_VERSION_FILE" or "EXACT_SOURCE_HASH" or "STEAM_BUILD_MAPPING" or "EPIC_MANIFEST" or "UNITY_PLAYER_SETTINGS" or "EXECUTABLE_VERSION";
}
