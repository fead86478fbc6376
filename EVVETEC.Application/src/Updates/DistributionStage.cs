namespace EVVETEC.Application.Updates;

/// <summary>
/// Stages of an update, from not configured through checking, download and verify to apply, ending
/// in Completed, Cancelled or Failed; RollbackAvailable and RolledBack tell of a return to the
/// previous release.
/// </summary>
public enum DistributionStage
{
    NotConfigured,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Verifying,
    Ready,
    Applying,
    Completed,
    Cancelled,
    Failed,
    RollbackAvailable,
    RolledBack
}
