using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Launcher self-update feed service.
/// Settings actions manage the EVVETEC Türkçe Yama Launcher itself; they do not
/// install, update, verify or remove game patches. Checks a signed
/// <see cref="LauncherUpdateManifest"/> and stages a verified replacement; the actual
/// applying (swapping the running exe) is done by the platform updater component.
/// </summary>
public interface ILauncherUpdateService
{
    /// <summary>
    /// currentVersion is usually EvvetecBranding.LauncherVersion. A result that is not configured
    /// means the check was skipped, not that it failed.
    /// </summary>
    Task<LauncherUpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct = default);

    /// <summary>Downloads + SHA-256-verifies the release.zip for <paramref name="manifest"/> into its own staging subfolder.</summary>
    Task<LauncherUpdateStageResult> StageUpdateAsync(
        LauncherUpdateManifest manifest,
        string targetDirectory,
        IProgress<LauncherUpdateProgress>? progress = null,
        CancellationToken ct = default);
}
