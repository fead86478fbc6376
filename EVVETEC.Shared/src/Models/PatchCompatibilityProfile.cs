/*
 * Defines a signed compatibility profile for a patch and builds the exact text that gets signed.
 * Create turns a profile into newline-joined records: a fixed type line, one policy record, one
 * identity record, then prerequisite, build, operation and source records. Every collection is
 * sorted ordinally first, so equal profiles give the same payload whatever order their arrays and
 * dictionaries hold. Each value is Base64-encoded, so colons or newlines inside values cannot
 * shift field boundaries. The Signature property is never written into the payload, so signing
 * does not depend on its own output.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// New profiles start at the current policy version with pending status, and FileRules keys are
/// compared ordinally, so paths that differ only in case are separate rules.
/// </summary>
public sealed record PatchCompatibilityProfile
{
    public int PolicyVersion { get; init; } = PatchCompatibilityProfileVersion.CurrentPolicyVersion;
    public string GameId { get; init; } = string.Empty;
    public string PatchVersion { get; init; } = string.Empty;
    public string GameVersionLabel { get; init; } = string.Empty;
    public string PackageSha256 { get; init; } = string.Empty;
    public string ApprovalStatus { get; init; } = PatchCompatibilityProfileVersion.PendingApprovalStatus;
    public ApprovedGameIdentityRule? Identity { get; init; }
    public GameEngineKind RequiredEngine { get; init; }
    public string? SteamAppId { get; init; }
    public bool RequireRegisteredSteamBuild { get; init; }
    public string[] ApprovedSteamBuildIds { get; init; } = [];
    public Dictionary<string, PatchCompatibilityFileRule> FileRules { get; init; } =
        new(StringComparer.Ordinal);
    public DateTimeOffset ValidUntil { get; init; }
    public string SigningKeyId { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
}

public static class PatchCompatibilitySigningPayload
{
    public const string ManifestType = "evvetec.compatibility-profile.v1";

    public static string Create(PatchCompatibilityProfile profile)
    {
        // The null-forgiving operator only silences the warning; a profile without Identity throws
        // here when identity.GameId is read.
        var identity = profile.Identity!;

        // SteamAppId must be non-null, since UTF8.GetBytes throws on null. Hashes are upper-cased
        // so hex case does not change the payload, and ValidUntil is written as UTC round-trip
        // text so one instant given in different offsets signs the same.
        var payload = new List<string>
        {
            ManifestType,
            Record(
                "policy",
                profile.PolicyVersion.ToString(CultureInfo.InvariantCulture),
                profile.GameId,
                profile.PatchVersion,
                profile.GameVersionLabel,
                profile.PackageSha256.ToUpperInvariant(),
                profile.ApprovalStatus,
                profile.RequiredEngine.ToString(),
                profile.SteamAppId!,
                profile.RequireRegisteredSteamBuild ? "true" : "false",
                profile.ValidUntil.ToUniversalTime().ToString(
                    "O",
                    CultureInfo.InvariantCulture),
                profile.SigningKeyId),
            Record(
                "identity",
                identity.GameId,
                identity.ExecutableRelativePath,
                identity.ExecutableSha256.ToUpperInvariant())
        };

        // Prerequisites are sorted by path before emission because dictionary enumeration order is
        // not part of the signed content.
        payload.AddRange(identity
            .RequiredFileSha256
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => Record(
                "prerequisite",
                pair.Key,
                pair.Value.ToUpperInvariant())));
        payload.AddRange(profile
            .ApprovedSteamBuildIds
            .Order(StringComparer.Ordinal)
            .Select(build => Record("build", build)));

        // Each rule emits its operation record right before its source records, so a source stays
        // bound to its path. Sources sort case-insensitively before upper-casing, so hashes that
        // differ only in case become identical adjacent records.
        foreach (var rule in profile.FileRules.OrderBy(
            pair => pair.Key,
            StringComparer.Ordinal))
        {
            payload.Add(Record(
                "operation",
                rule.Key,
                rule.Value.Operation.ToString()));
            payload.AddRange(rule.Value
                .ApprovedSourceSha256
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(hash => Record(
                    "source",
                    rule.Key,
                    hash.ToUpperInvariant())));
        }

        // Records are joined with single newlines and no trailing newline.
        return string.Join('\n', payload);
    }

    /// <summary>
    /// Example: Record("build", "12") encodes the UTF-8 bytes 0x31 0x32 as "MTI=" and returns
    /// "build=MTI="; more values are colon-separated, which Base64 text never contains.
    /// </summary>
    private static string Record(string name, params string[] values)
    {
        return name + "=" + string.Join(
            ':',
            values.Select(value => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))));
    }
}

public static class PatchCompatibilityProfileVersion
{
    /// <summary>The verifier accepts only this policy version, and only approved profiles.</summary>
    public const int CurrentPolicyVersion = 1;
    public const string PendingApprovalStatus = "PENDING";
}
