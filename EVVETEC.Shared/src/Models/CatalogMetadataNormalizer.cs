/*
 * Repairs deserialized catalog and game definitions in place, so later code never meets a null
 * collection, a null list item or a blank required text. The two public Normalize overloads change
 * the object they are given and return that same instance. The catalog path sends each game entry
 * through NormalizeEntry. Both the entry and game paths send each patch release through
 * NormalizeRelease. String lists are trimmed and de-duplicated ignoring case, and blank text is
 * replaced by fixed fallbacks.
 */
namespace EVVETEC.Shared.Models;

public static class CatalogMetadataNormalizer
{
    /// <summary>
    /// A null catalog returns null. Otherwise the same object is changed and returned, so callers
    /// holding a reference see the changes.
    /// </summary>
    public static LauncherCatalog? Normalize(LauncherCatalog? catalog)
    {
        if (catalog is null)
        {
            return null;
        }

        catalog.Version = SafeText(catalog.Version, "1");
        // Null entries are filtered out before NormalizeEntry runs, so it never receives null. A
        // missing Games list becomes empty.
        catalog.Games = catalog.Games?
            .Where(static game => game is not null)
            .Select(NormalizeEntry)
            .ToList() ?? [];
        catalog.SponsorCampaigns = catalog.SponsorCampaigns?
            .Where(static campaign => campaign is not null)
            .ToList() ?? [];
        catalog.DiscoverySettings ??= new CatalogDiscoverySettings();
        return catalog;
    }

    public static GameDefinition? Normalize(GameDefinition? game)
    {
        if (game is null)
        {
            return null;
        }

        // GameId has to be normalized before Slug, because a blank slug falls back to the already
        // trimmed id. For example, id " x " with slug "" gives slug "x". A blank id stays an empty
        // string.
        game.GameId = SafeToken(game.GameId);
        game.Slug = SafeToken(game.Slug, game.GameId);
        game.DisplayName = SafeText(game.DisplayName, "Bilgi mevcut değil");
        game.PatchName = SafeText(game.PatchName, "Türkçe Yama");
        game.Description ??= string.Empty;
        game.Tags = NormalizeStrings(game.Tags);
        game.PatchVersion = SafeText(game.PatchVersion, "1.0.0");
        game.PatchReleases = game.PatchReleases?
            .Where(static release => release is not null)
            .Select(NormalizeRelease)
            .ToList() ?? [];
        game.SupportedGameVersions = NormalizeStrings(game.SupportedGameVersions);
        game.AvailabilityStatus ??= string.Empty;
        game.AvailabilityReason ??= string.Empty;
        game.FeedbackButtonText = SafeText(game.FeedbackButtonText, "Geri Bildirim");
        game.Supporters = game.Supporters?
            .Where(static supporter => supporter is not null)
            .ToList() ?? [];
        game.SponsorCampaigns = game.SponsorCampaigns?
            .Where(static campaign => campaign is not null)
            .ToList() ?? [];
        game.Discovery ??= new GameDiscoveryMetadata();
        game.StoreDefinitions = game.StoreDefinitions?
            .Where(static store => store is not null)
            .ToList() ?? [];
        game.DetectionDefinition ??= new GameDetectionDefinition();
        game.InstallDefinition ??= new InstallDefinition();
        game.LanguageFileSources = game.LanguageFileSources?
            .Where(static source => source is not null)
            .ToList() ?? [];
        game.EntitlementDefinition ??= new EntitlementDefinition();
        return game;
    }

    private static GameCatalogEntry NormalizeEntry(GameCatalogEntry entry)
    {
        entry.GameId = SafeToken(entry.GameId);
        entry.Slug = SafeToken(entry.Slug, entry.GameId);
        entry.DisplayName = SafeText(entry.DisplayName, "Bilgi mevcut değil");
        entry.PatchName = SafeText(entry.PatchName, "Türkçe Yama");
        entry.PatchVersion = SafeText(entry.PatchVersion, "1.0.0");
        entry.PatchReleases = entry.PatchReleases?
            .Where(static release => release is not null)
            .Select(NormalizeRelease)
            .ToList() ?? [];
        entry.SupportedGameVersions = NormalizeStrings(entry.SupportedGameVersions);
        entry.Tags = NormalizeStrings(entry.Tags);
        // A blank store becomes "MANUAL". Any other value is trimmed and upper-cased, so " steam "
        // becomes "STEAM".
        entry.Store = SafeToken(entry.Store, "MANUAL").ToUpperInvariant();
        entry.AvailabilityStatus ??= string.Empty;
        entry.AvailabilityLabel ??= string.Empty;
        entry.AvailabilityReason ??= string.Empty;
        entry.Description ??= string.Empty;
        entry.SponsorCampaigns = entry.SponsorCampaigns?
            .Where(static campaign => campaign is not null)
            .ToList() ?? [];
        entry.Discovery ??= new GameDiscoveryMetadata();
        return entry;
    }

    private static GamePatchReleaseDefinition NormalizeRelease(GamePatchReleaseDefinition release)
    {
        // Unlike the game and entry levels, a blank release version becomes an empty string rather
        // than "1.0.0".
        release.PatchVersion = SafeText(release.PatchVersion, string.Empty);
        release.SupportedGameVersions = NormalizeStrings(release.SupportedGameVersions);
        release.DetectionDefinition ??= new GameDetectionDefinition();
        release.SourceFileSha256 = NormalizeHashDictionary(release.SourceFileSha256);
        release.InstalledFileSha256 = NormalizeHashDictionary(release.InstalledFileSha256);
        release.LanguageFileSources = release.LanguageFileSources?
            .Where(static source => source is not null)
            .ToList() ?? [];
        return release;
    }

    /// <summary>
    /// Null gives an empty list. Blank items are dropped, and the rest are trimmed before
    /// de-duplication, so [" A", "a"] becomes ["A"], keeping the first spelling.
    /// </summary>
    private static List<string> NormalizeStrings(List<string>? values)
    {
        return values?
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
    }

    /// <summary>
    /// Blank keys are dropped and the rest are trimmed into a case-insensitive dictionary. Each
    /// value list gets the NormalizeStrings treatment. Two keys equal after trimming and ignoring
    /// case make ToDictionary throw ArgumentException. Null input gives an empty dictionary, so the
    /// result is never null despite the nullable return type.
    /// </summary>
    private static Dictionary<string, List<string>>? NormalizeHashDictionary(
        Dictionary<string, List<string>>? values)
    {
        return values?
            .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(
                static pair => pair.Key.Trim(),
                static pair => NormalizeStrings(pair.Value),
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace only.
    /// </summary>
    private static string SafeText(string? value, string fallback) =>
        !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    /// <summary>
    /// Same rule as SafeText, but the fallback defaults to an empty string.
    /// </summary>
    private static string SafeToken(string? value, string fallback = "") =>
        !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
}
