using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>Launcher self-update check produced by <see cref="ILauncherUpdateService"/>.</summary>
public sealed class LauncherUpdateCheckResult
{
    /// <summary>Whether a launcher-update manifest URL is configured at all. When false
    /// the launcher is in development mode and self-update is skipped.</summary>
    public bool IsConfigured { get; set; }

    /// <summary>True when the feed reports a newer version than the running one.</summary>
    public bool IsUpdateAvailable { get; set; }

    public LauncherUpdateManifest? Manifest { get; set; }
    public string? ErrorMessage { get; set; }

    public static LauncherUpdateCheckResult NotConfigured() => new() { IsConfigured = false };
    /// <summary>
    /// A failure still reports IsConfigured as true. That keeps an error apart from the
    /// unconfigured case, where self-update is skipped.
    /// </summary>
    public static LauncherUpdateCheckResult Fail(string error) => new() { IsConfigured = true, ErrorMessage = error };
}
