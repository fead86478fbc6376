using System.Runtime.InteropServices;

namespace EVVETEC.Launcher.WinUI.Presentation;

/// <summary>
/// Keeps the window from being sized below the smallest layout the pages are built for: 860×620
/// for the workspace and login, 980×740 while the update gate is shown, because that page does not
/// scroll. The sizes are in view pixels and scale with the window's DPI.
/// </summary>
internal sealed class WindowSizePolicy : IDisposable
{
    readonly nint _window;
    readonly Subclass _callback;
    bool _installed;
    internal bool UpdateGateShown { get; set; }

    internal WindowSizePolicy(nint window)
    {
        _window = window;
        _callback = Message;
        _installed = SetWindowSubclass(window, _callback, new UIntPtr(43), UIntPtr.Zero);
    }

    nint Message(nint window, uint message, nuint wp, nint lp, nuint id, nuint data)
    {
        // 0x0024 is WM_GETMINMAXINFO; ptMinTrackSize follows three POINTs, at byte 24.
        if (message == 0x0024)
        {
            var scale = GetDpiForWindow(window) / 96d;
            Marshal.WriteInt32(lp, 24, (int)((UpdateGateShown ? 980 : 860) * scale));
            Marshal.WriteInt32(lp, 28, (int)((UpdateGateShown ? 740 : 620) * scale));
        }
        return DefSubclassProc(window, message, wp, lp);
    }

    delegate nint Subclass(nint window, uint message, nuint wp, nint lp, nuint id, nuint data);
    [DllImport("comctl32.dll")]
    static extern bool SetWindowSubclass(nint window, Subclass callback, nuint id, nuint data);
    [DllImport("comctl32.dll")]
    static extern bool RemoveWindowSubclass(nint window, Subclass callback, nuint id);
    [DllImport("comctl32.dll")]
    static extern nint DefSubclassProc(nint window, uint message, nuint wp, nint lp);
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint window);

    public void Dispose()
    {
        if (_installed)
            RemoveWindowSubclass(_window, _callback, new UIntPtr(43));
        _installed = false;
        GC.KeepAlive(_callback);
    }
}
