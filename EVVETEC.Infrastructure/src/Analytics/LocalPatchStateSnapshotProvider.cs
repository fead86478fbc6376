/*
 * Builds analytics reports of local patch state from install-record JSON files in one state
 * directory. It reads at most 80 of them and skips any that are unreadable or have no game id.
 * Each report keeps a filtered game id and version and maps the status onto a fixed set of state
 * names.
 */
using System.Text.Json;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Analytics;

public static class LocalPatchStateSnapshotProvider
{
    public static List<AnalyticsPatchStateReport> Load(string stateRoot)
    {
        // A blank or missing root gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(stateRoot) || !Directory.Exists(stateRoot))
            return [];
        var result = new List<AnalyticsPatchStateReport>();
        // The two naming patterns are merged before the cap, so the limit of 80 covers both
        // together.
        foreach (var path in Directory.EnumerateFiles(stateRoot, "*-install.json", SearchOption.TopDirectoryOnly)
            .Concat(Directory.EnumerateFiles(stateRoot, "*_install.json", SearchOption.TopDirectoryOnly))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(80))
        {
            InstalledPatchRecord? install;
            // Any failure to open or parse a file skips that file silently.
            try
            {
                using var stream = File.OpenRead(path);
                install = JsonSerializer.Deserialize(stream, AppJsonContext.Default.InstalledPatchRecord);
            }
            catch
            {
                continue;
            }

            if (install is null || string.IsNullOrWhiteSpace(install.GameId))
                continue;
            result.Add(new AnalyticsPatchStateReport
            {
                GameId = SafeToken(install.GameId, 80),
                PatchVersion = SafeToken(install.InstalledPatchVersion, 80),
                State = NormalizeState(install.Status)
            });
        }
        return result;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " installed " becomes "INSTALLED"; null or
    /// any other value becomes "UNKNOWN".
    /// </summary>
    private static string NormalizeState(string? state)
        => state?.Trim().ToUpperInvariant() switch
        {
            "INSTALLED" => "INSTALLED",
            "REMOVED" => "REMOVED",
            "REMOVED_DUE_TO_ACCOUNT_RESTRICTION" => "REMOVED_DUE_TO_ACCOUNT_RESTRICTION",
            "UPDATE_AVAILABLE" => "UPDATE_AVAILABLE",
            "INSTALL_FAILED" => "INSTALL_FAILED",
            "REPAIR_REQUIRED" => "REPAIR_REQUIRED",
            _ => "UNKNOWN"
        };

    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_', then truncates, so "game id!" becomes
    /// "gameid"; a null or blank value gives an empty string.
    /// </summary>
    private static string SafeToken(string value, int maxLength)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Trim().Where(character => char.IsLetterOrDigit(character)
                || character is '-' or '.' or '_').Take(maxLength).ToArray());
}
