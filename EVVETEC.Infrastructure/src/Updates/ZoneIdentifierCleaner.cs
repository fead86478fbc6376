namespace EVVETEC.Infrastructure.Updates;

/// <summary>
/// Removes the downloaded-from-the-internet mark, the NTFS "Zone.Identifier" alternate data
/// stream, from a file the launcher has downloaded and checks itself. A file system without
/// alternate streams has no mark, so there this does nothing.
/// </summary>
public static class ZoneIdentifierCleaner
{
    public static void Strip(string path)
    {
        // Off Windows "name:Zone.Identifier" would be an ordinary sibling file, not a stream of
        // this one, so nothing is touched there.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Deleting a stream that does not exist is not an error. The removal is best effort:
            // a volume without streams (FAT, exFAT) or a locked file leaves the mark in place.
            File.Delete(path + ":Zone.Identifier");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
        }
    }
}
