/*
 * Holds a game folder's patch presence, file counts and matched patch version.
 */
namespace EVVETEC.Application;

public sealed record GameFolderPatchEvaluation(
    GameFolderPatchPresence Presence,
    int MatchedPatchedFileCount,
    int TotalTargetFileCount,
    int ExistingAddFileCount,
    string? MatchedPatchVersion);
