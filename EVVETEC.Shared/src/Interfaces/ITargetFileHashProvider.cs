using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Exposes a content-addressed evidence view for selected target files.
/// </summary>
public interface ITargetFileHashProvider
{
    /// <summary>
    /// Returns false when no evidence is available. evidence is only meaningful when the result is
    /// true.
    /// </summary>
    bool TryGetSha256(
        string gameId,
        string gameFolderPath,
        string relativePath,
        CancellationToken cancellationToken,
        out TargetFileHashEvidence evidence);

    /// <summary>
    /// Drops cached evidence for a folder, for example after files change. reason is for
    /// diagnostics.
    /// </summary>
    void InvalidateFolder(string gameId, string gameFolderPath, string reason);
}
