/*
 * Decides when a game installation observation is worth reporting, and builds that observation in
 * a form that does not carry raw file paths. ShouldReportObservation returns true as soon as any
 * signal is missing or failed. TryCreate rejects a Steam app id conflict and picks the source,
 * engine and operation. It then gathers up to 32 fingerprints from explicit entries, approved
 * identity evidence and mismatched target hashes, adds filtered technical version details, and
 * returns the outcome of GameIntelligenceObservationValidator.ValidateAndNormalize. SymbolicId
 * turns relative paths into short hashed ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public static class GameIntelligenceObservationFactory
{
    /// <summary>
    /// One cap shared by all three fingerprint sources, so earlier sources fill it first and later
    /// ones are cut off.
    /// </summary>
    private const int MaxFingerprints = 32;

    /// <summary>
    /// A known profile mismatch, a missing Steam build id, an unknown engine or any weak validation
    /// signal each trigger a report. A null validationResult does too.
    /// </summary>
    public static bool ShouldReportObservation(
        FolderValidationResult validationResult,
        SteamInstallationMetadata steamMetadata,
        GameAnalysisResult? analysisResult,
        bool? compatibilityProfileMatched = null)
    {
        if (compatibilityProfileMatched == false)
        {
            return true;
        }
        if (steamMetadata?.RegisteredBuildId is null)
        {
            return true;
        }
        if (analysisResult is not null && analysisResult.Engine == GameEngineKind.Unknown)
        {
            return true;
        }
        return validationResult is null ||
               string.IsNullOrWhiteSpace(validationResult.DetectedGameVersion) ||
               !validationResult.IsVersionSupported ||
               validationResult.HasTargetFileHashMismatch;
    }

    public static (GameIntelligenceObservation? Observation, string? Gate, string? NormalizedAppId) TryCreate(
        GameDefinition game,
        string packageSha256,
        SteamInstallationMetadata? steamMetadata,
        GameAnalysisResult? analysisResult,
        PatchOperationInspection? operationInspection,
        FolderValidationResult? validationResult = null,
        IReadOnlyList<GameIntelligenceFingerprint>? explicitFingerprints = null,
        string? launcherVersion = null)
    {
        ArgumentNullException.ThrowIfNull(game);
        // The first Steam store that has an app id supplies it. Without one the value is empty, so
        // metadata carrying any app id then gates as APPID_MISMATCH; metadata with a blank app id
        // skips the check.
        var expectedAppId = game.StoreDefinitions
            .FirstOrDefault(store => store.Provider == StoreProvider.Steam &&
                                      !string.IsNullOrWhiteSpace(store.SteamAppId))
            ?.SteamAppId
            ?.Trim() ?? string.Empty;
        if (steamMetadata is not null && !string.IsNullOrWhiteSpace(steamMetadata.AppId) &&
            !string.Equals(steamMetadata.AppId, expectedAppId, StringComparison.Ordinal))
        {
            return (null, "APPID_MISMATCH", null);
        }

        var source = steamMetadata?.RegisteredBuildId is not null ? "STEAM_APPMANIFEST" : "UNKNOWN";
        // The engine name comes from the direct analysis, then the validation analysis, then the
        // detected engine string. Any name not on the allowed list becomes Unknown.
        var engine = analysisResult?.Engine.ToString() ?? validationResult?.AnalysisResult?.Engine.ToString() ??
            validationResult?.DetectedGameEngine ?? "Unknown";
        if (!GameIntelligenceObservationValidator.AllowedEngines.Contains(engine))
        {
            engine = "Unknown";
        }
        var operation = operationInspection is null
            ? "UNKNOWN"
            : GameIntelligenceObservationValidator.MapOperation(operationInspection.Operation);
        var fingerprints = new Dictionary<string, GameIntelligenceFingerprint>(StringComparer.Ordinal);
        if (explicitFingerprints is not null)
        {
            foreach (var fingerprint in explicitFingerprints)
            {
                // Null entries are skipped and the first entry for each id is kept.
                if (fingerprint is not null && !fingerprints.ContainsKey(fingerprint.Id) && fingerprints.Count < MaxFingerprints)
                    fingerprints[fingerprint.Id] = fingerprint;
            }
        }
        if (analysisResult?.Evidence is not null)
        {
            foreach (var item in analysisResult.Evidence)
            {
                if (fingerprints.Count >= MaxFingerprints)
                {
                    break;
                }
                if (item.Kind != GameAnalysisEvidenceKind.ApprovedIdentityFingerprint || !GameIntelligenceObservationValidator.IsHexSha256(item.Value))
                {
                    continue;
                }
                // The matched executable always gets the fixed id game-executable. Other approved
                // files get hashed prerequisite ids, and TryAdd keeps any explicit entry with the
                // same id.
                var isGameExecutable = !string.IsNullOrWhiteSpace(analysisResult.MatchedExecutable) &&
                    string.Equals(item.RelativePath, analysisResult.MatchedExecutable, StringComparison.OrdinalIgnoreCase);
                var id = isGameExecutable ? "game-executable" : SymbolicId("prerequisite", item.RelativePath!);
                var kind = isGameExecutable ? "GAME_EXECUTABLE" : "PREREQUISITE";
                fingerprints.TryAdd(id, new GameIntelligenceFingerprint(id, kind, item.Value.ToLowerInvariant()));
            }
        }
        if (validationResult?.TargetFileHashMismatches is not null)
        {
            foreach (var mismatch in validationResult.TargetFileHashMismatches)
            {
                if (fingerprints.Count >= MaxFingerprints)
                {
                    break;
                }
                if (string.IsNullOrWhiteSpace(mismatch.RelativePath) ||
                    !GameIntelligenceObservationValidator.IsHexSha256(mismatch.DetectedSha256))
                {
                    continue;
                }
                // The hash actually found on disk for a mismatched target is reported in lowercase
                // as ORIGINAL_TARGET.
                var id = SymbolicId("target", mismatch.RelativePath);
                fingerprints.TryAdd(id, new GameIntelligenceFingerprint(id, "ORIGINAL_TARGET", mismatch.DetectedSha256.ToLowerInvariant()));
            }
        }
        var observation = new GameIntelligenceObservation(
            1,
            game.GameId?.Trim() ?? string.Empty,
            expectedAppId,
            steamMetadata?.RegisteredBuildId,
            source,
            engine,
            operation,
            game.PatchVersion?.Trim() ?? string.Empty,
            packageSha256?.Trim() ?? string.Empty,
            fingerprints.Values.ToArray())
        {
            Technical = new GameObservationTechnical
            {
                LauncherVersion = launcherVersion ?? EVVETEC.Shared.Branding.EvvetecBranding.LauncherVersion,
                GameVersion = SafeTechnicalVersion(validationResult?.DetectedGameVersion, 80),
                EngineVersion = SafeTechnicalVersion(validationResult?.DetectedEngineVersion, 64),
                DetectionSource = GameIntelligenceObservationValidator.IsSafeDetectionSource(validationResult?.DetectedGameVersionSource)
                    ? validationResult?.DetectedGameVersionSource
                    : "UNKNOWN",
                DetectionConfidence = validationResult?.DetectionConfidence is "LOW" or "MEDIUM" or "HIGH"
                    ? validationResult.DetectionConfidence
                    : "UNKNOWN"
            }
        };
        return GameIntelligenceObservationValidator.ValidateAndNormalize(observation);
    }

    private static string? SafeTechnicalVersion(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || !GameIntelligenceObservationValidator.IsSafeTechnicalVersion(value, maxLength))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Slashes are unified and the path is trimmed and lowercased before hashing, so Data\Game.dll
    /// and data/game.dll give the same id. The id is the prefix, a hyphen and the first 16
    /// lowercase hex characters of the UTF-8 SHA-256.
    /// </summary>
    public static string SymbolicId(string prefix, string relativeIdentifier)
    {
        var normalized = relativeIdentifier.Replace('\\', '/').Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        var id = Convert.ToHexString(bytes).ToLowerInvariant()[..16];
        return prefix + "-" + id;
    }
}
