using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// Runs one verified analysis worker as a child process: the request goes in on stdin, at most
/// maximumOutputBytes of stdout come back, and the run is stopped at a fixed deadline.
/// The isolation is what .NET offers: no shell, a cleared environment, a private empty working
/// directory, below-normal priority, the module file held open against replacement and checked
/// against its signed size and hash right before the start, the approval re-checked last, and the
/// read-only input handles made inheritable only while the worker is being created. A job object,
/// a restricted or low-integrity token, an AppContainer and an explicit inherited-handle list need
/// Win32 process creation that .NET 10 does not expose, so none of them is applied.
/// </summary>
internal sealed class WindowsAnalyzerSandbox(string? workingDirectory, int maximumOutputBytes, bool killProcessTree)
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);
    private const uint HandleFlagInherit = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetHandleInformation(SafeHandle handle, uint mask, uint flags);

    public async Task<SandboxRunResult> RunAsync(string executablePath, string arguments, byte[] input, CancellationToken ct,
        AnalyzerModuleManifest manifest, Func<CancellationToken, Task<bool>> reauthorize, List<SafeFileHandle> inheritedHandles)
    {
        // The worker is a Windows executable that reads Windows handle values.
        if (!OperatingSystem.IsWindows()) return new(false, "SANDBOX_PLATFORM_UNSUPPORTED", Stage: "Platform");
        // Read sharing only, held until the worker has exited, so the checked file can be neither
        // rewritten nor replaced before or while it runs.
        await using var image = new FileStream(executablePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        if (image.Length != manifest.PayloadBytes
            || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(image, ct).ConfigureAwait(false)), manifest.PayloadSha256, StringComparison.OrdinalIgnoreCase))
            return new(false, "MODULE_HASH_MISMATCH", Stage: "Verify");
        if (!await reauthorize(ct).ConfigureAwait(false)) return new(false, "MODULE_REAUTHORIZATION_FAILED", Stage: "Verify");

        var directory = workingDirectory ?? Path.Combine(Path.GetTempPath(), "evvetec-analyzer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var start = new ProcessStartInfo(executablePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = directory
            };
            start.Environment.Clear();
            foreach (var name in new[] { "SystemRoot", "windir" })
                if (Environment.GetEnvironmentVariable(name) is { } value) start.Environment[name] = value;

            Process? process;
            try
            {
                foreach (var handle in inheritedHandles)
                    if (!SetHandleInformation(handle, HandleFlagInherit, HandleFlagInherit))
                        return new(false, "SANDBOX_HANDLE_FAILED", NativeError: Marshal.GetLastPInvokeError(), Stage: "Handles");
                process = Process.Start(start);
            }
            catch (Win32Exception ex)
            {
                return new(false, "SANDBOX_START_FAILED", NativeError: ex.NativeErrorCode, Stage: "Start");
            }
            finally
            {
                // Other children started later by this process must not inherit the inputs.
                foreach (var handle in inheritedHandles)
                    if (!handle.IsClosed) SetHandleInformation(handle, HandleFlagInherit, 0);
            }
            if (process is null) return new(false, "SANDBOX_START_FAILED", Stage: "Start");

            using (process)
            {
                try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                deadline.CancelAfter(Deadline);
                try
                {
                    // Both output pipes are read before stdin is written, so a worker that writes
                    // early can never block on a full pipe.
                    var errors = process.StandardError.BaseStream.CopyToAsync(Stream.Null, deadline.Token);
                    var output = ReadLimitedAsync(process.StandardOutput.BaseStream, deadline.Token);
                    await process.StandardInput.BaseStream.WriteAsync(input, deadline.Token).ConfigureAwait(false);
                    process.StandardInput.Close();
                    var bytes = await output.ConfigureAwait(false);
                    if (bytes is null)
                    {
                        Stop(process);
                        return new(false, "SANDBOX_OUTPUT_LIMIT", Stage: "Output");
                    }
                    await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
                    await errors.ConfigureAwait(false);
                    return process.ExitCode == 0
                        ? new(true, "SANDBOX_COMPLETED", bytes, ExitCode: 0)
                        : new(false, "SANDBOX_EXIT_FAILED", Stage: "Exit", ExitCode: process.ExitCode);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    Stop(process);
                    return new(false, "SANDBOX_TIMEOUT", Stage: "Run");
                }
                catch (OperationCanceledException)
                {
                    Stop(process);
                    throw;
                }
                catch (IOException)
                {
                    // The worker closed its pipes early, for example by exiting before reading.
                    Stop(process);
                    return new(false, "SANDBOX_PIPE_FAILED", Stage: "Run");
                }
            }
        }
        finally
        {
            if (workingDirectory is null)
            {
                try { Directory.Delete(directory, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Returns null as soon as the output passes the limit; the caller then stops the worker.
    /// </summary>
    private async Task<byte[]?> ReadLimitedAsync(Stream stream, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maximumOutputBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private void Stop(Process process)
    {
        try { process.Kill(killProcessTree); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }
}
