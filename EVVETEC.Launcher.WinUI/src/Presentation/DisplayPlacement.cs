using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace EVVETEC.Launcher.WinUI.Presentation;

/// <summary>
/// The visual capture runs (--ui-smoke, --capture-premium) take their screenshots on the second
/// display ("Ekran 2"); for them the window is placed there. Other starts keep the place Windows
/// gives the window.
/// </summary>
internal static class DisplayPlacement
{
    static bool Requested => Environment.GetCommandLineArgs().Any(a => a is "--ui-smoke" or "--capture-premium");

    static DisplayArea? Screen2 => DisplayArea.FindAll() is { Count: > 1 } areas ? areas[1] : null;

    /// <summary>
    /// Without a second display the window stays where it is; VerifyScreen2 then fails the capture.
    /// </summary>
    internal static void ApplyRequestedDisplay(Window window)
    {
        if (!Requested || Screen2 is not { } screen) return;
        window.AppWindow.Move(new PointInt32(screen.WorkArea.X, screen.WorkArea.Y));
    }

    /// <summary>
    /// Sets the client size in physical pixels, so captures of one size compare across runs.
    /// </summary>
    internal static void ResizeOnScreen2(Window window, int width, int height)
    {
        ApplyRequestedDisplay(window);
        window.AppWindow.ResizeClient(new SizeInt32(width, height));
    }

    internal static void VerifyScreen2(Window window)
    {
        var current = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Nearest);
        if (Screen2 is not { } screen || current.DisplayId.Value != screen.DisplayId.Value)
            throw new InvalidOperationException("Pencere Ekran 2 üzerinde değil.");
    }
}
