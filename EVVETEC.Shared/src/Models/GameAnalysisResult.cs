/*
 * Immutable records for game analysis. GameAnalysisResult bundles status, identity, engine and
 * evidence entries keyed by relative path. ApprovedGameIdentityRule holds an executable's expected
 * SHA-256 plus the hashes of required files.
 */
namespace EVVETEC.Shared.Models;

public sealed record GameAnalysisEvidence(
    GameAnalysisEvidenceKind Kind,
    string RelativePath,
    string Value);

public sealed record GameAnalysisResult(
    int ProtocolVersion,
    GameAnalysisStatus Status,
    string? GameId,
    GameIdentityStatus Identity,
    GameEngineKind Engine,
    string? MatchedExecutable,
    IReadOnlyList<GameAnalysisEvidence> Evidence,
    string? ReasonCode);

public sealed record ApprovedGameIdentityRule(
    string GameId,
    string ExecutableRelativePath,
    string ExecutableSha256,
    IReadOnlyDictionary<string, string> RequiredFileSha256);
