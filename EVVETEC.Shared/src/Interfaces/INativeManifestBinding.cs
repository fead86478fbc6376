using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Verifies the launcher-owned binding between the signed native PCK block and
/// server-derived native-content claims.
/// </summary>
public interface INativeManifestBinding
{
    /// <summary>
    /// The result is a plain bool, so a mismatch gives no reason code. Implementations must handle
    /// a missing binding themselves.
    /// </summary>
    Task<bool> MatchesAsync(
        GameDefinition game,
        PatchManifest manifest,
        CancellationToken ct = default);

    /// <summary>
    /// Verifies the exact account-specific backend selection. The default
    /// implementation delegates to <see cref="MatchesAsync"/>.
    /// </summary>
    Task<bool> MatchesSelectionAsync(
        GameDefinition game,
        PatchManifest manifest,
        CancellationToken ct = default)
        => MatchesAsync(game, manifest, ct);
}
