namespace EVVETEC.Shared.Models;

/// <summary>Outcome of validating a selected game folder.</summary>
public enum FolderValidationStatus
{
    Valid = 0,
    Invalid = 1,
    VersionUnsupported = 2,
    NotModifiable = 3,
    Mismatched = 4,
    Ambiguous = 5,
    Warning = 6,
    Error = 7
}

/// <summary>Engine family a game is built on.</summary>
public enum GameEngineKind
{
    Unknown = 0,
    Unity = 1,
    Unreal = 2,
    Godot = 3,
    GameMaker = 4,
    RenPy = 5,
    RpgMaker = 6,
    Source = 7,
    Source2 = 8,
    Custom = 9
}

/// <summary>Whether a game's identity has been confirmed by a fingerprint.</summary>
public enum GameIdentityStatus
{
    /// <summary>
    /// This is the default value, so new objects start unverified.
    /// </summary>
    Unknown = 0,
    FingerprintVerified = 1
}

/// <summary>Publishing lifecycle of a catalog game.</summary>
public enum GamePublishStatus
{
    /// <summary>
    /// Explicit values keep persisted status integers stable; members follow lifecycle order.
    /// </summary>
    Draft = 0,
    Validated = 1,
    Packaged = 2,
    Tested = 3,
    Published = 4,
    Archived = 5,
    ComingSoon = 6,
    DownloadOnly = 7
}

/// <summary>Audience that may see a catalog game.</summary>
public enum GameVisibility
{
    Public = 0,
    MembersOnly = 1,
    StaffOnly = 2,
    Hidden = 3
}
