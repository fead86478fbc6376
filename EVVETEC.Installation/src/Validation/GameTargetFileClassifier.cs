/*
 * Classifies game target files by comparing their SHA-256 hex hashes with source hashes and
 * expected installed-output hashes taken from active patch releases, detection data and a signed
 * output manifest. TryGetSignedOutputHashes checks the manifest's shape and paths and maps each
 * file to its target path. It then verifies the manifest's ECDSA signature, trying the fixed
 * release verifier first and then an extra verifier picked by signing key id.
 * VerifyInstalledOutputs hashes each recorded file on disk and folds the per-file Classify results
 * into one state. The extra verifiers sit in a process-wide concurrent dictionary that production
 * pins seed at type initialization and RegisterTrustedPackagePins can extend or overwrite.
 */
using System.Security.Cryptography;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Compares a target file to release source hashes and installed output hashes.
/// A signed output manifest is used for the current patch version.
/// </summary>
public static class GameTargetFileClassifier
{
    /// <summary>
    /// Keyed by signing key id and built once during static initialization; VerifyManifestSignature
    /// looks here only after the release verifier rejects a manifest.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        Infrastructure.Security.EcdsaPackageSignatureVerifier> AdditionalVerifiers = BuildDefaultVerifiers();

    /// <summary>
    /// This verifier is always tried first, and RegisterPinsCore skips its key id, so registered
    /// pins can never replace it.
    /// </summary>
    private static readonly Infrastructure.Security.EcdsaPackageSignatureVerifier OutputSignatureVerifier =
        new(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==",
            "package-release-2026-01");

    /// <summary>Builds extra package verifiers from the production client pins.</summary>
    private static System.Collections.Concurrent.ConcurrentDictionary<string, Infrastructure.Security.EcdsaPackageSignatureVerifier>
        BuildDefaultVerifiers()
    {
        // The ordinal comparer makes key id lookups case-sensitive, unlike the path and hash
        // comparisons elsewhere in the class, which ignore case.
        var result = new System.Collections.Concurrent.ConcurrentDictionary<
            string,
            Infrastructure.Security.EcdsaPackageSignatureVerifier>(StringComparer.Ordinal);
        // Any failure while loading production options leaves the dictionary empty instead of
        // failing type initialization, so only the release verifier is left.
        try
        {
            RegisterPinsCore(
                result,
                Infrastructure.Config.NativeClientOptions.Production().PackagePins);
        }
        catch
        {
        }

        return result;
    }

    /// <summary>Allows API adapters to install newly-pinned package keys without restarting the process.</summary>
    public static void RegisterTrustedPackagePins(
        IReadOnlyDictionary<string, string> pins)
    {
        // Null or empty input is a no-op and leaves already registered verifiers untouched.
        if (pins is null || pins.Count == 0)
        {
            return;
        }

        RegisterPinsCore(AdditionalVerifiers, pins);
    }

    // Later API-selected pins replace process ones without changing release keys.
    private static void RegisterPinsCore(
        System.Collections.Concurrent.ConcurrentDictionary<string,
            Infrastructure.Security.EcdsaPackageSignatureVerifier> target,
        IReadOnlyDictionary<string, string> pins)
    {
        foreach (var (keyId, publicKeyB64Pem) in pins)
        {
            // Blank entries and the release key id are skipped, so a pin cannot shadow the fixed
            // release verifier.
            if (string.IsNullOrWhiteSpace(keyId)
                || string.IsNullOrWhiteSpace(publicKeyB64Pem)
                || string.Equals(keyId, "package-release-2026-01",
                    StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                // The PEM is re-exported as base64 SubjectPublicKeyInfo, the form the verifier
                // constructor takes. A parse failure is caught below, so only that pin is dropped
                // and the remaining pins still register.
                using var ec = ECDsa.Create();
                ec.ImportFromPem(publicKeyB64Pem.AsSpan());
                var spki = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
                // Indexer assignment overwrites any verifier already stored under the same key id;
                // this is how a later pin replaces an earlier one.
                target[keyId] = new Infrastructure.Security.EcdsaPackageSignatureVerifier(spki, keyId);
            }
            catch
            {
                // Invalid pins are skipped.
            }
        }
    }

    private static bool VerifyManifestSignature(Shared.Models.PatchManifest manifest)
    {
        // The async verification is blocked on synchronously because every caller in this class is
        // synchronous.
        var release = OutputSignatureVerifier
            .VerifyAsync(manifest)
            .GetAwaiter()
            .GetResult();
        if (release.IsVerified)
        {
            return true;
        }

        // The extra verifier is consulted only when the manifest names a key id that has a
        // registered verifier; otherwise the release result decides.
        if (!string.IsNullOrWhiteSpace(manifest.SigningKeyId)
            && AdditionalVerifiers.TryGetValue(manifest.SigningKeyId, out var extra))
        {
            var extraResult = extra.VerifyAsync(manifest).GetAwaiter().GetResult();
            if (extraResult.IsVerified)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matching ignores case, so "MyGame" matches a GameId of "mygame". A blank candidate never
    /// matches, and a blank Slug is never compared.
    /// </summary>
    private static bool MatchesGameIdentity(GameDefinition game, string? candidateId) =>
        !string.IsNullOrWhiteSpace(candidateId)
        && (string.Equals(candidateId, game.GameId, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(game.Slug)
                && string.Equals(candidateId, game.Slug, StringComparison.OrdinalIgnoreCase)));

    public static bool TryGetSignedOutputHashes(GameDefinition game,
        out Dictionary<string, List<string>> outputs)
    {
        // Starting with an empty dictionary means every false return hands callers an empty,
        // non-null map.
        outputs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var manifest = game.InstalledOutputManifest;
        // Rejects the manifest unless it names this game and its current patch version, and
        // carries a valid package hash. That hash must equal the game's own when the game has one.
        // The manifest also needs 1 to 20000 files and non-null rule, language and version
        // collections.
        if (manifest is null || !MatchesGameIdentity(game, manifest.GameId)
            || !string.Equals(manifest.PatchVersion, game.PatchVersion, StringComparison.OrdinalIgnoreCase)
            || !IsHash(manifest.PackageSha256)
            || (!string.IsNullOrWhiteSpace(game.PackageSha256)
                && !string.Equals(manifest.PackageSha256, game.PackageSha256,
                    StringComparison.OrdinalIgnoreCase))
            || manifest.Files is not { Count: > 0 and <= 20000 }
            || manifest.TargetRules is null
            || manifest.LanguageFiles is null
            || manifest.SupportedGameVersions is null)
        {
            return false;
        }

        try
        {
            var parsed = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // A single malformed entry rejects the whole manifest rather than yielding a
                // partial map.
                if (file is null || file.Size < 0 || !IsHash(file.Sha256)
                    || NormalizePath(file.RelativePath) is null)
                {
                    return false;
                }

                // TargetRules redirects a manifest path to its installed location, and a missing
                // key falls back to the manifest path itself. Two entries that normalize to the
                // same target, such as "Data\\A.pak" and "data/a.pak", make TryAdd fail and the
                // method return false.
                var targetPath = NormalizePath(
                    manifest.TargetRules.GetValueOrDefault(file.RelativePath, file.RelativePath));
                if (targetPath is null || !parsed.TryAdd(targetPath, [file.Sha256.ToUpperInvariant()]))
                {
                    return false;
                }
            }

            // The signature is checked only after parsing succeeds, so malformed manifests never
            // reach the verifiers.
            if (!VerifyManifestSignature(manifest))
            {
                outputs.Clear();
                return false;
            }

            // The parsed map is exposed only after both the structure and the signature pass.
            outputs = parsed;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidOperationException
                or NullReferenceException
                or System.Security.Cryptography.CryptographicException)
        {
            // Exceptions of these four types, including ones raised by the verifiers, become a
            // plain false with empty outputs; any other exception propagates.
            outputs.Clear();
            return false;
        }
    }

    // The current version uses the signed output manifest; other versions need
    // exactly one active release with that version.
    private static bool TryGetExpectedOutputs(
        GameDefinition game,
        string? patchVersion,
        out Dictionary<string, List<string>> outputs)
    {
        // For the current version with a manifest present, the signed manifest is the only source,
        // and a manifest failure is not retried against releases.
        if (game.InstalledOutputManifest is not null
            && string.Equals(patchVersion, game.PatchVersion, StringComparison.OrdinalIgnoreCase))
        {
            return TryGetSignedOutputHashes(game, out outputs);
        }

        // Zero or several matching active releases give an empty map and false. For example, two
        // active releases both at "1.2" make the caller report Unknown.
        var candidates = game.PatchReleases
            .Where(release => release.IsActive
                && string.Equals(release.PatchVersion, patchVersion, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        outputs = candidates.Length == 1
            ? candidates[0].InstalledFileSha256
            : new Dictionary<string, List<string>>();
        return outputs.Count > 0;
    }

    /// <summary>Determines whether every recorded EVVETEC output still has the installed hash.</summary>
    public static GameTargetFileState VerifyInstalledOutputs(
        GameDefinition game,
        InstalledPatchRecord record)
    {
        // The status comparison is exact and case-sensitive, so "installed" in lower case yields
        // Unknown.
        if (!MatchesGameIdentity(game, record.GameId) || record.Status != "INSTALLED")
        {
            return GameTargetFileState.Unknown;
        }

        var localOutputHashes = record.InstalledFileHashes;
        // Local passthrough-proxy installs are checked against the per-record hashes instead of
        // release or manifest hashes, but only when the record holds at least one hash.
        if (localOutputHashes is { Count: > 0 }
            && (record.InstallStrategy == InstallStrategyKind.LocalServerPassthroughProxy
                || game.InstallDefinition.Strategy == InstallStrategyKind.LocalServerPassthroughProxy))
        {
            return VerifyLocalInjectedOutputs(game, record, localOutputHashes);
        }

        if (!TryGetExpectedOutputs(game, record.InstalledPatchVersion, out var outputs))
        {
            return GameTargetFileState.Unknown;
        }

        // One empty hash list or one non-hex value makes the whole expected set unusable.
        if (outputs.Values.Any(hashes => hashes.Count == 0 || hashes.Any(value => !IsHash(value))))
        {
            return GameTargetFileState.Unknown;
        }

        var normalizedFiles = record.Files.Select(NormalizePath).ToArray();
        // The record's own file list is used only when it names exactly the same normalized set as
        // the expected outputs. For example, if the record lists 3 files and outputs hold 4, the 4
        // output keys are verified instead.
        var filesToVerify = normalizedFiles.Length == outputs.Count
            && normalizedFiles.All(path => path is not null)
            && normalizedFiles.ToHashSet().SetEquals(outputs.Keys.Select(NormalizePath))
                ? record.Files
                : outputs.Keys.ToList();

        var allExpectedOutputsPresent = true;
        var allTargetsMatchSource = true;
        foreach (var relativePath in filesToVerify)
        {
            try
            {
                // A path that cannot be resolved, or a file that is missing, stops the check with
                // Unknown rather than a modification verdict.
                if (!ReadOnlyGamePathPolicy.TryResolve(
                        record.GamePath, relativePath, out var path)
                    || !File.Exists(path))
                {
                    return GameTargetFileState.Unknown;
                }

                using var stream = File.OpenRead(path);
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                var normalizedPath = NormalizePath(relativePath);
                // A direct lookup works for normalized manifest keys; release maps whose keys
                // differ in form fall back to the normalizing scan in HashesForPath.
                var expectedHashes = outputs.TryGetValue(normalizedPath, out var signedEntry)
                    ? signedEntry
                    : HashesForPath(outputs, normalizedPath);
                var exactOutput = expectedHashes.Contains(actual, StringComparer.OrdinalIgnoreCase);
                var classification = Classify(
                    game, relativePath, actual, record.InstalledPatchVersion);
                allExpectedOutputsPresent &= exactOutput;
                allTargetsMatchSource &=
                    classification is GameTargetFileState.CleanOriginal;

                // A file matching neither an expected output nor a source hash ends the loop at
                // once.
                if (!exactOutput && classification is not GameTargetFileState.CleanOriginal)
                {
                    return GameTargetFileState.UnexpectedModification;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return GameTargetFileState.Unknown;
            }
        }

        // Mixed results count as modification. For example, with 3 files where 2 match outputs and
        // 1 matches only its source, neither flag stays true, so the result is
        // UnexpectedModification.
        return allExpectedOutputsPresent
            ? GameTargetFileState.VerifiedTurkishPatched
            : allTargetsMatchSource
                ? GameTargetFileState.CleanOriginal
                : GameTargetFileState.UnexpectedModification;
    }

    private static GameTargetFileState VerifyLocalInjectedOutputs(
        GameDefinition game,
        InstalledPatchRecord record,
        Dictionary<string, string> localOutputHashes)
    {
        // When the record lists no files, the keys of the local hash map are verified instead.
        var filesToVerify = record.Files.Count > 0
            ? record.Files
            : localOutputHashes.Keys.ToList();
        if (filesToVerify.Count == 0)
        {
            return GameTargetFileState.Unknown;
        }

        var allLocalOutputsPresent = true;
        var allTargetsMatchSource = true;
        foreach (var relativePath in filesToVerify)
        {
            try
            {
                if (!ReadOnlyGamePathPolicy.TryResolve(
                        record.GamePath, relativePath, out var path)
                    || !File.Exists(path))
                {
                    return GameTargetFileState.Unknown;
                }

                using var stream = File.OpenRead(path);
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                // This is a linear scan with both sides normalized. A missing entry yields a null
                // value, which fails IsHash and counts as not being the local output.
                var expected = localOutputHashes.FirstOrDefault(
                    kv => string.Equals(NormalizePath(kv.Key), NormalizePath(relativePath), StringComparison.OrdinalIgnoreCase)).Value;
                var exactLocalOutput = IsHash(expected)
                    && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                var classification = Classify(
                    game, relativePath, actual, record.InstalledPatchVersion);
                allLocalOutputsPresent &= exactLocalOutput;
                allTargetsMatchSource &=
                    classification is GameTargetFileState.CleanOriginal;

                if (!exactLocalOutput && classification is not GameTargetFileState.CleanOriginal)
                {
                    return GameTargetFileState.UnexpectedModification;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return GameTargetFileState.Unknown;
            }
        }

        // The results combine the same way as in VerifyInstalledOutputs: all outputs give patched,
        // all sources give clean, and anything else is a modification.
        return allLocalOutputsPresent
            ? GameTargetFileState.VerifiedTurkishPatched
            : allTargetsMatchSource
                ? GameTargetFileState.CleanOriginal
                : GameTargetFileState.UnexpectedModification;
    }

    /// <summary>Classifies one target file by its SHA-256 hash.</summary>
    public static GameTargetFileState Classify(
        GameDefinition game,
        string relativePath,
        string actualSha256,
        string? patchVersion = null)
    {
        var path = NormalizePath(relativePath);
        if (path is null || !IsHash(actualSha256))
        {
            return GameTargetFileState.Unknown;
        }

        // A null patchVersion considers every active release; otherwise only releases with that
        // version, ignoring case.
        var releases = game.PatchReleases
            .Where(release => release.IsActive
                && (patchVersion is null
                    || string.Equals(release.PatchVersion, patchVersion, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        var sourceHashes = releases
            .SelectMany(release => HashesForPath(release.SourceFileSha256, path))
            .ToArray();
        // When a manifest exists, release output hashes for the manifest's version are left out,
        // so only signed outputs count for the current version. This comparison is case-sensitive.
        var expectedOutputHashes = releases
            .Where(release => game.InstalledOutputManifest is null
                || release.PatchVersion != game.PatchVersion)
            .SelectMany(release => HashesForPath(release.InstalledFileSha256, path))
            .ToList();
        // Signed outputs are added when no version is given or the version equals the game's
        // current one.
        if (game.InstalledOutputManifest is not null
            && (patchVersion is null || patchVersion == game.PatchVersion)
            && TryGetSignedOutputHashes(game, out var manifestOutputs))
        {
            expectedOutputHashes.AddRange(HashesForPath(manifestOutputs, path));
        }

        // Without matching releases, the supported file hashes serve as source hashes.
        if (releases.Length == 0)
        {
            // Detection hashes replace the source list only when no release matched at all.
            sourceHashes = game.DetectionDefinition.SupportedFileSha256
                .Where(p => NormalizePath(p.Key) == path)
                .SelectMany(p => p.Value)
                .Where(IsHash)
                .ToArray();
        }

        var matchesSource = sourceHashes.Any(hash => string.Equals(
            hash, actualSha256, StringComparison.OrdinalIgnoreCase));
        var matchesOutput = expectedOutputHashes.Any(hash => string.Equals(
            hash, actualSha256, StringComparison.OrdinalIgnoreCase));
        // A file whose bytes are both a source and an output counts as clean, so an unchanged
        // shared file is not reported as patched.
        if (matchesSource && matchesOutput)
        {
            // Byte-identical shared outputs must do nothing and never prompt.
            return GameTargetFileState.CleanOriginal;
        }

        if (matchesOutput)
        {
            return GameTargetFileState.VerifiedTurkishPatched;
        }

        if (matchesSource)
        {
            return GameTargetFileState.CleanOriginal;
        }

        // Unknown results when either side has no reference hash. For example, source hashes with
        // no output hashes give Unknown, not UnexpectedModification.
        return sourceHashes.Length == 0 || expectedOutputHashes.Count == 0
            ? GameTargetFileState.Unknown
            : GameTargetFileState.UnexpectedModification;
    }

    public static IReadOnlyList<TargetFileHashMismatch> UnexpectedMismatches(
        GameDefinition game,
        FolderValidationResult? validation)
    {
        // Mismatches classified as clean or patched are dropped, while Unknown and
        // UnexpectedModification stay. A null validation yields an empty array.
        return validation?.TargetFileHashMismatches
            .Where(m => Classify(
                    game, m.RelativePath, m.DetectedSha256, patchVersion: null)
                is not GameTargetFileState.CleanOriginal and not GameTargetFileState.VerifiedTurkishPatched)
            .ToArray() ?? [];
    }

    /// <summary>
    /// The default arm covers Unknown and any value not listed.
    /// </summary>
    public static string TelemetryClassification(GameTargetFileState state) => state switch
    {
        GameTargetFileState.CleanOriginal => "CLEAN_ORIGINAL_FILE",
        GameTargetFileState.VerifiedTurkishPatched => "VERIFIED_TURKISH_PATCHED_FILE",
        GameTargetFileState.UnexpectedModification => "UNEXPECTED_TARGET_MODIFICATION",
        _ => "UNKNOWN_TARGET_FILE"
    };

    /// <summary>
    /// Keys are normalized on every call, so keys that cannot be normalized become null and never
    /// match a non-null path.
    /// </summary>
    private static IEnumerable<string> HashesForPath(Dictionary<string, List<string>> map, string path)
        => map.Where(p => NormalizePath(p.Key) == path).SelectMany(p => p.Value).Where(IsHash);

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null and other lengths fail.
    /// </summary>
    private static bool IsHash(string? value)
        => value is not null && value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// "Data\\Text\\en.pak" becomes "data/text/en.pak". "C:\\x", "/a", "a//b" and "../a" all return
    /// null through the colon and empty or dot segment checks.
    /// </summary>
    private static string? NormalizePath(string value)
    {
        var path = value.Replace('\\', '/');
        return string.IsNullOrWhiteSpace(path)
            || path.Contains(':')
            || path.Any(char.IsControl)
            || path.Split('/').Any(part => part is "" or "." or "..")
            ? null
            : path.ToLowerInvariant();
    }
}
