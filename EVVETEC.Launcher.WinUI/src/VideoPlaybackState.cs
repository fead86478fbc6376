/*
 * Lists ten playback states, from Unavailable through Blocked to Failed.
 */
namespace EVVETEC.Launcher.WinUI;

internal enum VideoPlaybackState
{
    Unavailable,
    Stopped,
    Loading,
    Ready,
    Playing,
    Paused,
    Buffering,
    Ended,
    Blocked,
    Failed
}
