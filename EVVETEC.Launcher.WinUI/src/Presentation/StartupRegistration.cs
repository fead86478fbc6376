/*
 * Adds or removes a per-user Run registry value so the current executable starts at sign-in with a
 * --background argument, quoting the path so spaces survive.
 */
using Microsoft.Win32;

namespace EVVETEC.Launcher.WinUI.Presentation;

internal static class StartupRegistration
{
    private const string ValueName = "EvvetecLauncherNew";

    internal static void Set(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (enabled)
        {
            string path = Environment.ProcessPath
                ?? throw new InvalidOperationException("Uygulama yolu belirlenemedi.");
            key.SetValue(ValueName, $"\"{path}\" --background", RegistryValueKind.String);
            return;
        }
        // Passing false lets deleting a value that is absent complete without an error.
        key.DeleteValue(ValueName, false);
    }
}
