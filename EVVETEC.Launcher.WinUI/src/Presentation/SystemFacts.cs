using System.Runtime.InteropServices;

namespace EVVETEC.Launcher.WinUI.Presentation;

/// <summary>
/// The system summary on the settings page: Windows version, processor, memory, graphics adapter
/// and the free space of the drive that holds the launcher's data.
/// </summary>
internal sealed record SystemFacts(string Os, string Cpu, string Memory, string Gpu, string Disk)
{
    internal static Task<SystemFacts> ReadAsync(string dataRoot) => Task.Run(() =>
    {
        static string Value(string key, string name) =>
            Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null)?.ToString()?.Trim() ?? "Bilinmiyor";
        static string Size(long bytes) => (bytes / (1024d * 1024 * 1024)).ToString("0.#") + " GB";
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataRoot))!);
        return new SystemFacts(
            RuntimeInformation.OSDescription,
            Value(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
            "Bellek: " + Size(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
            "Ekran kartı: " + Value(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000", "DriverDesc"),
            drive.IsReady ? $"Disk ({drive.Name}): {Size(drive.AvailableFreeSpace)} boş / {Size(drive.TotalSize)}" : "Disk: okunamadı");
    });
}
