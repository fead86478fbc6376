/*
 * Chooses which artwork a catalog entry shows: the catalog image, flagged landscape, or the poster
 * image.
 */
namespace EVVETEC.Application;

public sealed record CatalogArtworkSelection(
    string? Url,
    string? Sha256,
    string? Revision,
    bool IsLandscape)
{
    /// <summary>
    /// Catalog art is used only in catalog mode with a non-blank URL; otherwise all three poster
    /// fields are taken as given, even when null.
    /// </summary>
    public static CatalogArtworkSelection Select(
        bool catalogMode,
        string? catalogUrl,
        string? catalogHash,
        string? catalogRevision,
        string? posterUrl,
        string? posterHash,
        string? posterRevision) => catalogMode && !string.IsNullOrWhiteSpace(catalogUrl)
            ? new CatalogArtworkSelection(catalogUrl, catalogHash, catalogRevision, true)
            : new CatalogArtworkSelection(posterUrl, posterHash, posterRevision, false);
}
