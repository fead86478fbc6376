/*
 * Joins a relative path to a root and refuses any result that could leave the root or pass through
 * a link. Each segment is screened for traversal, Windows-reserved characters, trailing dots or
 * spaces, and device names. Then every ancestor of the root, and each existing step below it, is
 * checked for reparse points. Steps that do not exist yet are allowed, so the returned path may
 * name a file still to be created.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Security;

internal static class ReadOnlyGamePathPolicy
{
    public static bool TryResolve(string root,string relative,out string path)
    {
        path=string.Empty;
        if(ZipSecurity.IsUnsafePath(relative) || relative.Contains(':') || relative.Any(char.IsControl)) return false;
        var parts=relative.Replace('\\','/').Split('/');
        if(parts.Any(part=>part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.IndexOfAny(['<','>','"','|','?','*'])>=0 || IsDeviceName(part))) return false;
        path=Path.GetFullPath(root);
        // Walks from the full root up to its drive root, refusing any ancestor that is a reparse
        // point.
        for(var ancestor=path;!string.IsNullOrEmpty(ancestor);ancestor=Path.GetDirectoryName(ancestor))
            if(IsLink(ancestor)) return false;
        for(var i=0;i<parts.Length;i++)
        {
            path=Path.Combine(path,parts[i]);
            try
            {
                var attributes=File.GetAttributes(path);
                // Every segment except the last must be an existing directory, so a file in the
                // middle of the path fails.
                if((attributes&FileAttributes.ReparsePoint)!=0 || (i<parts.Length-1 && (attributes&FileAttributes.Directory)==0)) return false;
            }
            catch(FileNotFoundException) { }
            catch(DirectoryNotFoundException) { }
        }
        return true;
    }
    private static bool IsLink(string path)=>(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0;
    private static bool IsDeviceName(string part)
    {
        // Only the part before the first dot counts, so "com1.txt" gives "COM1" and is refused,
        // while "COM0" and "COM10" pass.
        var stem=part.Split('.')[0].ToUpperInvariant();
        if(stem is "CON" or "PRN" or "AUX" or "NUL") return true;
        return stem.Length==4 && (stem.StartsWith("COM",StringComparison.Ordinal)||stem.StartsWith("LPT",StringComparison.Ordinal)) && stem[3] is>='1' and<='9';
    }
}
