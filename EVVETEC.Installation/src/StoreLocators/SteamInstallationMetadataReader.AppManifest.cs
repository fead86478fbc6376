namespace EVVETEC.Installation.StoreLocators;
public static partial class SteamInstallationMetadataReader
{
    /// <summary>
    /// Reads &lt;library&gt;\steamapps\appmanifest_&lt;appId&gt;.acf. The record counts only when its
    /// AppState names the same app id, a plain decimal build id and a single-folder installdir, which
    /// resolves to &lt;library&gt;\steamapps\common\&lt;installdir&gt;; anything else gives null.
    /// </summary>
    public static async Task<SteamInstallationMetadata?> ReadAsync(string library,string appId,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(!IsAppId(appId) || string.IsNullOrWhiteSpace(library)) return null;
        var app=(await SteamKeyValues.ReadAsync(Path.Combine(library,"steamapps",$"appmanifest_{appId}.acf"),cancellationToken).ConfigureAwait(false))?["AppState"];
        var buildId=app?["buildid"]?.Value;
        var installPath=InstallPath(library,app?["installdir"]?.Value);
        if(app?["appid"]?.Value!=appId || buildId is not { Length: >0 } || !buildId.All(char.IsAsciiDigit) || installPath is null) return null;
        return new SteamInstallationMetadata(appId,buildId,installPath);
    }

    /// <summary>
    /// Returns the app id of another app manifest in the library whose installdir is the target
    /// folder, or null. Manifests are read in name order, at most 256, as when the app id is inferred.
    /// </summary>
    public static async Task<string?> FindConflictingAppIdInLibraryAsync(string library,string target,string appId,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var steamapps=Path.Combine(library,"steamapps");
        if(!Directory.Exists(steamapps)) return null;
        try
        {
            var folder=Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
            foreach(var file in Directory.EnumerateFiles(steamapps,"appmanifest_*.acf",SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase).Take(256))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var app=(await SteamKeyValues.ReadAsync(file,cancellationToken).ConfigureAwait(false))?["AppState"];
                var otherAppId=app?["appid"]?.Value;
                if(!IsAppId(otherAppId) || otherAppId==appId) continue;
                var installPath=InstallPath(library,app?["installdir"]?.Value);
                if(installPath is not null && string.Equals(installPath,folder,StringComparison.OrdinalIgnoreCase)) return otherAppId;
            }
        }
        catch(Exception exception) when(exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>
    /// installdir must be one plain folder name, so a manifest cannot point outside steamapps\common.
    /// </summary>
    private static string? InstallPath(string library,string? installDir)
    {
        if(string.IsNullOrWhiteSpace(installDir) || installDir is "." or ".." || installDir.IndexOfAny(['/','\\',':'])>=0) return null;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(library,"steamapps","common",installDir)));
    }
}
