/*
 * Declares the enumerations the application layer shares: phases of the launcher experience,
 * launcher failure categories, patch states of a game folder, and notification kinds. None of them
 * carries behavior here.
 */
namespace EVVETEC.Application;

public enum ExperiencePhase
{
    Starting,
    SignedOut,
    Authenticating,
    Authorizing,
    LoadingCatalog,
    Ready,
    AccessDenied,
    CatalogError,
    LoginFailed
}

public enum LauncherFailureKind
{
    None,
    Network,
    GameNotFound,
    InvalidData,
    Other
}

public enum GameFolderPatchPresence
{
    MissingFolderOrExecutable,
    CleanUnpatched,
    FullyPatched,
    PartialNeedsRepair,
    CompatibleHistoricalMatch,
    NoExpectedOriginalTargetsButModifiedAddOnlyTargets,
    PartiallyChanged
}

public enum LauncherNotificationKind
{
    Announcement,
    PatchUpdate,
    Operation
}
