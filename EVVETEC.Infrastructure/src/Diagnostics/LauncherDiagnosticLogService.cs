/*
 * Writes sanitized diagnostic events as one-line JSON to daily log files on a background thread,
 * and packs redacted copies of those logs into support zip archives. Write checks IsEnabled,
 * redacts the event and queues the line; the writer thread drains the queue, rotating the file by
 * size and then appending under a lock. Enqueued and written counters let Flush wait, up to a
 * timeout, for the queue to drain, and CreateSupportBundle flushes before reading the files.
 * Redaction masks bearer tokens, secret query parameters and key/value pairs whose key holds a
 * listed fragment; local Windows paths are replaced only when building bundles.
 */
using System.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using EVVETEC.Infrastructure.Security;
namespace EVVETEC.Infrastructure.Diagnostics;

public sealed class LauncherDiagnosticLogService : ILauncherDiagnosticService
{
    private const string FilePrefix = "launcher-detailed";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    /// <summary>
    /// Group 1 keeps the "Bearer " prefix so that only the token itself is replaced.
    /// </summary>
    private static readonly Regex BearerRegex = new(@"(Bearer\s+)[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex QuerySecretRegex = new(@"(?<key>(?:access_token|refresh_token|token|authorization|password|secret|grant_token|content_key|private_key|oauth_secret)=)(?<value>[^&\s]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches plain drive paths; the next pattern handles the JSON-escaped form with doubled
    /// backslashes, which is how paths appear inside serialized log lines.
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(@"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\?)+", RegexOptions.Compiled);
    private static readonly Regex JsonEscapedWindowsPathRegex = new(@"[A-Za-z]:(?:\\\\)(?:[^""\r\n]+)", RegexOptions.Compiled);
    /// <summary>
    /// Used twice: as substrings of field keys in IsSecretKey, and as the key part of key=value or
    /// "key": "value" patterns in RedactText.
    /// </summary>
    private static readonly string[] SecretKeyFragments =
    {
        // Generic credential and authorization material.
        "password", "access_token", "refresh_token", "authorization", "cookie", "session_secret", "sessionsecret",
        // Package-layer protected delivery material. These names are not user identifiers
        // and have no diagnostic value, so any spelling must fail closed to [REDACTED].
        "grant_secret", "grant_token", "grantToken", "capability_secret", "content_key", "contentKey", "aes_key", "aeskey",
        "decryptionkey", "decryption_key", "datakey", "data_key", "wrappedkey", "keymaterial",
        // Signing, OAuth and bearer material for the complete launcher surface.
        "private_key", "oauth_secret", "oauthsecret", "bearer"
    };

    /// <summary>
    /// Unbounded queue; Write produces into it and the writer thread is its only consumer.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>());
    private readonly Thread _writerThread;
    private readonly int _maxFileBytes;
    private readonly int _maxFiles;
    private readonly object _rotationLock = new();
    private volatile bool _adminAuthorized;
    /// <summary>
    /// Both flags are written from other threads and read on every IsEnabled check.
    /// </summary>
    private volatile bool _adminPersistentEnabled;
    private DateTimeOffset? _supportLoggingExpiresAt;
    /// <summary>
    /// Flush compares _enqueued with _written. WriteLine swallows errors, so a line that failed to
    /// write still counts as written and Flush does not wait on it.
    /// </summary>
    private long _enqueued;
    private long _written;
    private bool _disposed;

    public LauncherDiagnosticLogService(string logDirectory, int maxFileBytes = 10 * 1024 * 1024, int maxFiles = 10)
    {
        LogDirectory = logDirectory;
        // Applies floors: at least 1024 bytes per file and at least one rotated file, so maxFiles
        // 0 becomes 1.
        _maxFileBytes = Math.Max(1024, maxFileBytes);
        _maxFiles = Math.Max(1, maxFiles);
        Directory.CreateDirectory(LogDirectory);
        // A background thread does not keep the process alive at exit.
        _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "EVVETEC detailed diagnostic log writer" };
        _writerThread.Start();
    }

    /// <summary>
    /// The support window is compared with the current UTC time on each call, so logging turns
    /// itself off once the expiry passes, without another ApplySettings.
    /// </summary>
    public bool IsEnabled => (_adminAuthorized && _adminPersistentEnabled) || (_supportLoggingExpiresAt is { } expiresAt && expiresAt > DateTimeOffset.UtcNow);
    public string LogDirectory { get; }

    public void SetAdminAuthorized(bool authorized) => _adminAuthorized = authorized;

    public void ApplySettings(bool adminPersistentEnabled, DateTimeOffset? supportLoggingExpiresAt)
    {
        _adminPersistentEnabled = adminPersistentEnabled;
        _supportLoggingExpiresAt = supportLoggingExpiresAt;
    }

    public void Write(LauncherDiagnosticEvent diagnosticEvent)
    {
        // Checking IsEnabled first skips all redaction work when logging is off.
        if (_disposed || !IsEnabled) return;
        // Paths are kept in the live log; they are stripped only when a bundle is built.
        var payload = SanitizeEvent(diagnosticEvent, sanitizePaths: false);
        var line = JsonSerializer.Serialize(payload, JsonOptions);
        // Add throws once CompleteAdding has run, so lines that arrive after Dispose has started
        // are dropped here.
        if (_queue.IsAddingCompleted) return;
        _queue.Add(line);
        Interlocked.Increment(ref _enqueued);
    }

    public void Flush(TimeSpan? timeout = null)
    {
        // Defaults to 3 seconds and polls every 10 ms; on timeout it returns quietly, possibly
        // with lines still queued.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? TimeSpan.FromSeconds(3));
        while (Volatile.Read(ref _written) < Volatile.Read(ref _enqueued) && DateTimeOffset.UtcNow < deadline)
            Thread.Sleep(10);
    }

    public string CreateSupportBundle(string launcherVersion, string? targetDirectory = null)
    {
        Flush();
        var directory = targetDirectory ?? Path.Combine(LogDirectory, "SupportBundles");
        Directory.CreateDirectory(directory);
        var output = Path.Combine(directory, $"evvetec-support-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.zip");
        using var archive = ZipFile.Open(output, ZipArchiveMode.Create);
        var summary = new StringBuilder()
            .AppendLine("EVVETEC Launcher destek günlüğü")
            .AppendLine($"Oluşturma zamanı: {DateTimeOffset.Now:O}")
            .AppendLine($"Launcher sürümü: {RedactText(launcherVersion, sanitizePaths: true)}")
            .AppendLine("Not: Token, anahtar, cookie ve gereksiz yerel yol bilgileri temizlenmiştir.")
            .ToString();
        AddTextEntry(archive, "summary.txt", summary);
        // The *.log* pattern also picks up rotated .log.N files; the newest are taken first, up to
        // _maxFiles of them.
        foreach (var file in Directory.EnumerateFiles(LogDirectory, "*.log*", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc).Take(_maxFiles))
        {
            var name = Path.GetFileName(file);
            // Log content is redacted again with path sanitizing on, so the bundle hides local
            // paths that the live log keeps.
            var content = RedactText(File.ReadAllText(file, Encoding.UTF8), sanitizePaths: true);
            AddTextEntry(archive, "logs/" + name, content);
        }
        return output;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _queue.CompleteAdding();
        // Gives the writer 3 seconds to drain the queue; after that it is interrupted and any
        // queued lines are dropped.
        if (!_writerThread.Join(TimeSpan.FromSeconds(3))) _writerThread.Interrupt();
    }

    /// <summary>
    /// GetConsumingEnumerable ends once adding is complete and the queue is empty. Any exception
    /// ends the loop silently, after which nothing drains the queue and Flush runs until its
    /// timeout.
    /// </summary>
    private void WriterLoop()
    {
        try
        {
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                WriteLine(line);
                Interlocked.Increment(ref _written);
            }
        }
        catch (ThreadInterruptedException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rotation and append happen under one lock, and errors are swallowed so that a disk problem
    /// never escapes onto the writer thread.
    /// </summary>
    private void WriteLine(string line)
    {
        try
        {
            lock (_rotationLock)
            {
                var path = CurrentLogPath();
                // The incoming size is the UTF-8 byte count of the line plus the newline, whose
                // characters are single-byte in UTF-8.
                RotateIfNeeded(path, Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length);
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The date comes from local time, so a new file starts each local day, and rotation numbering
    /// applies per day file.
    /// </summary>
    private string CurrentLogPath() => Path.Combine(LogDirectory, $"{FilePrefix}-{DateTimeOffset.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Shifts backups from the top down. With _maxFiles 3: .3 is deleted, .2 becomes .3, .1 becomes
    /// .2, and the current file becomes .1. This keeps up to _maxFiles backups plus the current
    /// file.
    /// </summary>
    private void RotateIfNeeded(string path, int incomingBytes)
    {
        if (!File.Exists(path)) return;
        // Rotates only when the append would exceed the limit; a single line larger than the limit
        // is still written, to a fresh file.
        if (new FileInfo(path).Length + incomingBytes <= _maxFileBytes) return;
        for (var index = _maxFiles - 1; index >= 1; index--)
        {
            var source = $"{path}.{index}";
            var target = $"{path}.{index + 1}";
            if (File.Exists(target)) File.Delete(target);
            if (File.Exists(source)) File.Move(source, target);
        }
        File.Move(path, path + ".1", overwrite: true);
    }

    private static LauncherDiagnosticEvent SanitizeEvent(LauncherDiagnosticEvent diagnosticEvent, bool sanitizePaths)
    {
        // Keys are case-insensitive here, so keys that differ only in case collapse into one entry
        // and the last value wins.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in diagnosticEvent.Fields)
            fields[key] = IsSecretKey(key) ? "[REDACTED]" : RedactText(value, sanitizePaths);

        return new LauncherDiagnosticEvent
        {
            Timestamp = diagnosticEvent.Timestamp,
            Level = RedactText(diagnosticEvent.Level, sanitizePaths),
            OperationId = RedactText(diagnosticEvent.OperationId, sanitizePaths),
            CorrelationId = RedactText(diagnosticEvent.CorrelationId, sanitizePaths),
            ThreadId = diagnosticEvent.ThreadId,
            UiThread = diagnosticEvent.UiThread,
            Component = RedactText(diagnosticEvent.Component, sanitizePaths),
            Action = RedactText(diagnosticEvent.Action, sanitizePaths),
            Stage = RedactText(diagnosticEvent.Stage, sanitizePaths),
            ElapsedMs = diagnosticEvent.ElapsedMs,
            Result = RedactText(diagnosticEvent.Result, sanitizePaths),
            Fields = fields
        };
    }

    /// <summary>
    /// Null or empty input returns an empty string. Redaction runs in order: the shared download
    /// redaction, bearer tokens, query secrets, fragment patterns, then paths if requested.
    /// </summary>
    public static string RedactText(string? value, bool sanitizePaths = false)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var source = EVVETEC.Infrastructure.Security.SensitiveDownloadRedaction.Apply(value);
        var redacted = BearerRegex.Replace(source, "$1[REDACTED]");
        redacted = QuerySecretRegex.Replace(redacted, "${key}[REDACTED]");
        foreach (var fragment in SecretKeyFragments)
        {
            redacted = Regex.Replace(
                redacted,
                "(\"?" + Regex.Escape(fragment) + "\"?\\s*[=:]\\s*\"?)([^\"\\s&,;}]+)",
                "$1[REDACTED]",
                RegexOptions.IgnoreCase);
        }
        if (sanitizePaths)
        {
            redacted = WindowsPathRegex.Replace(redacted, "[LOCAL_PATH]");
            redacted = JsonEscapedWindowsPathRegex.Replace(redacted, "[LOCAL_PATH]");
        }
        return redacted;
    }

    private static bool IsSecretKey(string key)
    {
        // Folds '-' and '.' into '_' and lowercases, so "Access-Token" and "access.token" both
        // match "access_token". Keys and fragments are compared lower-case with underscores removed,
        // so camel-case keys such as "grantToken" match "grant_token" too.
        var normalized = key.Replace("-", "_", StringComparison.Ordinal).Replace(".", "_", StringComparison.Ordinal).ToLowerInvariant();
        // For example, "X-Grant-Token" becomes "x_grant_token" and then "xgranttoken", which
        // contains the compacted fragment "granttoken". Any fragment appearing as a substring
        // counts, so a key such as "bearer_type" is also treated as secret.
        var compact = normalized.Replace("_", "", StringComparison.Ordinal);
        return SecretKeyFragments.Any(fragment =>
            compact.Contains(fragment.Replace("_", "", StringComparison.Ordinal).ToLowerInvariant(), StringComparison.Ordinal));
    }

    private static void AddTextEntry(ZipArchive archive, string name, string content)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Entries are written as UTF-8 without a byte-order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }
}
