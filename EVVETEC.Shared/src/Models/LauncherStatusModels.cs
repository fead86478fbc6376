/*
 * Fixed uppercase launcher error classification strings, plus the launcher self-update stages.
 * Stage values are pinned from Preparing at 0 through Failed at 6, so the default stage is
 * Preparing.
 */
namespace EVVETEC.Shared.Models;

/// <summary>Stable classifications for launcher errors.</summary>
public static class LauncherErrorClassifications
{
    public const string RecoverableOperationError = "RECOVERABLE_OPERATION_ERROR";
    public const string UserActionRequired = "USER_ACTION_REQUIRED";
    public const string SecurityHardBlock = "SECURITY_HARD_BLOCK";
    public const string FatalProcessError = "FATAL_PROCESS_ERROR";
    public const string UnknownProcessTermination = "UNKNOWN_PROCESS_TERMINATION";
}

/// <summary>Stage of a launcher self-update.</summary>
public enum LauncherUpdateStage
{
    Preparing = 0,
    Downloading = 1,
    Verifying = 2,
    Applying = 3,
    Finalizing = 4,
    Completed = 5,
    Failed = 6
}
