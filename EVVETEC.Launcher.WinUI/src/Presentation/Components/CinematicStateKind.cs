/*
 * Enumerates six state kinds, from an empty catalog to a connection failure.
 */
namespace EVVETEC.Launcher.WinUI.Presentation.Components
{
    public enum CinematicStateKind
    {
        EmptyCatalog,
        SearchNotFound,
        GameMissing,
        PatchUnavailable,
        EmptyDownloads,
        ConnectionFailure,
    }
}
