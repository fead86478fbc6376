/*
 * Manages the scratch folders that package extraction unpacks into, using a marker file as a lock.
 * CreateActiveMarker writes the marker and returns an open stream. While that stream is open, an
 * exclusive open of the marker fails, and CleanupStaleExtractDirectories leaves the folder alone.
 * Cleanup deletes every other folder directly under the temp root whose name contains "-extract-".
 * PrepareExtractDirectory empties a single folder before it is reused, but keeps its marker.
 */
using System.Diagnostics;
using System.Text;

namespace EVVETEC.Installation.Engine;

public sealed record InstallationTempCleanupResult(
    int RemovedDirectories,
    int RemovedFiles,
    int SkippedActiveDirectories,
    int FailedDirectories);

public static class InstallationTempCleaner
{
    public const string ActiveMarkerFileName = ".evvetec-install-active";

    /// <summary>
    /// The caller owns the returned stream and should keep it open while the folder is in use,
    /// because disposing it releases the lock. FileShare.Read lets others read the PID and UTC
    /// timestamp written here, but not open the file for writing. That refusal is what makes
    /// HasLockedActiveMarker report the folder as active.
    /// </summary>
    public static FileStream CreateActiveMarker(string extractDirectory)
    {
        Directory.CreateDirectory(extractDirectory);
        var markerPath = Path.Combine(extractDirectory, ActiveMarkerFileName);
        var stream = new FileStream(markerPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        var payload = Encoding.UTF8.GetBytes($"{Process.GetCurrentProcess().Id}{Environment.NewLine}{DateTimeOffset.UtcNow:O}{Environment.NewLine}");
        stream.Write(payload);
        stream.Flush(flushToDisk: true);
        stream.Position = 0;
        return stream;
    }

    public static InstallationTempCleanupResult CleanupStaleExtractDirectories(string tempRoot)
    {
        if (string.IsNullOrWhiteSpace(tempRoot) || !Directory.Exists(tempRoot))
        {
            return new InstallationTempCleanupResult(0, 0, 0, 0);
        }

        var removedDirectories = 0;
        var removedFiles = 0;
        var skippedActiveDirectories = 0;
        var failedDirectories = 0;

        // Only the root's immediate subdirectories are examined, and a folder is chosen by its
        // name alone.
        foreach (var directory in Directory.EnumerateDirectories(tempRoot))
        {
            if (!IsOwnedExtractDirectory(directory))
            {
                continue;
            }

            // A folder with no marker, or whose marker can be opened exclusively, counts as stale
            // and is deleted.
            if (HasLockedActiveMarker(directory))
            {
                skippedActiveDirectories += 1;
                continue;
            }

            try
            {
                removedFiles += CountFiles(directory);
                Directory.Delete(directory, recursive: true);
                removedDirectories += 1;
            }
            catch (IOException)
            {
                failedDirectories += 1;
            }
            catch (UnauthorizedAccessException)
            {
                failedDirectories += 1;
            }
        }

        return new InstallationTempCleanupResult(
            removedDirectories,
            removedFiles,
            skippedActiveDirectories,
            failedDirectories);
    }

    public static void PrepareExtractDirectory(string extractDirectory)
    {
        if (!Directory.Exists(extractDirectory))
        {
            return;
        }

        var markerPath = Path.Combine(extractDirectory, ActiveMarkerFileName);
        if (!File.Exists(markerPath))
        {
            Directory.Delete(extractDirectory, recursive: true);
            return;
        }

        // Deletes files at every depth except those whose name matches the marker
        // (case-insensitive), so a marker created for this run survives.
        foreach (var file in Directory.EnumerateFiles(extractDirectory, "*", SearchOption.AllDirectories))
        {
            if (!string.Equals(Path.GetFileName(file), ActiveMarkerFileName, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
            }
        }

        // Taking the longest paths first handles children before their parents. For example,
        // "x/a/b" (5 characters) is checked before "x/a" (3), so once b is removed, a can be found
        // empty and removed as well.
        foreach (var directory in Directory.EnumerateDirectories(extractDirectory, "*", SearchOption.AllDirectories)
                     .OrderByDescending(path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
    }

    private static bool IsOwnedExtractDirectory(string directory) =>
        Path.GetFileName(directory).Contains("-extract-", StringComparison.OrdinalIgnoreCase);

    private static bool HasLockedActiveMarker(string directory)
    {
        var markerPath = Path.Combine(directory, ActiveMarkerFileName);
        if (!File.Exists(markerPath))
        {
            return false;
        }

        // An open with FileShare.None succeeds only when no other handle is open, and this handle
        // is disposed at once. Either exception type is read as a live lock held by a running
        // extraction.
        try
        {
            using var stream = new FileStream(markerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static int CountFiles(string directory)
    {
        try
        {
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Count();
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
