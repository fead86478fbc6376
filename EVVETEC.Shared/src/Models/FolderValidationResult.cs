/*
 * Holds the outcome of validating a game install folder: a status, error and warning lists,
 * per-file hash mismatches, and the detected version, engine and store identifiers. IsValid and
 * HasTargetFileHashMismatch are computed from Status and the mismatch list on every read, so they
 * follow those values whenever they change. AnalysisResult and ObservationFingerprints carry
 * JsonIgnore and are left out of serialized output, while local file fingerprints and analyzer
 * facts are serialized.
 */
using System.Text.Json.Serialization;
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Shared.Models;

public sealed class FolderValidationResult
{
    public string Path { get; set; } = string.Empty;
    public FolderValidationStatus Status { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<TargetFileHashMismatch> TargetFileHashMismatches { get; set; } = new();
    
    /// <summary>
    /// Retained for backward compatibility. Launcher semantic version or compact culture/commit fallback.
    /// Authoritative (supported) versions live in GamePatchProfile.SupportedVersions.
    /// </summary>
    public string? DetectedGameVersion { get; set; }
    public string? DetectedGameVersionSource { get; set; }
    public string? DetectionConfidence { get; set; }
    public string? SteamAppId { get; set; }
    public string? DetectedSteamBuildId { get; set; }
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
    public bool IsVersionSupported { get; set; }
    public bool HasVerifiedTargetFileHashes { get; set; }

    public bool IsValid => Status == FolderValidationStatus.Valid;
    public bool HasTargetFileHashMismatch => TargetFileHashMismatches.Count > 0;

    [JsonIgnore]
    public GameAnalysisResult? AnalysisResult { get; set; }

    [JsonIgnore]
    public IReadOnlyList<GameIntelligenceFingerprint> ObservationFingerprints { get; set; }

    /// <summary>
    /// Keys compare ordinally, so two paths that differ only in letter case are separate entries.
    /// </summary>
    public Dictionary<string, string> LocalFileFingerprints { get; set; } =
        new(StringComparer.Ordinal);
    public List<AnalyzerWorkerFact> AnalyzerFacts { get; set; } = [];
}

/// <summary>
/// Pairs one target file's accepted SHA-256 values with the hash detected for it; ExpectedSha256 is
/// a list so more than one accepted hash can be carried, and DetectedSha256 is nullable.
/// </summary>
public sealed class TargetFileHashMismatch
{
    public string RelativePath { get; set; } = string.Empty;
    public List<string> ExpectedSha256 { get; set; } = new();
    public string? DetectedSha256 { get; set; }
}
