/*
 * Validates a patch manifest that uses deltas and returns the list of files the package archive
 * must actually hold. A manifest with no delta entries comes back as its own file list, unchecked.
 * Otherwise each target path is validated: plain files pass through, and each delta entry adds its
 * patch file plus an optional full-file fallback. Payload paths are then checked against each
 * other and against delta targets. A final sorted pass rejects pairs where one path sits under
 * another.
 */
using EVVETEC.Shared.Models;
namespace EVVETEC.Installation.Engine;

public static class DeltaPackagePlan
{
    public static IReadOnlyList<PackageFileDefinition> PayloadFiles(PatchManifest manifest)
    {
        if (!manifest.Files.Any(file => file.Delta is not null)) return manifest.Files;
        // Delta manifests must use the file-overlay strategy, have no target rules and stay within
        // the validator's default file count.
        if (manifest.InstallStrategy != InstallStrategyKind.FileOverlay || manifest.Files.Count > Validation.PatchManifestValidator.DefaultMaximumFiles || manifest.TargetRules.Count != 0) throw new System.IO.InvalidDataException("Delta paketi yalnızca doğrudan dosya yerleşimini destekler.");
        var targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var payloads = new List<PackageFileDefinition>();
        foreach (var file in manifest.Files)
        {
            ValidateFile(file.RelativePath, file.Size, file.Sha256);
            // Paths are compared case-insensitively after backslashes become slashes, so
            // "Bin\a.dll" and "bin/A.dll" count as duplicates.
            if (!targetPaths.Add(Normalize(file.RelativePath))) throw new System.IO.InvalidDataException("Yinelenen hedef yolu.");
            if (file.Delta is not { } delta) { payloads.Add(file); continue; }
            if (delta.Format != "xdelta3-vcdiff" || !IsHash(delta.SourceSha256)) throw new System.IO.InvalidDataException("Delta biçimi veya kaynak SHA-256 geçersiz.");
            ValidateFile(delta.RelativePath, delta.Size, delta.Sha256);
            payloads.Add(new() { RelativePath = delta.RelativePath, Size = delta.Size, Sha256 = delta.Sha256 });
            if (delta.FullFileRelativePath is { } full)
            {
                ValidateFile(full, file.Size, file.Sha256);
                payloads.Add(new() { RelativePath = full, Size = file.Size, Sha256 = file.Sha256 });
            }
        }
        var payloadPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var payload in payloads)
        {
            var path = Normalize(payload.RelativePath);
            // A payload may equal a plain file's target, since that is the same archive entry. It
            // may not equal a delta entry's target, because DeltaPreparation writes the rebuilt
            // file to that path and fails if something is already there.
            if (!payloadPaths.Add(path) || (targetPaths.Contains(path) && manifest.Files.Any(f => f.Delta is not null && string.Equals(Normalize(f.RelativePath), path, StringComparison.OrdinalIgnoreCase)))) throw new System.IO.InvalidDataException("Delta arşiv ve hedef yolları çakışıyor.");
        }
        var allPaths = targetPaths.Concat(payloadPaths).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // Sorting places a child path after its parent, so "data" followed by "data/x.bin" is
        // rejected because one name cannot be both a file and a folder.
        for (var i = 1; i < allPaths.Length; i++) if (allPaths[i].StartsWith(allPaths[i - 1] + "/", StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("Paket dosya ve klasör yolları çakışıyor.");
        return payloads;
    }

    private static void ValidateFile(string path, long size, string hash)
    {
        if (size < 0 || !IsHash(hash) || Installation.Security.ZipSecurity.IsUnsafePath(path) || path.Contains(':') || path.Any(char.IsControl)) throw new System.IO.InvalidDataException("Paket yolu, boyutu veya SHA-256 geçersiz.");
        // Rejects empty, "." and ".." segments, and segments ending in a dot or space, such as
        // "lib//a" or "lib./a".
        if (Normalize(path).Split('/').Any(p => p is "" or "." or ".." || p.EndsWith('.') || p.EndsWith(' '))) throw new System.IO.InvalidDataException("Paket yolu geçersiz.");
    }
    private static string Normalize(string path) => path.Replace('\\', '/');
    /// <summary>
    /// Accepts exactly 64 hex characters in either case, the hex form of a SHA-256 digest.
    /// </summary>
    private static bool IsHash(string? hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);
}
