/*
 * Estimates how much free disk space a patch install needs by adding up the manifest's file sizes
 * and the sizes of matching files already in the game folder. It then checks those needs against a
 * free-space function supplied by the caller. RequiredGameDriveBytes returns a single figure for
 * the game drive. TryCheckSpace groups the needs by drive root, makes the game drive cover at
 * least a doubled estimate, and reports the first drive that falls short. HasSpace gives the same
 * answer without the failure details.
 */
using EVVETEC.Infrastructure.Config;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Security;

public static class InstallationSpacePreflight
{
    public static long RequiredGameDriveBytes(string gameFolder, PatchManifest manifest)
    {
        long target=0; long staged=0;
        foreach(var file in manifest.Files)
        {
            // Negative sizes and unsafe relative paths are rejected before any path is joined to
            // the game folder, and checked arithmetic throws OverflowException rather than
            // wrapping.
            if(file.Size<0||ZipSecurity.IsUnsafePath(file.RelativePath)) throw new InvalidDataException("Manifest dosya yolu veya boyutu geçersiz.");
            target=checked(target+file.Size);
            var path=Path.Combine(gameFolder,file.RelativePath);
            if(File.Exists(path)) staged=checked(staged+new FileInfo(path).Length);
        }
        // The estimate is the largest of package size, total target size and existing size, then
        // doubled. For example, package 300, target 500 and staged 200 give 1000, and an empty
        // manifest with package size 0 still yields 2.
        var archiveExpanded=Math.Max(Math.Max(manifest.PackageSize,target),staged);
        return checked(Math.Max(1,archiveExpanded)*2);
    }

    public static bool HasSpace(AppConfiguration config,string gameFolder,PatchManifest manifest,Func<string,long> available)
        => TryCheckSpace(config,gameFolder,manifest,available,out _,out _);

    public static bool TryCheckSpace(AppConfiguration config,string gameFolder,PatchManifest manifest,Func<string,long> available,out long requiredOnFailedDrive,out long availableOnFailedDrive)
    {
        var required=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        // Add resolves a path to its drive root and adds bytes per root, so configured folders on
        // one drive share a single total, with roots matched case-insensitively.
        void Add(string path,long bytes){var root=Path.GetPathRoot(Path.GetFullPath(path))??throw new IOException("Disk kökü bulunamadı.");required[root]=checked(required.GetValueOrDefault(root)+bytes);}        
        long target=0,staged=0;
        foreach(var file in manifest.Files) { if(file.Size<0||ZipSecurity.IsUnsafePath(file.RelativePath)) throw new InvalidDataException("Manifest dosya yolu veya boyutu geçersiz."); target=checked(target+file.Size); var p=Path.Combine(gameFolder,file.RelativePath); if(File.Exists(p)) staged=checked(staged+new FileInfo(p).Length); }
        var gameDrive=Path.GetPathRoot(Path.GetFullPath(gameFolder))??throw new IOException("Oyun disk kökü bulunamadı.");
        var archiveExpanded=Math.Max(Math.Max(manifest.PackageSize,target),staged);
        var sameDriveRequired=checked(archiveExpanded*2);
        // The package cache must hold two copies of the package plus 1,048,576 bytes, and temp
        // must hold the package plus the expanded files.
        Add(config.PackageCacheRoot,checked(manifest.PackageSize*2+1_048_576));
        Add(config.TempRoot,checked(manifest.PackageSize+target));
        Add(gameFolder,checked(target+staged));
        // The game drive needs at least the doubled estimate even when its summed per-folder needs
        // are smaller.
        required[gameDrive]=Math.Max(required.GetValueOrDefault(gameDrive),sameDriveRequired);
        // The game drive is checked first, so its shortfall is the one reported when several
        // drives are short.
        foreach(var p in required.OrderByDescending(p=>string.Equals(p.Key,gameDrive,StringComparison.OrdinalIgnoreCase)?1:0))
        {
            // No margin is added only when the game drive's need equals the doubled estimate;
            // every other entry gets 64 MiB extra. For example, a game drive summed to 700 against
            // a doubled 1000 has a limit of 1000, while a cache drive needing 500 must have 500
            // plus 64 MiB free.
            var limit=string.Equals(p.Key,gameDrive,StringComparison.OrdinalIgnoreCase) && p.Value==sameDriveRequired ? sameDriveRequired : checked(p.Value+64*1024*1024);
            var availableBytes=available(p.Key);
            if(availableBytes<limit) {requiredOnFailedDrive=limit;availableOnFailedDrive=availableBytes;return false;}
        }
        requiredOnFailedDrive=0;availableOnFailedDrive=0;return true;
    }
}
