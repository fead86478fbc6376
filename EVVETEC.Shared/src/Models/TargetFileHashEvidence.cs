/*
 * Init-only evidence of one target file's SHA-256, size and last write time, tied to a game id and
 * a normalized game path.
 */
namespace EVVETEC.Shared.Models;

public sealed class TargetFileHashEvidence
{
    public string GameId { get; init; } = string.Empty;
    public string NormalizedGamePath { get; init; } = string.Empty;
    public string RelativePath { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
}
