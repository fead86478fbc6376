namespace EVVETEC.Application;

internal static class StringPathExtensions
{
    /// <summary>
    /// True only when the path is non-blank and names an existing file; directories give false.
    /// </summary>
    public static bool IsExistingFile(this string? path) => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

    /// <summary>
    /// Compares two paths by the rule of LauncherServices.SamePath; blank input never matches.
    /// </summary>
    public static bool SamePathAs(this string? path, string? other) => LauncherServices.SamePath(path, other);
}
