/*
 * Checks whether a folder holds an installed copy of a game and whether the patch's version rules
 * accept it, and records everything in one FolderValidationResult. Validate first checks the
 * folder, the executable, the required markers and the required directories. It then compares
 * configured target files against allowed SHA-256 values and picks a detected version from a
 * version file, a hash-to-version map, Unity player settings or the executable's version info, in
 * that order. Hash results and version markers decide IsVersionSupported, which together with the
 * collected errors sets Status. A bounded runtime analysis then adds engine facts and
 * fingerprints, and a diagnostics event summarises the result.
 */
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace EVVETEC.Installation.Validation;

public sealed class GameFolderValidator : IGameFolderValidator
{
    /// <summary>
    /// Each validator holds one analyzer and reuses it across calls; Validate blocks on its async
    /// method, so a call holds its thread until the analysis finishes.
    /// </summary>
    private readonly BoundedGameAnalyzer _boundedAnalyzer = new();

    /// <summary>
    /// A missing folder does not throw; it gives an Invalid result. Cancellation can still throw
    /// from inside the hash loop. Cached hashes from hashProvider are used only when gameId is also
    /// given.
    /// </summary>
    public FolderValidationResult Validate(
        string folderPath,
        StoreDefinition storeDefinition,
        GameDetectionDefinition detectionDefinition,
        ITargetFileHashProvider hashProvider = null,
        string gameId = null,
        CancellationToken cancellationToken = default)
    {
        var result = new FolderValidationResult { Path = folderPath };

        // This early return skips the analysis, the diagnostics event and every version field,
        // which keep their defaults.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            result.Status = FolderValidationStatus.Invalid;
            result.Errors.Add("Klasör bulunamadı: " + folderPath);
            return result;
        }

        // A bad or missing executable adds an error but does not stop validation, so one result
        // lists every problem found.
        if (!string.IsNullOrWhiteSpace(storeDefinition.ExpectedExecutable))
        {
            if (!IsSafeRelativePath(storeDefinition.ExpectedExecutable))
            {
                result.Errors.Add("Beklenen çalıştırılabilir dosya için güvenli olmayan bir yol tanımlanmış.");
            }
            else
            {
                var executablePath = Path.Combine(folderPath, storeDefinition.ExpectedExecutable);
                if (!File.Exists(executablePath))
                {
                    result.Errors.Add("Beklenen çalıştırılabilir dosya bulunamadı: " + storeDefinition.ExpectedExecutable);
                }
            }
        }

        // A marker passes if it exists as either a file or a directory.
        foreach (var marker in storeDefinition.RequiredMarkers)
        {
            if (!IsSafeRelativePath(marker))
            {
                result.Errors.Add("Gerekli marker için güvenli olmayan bir yol tanımlanmış.");
                continue;
            }

            var markerPath = Path.Combine(folderPath, marker);
            if (!File.Exists(markerPath) && !Directory.Exists(markerPath))
            {
                result.Errors.Add("Gerekli marker bulunamadı: " + marker);
            }
        }

        foreach (var directory in storeDefinition.RequiredDirectories)
        {
            if (!IsSafeRelativePath(directory))
            {
                result.Errors.Add("Gerekli klasör için güvenli olmayan bir yol tanımlanmış.");
                continue;
            }

            if (!Directory.Exists(Path.Combine(folderPath, directory)))
            {
                result.Errors.Add("Gerekli klasör bulunamadı: " + directory);
            }
        }

        // The error for an unsafe version-file path is raised only here;
        // TryReadConfiguredVersionFile returns null for the same path without reporting it.
        if (!string.IsNullOrWhiteSpace(detectionDefinition.VersionFilePath) &&
            !IsSafeRelativePath(detectionDefinition.VersionFilePath))
        {
            result.Errors.Add("Sürüm dosyası için güvenli olmayan bir yol tanımlanmış.");
        }

        // The result is null when no hashes are configured, true when every listed file matched,
        // and false otherwise. The out version is set only when the matched files map to a single
        // version.
        var hashValidationPassed = ValidateSupportedFileHashes(
            folderPath,
            detectionDefinition,
            result,
            out var exactVersionForSourceHash,
            hashProvider,
            gameId,
            cancellationToken);

        var exactVersionFromFile = TryReadConfiguredVersionFile(folderPath, detectionDefinition);
        // The comparison with true turns null into false, so a definition with no configured
        // hashes never counts as hash-verified.
        result.HasVerifiedTargetFileHashes = hashValidationPassed == true;

        // The Unity player settings read happens before the priority chain below, so it runs even
        // when a higher-priority source wins.
        var unityPlayerSettingsVersion = ShouldUseUnityPlayerSettingsStrategy(detectionDefinition)
            ? UnityPlayerSettingsVersionDetector.TryDetectProductVersion(folderPath)
            : null;
        string detectedVersion;
        string detectedVersionSource;
        string detectionConfidence;
        // Priority: version file, then hash-mapped version (both HIGH), then Unity player settings
        // (LOW), then executable version info (LOW). When the strategy includes FileHashEvidence,
        // executable version info is never used, and the version stays null if the three earlier
        // sources found nothing.
        if (!string.IsNullOrWhiteSpace(exactVersionFromFile))
        {
            detectedVersion = exactVersionFromFile;
            detectedVersionSource = "CONFIGURED_VERSION_FILE";
            detectionConfidence = "HIGH";
        }
        else if (!string.IsNullOrWhiteSpace(exactVersionForSourceHash))
        {
            detectedVersion = exactVersionForSourceHash;
            detectedVersionSource = "EXACT_SOURCE_HASH";
            detectionConfidence = "HIGH";
        }
        else if (!string.IsNullOrWhiteSpace(unityPlayerSettingsVersion))
        {
            detectedVersion = unityPlayerSettingsVersion;
            detectedVersionSource = "UNITY_PLAYER_SETTINGS";
            detectionConfidence = "LOW";
        }
        else if (!IsFileHashEvidenceStrategy(detectionDefinition))
        {
            detectedVersion = TryDetectExecutableVersion(folderPath, storeDefinition, detectionDefinition);
            detectedVersionSource = detectedVersion == null ? null : "EXECUTABLE_VERSION";
            detectionConfidence = detectedVersion == null ? null : "LOW";
        }
        else
        {
            detectedVersion = null;
            detectedVersionSource = null;
            detectionConfidence = null;
        }

        result.DetectedGameVersion = detectedVersion;
        result.DetectedGameVersionSource = detectedVersionSource;
        result.DetectionConfidence = detectionConfidence;

        // supportedMarkerMatched starts as true, so a marker check that never runs cannot veto a
        // passing hash check.
        var supportMarkerEvaluated = false;
        var supportedMarkerMatched = true;
        if (hashValidationPassed.HasValue)
        {
            result.IsVersionSupported = hashValidationPassed.Value;
        }

        // The marker check needs both a detected version and at least one marker. A failed check
        // only adds a warning, so it can lower IsVersionSupported without making the folder
        // Invalid.
        if (detectedVersion is not null &&
            detectionDefinition.SupportedGameVersionMarkers.Count > 0)
        {
            supportMarkerEvaluated = true;
            supportedMarkerMatched = GameVersionComparer.IsSupported(
                detectedVersion,
                detectionDefinition.SupportedGameVersionMarkers);

            if (!supportedMarkerMatched)
            {
                result.Warnings.Add(
                    "Oyun sürümü (" + detectedVersion +
                    ") bu yama tarafından doğrudan doğrulanmamıştır.");
            }
        }

        // Example: all hashes matched (true) but detected version 1.2 fails the markers, so the
        // result is false and Status becomes VersionUnsupported. With no hashes and no marker
        // check, the folder counts as supported unless the strategy includes FileHashEvidence and
        // the result reports a hash mismatch.
        if (hashValidationPassed.HasValue)
        {
            result.IsVersionSupported = hashValidationPassed.Value &&
                                         (!supportMarkerEvaluated || supportedMarkerMatched);
        }
        else if (supportMarkerEvaluated)
        {
            result.IsVersionSupported = supportedMarkerMatched;
        }
        else
        {
            result.IsVersionSupported = !IsFileHashEvidenceStrategy(detectionDefinition) ||
                                        !result.HasTargetFileHashMismatch;
            if (!result.IsVersionSupported)
            {
                result.Warnings.Add("Oyun sürümü belirlenemedi; uyumluluğu doğrulayacak hedef dosya SHA-256 bilgisi bulunmuyor.");
            }
        }

        // Errors take precedence over the version outcome, so a folder with any error is Invalid
        // even when its version would be supported.
        if (result.Errors.Count > 0)
        {
            result.Status = FolderValidationStatus.Invalid;
        }
        else if (!result.IsVersionSupported)
        {
            result.Status = FolderValidationStatus.VersionUnsupported;
        }
        else
        {
            result.Status = FolderValidationStatus.Valid;
        }

        // The analysis runs after Status is decided, so engine findings never change Status or
        // IsVersionSupported. It runs even when errors were recorded, as long as the folder
        // exists.
        var boundedAnalysis = _boundedAnalyzer.InspectRuntimeAsync(
            folderPath,
            storeDefinition,
            detectionDefinition,
            gameId,
            hashProvider: hashProvider,
            ct: cancellationToken).GetAwaiter().GetResult();
        // The store's Steam app id is copied only if it passes the metadata reader's app-id check;
        // otherwise the field is null.
        result.SteamAppId = SteamInstallationMetadataReaderIsAppId(storeDefinition.SteamAppId)
            ? storeDefinition.SteamAppId
            : null;
        result.DetectedGameEngine = boundedAnalysis.Analysis.Engine == GameEngineKind.Unknown
            ? "UNKNOWN"
            : boundedAnalysis.Analysis.Engine.ToString();
        result.DetectedEngineVersion = boundedAnalysis.DetectedEngineVersion;
        result.AnalyzerStatus = boundedAnalysis.Analysis.Status.ToString();
        result.AnalyzerReasonCode = boundedAnalysis.AnalyzerReasonCode;
        result.AnalyzerFacts = boundedAnalysis.EngineFacts.ToList();
        // The fingerprints are copied into a new dictionary with ordinal, case-sensitive keys.
        result.LocalFileFingerprints = new Dictionary<string, string>(
            boundedAnalysis.LocalFileFingerprints,
            StringComparer.Ordinal);
        result.AnalysisResult = boundedAnalysis.Analysis;
        result.ObservationFingerprints = boundedAnalysis.ObservationFingerprints;
        // Identity means no errors at all; patch compatibility additionally needs a supported
        // version, that is, Status Valid.
        result.IsIdentityVerified = result.Errors.Count == 0;
        result.IsPatchCompatibilityVerified = result.Status == FolderValidationStatus.Valid;
        // When no version was detected but every configured hash matched, evidence falls back to
        // EXACT_SOURCE_HASH with HIGH confidence; otherwise it is UNKNOWN.
        result.EvidenceSource = result.DetectedGameVersionSource ?? (result.HasVerifiedTargetFileHashes ? "EXACT_SOURCE_HASH" : "UNKNOWN");
        result.ConfidenceLevel = result.DetectionConfidence ?? (result.HasVerifiedTargetFileHashes ? "HIGH" : "UNKNOWN");
        // Errors suppress any reason. Otherwise a hash mismatch comes first, then an unsupported
        // but known version, then an unsupported unknown version. Example: no errors, no mismatch,
        // version 2.0 failing the markers gives UNSUPPORTED_GAME_VERSION.
        result.CompatibilityWarningReason = result.Errors.Count > 0 ? null :
            result.HasTargetFileHashMismatch ? "TARGET_FILE_HASH_MISMATCH" :
            !result.IsVersionSupported && !string.IsNullOrWhiteSpace(result.DetectedGameVersion) ? "UNSUPPORTED_GAME_VERSION" :
            !result.IsVersionSupported ? "VERSION_AND_BUILD_UNVERIFIED" : null;

        // The event reports WARN whenever at least one error was recorded, even if analysis
        // succeeded.
        EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.Emit(
            "OfGieAnalyzer",
            "InspectRuntime",
            "COMPLETE",
            result.IsIdentityVerified ? "SUCCESS" : "WARN",
            ("gameId", gameId ?? "unknown"),
            ("engine", result.DetectedGameEngine),
            ("engineVersion", result.DetectedEngineVersion ?? "unknown"),
            ("analyzerStatus", result.AnalyzerStatus),
            ("analyzerReasonCode", result.AnalyzerReasonCode),
            ("fingerprintCount", result.LocalFileFingerprints.Count),
            ("identityVerified", result.IsIdentityVerified),
            ("compatibilityVerified", result.IsPatchCompatibilityVerified));

        return result;
    }

    private static bool SteamInstallationMetadataReaderIsAppId(string value) =>
        Installation.StoreLocators.SteamInstallationMetadataReader.IsAppId(value);

    /// <summary>
    /// Every configured file is processed even after an earlier failure, and any failure makes the
    /// result false. An unsafe path, no valid expected hash, a missing file, or a read or access
    /// failure becomes an error (Invalid). A hash mismatch becomes a warning plus a mismatch
    /// record.
    /// </summary>
    private static bool? ValidateSupportedFileHashes(
        string folderPath,
        GameDetectionDefinition detectionDefinition,
        FolderValidationResult result,
        out string detectedGameVersion,
        ITargetFileHashProvider hashProvider,
        string gameId,
        CancellationToken cancellationToken)
    {
        detectedGameVersion = null;
        if (detectionDefinition.SupportedFileSha256.Count == 0)
        {
            return null;
        }

        var hashValidationPassed = true;
        var versionConflict = false;

        foreach (var (relativePath, supportedHashes) in detectionDefinition.SupportedFileSha256)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsSafeRelativePath(relativePath))
            {
                result.Errors.Add("Dosya özeti doğrulaması için güvenli olmayan bir yol tanımlanmış.");
                hashValidationPassed = false;
                continue;
            }

            // Only 64-character hex entries are kept, and they are uppercased to match
            // Convert.ToHexString output. For example, a lowercase entry is stored uppercase, and
            // an entry with 63 characters is silently dropped.
            var expectedHashes = supportedHashes
                .Where(hash => hash.Length == 64 && hash.All(Uri.IsHexDigit))
                .Select(hash => hash.ToUpperInvariant())
                .ToHashSet(StringComparer.Ordinal);

            if (expectedHashes.Count == 0)
            {
                result.Errors.Add("Geçerli SHA-256 değeri tanımlanmamış: " + relativePath);
                hashValidationPassed = false;
                continue;
            }

            var targetPath = Path.Combine(folderPath, relativePath);
            if (!File.Exists(targetPath))
            {
                result.Errors.Add("Sürüm doğrulama dosyası bulunamadı: " + relativePath);
                hashValidationPassed = false;
                continue;
            }

            try
            {
                var fileInfo = new FileInfo(targetPath);
                string actualHash;
                // The provider is consulted only when both it and gameId are present. If it
                // declines, the file is hashed locally.
                if (hashProvider is not null && !string.IsNullOrWhiteSpace(gameId) &&
                    hashProvider.TryGetSha256(gameId, folderPath, relativePath, cancellationToken, out var provided))
                {
                    actualHash = provided.Sha256;
                }
                else
                {
                    // The whole file is hashed in one call. Cancellation is checked only before
                    // and after hashing, and the file size and write time are passed along for the
                    // measurement record.
                    actualHash = EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.Measure(
                        "GameFolderValidator",
                        "ValidateSupportedFileHashes",
                        "SHA256",
                        () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            using var stream = File.OpenRead(targetPath);
                            var hash = Convert.ToHexString(SHA256.HashData(stream));
                            cancellationToken.ThrowIfCancellationRequested();
                            return hash;
                        },
                        ("relativePath", relativePath),
                        ("fileSize", fileInfo.Length),
                        ("lastWriteTimeUtc", fileInfo.LastWriteTimeUtc.ToString("O")));
                }

                // Expected values are listed sorted in the mismatch record. The continue skips
                // hash-to-version mapping for a file that did not match.
                if (!expectedHashes.Contains(actualHash))
                {
                    result.TargetFileHashMismatches.Add(new TargetFileHashMismatch
                    {
                        RelativePath = relativePath,
                        DetectedSha256 = actualHash,
                        ExpectedSha256 = expectedHashes.Order(StringComparer.OrdinalIgnoreCase).ToList()
                    });
                    result.Warnings.Add("Dosya sürümü bu yama tarafından doğrulanmadı: " + relativePath);
                    hashValidationPassed = false;
                    continue;
                }

                // If files map to different versions, the version is cleared rather than choosing
                // one. A later file cannot restore it, because the conflict is remembered for the
                // rest of the pass.
                if (TryResolveHashMappedVersion(detectionDefinition, relativePath, actualHash, out var mappedVersion) &&
                    !versionConflict)
                {
                    if (detectedGameVersion is null)
                    {
                        detectedGameVersion = mappedVersion;
                    }
                    else if (!string.Equals(detectedGameVersion, mappedVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        detectedGameVersion = null;
                        versionConflict = true;
                    }
                }
            }
            catch (IOException ex)
            {
                result.Errors.Add("Sürüm doğrulama dosyası okunamadı: " + relativePath + " (" + ex.Message + ")");
                hashValidationPassed = false;
            }
            catch (UnauthorizedAccessException ex)
            {
                result.Errors.Add("Sürüm doğrulama dosyasına erişilemedi: " + relativePath + " (" + ex.Message + ")");
                hashValidationPassed = false;
            }
        }

        return hashValidationPassed;
    }

    /// <summary>
    /// The path is looked up by exact key first, then by the first key that matches
    /// case-insensitively. Hashes compare case-insensitively, and entries with a blank version are
    /// skipped, so a later entry with the same hash can still match. On false, version is an empty
    /// string, which callers ignore.
    /// </summary>
    private static bool TryResolveHashMappedVersion(
        GameDetectionDefinition detectionDefinition,
        string relativePath,
        string actualHash,
        out string version)
    {
        version = string.Empty;

        if (!detectionDefinition.FileSha256GameVersions.TryGetValue(relativePath, out var versionMap))
        {
            // Allow case-insensitive matching for paths if needed
            var matchingKey = detectionDefinition.FileSha256GameVersions.Keys
                .FirstOrDefault(path => string.Equals(path, relativePath, StringComparison.OrdinalIgnoreCase));

            if (matchingKey is null)
            {
                return false;
            }

            versionMap = detectionDefinition.FileSha256GameVersions[matchingKey];
        }

        foreach (var (hash, mappedVersion) in versionMap)
        {
            if (!string.Equals(hash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(mappedVersion))
            {
                version = mappedVersion.Trim();
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Used only when the strategy allows executable versions and the executable path is safe and
    /// exists. Returns null on every other path, including the listed read failures.
    /// </summary>
    private static string TryDetectExecutableVersion(
        string folderPath,
        StoreDefinition storeDefinition,
        GameDetectionDefinition detectionDefinition)
    {
        if (ShouldUseExecutableVersionStrategy(detectionDefinition) &&
            !string.IsNullOrWhiteSpace(storeDefinition.ExpectedExecutable) &&
            IsSafeRelativePath(storeDefinition.ExpectedExecutable))
        {
            var executablePath = Path.Combine(folderPath, storeDefinition.ExpectedExecutable);
            if (File.Exists(executablePath))
            {
                try
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                    // The Unity runtime DLL is looked for only in the folder root. Its version
                    // data lets engine versions be told apart from game versions.
                    var runtimePath = Path.Combine(folderPath, "UnityPlayer.dll");
                    var runtimeInfo = File.Exists(runtimePath) ? FileVersionInfo.GetVersionInfo(runtimePath) : null;
                    // ProductVersion comes first only when the whole strategy string is
                    // ProductVersion; any other value tries FileVersion first.
                    var candidates = string.Equals(detectionDefinition.VersionDetectionStrategy, "ProductVersion", StringComparison.OrdinalIgnoreCase) ? new[] { versionInfo.ProductVersion, versionInfo.FileVersion } : new[] { versionInfo.FileVersion, versionInfo.ProductVersion };
                    // Null candidates survive this filter, because IsUnityRuntimeVersion returns
                    // false for blanks; the fallback below then skips them.
                    candidates = [.. candidates.Where(candidate => !IsUnityRuntimeVersion(candidate, runtimeInfo?.FileVersion, runtimeInfo?.ProductVersion))];
                    // A candidate that satisfies the supported markers wins. Otherwise the first
                    // non-blank candidate in the order above is returned.
                    var exactMatch = candidates.FirstOrDefault(candidate => GameVersionComparer.IsSupported(candidate, detectionDefinition.SupportedGameVersionMarkers));
                    if (exactMatch is null)
                    {
                        exactMatch = candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
                    }

                    return exactMatch;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or ArgumentException)
                {
                    // Only the exception type name is traced, and the method falls through to
                    // return null.
                    Trace.TraceWarning("Game executable version read failed: " + ex.GetType().FullName);
                }
            }
        }

        return null;
    }


    /// <summary>
    /// True when the candidate itself looks like a Unity engine version. It is also true when the
    /// candidate equals the runtime DLL's file or product version while that product version looks
    /// like an engine version. Blank candidates are always false.
    /// </summary>
    internal static bool IsUnityRuntimeVersion(string candidate, string runtimeFileVersion, string runtimeProductVersion)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        return UnityPlayerSettingsVersionDetector.LooksLikeUnityEngineVersion(candidate) ||
               (!string.IsNullOrWhiteSpace(runtimeProductVersion) &&
                UnityPlayerSettingsVersionDetector.LooksLikeUnityEngineVersion(runtimeProductVersion) &&
                (string.Equals(candidate, runtimeFileVersion, StringComparison.Ordinal) ||
                 string.Equals(candidate, runtimeProductVersion, StringComparison.Ordinal)));
    }

    private static bool IsFileHashEvidenceStrategy(GameDetectionDefinition detectionDefinition) =>
        StrategyContains(detectionDefinition, "FileHashEvidence");

    /// <summary>
    /// True for an explicit UnityPlayerSettings token, for a blank strategy, for a strategy string
    /// that is exactly FileHashEvidence, or for any executable strategy. For example,
    /// FileHashEvidence+ExecutableFileVersion qualifies through the executable token.
    /// </summary>
    private static bool ShouldUseUnityPlayerSettingsStrategy(GameDetectionDefinition detectionDefinition)
    {
        if (StrategyContains(detectionDefinition, "UnityPlayerSettings"))
        {
            return true;
        }

        return string.IsNullOrWhiteSpace(detectionDefinition.VersionDetectionStrategy) ||
               string.Equals(detectionDefinition.VersionDetectionStrategy, "FileHashEvidence", StringComparison.OrdinalIgnoreCase) ||
               ShouldUseExecutableVersionStrategy(detectionDefinition);
    }

    /// <summary>
    /// A blank strategy counts as executable. FileVersion and ProductVersion match only as the
    /// whole string, while the Executable names match as tokens. For example,
    /// FileVersion;UnityPlayerSettings does not qualify.
    /// </summary>
    private static bool ShouldUseExecutableVersionStrategy(GameDetectionDefinition detectionDefinition)
    {
        return string.IsNullOrWhiteSpace(detectionDefinition.VersionDetectionStrategy) ||
               string.Equals(detectionDefinition.VersionDetectionStrategy, "FileVersion", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(detectionDefinition.VersionDetectionStrategy, "ProductVersion", StringComparison.OrdinalIgnoreCase) ||
               StrategyContains(detectionDefinition, "ExecutableFileVersion") ||
               StrategyContains(detectionDefinition, "ExecutableProductVersion");
    }

    /// <summary>
    /// Tokens are split on comma, semicolon, pipe or plus and trimmed, then compared
    /// case-insensitively as whole tokens. For example, FileHashEvidence | UnityPlayerSettings
    /// yields two tokens.
    /// </summary>
    private static bool StrategyContains(GameDetectionDefinition detectionDefinition, string strategyName)
    {
        var strategies = detectionDefinition.VersionDetectionStrategy;
        if (string.IsNullOrWhiteSpace(strategies))
        {
            return false;
        }

        return strategies
            .Split(new[] { ',', ';', '|', '+' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(strategy => string.Equals(strategy, strategyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The whole file is read and trimmed. Any failure, or blank content, gives null, so an
    /// unreadable version file just lets the next version source be tried.
    /// </summary>
    private static string TryReadConfiguredVersionFile(string folderPath, GameDetectionDefinition detectionDefinition)
    {
        if (string.IsNullOrWhiteSpace(detectionDefinition.VersionFilePath) ||
            !IsSafeRelativePath(detectionDefinition.VersionFilePath))
        {
            return null;
        }

        var versionFilePath = Path.Combine(folderPath, detectionDefinition.VersionFilePath);
        if (!File.Exists(versionFilePath))
        {
            return null;
        }

        try
        {
            var version = File.ReadAllText(versionFilePath).Trim();
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each path from the definitions is checked here before it is combined with the folder. Paths
    /// flagged by ZipSecurity.IsUnsafePath are rejected, as are paths containing a * or ? wildcard.
    /// </summary>
    private static bool IsSafeRelativePath(string path)
    {
        return !Installation.Security.ZipSecurity.IsUnsafePath(path) &&
               path.IndexOf('*') < 0 &&
               path.IndexOf('?') < 0;
    }
}
