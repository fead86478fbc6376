/*
 * Installs a message hook on the current thread that sees each message as it is taken off the
 * queue. When an Escape key-down arrives, the hook blanks that message and then calls the supplied
 * exit action. The hook lasts from construction until Dispose unhooks it. The delegate is held in
 * a field so the native side keeps calling a live callback.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EVVETEC.Launcher.WinUI.Presentation;

sealed class EscapeKeyScope : IDisposable
{
    private const int hookInput = 3;
    private const uint Key = 256;
    private const uint SystemKey = 260;

    private delegate nint Hook(int code, nuint w, nint l);
    private readonly Hook _callback;
    private nint _handle;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, Hook hook, nint module, uint thread);

    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern nint CallNextHookEx(nint hook, int code, nuint w, nint l);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    internal EscapeKeyScope(Action exit)
    {
        _callback = (code, removed, pointer) =>
        {
            // A negative code must be passed on untouched, and a second argument of 1 marks a
            // removed message, so messages that are only peeked never trigger exit.
            if (code >= 0 && removed == 1)
            {
                Message message = Marshal.PtrToStructure<Message>(pointer);
                bool key = message.Id is Key or SystemKey;
                if (key && message.Key == 27)
                {
                    // Setting the id to 0 turns the message into a null message in place, so the
                    // window never handles this Escape press.
                    message.Id = 0;
                    Marshal.StructureToPtr(message, pointer, false);
                    exit();
                }
            }
            return CallNextHookEx(_handle, code, removed, pointer);
        };
        _handle = SetWindowsHookEx(hookInput, _callback, 0, GetCurrentThreadId());
        if (_handle == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    public void Dispose()
    {
        if (_handle != 0)
        {
            // Clearing the handle makes a second Dispose call a no-op.
            UnhookWindowsHookEx(_handle);
            _handle = 0;
        }
        GC.KeepAlive(_callback);
    }

    private struct Message
    {
        public nint Window;
        public uint Id;
        public nuint Key;
        public nint Data;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }
}
