/*
 * Declares the result categories used by validation: the overall compatibility of a game install,
 * how a detected version compares with the expected one, which patch-release path was selected,
 * and the state of each target file.
 */
namespace EVVETEC.Installation.Validation;

public enum GameCompatibilityState
{
    Ready,
    InstalledCurrent,
    UpdateAvailable,
    RepairRequired,
    UnsupportedBuild,
    UnknownVersion,
    MissingFiles,
    SourceMismatch,
    UnsupportedRelease,
    InvalidMetadata,
    MetadataUnavailable,
    UnsupportedStore,
    CompatibleProfile,
    CompatibleHistoricalProfile
}

public enum GameVersionRelation
{
    Unknown,
    Older,
    Current,
    Newer
}

public enum GamePatchReleaseSelectionKind
{
    Unsupported,
    CleanSource,
    InstalledCurrent,
    InstalledUpgradeable,
    InstalledIncompatible,
    CompatibilityOverride,
    PreparedWithoutBaseline
}

public enum GameTargetFileState
{
    CleanOriginal,
    VerifiedTurkishPatched,
    UnexpectedModification,
    Unknown
}
