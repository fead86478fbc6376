/*
 * Install lifecycle states with implicit numbering, so each value is its declaration position.
 * Idle is 0 and the default, and inserting a member shifts every later number.
 */
namespace EVVETEC.Shared.Models;

/// <summary>
/// High-level installation lifecycle state.
/// </summary>
public enum InstallState
{
    Idle,
    Authorizing,
    ResolvingRelease,
    FetchingManifest,
    Downloading,
    Verifying,
    DetectingGame,
    BackingUp,
    Installing,
    Validating,
    Completed,
    Failed,
    Restoring,
    Queued,
    Preparing
}
