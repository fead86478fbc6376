/*
 * Decides whether community install figures show total installs or unique installers, based on the
 * discovery metadata's metric mode, and supplies the matching count and label.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public static class CommunityInstallMetric
{
    public static bool UsesTotal(GameDiscoveryMetadata discovery)
    {
        // Trimmed and upper-cased, so " total " matches; a null mode falls through to unique
        // counts.
        var mode = discovery.CommunityMetricMode?.Trim().ToUpperInvariant();
        return mode is "TOTAL" or "TOTAL_INSTALLS" or
            "TOTAL_INSTALL_COUNT" or "TOTAL_SUCCESSFUL_INSTALLS";
    }

    /// <summary>
    /// Takes the first non-null count in the listed order and clamps negative values to 0.
    /// </summary>
    public static int Count(GameDiscoveryMetadata discovery) => Math.Max(0, UsesTotal(discovery)
        ? discovery.TotalInstallCount ?? discovery.TotalSuccessfulInstallCount
            ?? discovery.TotalInstallOperations
        : discovery.UniqueSuccessfulInstallerCount ?? discovery.UniqueInstallCount);

    public static string Label(GameDiscoveryMetadata discovery) => UsesTotal(discovery)
        ? "Toplam kurulum"
        : "Kuran oyuncu";
}
