/*
 * Builds the list of release-note editions shown for a game. The game's own notes come first as
 * the current edition, followed by one edition per distinct patch release. Releases are told apart
 * by version and package hash, or by a hash of their serialized record when they lack a valid
 * package hash. When a version appears more than once, its labels are extended so the entries can
 * be distinguished.
 */
namespace EVVETEC.Application;

using EVVETEC.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed record ReleaseNotesEdition(string Label, string Version, string Markdown, IReadOnlyList<string> SupportedVersions, string SourcePath, string Identity, bool IsCurrent);

public static class ReleaseNotesPresentation
{
    public static IReadOnlyList<ReleaseNotesEdition> Create(GameDefinition game)
    {
        var editions = new List<ReleaseNotesEdition>();
        var currentMatches = game.PatchReleases
            .Select((release, index) => new { release, index })
            .Where(x => x.release.IsDefault &&
                        x.release.IsActive &&
                        x.release.PatchVersion == game.PatchVersion &&
                        !string.IsNullOrWhiteSpace(game.PackageSha256) &&
                        string.Equals(x.release.PackageSha256, game.PackageSha256, StringComparison.OrdinalIgnoreCase) &&
                        SameVersions(x.release.SupportedGameVersions, game.SupportedGameVersions))
            .ToArray();
        // Only a single match names the current release. With zero or several matches, the
        // identity falls back to the game id and no release is skipped by index below.
        var currentIndex = currentMatches.Length == 1 && !string.IsNullOrWhiteSpace(currentMatches[0].release.PackageSha256)
            ? currentMatches[0].index
            : -1;
        var currentIdentity = currentIndex >= 0
            ? Identity(game.PatchReleases[currentIndex])
            : "game-current:" + game.GameId;
        editions.Add(new ReleaseNotesEdition(game.PatchVersion, game.PatchVersion, game.ReleaseNotesMarkdown, game.SupportedGameVersions, "releaseNotesMarkdown", currentIdentity, true));

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Seeding the game's own package key drops any release with the same version and package
        // hash, so the current notes are not listed twice.
        if (HasPackageHash(game.PackageSha256)) seen.Add("package:" + game.PatchVersion + ":" + game.PackageSha256.ToLowerInvariant());
        // Releases with notes sort first, then active ones, then default ones, then those with
        // more file hashes. Among duplicates, the first and richest one is kept.
        foreach (var item in game.PatchReleases
            .Select((release, index) => new { release, index })
            .OrderByDescending(x => !string.IsNullOrWhiteSpace(x.release.ReleaseNotesMarkdown))
            .ThenByDescending(x => x.release.IsActive).ThenByDescending(x => x.release.IsDefault)
            .ThenByDescending(x => x.release.SourceFileSha256.Count + x.release.InstalledFileSha256.Count))
        {
            if (item.index == currentIndex) continue;
            // Keys are "package:" plus version plus the lowercased hash when the hash is valid,
            // otherwise "record:" plus a SHA-256 of the whole serialized release.
            var releaseIdentity = HasPackageHash(item.release.PackageSha256) ? "package:" + item.release.PatchVersion + ":" + item.release.PackageSha256.ToLowerInvariant() : "record:" + Hash(JsonSerializer.Serialize(item.release));
            if (!seen.Add(releaseIdentity)) continue;
            var release = item.release;
            editions.Add(new ReleaseNotesEdition(release.PatchVersion, release.PatchVersion, release.ReleaseNotesMarkdown, release.SupportedGameVersions, $"patchReleases[{item.index}].releaseNotesMarkdown", Identity(release), false));
        }

        foreach (var group in editions.GroupBy(x => x.Version).Where(g => g.Count() > 1).ToArray())
        {
            foreach (var edition in group.ToArray())
            {
                // Example: two editions of 1.2 become "1.2 · Güncel" for the current one and "1.2
                // · 1.0, 1.1 · " followed by the first 12 identity characters for the other. A
                // version listed once keeps its plain label.
                var label = edition.IsCurrent ? edition.Version + " · Güncel" : edition.Version + " · " + string.Join(", ", edition.SupportedVersions) + " · " + edition.Identity[..Math.Min(12, edition.Identity.Length)];
                var index = editions.IndexOf(edition);
                editions[index] = edition with { Label = label };
            }
        }
        return editions;
    }

    /// <summary>
    /// Compares as multisets: order is ignored but duplicates count, so ["1.0","1.1"] matches
    /// ["1.1","1.0"] but not ["1.0"].
    /// </summary>
    private static bool SameVersions(IReadOnlyList<string> a, IReadOnlyList<string> b) => a.Order(StringComparer.Ordinal).SequenceEqual(b.Order(StringComparer.Ordinal));
    /// <summary>
    /// Null fails the length check; only exactly 64 hex characters pass.
    /// </summary>
    private static bool HasPackageHash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    private static string Identity(GamePatchReleaseDefinition release) => string.IsNullOrWhiteSpace(release.PackageSha256) ? Hash(JsonSerializer.Serialize(release)) : release.PackageSha256;
    /// <summary>
    /// Returns uppercase hex of the SHA-256 over the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
