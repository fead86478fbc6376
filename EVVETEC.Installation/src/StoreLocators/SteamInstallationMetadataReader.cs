/*
 * Finds Steam library folders and matches a game folder against Steam's per-library app metadata.
 * GetLibrariesAsync collects the Steam root plus the library paths listed in libraryfolders.vdf,
 * keeping only folders that contain steamapps. FindForFolderAsync and InspectFolderAsync ask
 * ReadAsync for an app's metadata in each library and compare its install path with the folder,
 * ignoring case. InspectFolderAsync also checks for a conflicting app id, falls back to the
 * library implied by a steamapps/common/<name> layout, and returns a status code.
 * InferAppIdForFolderAsync works the other way, deriving the app id from appmanifest files whose
 * installdir matches the folder name.
 */
using System.Globalization;

namespace EVVETEC.Installation.StoreLocators;
public static partial class SteamInstallationMetadataReader
{
    /// <summary>
    /// Accepts 1 to 10 plain digits that parse to a nonzero uint, since NumberStyles.None rejects
    /// signs and spaces; "0", "-5" and "4294967296" all fail.
    /// </summary>
    public static bool IsAppId(string? value)
        => value is { Length: >0 and <=10 }
           && uint.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out var parsed)
           && parsed>0;

    public static async Task<IReadOnlyList<string>> GetLibrariesAsync(string steamRoot,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result=new List<string>();
        // Add skips blank or relative paths, trims the trailing separator, removes duplicates
        // ignoring case, and swallows IO, access and argument errors so one bad entry does not
        // stop the scan.
        void Add(string value)
        {
            if(string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value))return;
            try
            {
                var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
                if(Directory.Exists(Path.Combine(full,"steamapps")) && !result.Contains(full,StringComparer.OrdinalIgnoreCase))result.Add(full);
            }
            catch(Exception exception) when(exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        // The root is added first, so it still appears when libraryfolders.vdf is missing or
        // unparsable and SteamKeyValues.ReadAsync returns null.
        Add(steamRoot);
        var file=Path.Combine(steamRoot,"steamapps","libraryfolders.vdf");
        var root=await SteamKeyValues.ReadAsync(file,cancellationToken).ConfigureAwait(false);
        var folders=root?["libraryfolders"]?.Children;
        // At most 128 entries are considered.
        if(folders is not null) foreach(var entry in folders.Take(128))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only all-digit keys are library entries. The path comes from the entry's "path"
            // child or, for a plain value entry, from the value itself; a null result is skipped
            // by Add.
            if(entry.Key.All(char.IsAsciiDigit)) Add(entry.Value["path"]?.Value ?? entry.Value.Value);
        }
        return result;
    }

    public static async Task<SteamInstallationMetadata?> FindForFolderAsync(string steamRoot,string folder,string appId,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(!IsAppId(appId) || !Directory.Exists(folder)) return null;
        var target=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        foreach(var library in await GetLibrariesAsync(steamRoot,cancellationToken).ConfigureAwait(false))
        {
            var metadata=await ReadAsync(library,appId,cancellationToken).ConfigureAwait(false);
            if(metadata is not null && string.Equals(target,Path.TrimEndingDirectorySeparator(metadata.InstallPath),StringComparison.OrdinalIgnoreCase)) return metadata;
        }
        return null;
    }

    public static async Task<SteamFolderInspectionResult> InspectFolderAsync(string steamRoot,string folder,string expectedAppId,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(!IsAppId(expectedAppId) || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new(null,null,"STEAM_METADATA_NOT_APPLICABLE");
        string target;
        try { target=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)); }
        catch(Exception exception) when(exception is ArgumentException or System.IO.IOException or NotSupportedException) { return new(null,null,"STEAM_METADATA_NOT_APPLICABLE"); }
        var libraries=!string.IsNullOrWhiteSpace(steamRoot) && Directory.Exists(steamRoot)
            ? await GetLibrariesAsync(steamRoot,cancellationToken).ConfigureAwait(false)
            : Array.Empty<string>();
        foreach(var library in libraries)
        {
            // Within each library the conflict check runs before the match, and libraries are
            // visited in order, so a conflict in an earlier library wins over a match in a later
            // one.
            var conflict=await FindConflictingAppIdInLibraryAsync(library,target,expectedAppId,cancellationToken).ConfigureAwait(false);
            if(conflict is not null) return new(null,conflict,"STEAM_APPID_MISMATCH");
            var metadata=await ReadAsync(library,expectedAppId,cancellationToken).ConfigureAwait(false);
            if(metadata is not null && string.Equals(target,Path.TrimEndingDirectorySeparator(metadata.InstallPath),StringComparison.OrdinalIgnoreCase))
                return new(metadata,null,"STEAM_APPMANIFEST_MATCHED");
        }

        // For D:\Games\steamapps\common\Foo, parent is ...\common, steamapps is D:\Games\steamapps
        // and the candidate library is D:\Games. That library is checked only when it was not
        // already in the list.
        var parent=Path.GetDirectoryName(target);
        var steamapps=parent is null ? null : Path.GetDirectoryName(parent);
        var candidateLibrary=steamapps is null ? null : Path.GetDirectoryName(steamapps);
        if(parent is not null && steamapps is not null && candidateLibrary is not null
           && string.Equals(Path.GetFileName(parent),"common",StringComparison.OrdinalIgnoreCase)
           && string.Equals(Path.GetFileName(steamapps),"steamapps",StringComparison.OrdinalIgnoreCase)
           && !libraries.Contains(Path.TrimEndingDirectorySeparator(candidateLibrary),StringComparer.OrdinalIgnoreCase))
        {
            var conflict=await FindConflictingAppIdInLibraryAsync(candidateLibrary,target,expectedAppId,cancellationToken).ConfigureAwait(false);
            if(conflict is not null) return new(null,conflict,"STEAM_APPID_MISMATCH");
            var metadata=await ReadAsync(candidateLibrary,expectedAppId,cancellationToken).ConfigureAwait(false);
            if(metadata is not null && string.Equals(target,Path.TrimEndingDirectorySeparator(metadata.InstallPath),StringComparison.OrdinalIgnoreCase))
                return new(metadata,null,"STEAM_APPMANIFEST_MATCHED");
        }
        return new(null,null,"NON_STEAM_OR_UNREGISTERED_FOLDER");
    }

    public static async Task<string?> InferAppIdForFolderAsync(string folder,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if(string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var target=Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            var parent=Path.GetDirectoryName(target);
            var steamapps=parent is null ? null : Path.GetDirectoryName(parent);
            // Inference works only for the steamapps/common/<installdir> layout; any other folder
            // returns null.
            if(parent is null || steamapps is null || !string.Equals(Path.GetFileName(parent),"common",StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(steamapps),"steamapps",StringComparison.OrdinalIgnoreCase)) return null;
            var installDir=Path.GetFileName(target);
            string? found=null;
            // Manifests are read in sorted name order, at most 256 of them.
            foreach(var file in Directory.EnumerateFiles(steamapps,"appmanifest_*.acf",SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase).Take(256))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var app=(await SteamKeyValues.ReadAsync(file,cancellationToken).ConfigureAwait(false))?["AppState"];
                var appId=app?["appid"]?.Value;
                if(!IsAppId(appId) || !string.Equals(app?["installdir"]?.Value,installDir,StringComparison.OrdinalIgnoreCase)) continue;
                // Two different app ids claiming the same installdir are ambiguous, so the result
                // is null; repeats of one id are accepted.
                if(found is not null && found!=appId) return null;
                found=appId;
            }
            return found;
        }
        catch(Exception exception) when(exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
