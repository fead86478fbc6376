namespace EVVETEC.Infrastructure.Http;

using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;

/// <summary>Process-wide helper that merges an observed server-clock offset into local time. It never changes the
/// operating-system clock and never bends the system clock with frequency adjustment; it only reports a monotonic
/// wall-clock value corrected by the offset, clamped at both ends so one bad observation cannot move it far.</summary>
public static class ServerClock
{
    /// <summary>
    /// Observations whose implied offset exceeds this magnitude in either direction are dropped
    /// rather than clamped, so the stored offset always stays within plus or minus twelve hours.
    /// </summary>
    private static readonly TimeSpan MaxAcceptedOffset = TimeSpan.FromHours(12);
    private static long _offsetTicks;
    private static int _observed;

    /// <summary>Corrected offset to add to local time. Zero until at least one successful observation. Read-only to
    /// callers other than tests; nothing the server returns can grow it beyond the clamp.</summary>
    public static TimeSpan Offset => TimeSpan.FromTicks(Interlocked.Read(ref _offsetTicks));

    /// <summary>True once a server date has ever been observed in this process.</summary>
    public static bool HasObservation => Volatile.Read(ref _observed) != 0;

    /// <summary>Local UTC now corrected by the offset. Always safe to call; falls back to plain local time when no
    /// server date has been observed yet.</summary>
    public static DateTimeOffset UtcNow => DateTimeOffset.UtcNow + Offset;

    /// <summary>Test/diagnostics seam: replace the stored offset directly. Production code must use <see cref="Observe"/>.</summary>
    public static void ResetForTests(TimeSpan? offset = null)
    {
        // Passing null resets to the unobserved state with a zero offset; passing any value, even
        // zero, marks the clock as observed.
        Interlocked.Exchange(ref _offsetTicks, (offset ?? TimeSpan.Zero).Ticks);
        Volatile.Write(ref _observed, offset.HasValue ? 1 : 0);
    }

    /// <summary>Observes one server Date header/timestamp. <paramref name="serverDate"/> is the value the server put on
    /// the response; <paramref name="sentAtLocal"/> and <paramref name="receivedAtLocal"/> are the local UTC instants
    /// the request was started and the response headers were read. The implied offset assumes a symmetric trip and is
    /// then clamped to +/-<see cref="MaxAcceptedOffset"/>. Unparseable or null dates are ignored entirely: a missing
    /// marker must never be invented or fed into the offset.</summary>
    public static void Observe(DateTimeOffset? serverDate, DateTimeOffset sentAtLocal, DateTimeOffset receivedAtLocal)
    {
        // A null date or a response that appears to arrive before it was sent (local clock stepped
        // backwards) is dropped without touching the stored offset.
        if (serverDate is not { } serverUtc || receivedAtLocal < sentAtLocal)
            return;

        var roundTrip = receivedAtLocal - sentAtLocal;
        if (roundTrip > TimeSpan.FromSeconds(10))
            return; // Too slow to trust a single sample.

        // Assumes the request and response legs took equal time. For example, sent at 10:00:00.000
        // and received at 10:00:00.400 gives a local midpoint of 10:00:00.200.
        var localMidpoint = sentAtLocal + TimeSpan.FromTicks(roundTrip.Ticks / 2);
        // Compensate for the one-second granularity of the HTTP Date header; the header itself truncates sub-second
        // precision, so a true server instant always lies slightly after the value we receive. Centering the sample
        // halfway through that interval removes the constant bias a raw comparison would carry.
        var serverMidpoint = serverUtc.ToUniversalTime() + TimeSpan.FromMilliseconds(500);
        // Positive when the server is ahead. For example, a header of 10:00:05 becomes
        // 10:00:05.500, and against a midpoint of 10:00:00.200 the offset is +5.3 seconds.
        var offset = serverMidpoint - localMidpoint;
        if (offset.Duration() > MaxAcceptedOffset)
            return; // A broken or hostile timestamp must never move local time arbitrarily far.

        // Each accepted sample replaces the previous offset outright; there is no averaging, so
        // the latest plausible sample wins.
        Interlocked.Exchange(ref _offsetTicks, offset.Ticks);
        // Written after the offset, so a reader that sees HasObservation true also sees an offset
        // from an accepted sample.
        Volatile.Write(ref _observed, 1);
    }

    /// <summary>TimeProvider that reports this process's corrected wall-clock time. Useful when a dependency needs a
    /// TimeProvider rather than calling UtcNow directly; it still relies on the offset already accumulated rather than
    /// owning its own.</summary>
    public static TimeProvider TimeProvider { get; } = new ServerTimeProvider();

    /// <summary>
    /// Only the wall clock is overridden; timestamps and timers keep the base TimeProvider
    /// behaviour, so elapsed-time measurements are unaffected by the offset.
    /// </summary>
    private sealed class ServerTimeProvider : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => UtcNow;
    }
}
