namespace EVVETEC.Shared.Models;

/// <summary>
/// Security-governed representation of the operation a content file performs.
/// AddOnly is the safe default and must never replace an existing target file.
/// </summary>
public enum PatchFileOperationKind
{
    /// <summary>
    /// Unknown is 0 and the default, and AddOnly is 1, so an unset value is not treated as AddOnly.
    /// </summary>
    Unknown = 0,
    AddOnly = 1,
    ReplaceExisting = 2,
    BinaryDelta = 3
}

/// <summary>
/// Observed relationship between patch payloads and the selected install root.
/// </summary>
public enum ObservedPatchOperation
{
    Unknown = 0,
    AddOnly = 1,
    ReplaceExisting = 2,
    Mixed = 3,
    NoChanges = 4
}

/// <summary>
/// Outcome of deterministic destination inspection before publishing or install.
/// </summary>
public enum PatchDestinationState
{
    /// <summary>
    /// Missing is 0, so a default-initialized state reads as Missing.
    /// </summary>
    Missing = 0,
    MatchesPayload = 1,
    ExistingDifferent = 2,
    DirectoryCollision = 3,
    Unavailable = 4
}
