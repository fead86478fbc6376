using System.Runtime.InteropServices;
using EVVETEC.Shared.IO;
using Microsoft.Win32.SafeHandles;

namespace EVVETEC.Installation.Security;

/// <summary>
/// Opens an existing write target before anything is written, so a locked, linked or vanished file
/// fails the preflight rather than a half-done write.
/// </summary>
public static class TargetWritePreflight
{
    /// <summary>
    /// Returns null when the target does not exist. An existing target is opened for read and write
    /// with no sharing, and stays locked for as long as the caller holds the stream; a reparse
    /// point is refused. Transient sharing failures are retried.
    /// </summary>
    public static async Task<FileStream?> OpenExistingAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!File.Exists(path))
            return null;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Hedef dosya bir yönlendirme bağlantısı; üzerine yazılmaz.");
        return await TransientFileIoRetry.ExecuteAsync(
            _ => Task.FromResult(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 81920, true)),
            ct);
    }

    /// <summary>
    /// Refuses a target that has more than one hard link, because writing through it would also
    /// change every other name of the same file. The message is the one TransientFileIoRetry knows
    /// as permanent. The link count is read on Windows only; elsewhere the check does nothing.
    /// </summary>
    public static void RejectHardLinkedTarget(FileStream? target)
    {
        if (target is null || !OperatingSystem.IsWindows())
            return;
        if (!GetFileInformationByHandle(target.SafeFileHandle, out var info))
            throw new IOException("Hedef dosya bilgisi okunamadı.", Marshal.GetHRForLastWin32Error());
        if (info.NumberOfLinks > 1)
            throw new IOException("Birden fazla sabit bağlantısı olan hedef dosyaya yazılamaz.");
    }

    // FILETIME is two DWORDs, so the times are packed on 4 bytes as in BY_HANDLE_FILE_INFORMATION.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation information);
}
