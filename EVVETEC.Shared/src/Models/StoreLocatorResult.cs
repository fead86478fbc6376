/*
 * Describes what a store lookup found for a game install: the provider, status and install path,
 * the nested folder validation result, and copies of the detected version, engine and verification
 * fields. Static factories build the non-found, non-modifiable and error outcomes, setting only
 * provider and status plus a message or path where relevant. Computed properties derive usability,
 * store acceptance, the warning-override install case and a display label from Status and
 * ValidationResult, so they follow those values whenever they change.
 */
using System.Text.Json.Serialization;
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Shared.Models;

public sealed class StoreLocatorResult
{
    public StoreProvider Provider { get; set; }
    /// <summary>
    /// Unlike Provider, this value carries JsonIgnore, so it is absent from serialized output.
    /// </summary>
    [JsonIgnore] public StoreProvider? VerifiedStoreProvider { get; set; }
    public StoreLocatorStatus Status { get; set; }
    public string? InstallPath { get; set; }
    public FolderValidationResult? ValidationResult { get; set; }
    public string? ErrorMessage { get; set; }
    
    public string? SteamAppId { get; set; }
    
    // Semver-first with Steam-build fallback
    public string? DetectedGameVersion { get; set; }
    public string? DetectedSteamBuildId { get; set; }
    public string? DetectedGameVersionSource { get; set; }
    public string? DetectionConfidence { get; set; }
    public string? DetectedGameEngine { get; set; }
    public string? DetectedEngineVersion { get; set; }

    // Version-binding fields. Defaults are fail-closed.
    public string? EvidenceSource { get; set; }
    public string? ConfidenceLevel { get; set; }
    /// <summary>
    /// Both verification flags start false, so a result reads as unverified until code explicitly
    /// sets them.
    /// </summary>
    public bool IsIdentityVerified { get; set; }
    public bool IsPatchCompatibilityVerified { get; set; }
    public string? CompatibilityWarningReason { get; set; }

    // Supported/observed split fields.
    public string? AnalyzerStatus { get; set; }
    public string? AnalyzerReasonCode { get; set; }
    public string? ConflictingSteamAppId { get; set; }

    [JsonIgnore]
    public GameAnalysisResult? AnalysisResult { get; set; }

    [JsonIgnore]
    public IReadOnlyList<GameIntelligenceFingerprint> ObservationFingerprints { get; set; }

    /// <summary>
    /// Only FoundValid counts as usable; FoundUnsupportedVersion does not, even though
    /// StoreAccepted includes it.
    /// </summary>
    public bool IsUsable => Status == StoreLocatorStatus.FoundValid;
    /// <summary>
    /// True when the store's own record led to an install folder that passed validation, with or
    /// without a version warning.
    /// </summary>
    public bool StoreAccepted => Status is StoreLocatorStatus.FoundValid or StoreLocatorStatus.FoundUnsupportedVersion &&
        !string.IsNullOrWhiteSpace(InstallPath);
    /// <summary>
    /// True only for FoundUnsupportedVersion with a non-blank path and a validation result holding
    /// zero errors, where the warning comes from a VersionUnsupported status, a hash mismatch or
    /// IsVersionSupported being false. One hash mismatch with no errors qualifies; a single error
    /// entry blocks it.
    /// </summary>
    public bool CanInstallAfterCompatibilityWarning =>
        Status == StoreLocatorStatus.FoundUnsupportedVersion &&
        !string.IsNullOrWhiteSpace(InstallPath) &&
        ValidationResult is not null &&
        ValidationResult.Errors.Count == 0 &&
        (ValidationResult.Status == FolderValidationStatus.VersionUnsupported ||
         ValidationResult.HasTargetFileHashMismatch ||
         !ValidationResult.IsVersionSupported);

    /// <summary>
    /// Each of these factories leaves InstallPath, ValidationResult and all detection fields at
    /// their defaults.
    /// </summary>
    public static StoreLocatorResult NotFound(StoreProvider provider)
        => new StoreLocatorResult { Provider = provider, Status = StoreLocatorStatus.NotFound };
        
    public static StoreLocatorResult NotConfigured(StoreProvider provider)
        => new StoreLocatorResult { Provider = provider, Status = StoreLocatorStatus.NotConfigured };

    public static StoreLocatorResult NotImplemented(StoreProvider provider)
        => new StoreLocatorResult { Provider = provider, Status = StoreLocatorStatus.NotImplemented };

    public static StoreLocatorResult Errored(StoreProvider provider, string message)
        => new StoreLocatorResult { Provider = provider, Status = StoreLocatorStatus.Error, ErrorMessage = message };

    /// <summary>
    /// The only factory that records a path, keeping the located folder even though the install
    /// cannot be modified.
    /// </summary>
    public static StoreLocatorResult NotModifiable(StoreProvider provider, string path)
        => new StoreLocatorResult
        {
            Provider = provider,
            Status = StoreLocatorStatus.FoundNotModifiable,
            InstallPath = path
        };

    // UI için gösterilmesi önerilen metin
    public string StatusDisplayText => Status switch
    {
        StoreLocatorStatus.FoundValid => "BULUNDU ✓",
        StoreLocatorStatus.FoundInvalid => "BULUNDU (geçersiz)",
        StoreLocatorStatus.FoundUnsupportedVersion => ValidationResult?.HasTargetFileHashMismatch == true
            ? "BULUNDU (dosyalar eşleşmiyor)"
            : "BULUNDU (uyumluluk doğrulanamadı)",
        StoreLocatorStatus.FoundNotModifiable => "BULUNDU (değiştirilemez kurulum)",
        StoreLocatorStatus.NotFound => "BULUNAMADI",
        StoreLocatorStatus.NotConfigured => "YAPILANDIRILMADI",
        StoreLocatorStatus.NotImplemented => "HENÜz UYGULANMADI",
        StoreLocatorStatus.Error => "HATA",
        _ => "BİLİNMİYOR",
    };
    /// <summary>
    /// Keys compare ordinally, so letter case matters when the same path is looked up.
    /// </summary>
    public Dictionary<string, string> LocalFileFingerprints { get; set; } =
        new(StringComparer.Ordinal);
    public List<AnalyzerWorkerFact> AnalyzerFacts { get; set; } = [];
}
