/*
 * Rebuilds an output file by running an embedded Xdelta3 helper in decode mode against a source
 * and a delta, and streams the helper's standard output into a new file. DecodeAsync writes the
 * helper to a temporary file under a per-call name and checks its SHA-256 against ExecutableSha256
 * before starting it. Input paths of 235 characters or more are first copied into the same
 * temporary folder. The decoded stream may not exceed expectedSize and must match it exactly. A
 * linked 30-minute deadline kills the process tree when it expires or when the caller cancels.
 * ThirdPartyNotices joins the embedded license texts for display.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace EVVETEC.Installation.Engine;

public interface IXdeltaDecoder
{
    Task DecodeAsync(string source, string delta, string output, long expectedSize, CancellationToken ct, IProgress<long>? progress = null);
}

public sealed class XdeltaDecoder : IXdeltaDecoder
{
    public const string Version = "3.2.2";
    /// <summary>
    /// Compared with the output of Convert.ToHexString, which is upper-case, so this constant must
    /// stay upper-case for the ordinal comparison to match.
    /// </summary>
    public const string ExecutableSha256 = "732980D52F9220DC81817CCDD0C295EADCE8A0048A24C2A771A73F791AC824E9";

    /// <summary>
    /// Reads three embedded license resources in a fixed order, puts each one's display name above
    /// its text, and separates entries with a blank line; a missing resource throws rather than
    /// returning partial notices.
    /// </summary>
    public static string ThirdPartyNotices()
    {
        var notices = new List<string>();
        foreach (var resource in new[]
                 {
                     (Name: "Xdelta3 " + Version, Resource: "EVVETEC.Xdelta3.LICENSE"),
                     (Name: "BLAKE3 1.8.5", Resource: "EVVETEC.BLAKE3.LICENSE"),
                     (Name: "XZ/liblzma 5.8.3", Resource: "EVVETEC.XZ.LICENSE")
                 })
        {
            using var stream = typeof(XdeltaDecoder).Assembly.GetManifestResourceStream(resource.Resource)
                ?? throw new InvalidDataException("Bileşen lisansı bulunamadı.");
            using var reader = new StreamReader(stream);
            notices.Add(resource.Name + Environment.NewLine + reader.ReadToEnd());
        }

        return string.Join(Environment.NewLine + Environment.NewLine, notices);
    }

    public async Task DecodeAsync(string source, string delta, string output, long expectedSize, CancellationToken ct, IProgress<long>? progress = null)
    {
        var runtimeDir = Path.Combine(Path.GetTempPath(), "evvetec-xd");
        Directory.CreateDirectory(runtimeDir);
        // A fresh GUID name gives each concurrent call its own copy of the helper, and CreateNew
        // below throws rather than overwrite an existing file.
        var runtime = Path.Combine(runtimeDir, $"xd-{Guid.NewGuid():N}.exe");
        // Set before the copy starts, so the outer finally can delete a partial copy left by a
        // failed or cancelled CopyToAsync.
        string? shortSourceCopy = null;
        string? shortDeltaCopy = null;
        try
        {
            // Inputs whose paths are 235 characters or longer are short-copied
            // beside the verified helper.
            var effectiveSource = source;
            if (source.Length >= 235)
            {
                shortSourceCopy = Path.Combine(runtimeDir, $"s-{Guid.NewGuid():N}.bin");
                await using var original = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, useAsync: true);
                await using var copy = new FileStream(shortSourceCopy, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
                await original.CopyToAsync(copy, 81_920, ct);
                effectiveSource = shortSourceCopy;
            }
            var effectiveDelta = delta;
            if (delta.Length >= 235)
            {
                shortDeltaCopy = Path.Combine(runtimeDir, $"d-{Guid.NewGuid():N}.bin");
                await using var original = new FileStream(delta, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, useAsync: true);
                await using var copy = new FileStream(shortDeltaCopy, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
                await original.CopyToAsync(copy, 81_920, ct);
                effectiveDelta = shortDeltaCopy;
            }
            using (var embedded = typeof(XdeltaDecoder).Assembly.GetManifestResourceStream("EVVETEC.Xdelta3.exe") ?? throw new NotSupportedException("Doğrulanmış Xdelta3 bileşeni bulunamadı."))
            await using (var runtimeOut = new FileStream(runtime, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await embedded.CopyToAsync(runtimeOut, ct);

            // This handle stays open with FileShare.Read until the method returns, so the hashed
            // file cannot be opened for writing or deleted while the helper runs.
            await using var pinned = new FileStream(runtime, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(pinned, ct));
            if (hash != ExecutableSha256) throw new CryptographicException("Xdelta3 bileşeninin SHA-256 değeri geçersiz.");

            var psi = new ProcessStartInfo(runtime)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = runtimeDir
            };
            // Removes any inherited XDELTA variable so it is not passed to the helper's
            // environment.
            psi.Environment.Remove("XDELTA");
            // -d decodes, -s names the source, -c sends the result to standard output, which is
            // read below, and -D and -R turn off external decompression and recompression.
            foreach (var argument in new[] { "-d", "-D", "-R", "-c", "-s", effectiveSource, effectiveDelta })
                psi.ArgumentList.Add(argument);

            // The linked token fires on caller cancellation or after 30 minutes; the registration
            // kills the process tree, and InvalidOperationException is ignored if no live process
            // is left.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(30));
            using var process = Process.Start(psi) ?? throw new IOException("Xdelta3 başlatılamadı.");
            using var cancellation = deadline.Token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
            // Standard error is drained at the same time, so the helper cannot block on a full
            // pipe while standard output is being read.
            var errors = DrainAsync(process.StandardError, deadline.Token);
            try
            {
                // CreateNew makes the call fail if the output file already exists.
                await using var outFile = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
                var buffer = new byte[81_920];
                long total = 0;
                var lastReport = Stopwatch.StartNew();
                int n;
                while ((n = await process.StandardOutput.BaseStream.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    total = checked(total + n);
                    // Aborts as soon as the running total passes the limit; with expectedSize 1000
                    // and a first chunk of 1024 bytes, it throws before anything is written.
                    if (total > expectedSize) throw new InvalidDataException("Delta çıktısı bildirilen boyutu aşıyor.");
                    await outFile.WriteAsync(buffer.AsMemory(0, n), deadline.Token);
                    // Progress is reported at most once every 200 ms; the final total is always
                    // reported after a successful flush.
                    if (lastReport.ElapsedMilliseconds >= 200) { progress?.Report(total); lastReport.Restart(); }
                }
                await process.WaitForExitAsync(deadline.Token);
                await errors;
                // Turns a caller cancellation into OperationCanceledException instead of a size or
                // exit-code failure.
                ct.ThrowIfCancellationRequested();
                if (process.ExitCode != 0 || total != expectedSize) throw new InvalidDataException("Delta yeniden oluşturma tamamlanamadı.");
                await outFile.FlushAsync(ct);
                progress?.Report(total);
            }
            finally
            {
                // On an error the helper may still be running; it is killed and awaited without a
                // token so that the executable is released before the outer finally deletes it.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                try { await errors; } catch (OperationCanceledException) { }
            }
        }
        finally
        {
            if (File.Exists(runtime)) File.Delete(runtime);
            if (shortSourceCopy is not null && File.Exists(shortSourceCopy)) File.Delete(shortSourceCopy);
            if (shortDeltaCopy is not null && File.Exists(shortDeltaCopy)) File.Delete(shortDeltaCopy);
        }
    }

    private static async Task DrainAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[1024];
        while (await reader.ReadAsync(buffer, ct) > 0) { }
    }
}
