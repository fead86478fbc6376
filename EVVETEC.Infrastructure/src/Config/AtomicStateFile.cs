/*
 * Replaces a file by writing the whole content to a uniquely named temp file beside it, then
 * moving that temp file over the target with overwrite. The target is therefore swapped in one
 * move instead of being rewritten in place. All three methods follow the same order: create the
 * parent directory, write the temp file, move it under TransientFileIoRetry, then in finally
 * delete any leftover temp file, ignoring an IOException from that delete.
 */
using System.Text;
using EVVETEC.Shared.IO;

namespace EVVETEC.Infrastructure.Config;

/// <summary>Boot verisi dizinde geçici→hedef atomik yazım.</summary>
public static class AtomicStateFile
{
    public static async Task WriteTextAsync(string path, string text,
        CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Keeping the temp file in the target's own directory makes the move a rename on the same
        // volume. The GUID suffix stops concurrent writers from colliding.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // UTF8Encoding(false) writes no byte-order mark.
            await File.WriteAllTextAsync(temporary, text, new UTF8Encoding(false), token)
                .ConfigureAwait(false);
            // Only the move is retried. A failure while writing the temp file propagates at once,
            // and finally removes the partial temp file.
            await TransientFileIoRetry.ExecuteAsync(
                _ =>
                {
                    File.Move(temporary, path, overwrite: true);
                    return Task.CompletedTask;
                },
                ct: token).ConfigureAwait(false);
        }
        finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } } }
    }

    /// <summary>
    /// This is the synchronous byte-array form, with the same temp-then-move order.
    /// </summary>
    public static void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            TransientFileIoRetry.Execute(() => File.Move(temporary, path, overwrite: true));
        }
        finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } } }
    }

    /// <summary>Metni geçici dosya üzerinden atomik olarak yazar; istenirse
    /// geçici dosya doğrudan diske yazılıp boşaltılır.</summary>
    public static void WriteText(string path, string text, bool flushToDisk = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            if (flushToDisk)
            {
                // CreateNew throws if the temp name already exists. WriteThrough together with
                // Flush(true) pushes the bytes to disk before the move replaces the target.
                using var stream = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 4096, FileOptions.WriteThrough);
                stream.Write(new UTF8Encoding(false).GetBytes(text));
                stream.Flush(flushToDisk: true);
            }
            else
            {
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
            }
            TransientFileIoRetry.Execute(() => File.Move(temporary, path, overwrite: true));
        }
        finally { if (File.Exists(temporary)) { try { File.Delete(temporary); } catch (IOException) { } } }
    }
}
