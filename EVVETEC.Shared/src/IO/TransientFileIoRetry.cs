/*
 * Classifies I/O failures as either a transient lock or a permanent error, and reruns a file
 * operation a few times with a fixed pause when the failure looks transient. Both retry loops call
 * IsTransientIoLock from an exception filter. A non-transient IOException, any other exception
 * type, or a failure on the last allowed attempt therefore reaches the caller unchanged. The
 * overloads for actions without a result wrap the action so it returns a placeholder and reuse the
 * generic loops. The token is checked before every attempt and observed during every pause.
 */
using System.Threading;

namespace EVVETEC.Shared.IO;

/// <summary>
/// Kurulum sırasında oyun süreci veya Güvenli Alan/antivirüs dosyaya geçici olarak erişimi
/// kilitlediğinde kalıcı başarısızlığa dönüştürmek yerine kısa ve iptal edilebilir bir baskı altında yeniden dener.
/// </summary>
public static class TransientFileIoRetry
{
    /// <summary>Ek deneme bütçesi üç deneme ve 250 ms adımlarla toplam bir saniyeyi geçmez.</summary>
    public const int DefaultMaxAttempts = 3;

    public static readonly TimeSpan DefaultStepDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Win32 codes compared against the low 16 bits that TryGetWin32ErrorCode extracts; a match
    /// means waiting will not clear the failure.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorFileExists = 80;
    private const int ErrorDiskFull = 112;
    private const int ErrorAlreadyExists = 183;
    private const int ErrorFilenameExceedsRange = 206;

    public static bool IsTransientIoLock(IOException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Exception subtypes for a missing or invalid path, or a truncated stream, are permanent
        // whatever their HRESULT.
        if (exception is FileNotFoundException or DirectoryNotFoundException or PathTooLongException or
            DriveNotFoundException or EndOfStreamException)
        {
            return false;
        }

        if (TryGetWin32ErrorCode(exception) is { } win32Error and
            (ErrorFileNotFound or ErrorPathNotFound or ErrorHandleDiskFull or
             ErrorFileExists or ErrorDiskFull or ErrorAlreadyExists or
             ErrorFilenameExceedsRange))
        {
            return false;
        }

        if (exception.Message.Contains("bağlantısı olan hedef dosyaya", StringComparison.Ordinal))
        {
            return false;
        }

        // Anything not ruled out above counts as a transient lock and is retried, including an
        // IOException whose HRESULT is not a Win32 one.
        return true;
    }

    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct = default,
        int maxAttempts = DefaultMaxAttempts,
        TimeSpan? stepDelay = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Zero or negative maxAttempts is clamped to one, so the action still runs once without
        // retry. With the defaults, three transient failures in a row give two 250 ms pauses, and
        // the third exception propagates because the filter needs attempt < attempts.
        int attempts = Math.Max(1, maxAttempts);
        TimeSpan delay = stepDelay ?? DefaultStepDelay;

        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return await action(ct).ConfigureAwait(false);
            }
            catch (IOException ex) when (attempt < attempts && IsTransientIoLock(ex))
            {
                // If the token is cancelled during the pause, Task.Delay throws an
                // OperationCanceledException instead of another attempt starting.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }

    public static async Task ExecuteAsync(
        Func<CancellationToken, Task> action,
        CancellationToken ct = default,
        int maxAttempts = DefaultMaxAttempts,
        TimeSpan? stepDelay = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        await ExecuteAsync(async token =>
        {
            await action(token).ConfigureAwait(false);
            return true;
        }, ct, maxAttempts, stepDelay).ConfigureAwait(false);
    }

    public static T Execute<T>(
        Func<T> action,
        CancellationToken ct = default,
        int maxAttempts = DefaultMaxAttempts,
        TimeSpan? stepDelay = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        int attempts = Math.Max(1, maxAttempts);
        TimeSpan delay = stepDelay ?? DefaultStepDelay;

        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return action();
            }
            catch (IOException ex) when (attempt < attempts && IsTransientIoLock(ex))
            {
                WaitSynchronously(delay, ct);
            }
        }
    }

    public static void Execute(
        Action action,
        CancellationToken ct = default,
        int maxAttempts = DefaultMaxAttempts,
        TimeSpan? stepDelay = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        Execute(() =>
        {
            action();
            return true;
        }, ct, maxAttempts, stepDelay);
    }

    private static void WaitSynchronously(TimeSpan delay, CancellationToken ct)
    {
        // A zero or negative delay skips waiting, but cancellation is still honored.
        if (delay <= TimeSpan.Zero) { ct.ThrowIfCancellationRequested(); return; }
        // WaitOne returns true only when the token is signaled within the delay, so a timeout
        // means the full pause elapsed and the loop moves on to the next attempt.
        if (ct.CanBeCanceled && ct.WaitHandle.WaitOne(delay))
        {
            ct.ThrowIfCancellationRequested();
            return;
        }

        // A token that cannot be cancelled skips the wait handle and sleeps the thread for the
        // whole delay.
        if (!ct.CanBeCanceled)
        {
            Thread.Sleep(delay);
        }
    }

    private static int? TryGetWin32ErrorCode(IOException exception)
    {
        // File.Replace/WriteFile başarısızlıkları .NET'e 0x8007xxxx HRESULT'i olarak gelir.
        int hResult = exception.HResult;
        // The mask keeps the high 16 bits, and a match with 0x80070000 means the low 16 bits hold
        // a Win32 code. For example, 0x80070070 yields 0x70 = 112, which is ErrorDiskFull; an
        // HRESULT from another facility yields null.
        return (hResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? hResult & 0xFFFF
            : null;
    }
}
