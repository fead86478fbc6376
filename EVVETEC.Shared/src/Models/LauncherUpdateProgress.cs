/*
 * Mutable progress snapshot for a launcher update, in which Percentage is set separately and is
 * not derived from the byte counts.
 */
namespace EVVETEC.Shared.Models;

public sealed class LauncherUpdateProgress
{
    public int Percentage { get; set; }

    public long DownloadedBytes { get; set; }

    public long TotalBytes { get; set; }

    public string StatusText { get; set; } = string.Empty;

    public string StageTitle { get; set; } = string.Empty;

    public LauncherUpdateStage Stage { get; set; }
}
