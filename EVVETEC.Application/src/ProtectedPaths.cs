/*
 * Throws UnauthorizedAccessException when a path resolves to, or lies under, one of two fixed
 * roots. It also throws when the path or any existing ancestor directory is a reparse point.
 */
namespace EVVETEC.Application;

public static class ProtectedPaths
{
    public static void Reject(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        foreach (var protectedRoot in new[] { @"D:\Code\OfLauncher", @"D:\Code\OfLaunchereski" })
        {
            // Appending the separator stops a sibling folder whose name merely begins with a
            // root's name from matching.
            if (full.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Referans proje dizininde kurulum veya dosya değişikliği yapılamaz.");
        }

        for (var node = new DirectoryInfo(full); node is not null; node = node.Parent)
        {
            if (node.Exists && (node.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Bağlantı veya yönlendirme içeren oyun yolu kullanılamaz.");
        }
    }
}
