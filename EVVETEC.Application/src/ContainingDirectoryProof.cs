namespace EVVETEC.Application;

public static class ContainingDirectoryProof
{
    /// <summary>
    /// True when path resolves to an entry strictly below directory. Both are resolved and compared
    /// ignoring case, with a trailing separator on the directory, so the directory itself and a
    /// sibling that only shares its prefix do not count.
    /// </summary>
    public static bool IsContentNameBelow(string directory, string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
