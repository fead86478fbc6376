/*
 * Records the result of matching an installation against known patch releases, with flags derived
 * only from the kind and the target release.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public sealed class GamePatchReleaseSelection
{
    public GamePatchReleaseSelectionKind Kind { get; init; }

    public GamePatchReleaseDefinition? TargetRelease { get; init; }

    public GamePatchReleaseDefinition? InstalledRelease { get; init; }

    public string? MatchedRelativePath { get; init; }

    public string? MatchedSha256 { get; init; }

    /// <summary>
    /// Needs a target release and any kind except InstalledIncompatible; Unsupported() leaves
    /// TargetRelease null, so this returns false for it.
    /// </summary>
    public bool IsSupported => TargetRelease is not null
        && Kind is not GamePatchReleaseSelectionKind.InstalledIncompatible;

    public bool IsUpdateAvailable => Kind is GamePatchReleaseSelectionKind.InstalledUpgradeable;

    public bool RequiresExistingOriginalBackup => false;

    /// <summary>
    /// True for the three kinds where a recognised patch is already present.
    /// </summary>
    public bool IsKnownInstalledPatch => Kind is GamePatchReleaseSelectionKind.PreparedWithoutBaseline
        or GamePatchReleaseSelectionKind.InstalledCurrent
        or GamePatchReleaseSelectionKind.InstalledUpgradeable;

    public static GamePatchReleaseSelection Unsupported()
    {
        return new GamePatchReleaseSelection
        {
            Kind = GamePatchReleaseSelectionKind.Unsupported
        };
    }
}
