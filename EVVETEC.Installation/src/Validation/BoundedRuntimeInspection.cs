using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Çalışma zamanı incelemesinin analiz sonucu, motor bilgileri ve dosya parmak izleri.
/// </summary>
public sealed record BoundedRuntimeInspection(
    GameAnalysisResult Analysis,
    string DetectedEngineVersion,
    IReadOnlyList<AnalyzerWorkerFact> EngineFacts,
    string AnalyzerReasonCode,
    IReadOnlyDictionary<string, string> LocalFileFingerprints,
    IReadOnlyList<GameIntelligenceFingerprint> ObservationFingerprints);
