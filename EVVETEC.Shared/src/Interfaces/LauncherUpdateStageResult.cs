/*
 * Result of staging a launcher update. Ok fills StagedPath and Fail fills ErrorMessage, leaving
 * the other property null, so callers read Success before touching either.
 */
namespace EVVETEC.Shared.Interfaces;

/// <summary>Outcome of staging (downloading + verifying) a launcher update.</summary>
public sealed class LauncherUpdateStageResult
{
    public bool Success { get; set; }
    public string? StagedPath { get; set; }
    public string? ErrorMessage { get; set; }

    public static LauncherUpdateStageResult Ok(string path) => new() { Success = true, StagedPath = path };
    public static LauncherUpdateStageResult Fail(string error) => new() { Success = false, ErrorMessage = error };
}
