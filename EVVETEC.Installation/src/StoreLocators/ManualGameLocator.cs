/*
 * Checks a folder that the caller supplies and turns the verdict of the injected folder validator
 * into a StoreLocatorResult. LocateAsync performs no search and returns a single NotFound result
 * with no path. ValidateManualPath first rejects a blank or missing folder, then calls the
 * validator and copies its findings into the result. Empty fields fall back to "UNKNOWN", which
 * the registry later checks when it adds Steam evidence.
 */
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.StoreLocators;

/// <summary>
/// Never detects anything on its own; it only validates a folder the user or caller supplies.
/// </summary>
public sealed class ManualGameLocator : IGameStoreLocator
{
    /// <summary>
    /// Only ValidateManualPath uses the validator; LocateAsync never calls it.
    /// </summary>
    private readonly IGameFolderValidator _validator;

    public StoreProvider Provider => StoreProvider.Manual;

    public ManualGameLocator(IGameFolderValidator validator)
    {
        _validator = validator;
    }

    /// <summary>
    /// The list always holds exactly one NotFound entry without a path, so the registry's
    /// usable-candidate filter never picks Manual from detection.
    /// </summary>
    public Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default)
    {
        // Manual locator does not do automatic detection
        return Task.FromResult<IReadOnlyList<StoreLocatorResult>>(
            [new StoreLocatorResult
            {
                Provider = Provider,
                Status = StoreLocatorStatus.NotFound,
                InstallPath = null
            }]);
    }

    /// <summary>
    /// Returns NotFound for a blank or missing folder without calling the validator, keeping the
    /// given path for display.
    /// </summary>
    public StoreLocatorResult ValidateManualPath(
        string folderPath,
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        ITargetFileHashProvider? hashProvider = null,
        string? gameId = null,
        CancellationToken cancellationToken = default)
    {
        // A whitespace-only path is treated as missing. No ValidationResult is set on this early
        // return, so the registry's later ValidationResult updates are skipped for it.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return new StoreLocatorResult
            {
                Provider = Provider,
                Status = StoreLocatorStatus.NotFound,
                InstallPath = folderPath,
                ErrorMessage = "Seçilen klasör bulunamadı."
            };
        }

        // The hash provider, game id and token go only to this validator call; the GOG locator
        // omits them.
        var validation = _validator.Validate(folderPath, definition, detectionDefinition, hashProvider, gameId, cancellationToken);
        // Unlike the GOG locator, a validator Error maps to Error rather than FoundInvalid.
        // Identity counts as verified only with zero errors: a verified identity plus one error
        // gives false. The SteamAppId from the validator wins over the definition's. Fingerprints
        // are copied into a new ordinal dictionary, so changing the result's copy leaves the
        // validation's untouched.
        return new StoreLocatorResult
        {
            Provider = Provider,
            Status = validation.Status switch
            {
                FolderValidationStatus.Valid => StoreLocatorStatus.FoundValid,
                FolderValidationStatus.Invalid => StoreLocatorStatus.FoundInvalid,
                FolderValidationStatus.Mismatched => StoreLocatorStatus.FoundInvalid,
                FolderValidationStatus.Error => StoreLocatorStatus.Error,
                _ => StoreLocatorStatus.FoundInvalid
            },
            InstallPath = folderPath,
            ValidationResult = validation,
            SteamAppId = validation.SteamAppId ?? definition.SteamAppId,
            DetectedSteamBuildId = validation.DetectedSteamBuildId,
            DetectedGameVersion = validation.DetectedGameVersion,
            DetectedGameVersionSource = validation.DetectedGameVersionSource,
            DetectionConfidence = validation.DetectionConfidence,
            DetectedGameEngine = validation.DetectedGameEngine ?? "UNKNOWN",
            DetectedEngineVersion = validation.DetectedEngineVersion,
            EvidenceSource = validation.EvidenceSource ?? validation.DetectedGameVersionSource ?? "UNKNOWN",
            ConfidenceLevel = validation.ConfidenceLevel ?? validation.DetectionConfidence ?? "UNKNOWN",
            IsIdentityVerified = validation.IsIdentityVerified && validation.Errors.Count == 0,
            IsPatchCompatibilityVerified = validation.Status == FolderValidationStatus.Valid,
            LocalFileFingerprints = new Dictionary<string, string>(validation.LocalFileFingerprints, StringComparer.Ordinal),
            CompatibilityWarningReason = validation.CompatibilityWarningReason,
            AnalyzerStatus = validation.AnalyzerStatus,
            AnalyzerReasonCode = validation.AnalyzerReasonCode,
            AnalyzerFacts = validation.AnalyzerFacts.ToList(),
            AnalysisResult = validation.AnalysisResult,
            ObservationFingerprints = validation.ObservationFingerprints
        };
    }
}
