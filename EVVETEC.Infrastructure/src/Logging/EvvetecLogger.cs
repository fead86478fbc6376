
/*
 * Each message has sensitive key/value pairs redacted, then joins an in-memory list of the last
 * 500 entries and is raised through EntryLogged. When persisting, it is also appended to a daily
 * file by a chain of background continuations. Writes run in call order per instance through
 * _writeTail, and one at a time across instances through FileGate. FlushAsync hands back that tail
 * so callers can await queued writes. Past 512 queued writes, entries are only counted as dropped;
 * files over 4 MiB are rotated, and once per UTC day old or excess log files are pruned.
 */
namespace EVVETEC.Infrastructure.Logging;

public sealed class EvvetecLogger
{
    /// <summary>
    /// Static, so appends, rotation and pruning from every instance in the process run one at a
    /// time.
    /// </summary>
    private static readonly object FileGate = new();

    private static readonly string[] RedactedPatterns = [
        "password", "token", "authorization", "bearer", "secret",
        "access_token", "refresh_token", "signed_url",
        "grantToken", "grant_token", "contentKey", "content_key",
        "payload_key", "cookie", "decryptionKey", "decryption_key",
        "dataKey", "data_key", "wrappedKey", "keyMaterial"
    ];

    /// <summary>
    /// Each pattern gets two rules: one allowing quotes around key and value, as in "token": "abc",
    /// and one for bare key=value text; a final rule covers Bearer credentials. Group 1 keeps the
    /// key and separator, group 2 is the value, e.g. token=abc&amp;x=1 becomes
    /// token=[REDACTED]&amp;x=1.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex[] Redactors = RedactedPatterns
        .SelectMany(pattern => new[]
        {
            new System.Text.RegularExpressions.Regex($"(\"?{System.Text.RegularExpressions.Regex.Escape(pattern)}\"?\\s*[=:]\\s*\"?)([^\"\\s&,;}}]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking),
            new System.Text.RegularExpressions.Regex($"({System.Text.RegularExpressions.Regex.Escape(pattern)}\\s*[=:]\\s*)([^\\s&,;\"']+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking)
        })
        .Append(new System.Text.RegularExpressions.Regex(@"(Bearer\s+)(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking))
        .ToArray();

    private readonly string _logDirectory;
    private readonly string _component;
    private readonly bool _persistToDisk;
    private readonly List<LogEntry> _recentEntries = [];
    private readonly object _lock = new();
    /// <summary>
    /// Last continuation in the write chain; each new write is chained onto it.
    /// </summary>
    private Task _writeTail = Task.CompletedTask;
    /// <summary>
    /// Guarded by _lock; counts writes queued but not yet finished.
    /// </summary>
    private int _pendingWrites;
    private long _droppedWrites;
    /// <summary>
    /// UTC date of the last retention pass; the default value makes the first write run one.
    /// </summary>
    private DateTime _lastRetention;

    public long DroppedWrites => Interlocked.Read(ref _droppedWrites);

    public Task FlushAsync()
    {
        // Writes queued after this call are not covered by the returned task.
        lock (_lock) return _writeTail;
    }

    public event EventHandler<LogEntry>? EntryLogged;

    public EvvetecLogger(string logDirectory, string component, bool persistToDisk = true)
    {
        _logDirectory = logDirectory;
        _component = component;
        _persistToDisk = persistToDisk;
        if (_persistToDisk)
        {
            Directory.CreateDirectory(logDirectory);
        }
    }

    public IReadOnlyList<LogEntry> RecentEntries
    {
        get
        {
            lock (_lock)
            {
                // A copy, so callers can enumerate while logging goes on.
                return _recentEntries.ToArray();
            }
        }
    }

    public void Debug(string message) => Log(LogSeverity.Debug, message);
    public void Info(string message) => Log(LogSeverity.Info, message);
    public void Warning(string message) => Log(LogSeverity.Warning, message);
    public void Error(string message) => Log(LogSeverity.Error, message);
    /// <summary>
    /// Only the exception type and message are kept, not the stack trace.
    /// </summary>
    public void Error(string message, Exception ex) =>
        Log(LogSeverity.Error, $"{message}: {ex.GetType().Name}: {ex.Message}");

    private void Log(LogSeverity severity, string message)
    {
        // Redaction comes first, so the list, the event and the file only ever see redacted text.
        var safeMessage = Redact(message);
        var entry = new LogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Severity = severity,
            Component = _component,
            Message = safeMessage
        };

        lock (_lock)
        {
            _recentEntries.Add(entry);
            if (_recentEntries.Count > 500)
            {
                _recentEntries.RemoveAt(0);
            }

            if (_persistToDisk)
            {
                // At 512 pending writes the entry stays in memory and is still raised, but is not
                // written to disk.
                if (_pendingWrites >= 512)
                {
                    Interlocked.Increment(ref _droppedWrites);
                }
                else
                {
                    _pendingWrites++;
                    // With TaskContinuationOptions.None the next write runs even if the previous
                    // task faulted; TaskScheduler.Default keeps it off any caller scheduler.
                    _writeTail = _writeTail.ContinueWith(
                        _ =>
                        {
                            try
                            {
                                lock (FileGate)
                                {
                                    WriteToFile(entry);
                                }
                            }
                            finally
                            {
                                // Decremented under the same lock as the increment, so the cap
                                // check stays consistent.
                                lock (_lock)
                                {
                                    _pendingWrites--;
                                }
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default);
                }
            }
        }

        // Raised outside the lock on the caller's thread, possibly before the file write
        // completes.
        EntryLogged?.Invoke(this, entry);
    }

    private void WriteToFile(LogEntry entry)
    {
        try
        {
            // The date comes from the entry's local timestamp, so entries after midnight go to a
            // new file.
            var datedFileName = $"{entry.Timestamp:yyyy-MM-dd}.log";
            var filePath = Path.Combine(_logDirectory, datedFileName);
            var line = $"[{entry.Timestamp:HH:mm:ss.fff}] [{entry.Severity,-7}] [{entry.Component}] {entry.Message}{Environment.NewLine}";

            // Over 4 MiB the current file is renamed with time and a GUID, so this append starts a
            // fresh file under the dated name.
            if (File.Exists(filePath) && new FileInfo(filePath).Length > 4L * 1024 * 1024)
            {
                var rotated = Path.Combine(_logDirectory, $"{entry.Timestamp:yyyy-MM-dd-HHmmss}-{Guid.NewGuid():N}.log");
                File.Move(filePath, rotated);
            }

            File.AppendAllText(filePath, line, System.Text.Encoding.UTF8);
            if (_lastRetention != DateTime.UtcNow.Date)
            {
                _lastRetention = DateTime.UtcNow.Date;
                // Newest first, so the running total pushes the oldest files over the size limit.
                var files = new DirectoryInfo(_logDirectory).GetFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc);
                long total = 0;
                foreach (var file in files)
                {
                    total += file.Length;
                    // Reparse points still count toward the total but are never deleted.
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // E.g. files of 40, 20 and 10 MiB give totals 40, 60 and 70, so the oldest is
                    // deleted.
                    if (file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14) || total > 64L * 1024 * 1024) file.Delete();
                }
            }
        }
        catch (Exception writeFailure)
        {
            // Failures are swallowed so the write chain keeps running; that entry is lost.
            _ = writeFailure;
        }
    }

    internal static string Redact(string message)
    {
        // SensitiveDownloadRedaction runs first, then the local rules in array order.
        var redacted = EVVETEC.Infrastructure.Security.SensitiveDownloadRedaction.Apply(message);
        foreach (var redactor in Redactors)
        {
            // E.g. "password": "abc" becomes "password": "[REDACTED]", because group 1 keeps the
            // opening quote.
            redacted = redactor.Replace(redacted, match => $"{match.Groups[1].Value}[REDACTED]");
        }

        return redacted;
    }

    public static string FormatForUserDisplay(LogEntry entry)
    {
        // Shows only the time to the second and the message, without severity or component.
        return $"[{entry.Timestamp:HH:mm:ss}] {entry.Message}";
    }

    /// <summary>
    /// Returns up to <paramref name="maxLines"/> most recent entries as text
    /// lines. Each line is truncated to a fixed length and user-specific paths
    /// are masked via <see cref="EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.MaskUserPaths"/>.
    /// </summary>
    public List<string> GetMaskedTailLines(int maxLines = 25)
    {
        if (maxLines <= 0) return [];

        LogEntry[] snapshot;
        lock (_lock)
        {
            // Takes the last count entries, so the newest ones are returned in order.
            var count = Math.Min(maxLines, _recentEntries.Count);
            if (count == 0) return [];
            snapshot = _recentEntries
                .GetRange(_recentEntries.Count - count, count)
                .ToArray();
        }

        var result = new List<string>(snapshot.Length);
        foreach (var entry in snapshot)
        {
            var safe = EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.MaskUserPaths(entry.Message);
            // Line breaks are flattened so each entry stays on one output line.
            safe = safe.Replace("\r", " ").Replace("\n", " ").Trim();
            // E.g. a 300-character message keeps its first 237 characters plus "...", 240 in
            // total.
            if (safe.Length > 240) safe = safe[..237] + "...";
            result.Add($"[{entry.Timestamp:HH:mm:ss.fff}] [{entry.Severity}] {safe}");
        }
        return result;
    }
}
