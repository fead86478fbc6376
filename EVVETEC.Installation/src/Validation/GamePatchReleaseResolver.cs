/*
 * Works out which patch release of a game a folder holds, and which release it should move to, by
 * hashing files on disk against per-path SHA-256 lists. ResolvePatchState filters the game's
 * releases and orders them newest first with PatchVersionComparer. It then tests each release
 * against the folder through MatchFileHashes, first for patched outputs and then for clean source
 * files, and returns a GamePatchReleaseSelection. ApplyRelease then copies the chosen target onto
 * the GameDefinition and rebuilds its detection hashes. ResolveBestVariant picks a store or build
 * variant separately, optionally guided by a selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public static class GamePatchReleaseResolver
{
    public static GamePatchReleaseSelection ResolvePatchState(
        GameDefinition game,
        string gameFolderPath,
        ITargetFileHashProvider? hashProvider = null,
        CancellationToken cancellationToken = default,
        Func<GamePatchReleaseDefinition, bool>? targetFilter = null)
    {
        // Only active releases with a non-blank version and non-empty source and installed hash
        // maps reach any of the checks below.
        var releases = ActiveReleases(game);
        var newestFirst = NewestFirst(releases);
        // A DeliveryReady of null counts as ready, so only an explicit false drops a release. The
        // filtered list is used only for picking targets; installed detection below uses the full
        // list.
        var filteredNewestFirst = newestFirst
            .Where(r => r.DeliveryReady != false && (targetFilter?.Invoke(r) ?? true))
            .ToList();

        // Handles a game with no evidence releases but with signed output hashes. If the folder
        // matches those outputs, a release is built from the game's own fields and reported as
        // both installed and target.
        if (!GamePatchReleaseEvidence.HasEvidenceReleases(game) &&
            GameTargetFileClassifier.TryGetSignedOutputHashes(game, out var legacyOutputs))
        {
            var currentMatch = MatchFileHashes(game.GameId, gameFolderPath, legacyOutputs, hashProvider, cancellationToken);
            if (currentMatch.IsMatch)
            {
                // The JSON round trip gives the built release its own copy of the detection
                // definition, not one shared with the game.
                var detectionClone = JsonSerializer.Deserialize<GameDetectionDefinition>(
                    JsonSerializer.Serialize(game.DetectionDefinition))!;
                var currentRelease = new GamePatchReleaseDefinition
                {
                    PatchVersion = game.PatchVersion,
                    PackageSha256 = game.PackageSha256,
                    IsActive = true,
                    IsDefault = true,
                    SupportedGameVersions = [.. game.SupportedGameVersions],
                    DetectionDefinition = detectionClone,
                    InstalledFileSha256 = legacyOutputs,
                    SourceFileSha256 = game.DetectionDefinition.SupportedFileSha256
                        .Select(p => new
                        {
                            p.Key,
                            Hashes = p.Value
                                .Where(h => !legacyOutputs.GetValueOrDefault(p.Key, []).Contains(h, StringComparer.OrdinalIgnoreCase))
                                .ToList()
                        })
                        .Where(p => p.Hashes.Count > 0)
                        .ToDictionary(p => p.Key, p => p.Hashes, StringComparer.OrdinalIgnoreCase)
                };
                return new GamePatchReleaseSelection
                {
                    Kind = GamePatchReleaseSelectionKind.InstalledCurrent,
                    TargetRelease = currentRelease,
                    InstalledRelease = currentRelease
                };
            }
        }

        // Placed after the legacy branch; that branch is still safe on a missing folder because
        // MatchFileHashes returns no match for it.
        if (newestFirst.Count == 0 || string.IsNullOrWhiteSpace(gameFolderPath) || !Directory.Exists(gameFolderPath))
        {
            return GamePatchReleaseSelection.Unsupported();
        }

        var currentOutputs = new Dictionary<string, List<string>>();
        // With a signed manifest, the release whose version equals the game's current version is
        // checked against the signed outputs instead of its own installed hashes.
        if (game.InstalledOutputManifest is not null)
        {
            GameTargetFileClassifier.TryGetSignedOutputHashes(game, out currentOutputs);
        }

        // Every release is hashed here, because ToList runs the whole sequence. Since the list is
        // newest first, the first entry in the result is the newest release that fully matches.
        var installedMatches = newestFirst
            .Select(release => (
                Release: release,
                Match: MatchFileHashes(
                    game.GameId,
                    gameFolderPath,
                    game.InstalledOutputManifest is not null &&
                    release.PatchVersion == game.PatchVersion
                        ? currentOutputs
                        : release.InstalledFileSha256,
                    hashProvider,
                    cancellationToken)))
            .Where(item => item.Match.IsMatch)
            .ToList();

        if (installedMatches.Count == 0)
        {
            // When no patched state is found, the newest deliverable release whose source files
            // all match is chosen as a clean install target.
            var sourceMatches = filteredNewestFirst
                .Select(release => (
                    Release: release,
                    Match: MatchFileHashes(game.GameId, gameFolderPath, release.SourceFileSha256, hashProvider, cancellationToken)))
                .Where(item => item.Match.IsMatch)
                .ToList();

            if (sourceMatches.Count == 0)
            {
                return GamePatchReleaseSelection.Unsupported();
            }

            var selected = sourceMatches[0];
            return new GamePatchReleaseSelection
            {
                Kind = GamePatchReleaseSelectionKind.CleanSource,
                TargetRelease = selected.Release,
                MatchedRelativePath = selected.Match.RelativePath,
                MatchedSha256 = selected.Match.Sha256
            };
        }

        // The newest installed match is taken as the installed release. An upgrade needs a newer
        // deliverable release that passes the filter and shares source hashes for each of its
        // source paths.
        var installed = installedMatches[0];
        var newer = filteredNewestFirst.FirstOrDefault(candidate =>
            IsNewerPatch(candidate, installed.Release) && SharesSourceCompatibility(installed.Release, candidate));

        return new GamePatchReleaseSelection
        {
            Kind = newer is not null
                ? GamePatchReleaseSelectionKind.InstalledUpgradeable
                : newestFirst.Any(candidate => IsNewerPatch(candidate, installed.Release))
                    ? GamePatchReleaseSelectionKind.InstalledCurrent
                    : GamePatchReleaseSelectionKind.InstalledCurrent,
            TargetRelease = newer ?? installed.Release,
            InstalledRelease = installed.Release,
            MatchedRelativePath = installed.Match.RelativePath,
            MatchedSha256 = installed.Match.Sha256
        };
    }

    public static bool DoesFolderMatchInstalledRelease(string gameFolderPath, GamePatchReleaseDefinition release)
    {
        // With an empty game id the hash provider is never used, so every file is hashed from
        // disk.
        return MatchFileHashes(string.Empty, gameFolderPath, release.InstalledFileSha256, null, default).IsMatch;
    }

    public static bool DoesFolderMatchSignedOutputs(
        GameDefinition game,
        string gameFolderPath,
        ITargetFileHashProvider? hashProvider = null)
    {
        // Returns false when the game has no signed output hashes, without touching the folder.
        if (GameTargetFileClassifier.TryGetSignedOutputHashes(game, out var outputs))
        {
            return MatchFileHashes(game.GameId, gameFolderPath, outputs, hashProvider, default).IsMatch;
        }

        return false;
    }

    public static bool DoesFolderMatchSourceRelease(string gameFolderPath, GamePatchReleaseDefinition release)
    {
        return MatchFileHashes(string.Empty, gameFolderPath, release.SourceFileSha256, null, default).IsMatch;
    }

    public static bool HasNewerCompatibleRelease(
        GameDefinition game,
        GamePatchReleaseDefinition installedRelease,
        out GamePatchReleaseDefinition? newerRelease)
    {
        // Works like the upgrade check in ResolvePatchState, but without the caller's filter and
        // without reading the folder.
        newerRelease = ActiveReleases(game)
            .Where(candidate => candidate.DeliveryReady != false)
            .OrderByDescending(candidate => candidate.PatchVersion, PatchVersionComparer.Instance)
            .FirstOrDefault(candidate =>
                IsNewerPatch(candidate, installedRelease) &&
                SharesSourceCompatibility(installedRelease, candidate));
        return newerRelease is not null;
    }

    public static GamePatchReleaseSelection SelectNewestActiveReleaseForCompatibilityOverride(GameDefinition game)
    {
        // Ignores folder contents: it picks the newest active, deliverable release by version, or
        // Unsupported if none exists.
        var newest = NewestFirst(ActiveReleases(game))
            .FirstOrDefault(r => r.DeliveryReady != false);
        return newest is not null
            ? new GamePatchReleaseSelection
            {
                Kind = GamePatchReleaseSelectionKind.CompatibilityOverride,
                TargetRelease = newest
            }
            : GamePatchReleaseSelection.Unsupported();
    }

    public static void ApplyRelease(GameDefinition game, GamePatchReleaseDefinition release)
    {
        // No installed release is given, so the detection rebuild treats this as a fresh install
        // of the release.
        ApplyRelease(game, new GamePatchReleaseSelection
        {
            Kind = GamePatchReleaseSelectionKind.CleanSource,
            TargetRelease = release
        });
    }

    public static GameReleaseVariantDefinition? ResolveBestVariant(
        IReadOnlyList<GameReleaseVariantDefinition> variants,
        StoreProvider provider,
        string? detectedSteamBuildId = null,
        string? detectedGameVersion = null,
        GamePatchReleaseSelection? patchSelection = null)
    {
        // Null or empty input gives null; every later fallback relies on there being at least one
        // variant.
        if (variants is null || variants.Count == 0)
        {
            return null;
        }

        // An exact build id wins over every other rule; values are trimmed and compared ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(detectedSteamBuildId))
        {
            var exact = variants.FirstOrDefault(v =>
                !string.IsNullOrWhiteSpace(v.TargetBuildId) &&
                string.Equals(v.TargetBuildId.Trim(), detectedSteamBuildId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        // The detected game version gets the same trimmed, case-insensitive test against the same
        // field.
        if (!string.IsNullOrWhiteSpace(detectedGameVersion))
        {
            var exact = variants.FirstOrDefault(v =>
                !string.IsNullOrWhiteSpace(v.TargetBuildId) &&
                string.Equals(v.TargetBuildId.Trim(), detectedGameVersion.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        // Manual has no arm here and maps to "custom", but the filter below also lets Manual
        // accept a "manual" storefront.
        var expectedStore = provider switch
        {
            StoreProvider.Steam => "steam",
            StoreProvider.Epic => "epic",
            StoreProvider.GOG => "gog",
            StoreProvider.Microsoft => "microsoft",
            _ => "custom"
        };

        var storeScoped = variants
            .Where(v => string.Equals(v.Storefront?.Trim(), expectedStore, StringComparison.OrdinalIgnoreCase)
                        || (provider == StoreProvider.Manual &&
                            string.Equals(v.Storefront?.Trim(), "manual", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (storeScoped.Count == 1)
        {
            return storeScoped[0];
        }

        // With several store matches, the order is: the variant for the selection's target patch
        // version, then the primary one, then the first listed.
        if (storeScoped.Count > 1)
        {
            var selectedPatchVer = patchSelection?.TargetRelease?.PatchVersion;
            if (selectedPatchVer is { Length: > 0 })
            {
                var matchByPatchVersion = storeScoped.FirstOrDefault(v =>
                    string.Equals(v.PatchVersion, selectedPatchVer, StringComparison.OrdinalIgnoreCase));
                if (matchByPatchVersion is not null)
                {
                    return matchByPatchVersion;
                }
            }

            return storeScoped.FirstOrDefault(v => v.IsPrimary) ?? storeScoped[0];
        }

        // No store match: fall back to a variant pinned to the target patch version across all
        // variants, then the primary one, then the first.
        var targetPatchVersion = patchSelection?.TargetRelease?.PatchVersion;
        if (targetPatchVersion is { Length: > 0 })
        {
            var pinned = variants.FirstOrDefault(v =>
                string.Equals(v.PatchVersion, targetPatchVersion, StringComparison.OrdinalIgnoreCase));
            if (pinned is not null)
            {
                return pinned;
            }
        }

        return variants.FirstOrDefault(v => v.IsPrimary) ?? variants[0];
    }

    public static void ApplyRelease(GameDefinition game, GamePatchReleaseSelection selection)
    {
        var release = selection.TargetRelease ??
                      throw new InvalidOperationException("A supported patch release selection is required.");
        // Computed before the game's version and package hash are overwritten below. A matching
        // version and a non-blank, equal package hash mark a reinstall, which keeps the existing
        // release notes.
        var reinstallingCurrentRelease =
            game.PatchVersion == release.PatchVersion &&
            !string.IsNullOrWhiteSpace(game.PackageSha256) &&
            string.Equals(game.PackageSha256, release.PackageSha256, StringComparison.OrdinalIgnoreCase);
        var signedManifest = game.InstalledOutputManifest;
        // A signed manifest is dropped when its version differs, or when the release names a
        // package hash that differs from the manifest's. A release with a blank package hash keeps
        // a same-version manifest.
        if (signedManifest is not null &&
            (signedManifest.PatchVersion != release.PatchVersion ||
             (!string.IsNullOrWhiteSpace(release.PackageSha256) &&
              !string.Equals(signedManifest.PackageSha256, release.PackageSha256, StringComparison.OrdinalIgnoreCase))))
        {
            game.InstalledOutputManifest = null;
        }

        game.PatchVersion = release.PatchVersion;
        game.SupportedGameVersions = [.. release.SupportedGameVersions];
        // The detection definition is rebuilt, not copied, so the accepted hashes can combine the
        // target release with the installed one.
        game.DetectionDefinition = BuildRuntimeDetectionDefinition(release, selection.InstalledRelease);
        game.LanguageFileSources = [.. release.LanguageFileSources];
        // A blank package hash in the release leaves the game's existing value in place.
        if (!string.IsNullOrWhiteSpace(release.PackageSha256))
        {
            game.PackageSha256 = release.PackageSha256;
        }

        if (!reinstallingCurrentRelease)
        {
            game.ReleaseNotesMarkdown = release.ReleaseNotesMarkdown;
        }
    }

    /// <summary>
    /// Builds new collections with case-insensitive keys for every field, so later edits to the
    /// game's detection never change the release definition.
    /// </summary>
    private static GameDetectionDefinition BuildRuntimeDetectionDefinition(
        GamePatchReleaseDefinition targetRelease,
        GamePatchReleaseDefinition? installedRelease)
    {
        var detection = new GameDetectionDefinition
        {
            VersionDetectionStrategy = targetRelease.DetectionDefinition.VersionDetectionStrategy,
            VersionFilePath = targetRelease.DetectionDefinition.VersionFilePath,
            SupportedGameVersionMarkers = [.. targetRelease.DetectionDefinition.SupportedGameVersionMarkers],
            FileSha256GameVersions = targetRelease.DetectionDefinition.FileSha256GameVersions.ToDictionary(
                item => item.Key,
                item => new Dictionary<string, string>(item.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            SteamBuildIdGameVersions = new Dictionary<string, string>(
                targetRelease.DetectionDefinition.SteamBuildIdGameVersions,
                StringComparer.OrdinalIgnoreCase),
            OptionalFileSha256 = targetRelease.DetectionDefinition.OptionalFileSha256.ToDictionary(
                item => item.Key,
                item => item.Value.ToArray(),
                StringComparer.OrdinalIgnoreCase),
            MinimumSupportedVersion = targetRelease.DetectionDefinition.MinimumSupportedVersion,
            MaximumSupportedVersion = targetRelease.DetectionDefinition.MaximumSupportedVersion
        };

        var supportedHashes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Clean source hashes of the target are always accepted.
        AddHashes(supportedHashes, targetRelease.SourceFileSha256);
        // With no installed release, or an older one being updated, only installed hashes for paths
        // that also have source hashes are added. Patched outputs for other files are therefore
        // not accepted, and files the update adds are not required before they land.
        AddHashes(supportedHashes,
            installedRelease is null || !string.Equals(installedRelease.PatchVersion, targetRelease.PatchVersion, StringComparison.OrdinalIgnoreCase)
                ? targetRelease.InstalledFileSha256
                    .Where(pair => targetRelease.SourceFileSha256.Keys.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
                : targetRelease.InstalledFileSha256);
        // When moving from an older installed release, its patched outputs are also accepted, so
        // the folder as it now stands still passes detection.
        if (installedRelease is not null &&
            !string.Equals(installedRelease.PatchVersion, targetRelease.PatchVersion, StringComparison.OrdinalIgnoreCase))
        {
            AddHashes(supportedHashes, installedRelease.InstalledFileSha256);
        }

        // Hash lists are written sorted, giving the same order each time for the same input.
        detection.SupportedFileSha256 = supportedHashes.ToDictionary(
            item => item.Key,
            item => item.Value.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            StringComparer.OrdinalIgnoreCase);

        return detection;
    }

    private static IEnumerable<GamePatchReleaseDefinition> ActiveReleases(GameDefinition game)
    {
        // Releases missing either hash map are left out, since they could not be matched as
        // installed or as source.
        return game.PatchReleases.Where(release =>
            release.IsActive &&
            !string.IsNullOrWhiteSpace(release.PatchVersion) &&
            release.SourceFileSha256.Count > 0 &&
            release.InstalledFileSha256.Count > 0);
    }

    private static List<GamePatchReleaseDefinition> NewestFirst(IEnumerable<GamePatchReleaseDefinition> releases)
    {
        return releases
            .OrderByDescending(release => release.PatchVersion, PatchVersionComparer.Instance)
            .ToList();
    }

    private static bool IsNewerPatch(GamePatchReleaseDefinition candidate, GamePatchReleaseDefinition installed)
    {
        // Strictly greater: equal versions, including ones that differ only in case, are not
        // newer.
        return PatchVersionComparer.Instance.Compare(candidate.PatchVersion, installed.PatchVersion) > 0;
    }

    private static bool SharesSourceCompatibility(
        GamePatchReleaseDefinition installedRelease,
        GamePatchReleaseDefinition candidateRelease)
    {
        // Needs both sides to have source hashes. For each candidate source path, the installed
        // release must list the same path (case ignored) and share at least one valid hash. For
        // example, candidate {game.exe: [A, B]} against installed {game.exe: [B], other.dll: [C]}
        // passes; extra installed paths are not checked.
        if (candidateRelease.SourceFileSha256.Count == 0 || installedRelease.SourceFileSha256.Count == 0)
        {
            return false;
        }

        foreach (var (relativePath, candidateHashes) in candidateRelease.SourceFileSha256)
        {
            var installedSourcePath = installedRelease.SourceFileSha256.Keys.FirstOrDefault(path =>
                string.Equals(path, relativePath, StringComparison.OrdinalIgnoreCase));
            if (installedSourcePath is null)
            {
                return false;
            }

            var installedHashes = NormalizeHashes(installedRelease.SourceFileSha256[installedSourcePath]);
            if (!installedHashes.Overlaps(NormalizeHashes(candidateHashes)))
            {
                return false;
            }
        }

        return true;
    }

    private static FileHashMatch MatchFileHashes(
        string gameId,
        string gameFolderPath,
        IReadOnlyDictionary<string, List<string>> expectedHashesByRelativePath,
        ITargetFileHashProvider? hashProvider,
        CancellationToken cancellationToken)
    {
        // A match means every listed path exists under the folder and hashes to one of its allowed
        // values. The first path in enumeration order, with its hash, is reported.
        if (expectedHashesByRelativePath.Count == 0 ||
            string.IsNullOrWhiteSpace(gameFolderPath) ||
            !Directory.Exists(gameFolderPath))
        {
            return FileHashMatch.NoMatch;
        }

        string? matchedPath = null;
        string? matchedHash = null;
        foreach (var (relativePath, allowedHashes) in expectedHashesByRelativePath)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // One bad path or a path with no valid hashes fails the whole match instead of being
            // skipped.
            if (!IsSafeRelativePath(relativePath))
            {
                return FileHashMatch.NoMatch;
            }

            var allowed = NormalizeHashes(allowedHashes);
            if (allowed.Count == 0)
            {
                return FileHashMatch.NoMatch;
            }

            var targetPath = Path.GetFullPath(Path.Combine(gameFolderPath, relativePath));
            // Adding a trailing separator to the root stops a sibling like "Game2" from passing a
            // prefix check against "Game".
            var rootPath = Path.GetFullPath(gameFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                           Path.DirectorySeparatorChar;
            if (!targetPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase) || !File.Exists(targetPath))
            {
                return FileHashMatch.NoMatch;
            }

            try
            {
                var info = new FileInfo(targetPath);
                string hash;
                // A hash from the provider is used as given. Otherwise the file is read and
                // hashed, with its path, size and UTC write time passed to the diagnostics call.
                if (hashProvider is not null &&
                    !string.IsNullOrWhiteSpace(gameId) &&
                    hashProvider.TryGetSha256(gameId, gameFolderPath, relativePath, cancellationToken, out var evidence))
                {
                    hash = evidence.Sha256;
                }
                else
                {
                    hash = LauncherDiagnostics.Measure("GamePatchReleaseResolver", "MatchFileHashes", "SHA256", () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using var stream = File.OpenRead(targetPath);
                        // Convert.ToHexString gives uppercase hex, which matches the uppercase set
                        // from NormalizeHashes under ordinal comparison.
                        var value = Convert.ToHexString(SHA256.HashData(stream));
                        cancellationToken.ThrowIfCancellationRequested();
                        return value;
                    }, ("relativePath", relativePath), ("fileSize", info.Length), ("lastWriteTimeUtc", info.LastWriteTimeUtc.ToString("O")));
                }

                if (!allowed.Contains(hash))
                {
                    return FileHashMatch.NoMatch;
                }

                matchedPath ??= relativePath;
                matchedHash ??= hash;
            }
            catch (IOException)
            {
                return FileHashMatch.NoMatch;
            }
            catch (UnauthorizedAccessException)
            {
                return FileHashMatch.NoMatch;
            }
        }

        return new FileHashMatch(true, matchedPath, matchedHash);
    }

    private static HashSet<string> NormalizeHashes(IEnumerable<string> hashes)
    {
        // Drops anything that is not exactly 64 hex digits and uppercases the rest. For example,
        // "ab12" is dropped and a lowercase digest becomes its uppercase form.
        return hashes
            .Where(hash => hash.Length == 64 && hash.All(Uri.IsHexDigit))
            .Select(hash => hash.ToUpperInvariant())
            .ToHashSet(StringComparer.Ordinal);
    }

    private static void AddHashes(
        IDictionary<string, HashSet<string>> target,
        IReadOnlyDictionary<string, List<string>> source)
    {
        foreach (var (relativePath, hashes) in source)
        {
            // Keys merge according to the target's comparer; the one built above ignores case, so
            // "Bin/a.dll" and "bin/A.dll" share one set. A path whose hashes are all invalid still
            // gets an empty set.
            if (!target.TryGetValue(relativePath, out var set))
            {
                set = new HashSet<string>(StringComparer.Ordinal);
                target[relativePath] = set;
            }

            set.UnionWith(NormalizeHashes(hashes));
        }
    }

    private static bool IsSafeRelativePath(string path)
    {
        // Rejects rooted paths, wildcards, and "." or ".." segments; for example, "data/../x.dll"
        // fails. Repeated separators are ignored because empty segments are removed.
        return !string.IsNullOrWhiteSpace(path) &&
               !Path.IsPathRooted(path) &&
               path.IndexOf('*') < 0 &&
               path.IndexOf('?') < 0 &&
               path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).All(part => part.Length > 0 && part != "." && part != "..");
    }

    private readonly record struct FileHashMatch(
        bool IsMatch,
        string? RelativePath,
        string? Sha256)
    {
        /// <summary>
        /// A property, so each use creates a new failed value with null path and hash.
        /// </summary>
        public static FileHashMatch NoMatch => new(false, null, null);
    }

    private sealed class PatchVersionComparer : IComparer<string>
    {
        public static PatchVersionComparer Instance { get; } = new();

        /// <summary>
        /// Versions are split on '.', '-' and '_'. Each pair of parts is compared as numbers when
        /// both parse, otherwise as text ignoring case. For example, "1.10" is newer than "1.9"
        /// because 10 &gt; 9. Also "1.2" is older than "1.2.1" because it runs out of parts first.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            // Equal strings ignoring case compare as 0 first. Otherwise a blank value sorts below
            // any non-blank one.
            if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.IsNullOrWhiteSpace(x)) return -1;
            if (string.IsNullOrWhiteSpace(y)) return 1;

            var xParts = SplitVersion(x);
            var yParts = SplitVersion(y);
            for (var i = 0; i < Math.Max(xParts.Length, yParts.Length); i++)
            {
                if (i >= xParts.Length) return -1;
                if (i >= yParts.Length) return 1;

                var xPart = xParts[i];
                var yPart = yParts[i];
                var xIsNumber = long.TryParse(xPart, out var xNumber);
                var yIsNumber = long.TryParse(yPart, out var yNumber);
                var comparison = xIsNumber && yIsNumber
                    ? xNumber.CompareTo(yNumber)
                    : string.Compare(xPart, yPart, StringComparison.OrdinalIgnoreCase);
                if (comparison != 0) return comparison;
            }

            // Reached when all parts are equal in value, as with "1.02" and "1.2". The full
            // strings then decide, and '0' < '2' puts "1.02" first.
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        private static string[] SplitVersion(string value)
        {
            return value.Split(['.', '-', '_'], StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
