using System.Runtime.InteropServices;

namespace EVVETEC.Launcher.WinUI.Presentation;

/// <summary>
/// Brings a launcher window back to the front, restoring it first when it is minimized; used when
/// sign-in finishes in the browser and when the window returns from the tray.
/// </summary>
internal static class ForegroundWindowActivator
{
    [DllImport("user32.dll")]
    static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);

    internal static void BringToFront(nint window)
    {
        // 9 is SW_RESTORE.
        if (IsIconic(window)) ShowWindow(window, 9);
        SetForegroundWindow(window);
    }
}
