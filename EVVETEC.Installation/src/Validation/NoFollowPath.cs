using EVVETEC.Installation.Security;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Resolves and opens destinations without passing through links or reparse points.
/// </summary>
internal static class NoFollowPath
{
    /// <summary>
    /// Returns the full path under root when no existing segment, root or ancestor is a link and
    /// every existing parent is a directory, otherwise null. existingParent is the deepest
    /// existing directory on the way to it.
    /// </summary>
    public static string? TryResolveExistingParent(string root, string relative, out string? existingParent)
    {
        existingParent = null;
        if (!ReadOnlyGamePathPolicy.TryResolve(root, relative, out var path))
            return null;
        existingParent = Path.GetDirectoryName(path);
        while (existingParent is not null && !Directory.Exists(existingParent))
            existingParent = Path.GetDirectoryName(existingParent);
        return path;
    }

    /// <summary>
    /// Opens for shared reading; a reparse point is refused.
    /// </summary>
    public static FileStream OpenRead(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Bağlantı üzerinden dosya okunmaz.");
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
    }
}
