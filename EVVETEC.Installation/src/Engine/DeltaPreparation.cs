/*
 * Rebuilds each delta entry's target file inside the extracted package folder before installation.
 * For each entry it first looks for a source whose SHA-256 matches the expected source hash,
 * trying the current game file and then a verified clean backup. It then checks the patch file's
 * size and hash and checks free disk space. The file is decoded into a private work folder,
 * checked against the target size and hash, and moved to the target path. If the decoder throws
 * NotSupportedException and a full-file fallback exists, the verified full file is copied instead.
 */
using System.Security.Cryptography;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.IO;
using EVVETEC.Shared.Models;
namespace EVVETEC.Installation.Engine;

public sealed class DeltaPreparation
{
    private readonly IXdeltaDecoder _decoder;
    private readonly Func<string, long> _availableSpace;

    /// <summary>
    /// By default it uses XdeltaDecoder and reads the free space of the drive whose root holds the
    /// full path.
    /// </summary>
    public DeltaPreparation(IXdeltaDecoder? decoder = null, Func<string, long>? availableSpace = null) { _decoder = decoder ?? new XdeltaDecoder(); _availableSpace = availableSpace ?? (path => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace); }

    public async Task PrepareAsync(InstallContext context)
    {
        var ct = context.CancellationToken;
        // The result is discarded; the call only validates, so a bad manifest throws before any
        // file is opened.
        DeltaPackagePlan.PayloadFiles(context.Manifest);
        foreach (var file in context.Manifest.Files.Where(static f => f.Delta is not null))
        {
            ct.ThrowIfCancellationRequested();
            var delta = file.Delta!;
            var source = Combine(context.GameFolderPath, file.RelativePath);
            var deltaPath = Combine(context.ExtractedPackagePath, delta.RelativePath);
            var outputPath = Combine(context.ExtractedPackagePath, file.RelativePath);
            FileStream? retainedSource = null;
            var decodeSourcePath = source;
            try
            {
                if (File.Exists(source))
                {
                    var candidate = OpenRead(source);
                    // The matching stream is kept open until the entry finishes. Its
                    // FileShare.Read stops other handles from writing the source while it is
                    // decoded by path.
                    if (await HashMatchesAsync(candidate, delta.SourceSha256, ct)) retainedSource = candidate;
                    else await candidate.DisposeAsync();
                }
                var normalizedRel = file.RelativePath.Replace('\\', '/');
                // The backup map is looked up by the slash-normalized relative path first, then by
                // the path as written.
                if (retainedSource is null && context.VerifiedCleanBackupSourcePaths is { } verifiedCleanBackup && (verifiedCleanBackup.TryGetValue(normalizedRel, out var cleanBackupFile) || verifiedCleanBackup.TryGetValue(file.RelativePath, out cleanBackupFile)) && !string.IsNullOrWhiteSpace(cleanBackupFile) && File.Exists(cleanBackupFile))
                {
                    var candidate = OpenRead(cleanBackupFile);
                    if (await HashMatchesAsync(candidate, delta.SourceSha256, ct)) { retainedSource = candidate; decodeSourcePath = cleanBackupFile; context.Log.Report("Yerel özgün yedekten temiz kaynak doğrulandı: " + file.RelativePath); }
                    else await candidate.DisposeAsync();
                }
                // Reached when neither the game file nor a backup has the expected source hash.
                if (retainedSource is null) throw new CleanBackupSourceMissingException(file.RelativePath);
                await using var payload = OpenRead(deltaPath);
                if (payload.Length != delta.Size || !await HashMatchesAsync(payload, delta.Sha256, ct)) throw new InvalidDataException("Delta SHA-256 eşleşmedi.");
                // Both volumes need the target size plus 16 MiB, so a 100 MiB file needs 116 MiB.
                // The checked arithmetic turns overflow into an OverflowException.
                var needed = checked(file.Size + 16L * 1024L * 1024L);
                if (_availableSpace(context.ExtractedPackagePath) < needed || _availableSpace(context.GameFolderPath) < needed) throw new IOException("Delta kurulumu için yeterli boş disk alanı yok.");
                if (File.Exists(outputPath) || Directory.Exists(outputPath)) throw new InvalidDataException("Delta çıktı yolu zaten mevcut.");
                // A random folder name keeps concurrent or leftover work apart. The finally
                // deletes it with its contents whether or not decoding succeeds.
                var work = Directory.CreateDirectory(Path.Combine(context.ExtractedPackagePath, $".evvetec-delta-{Guid.NewGuid():N}"));
                try
                {
                    var decodedPath = Path.Combine(work.FullName, "output.tmp");
                    context.Log.Report("Delta hazırlanıyor: " + file.RelativePath);
                    // For example, 50 MiB decoded of a 200 MiB file reports 25. A zero-size target
                    // reports 100 rather than dividing by zero.
                    var progress = new InlineProgress(bytes => context.Progress?.Report(new() { State = InstallState.Installing, Message = $"Delta hazırlanıyor: {file.RelativePath} · %{(file.Size == 0 ? 100 : bytes * 100D / file.Size):F0}", DownloadedBytes = bytes, TotalBytes = file.Size }));
                    // Only NotSupportedException is caught, and only when a full-file fallback
                    // exists; every other failure propagates.
                    try { await _decoder.DecodeAsync(decodeSourcePath, deltaPath, decodedPath, file.Size, ct, progress); }
                    catch (NotSupportedException) when (delta.FullFileRelativePath is not null)
                    {
                        var fullPath = Combine(context.ExtractedPackagePath, delta.FullFileRelativePath);
                        await using var full = OpenRead(fullPath);
                        // The fallback must match the target's size and hash, not the patch's.
                        if (full.Length != file.Size || !await HashMatchesAsync(full, file.Sha256, ct)) throw new InvalidDataException("Tam dosya yedeğinin SHA-256 değeri geçersiz.");
                        await using var target = new FileStream(decodedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                        await full.CopyToAsync(target, ct);
                        context.Log.Report("Doğrulanmış tam dosya kullanılıyor.");
                    }
                    await using (var decoded = OpenRead(decodedPath))
                    {
                        // Both the decoded output and a copied fallback are checked here. The
                        // block closes the handle before the move.
                        if (decoded.Length != file.Size || !await HashMatchesAsync(decoded, file.Sha256, ct)) throw new InvalidDataException("Yeniden oluşturulan hedef SHA-256 eşleşmedi.");
                    }
                    ct.ThrowIfCancellationRequested();
                    outputPath = Combine(context.ExtractedPackagePath, file.RelativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                    // The move does not overwrite, so a file appearing at the target after the
                    // earlier existence check makes the move throw.
                    File.Move(decodedPath, outputPath, false);
                    context.Log.Report("Delta doğrulandı: " + file.RelativePath);
                }
                finally { work.Delete(true); }
            }
            finally { if (retainedSource is not null) await retainedSource.DisposeAsync(); }
        }
    }

    private static FileStream OpenRead(string path) => TransientFileIoRetry.Execute(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));
    /// <summary>
    /// The position is reset before hashing and again afterwards, so callers can reuse the stream
    /// from the start. The hex comparison ignores case.
    /// </summary>
    private static async Task<bool> HashMatchesAsync(FileStream stream, string expected, CancellationToken ct) { stream.Position = 0; var ok = string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)), expected, StringComparison.OrdinalIgnoreCase); stream.Position = 0; return ok; }
    /// <summary>
    /// Throws when ReadOnlyGamePathPolicy cannot resolve the relative path under the root.
    /// </summary>
    internal static string Combine(string root, string relative) { if (!ReadOnlyGamePathPolicy.TryResolve(root, relative, out var path)) throw new InvalidDataException("Delta için güvenli olmayan dosya yolu."); return path; }
    private sealed class InlineProgress(Action<long> report) : IProgress<long> { public void Report(long value) => report(value); }
}
