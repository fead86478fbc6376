using System.IO.Compression;

namespace EVVETEC.Installation.Security;

/// <summary>
/// Relative-path and archive-entry checks shared by packaging, extraction, backup and restore.
/// </summary>
public static class ZipSecurity
{
    /// <summary>
    /// A path is unsafe when it is blank, rooted (including a leading separator or a drive letter)
    /// or has a "." or ".." segment, with either slash as separator. Empty segments such as "a//b"
    /// and wildcards are left to the callers that care about them.
    /// </summary>
    public static bool IsUnsafePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path[0] is '/' or '\\'
            || (path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0])))
            return true;
        return path.Split('/', '\\').Any(part => part is "." or "..");
    }

    /// <summary>
    /// Entries whose name is an unsafe path; a directory entry is judged without its trailing slash.
    /// </summary>
    public static IReadOnlyList<ZipArchiveEntry> FindUnsafeEntries(ZipArchive archive)
        => archive.Entries.Where(entry => IsUnsafePath(entry.FullName.TrimEnd('/', '\\'))).ToList();

    /// <summary>
    /// Extracts every entry under the destination. The archive is refused before anything is
    /// written if any entry is unsafe, and each file is created with CreateNew, so a duplicate
    /// entry or an existing file fails the extraction instead of being overwritten.
    /// </summary>
    public static async Task SafeExtractAsync(string zipPath, string destination, IProgress<string>? log, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        if (FindUnsafeEntries(archive).Count > 0)
            throw new InvalidDataException("Paket güvenli olmayan dosya yolu içeriyor.");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        var extracted = 0;
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var directory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var relative = entry.FullName.TrimEnd('/', '\\').Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, relative));
            // The resolved path must still lie under the destination after normalization.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Paket girdisi hedef klasör dışına çıkıyor.");
            if (directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = entry.Open())
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await input.CopyToAsync(output, 81920, ct);
            extracted++;
            // Progress is logged every 50 files and once at the end, as when the package is built.
            if (extracted % 50 == 0)
                log?.Report($"  Çıkarıldı: {extracted}");
        }

        log?.Report($"✓ Paket çıkarıldı: {extracted} dosya");
    }
}
