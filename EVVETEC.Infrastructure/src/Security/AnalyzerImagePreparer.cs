namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// Path rules for the game files handed to an analysis module.
/// </summary>
public static class AnalyzerImagePreparer
{
    /// <summary>
    /// Rejects rooted paths, wildcards and "." or ".." segments, so that no input can point
    /// outside the selected game folder. The same rule as the installation engine's.
    /// </summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.IndexOf('*') >= 0
            || path.IndexOf('?') >= 0)
        {
            return false;
        }

        return path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .All(part => part.Length > 0 && part != "." && part != "..");
    }
}
