/*
 * Maps a free-form sort name to a CatalogDiscoverySortMode and orders catalog entries by that
 * mode. ParseSortMode never fails, because blank or unknown text gives Popularity. Sort returns a
 * new materialized list, and every mode ends with a case-insensitive ordinal comparison of
 * DisplayName as the final tie-break.
 */
namespace EVVETEC.Shared.Models;

public static class CatalogDiscoveryOrdering
{
    public static CatalogDiscoverySortMode ParseSortMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return CatalogDiscoverySortMode.Popularity;
        }

        // Input is trimmed and upper-cased with the invariant culture before matching, so " az "
        // and "Az" both give Alphabetical.
        return value.Trim().ToUpperInvariant() switch
        {
            "RECENTLY_UPDATED" or "UPDATED" or "SON_GUNCELLENEN"
                => CatalogDiscoverySortMode.RecentlyUpdated,
            "NEWLY_ADDED" or "NEW" or "YENI_EKLENEN" or "EN_SON_EKLENEN"
                => CatalogDiscoverySortMode.NewlyAdded,
            "A_Z" or "ALPHABETICAL" or "AZ"
                => CatalogDiscoverySortMode.Alphabetical,
            _ => CatalogDiscoverySortMode.Popularity
        };
    }

    /// <summary>
    /// Missing dates fall back to DateTimeOffset.MinValue and missing order ids to 0, so descending
    /// keys push such entries toward the end. Entry-level AddedAt and CatalogOrderId are read
    /// before their Discovery copies. Alphabetical orders names with the current culture and uses
    /// the ordinal key only for names that culture treats as equal.
    /// </summary>
    public static IReadOnlyList<GameCatalogEntry> Sort(
        IEnumerable<GameCatalogEntry> entries,
        CatalogDiscoverySortMode mode)
    {
        // In the Popularity arm, false orders before true, so a descending key puts installed
        // entries first. Pinned entries come next, then lower pin order, lower ManualPriority
        // clamped to 0..1000, higher unique and then total install counts with negatives counted
        // as 0, and then the newer patch date. For example, priorities -5 and 0 both become 0 and
        // tie, so install counts decide between them.
        return mode switch
        {
            CatalogDiscoverySortMode.RecentlyUpdated => entries
                .OrderByDescending(entry => entry.Discovery.LatestPatchPublishedAt ?? entry.AddedAt ?? entry.Discovery.AddedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(entry => entry.CatalogOrderId ?? entry.Discovery.CatalogOrderId ?? 0L)
                .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CatalogDiscoverySortMode.NewlyAdded => entries
                .OrderByDescending(entry => entry.CatalogOrderId ?? entry.Discovery.CatalogOrderId ?? 0L)
                .ThenByDescending(entry => entry.AddedAt ?? entry.Discovery.AddedAt ?? entry.Discovery.FirstPublishedAt ?? DateTimeOffset.MinValue)
                .ThenByDescending(entry => entry.Discovery.LatestPatchPublishedAt ?? DateTimeOffset.MinValue)
                .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CatalogDiscoverySortMode.Alphabetical => entries
                .OrderBy(entry => entry.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            _ => entries
                .OrderByDescending(entry => entry.IsLocallyInstalled)
                .ThenBy(entry => entry.Discovery.Pinned ? 0 : 1)
                .ThenBy(entry => entry.Discovery.Pinned ? NormalizedPinOrder(entry.Discovery.PinOrder) : int.MaxValue)
                .ThenBy(entry => Math.Clamp(entry.Discovery.ManualPriority, 0, 1000))
                .ThenByDescending(entry => Math.Max(0, entry.Discovery.UniqueInstallCount))
                .ThenByDescending(entry => Math.Max(0, entry.Discovery.TotalInstallOperations))
                .ThenByDescending(entry => entry.Discovery.LatestPatchPublishedAt ?? DateTimeOffset.MinValue)
                .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Pin orders of 0 or below act as unset and sort after every positive one. Anything above 1000
    /// is capped, so 1000 and 5000 tie and fall through to the next key.
    /// </summary>
    private static int NormalizedPinOrder(int value) => value <= 0 ? int.MaxValue : Math.Min(value, 1000);
}
