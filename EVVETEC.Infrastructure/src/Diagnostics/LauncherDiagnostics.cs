/*
 * Builds structured diagnostic events for launcher work and hands each one to a single replaceable
 * sink. The default sink is disabled and drops everything. BeginOperation pushes a context onto an
 * AsyncLocal chain and emits START. The returned operation emits END or FAIL with the elapsed
 * time, and on Dispose it restores the parent context, so operations must be disposed in nesting
 * order. The Measure helpers wrap a delegate in START, SUCCESS and FAIL events under whatever
 * context is current. RedactText and MaskUserPaths scrub tokens, key-value secrets and local paths
 * from text.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using EVVETEC.Infrastructure.Http;

namespace EVVETEC.Infrastructure.Diagnostics;

/// <summary>
/// One event as passed to the sink; Emit sets every property except ElapsedMs, so the initializer
/// defaults apply only when an event is built elsewhere.
/// </summary>
public sealed class LauncherDiagnosticEvent
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public string Level { get; init; } = "INFO";
    public string OperationId { get; init; } = string.Empty;
    public string CorrelationId { get; init; } = string.Empty;
    /// <summary>
    /// The default captures the thread that constructs the event, not the thread it describes.
    /// </summary>
    public int ThreadId { get; init; } = Environment.CurrentManagedThreadId;
    public bool UiThread { get; init; }
    public string Component { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    public string Result { get; init; } = "INFO";
    public long? ElapsedMs { get; init; }
    /// <summary>
    /// Keys are case-insensitive, so "Id" and "id" are one entry.
    /// </summary>
    public Dictionary<string, string> Fields { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class LauncherDiagnostics
{
    private static readonly ILauncherDiagnosticSink NullSink = new NullLauncherDiagnosticSink();
    /// <summary>
    /// Each async flow sees its own current context; a value set inside an awaited async method
    /// does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<LauncherDiagnosticContext?> CurrentContext = new();
    /// <summary>
    /// Group 1 keeps "Bearer " and only the token characters after it are replaced.
    /// </summary>
    private static readonly Regex BearerRedactionRegex = new(
        "(Bearer\\s+)[A-Za-z0-9._~+/=-]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Keeps the key and its "=" and replaces the value up to the next "&amp;" or whitespace, e.g.
    /// "?access_token=abc&amp;x=1" becomes "?access_token=[REDACTED]&amp;x=1".
    /// </summary>
    private static readonly Regex QuerySecretRedactionRegex = new(
        "(?<key>(?:access_token|refresh_token|token|authorization|password|secret|grant_token|content_key|private_key|oauth_secret)=)(?<value>[^&\\s]+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WindowsPathRedactionRegex = new(
        "[A-Za-z]:\\\\(?:[^\\\\/:*?\"<>|\\r\\n]+\\\\?)+",
        RegexOptions.Compiled);
    /// <summary>
    /// Handles JSON-escaped paths such as "C:\\src", which the previous pattern skips because a
    /// backslash cannot start a segment; the match runs to the next quote or newline.
    /// </summary>
    private static readonly Regex JsonEscapedWindowsPathRedactionRegex = new(
        "[A-Za-z]:(?:\\\\\\\\)(?:[^\"\\r\\n]+)",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches only the drive, the Users folder and the account segment, with doubled, single or
    /// forward separators, so the rest of the path survives masking.
    /// </summary>
    private static readonly Regex WindowsUserProfileMaskRegex = new(
        "[A-Za-z]:(?:\\\\\\\\|\\\\|/)[Uu]sers(?:\\\\\\\\|\\\\|/)[^\\\\/:*?\"<>|\\r\\n]+",
        RegexOptions.Compiled);
    private static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each entry becomes a case-insensitive key pattern in RedactText. There is no word boundary,
    /// so a key such as "my_password" matches too.
    /// </summary>
    private static readonly string[] SecretKeyRedactionFragments =
    [
        "password",
        "access_token",
        "refresh_token",
        "authorization",
        "cookie",
        "session_secret",
        "sessionsecret",
        "grant_secret",
        "grant_token",
        "grantToken",
        "capability_secret",
        "content_key",
        "contentKey",
        "aes_key",
        "aeskey",
        "decryptionKey",
        "decryption_key",
        "dataKey",
        "data_key",
        "wrappedKey",
        "keyMaterial",
        "private_key",
        "oauth_secret",
        "oauthsecret",
        "bearer"
    ];
    private static ILauncherDiagnosticSink _sink = NullSink;
    /// <summary>
    /// Zero means no UI thread is registered, and every event then reports UiThread as false.
    /// </summary>
    private static int _uiThreadId;

    public static bool IsEnabled => _sink.IsEnabled;
    public static string? CurrentOperationId => CurrentContext.Value?.OperationId;
    public static string? CurrentCorrelationId => CurrentContext.Value?.CorrelationId;

    /// <summary>
    /// Passing null restores the disabled sink.
    /// </summary>
    public static void SetSink(ILauncherDiagnosticSink sink)
    {
        _sink = sink ?? NullSink;
    }

    public static void SetUiThread(int managedThreadId)
    {
        _uiThreadId = managedThreadId;
    }

    /// <summary>
    /// The context is pushed even when the sink is disabled, so Dispose always has a parent to
    /// restore. A nested operation gets a new operation id but inherits its parent's correlation
    /// id, so all events under one outer operation share it. The context is set before Emit, so the
    /// START event already carries the new ids.
    /// </summary>
    public static LauncherDiagnosticOperation BeginOperation(
        string component,
        string action,
        params (string Key, object? Value)[] fields)
    {
        var parent = CurrentContext.Value;
        // The "N" format gives 32 hex digits with no hyphens; the first 16 are kept.
        var operationId = "op-" + Guid.NewGuid().ToString("N")[..16];
        var correlationId = parent?.CorrelationId ?? "corr-" + Guid.NewGuid().ToString("N")[..16];
        var context = new LauncherDiagnosticContext(operationId, correlationId, parent);
        CurrentContext.Value = context;
        Emit(component, action, "START", "START", fields);
        return new LauncherDiagnosticOperation(component, action, context, Stopwatch.StartNew());
    }

    /// <summary>
    /// Returns at once when the sink is disabled, so field values are never converted. Level is
    /// mapped by exact, case-sensitive match: "FAIL" or "ERROR" give ERROR, "WARN" or "WARNING"
    /// give WARNING, and anything else, such as "SUCCESS" or "fail", gives INFO. Field values are
    /// stored as their ToString output without redaction.
    /// </summary>
    public static void Emit(
        string component,
        string action,
        string stage,
        string result = "INFO",
        params (string Key, object? Value)[] fields)
    {
        if (!_sink.IsEnabled)
            return;

        var context = CurrentContext.Value;
        // Reads the sink into a local so that one instance receives Write even if SetSink runs
        // while the event is built.
        var sink = _sink;
        var diagnosticEvent = new LauncherDiagnosticEvent
        {
            Timestamp = DateTimeOffset.Now,
            Level = result is "FAIL" or "ERROR" ? "ERROR" : result is "WARN" or "WARNING" ? "WARNING" : "INFO",
            OperationId = context?.OperationId ?? string.Empty,
            CorrelationId = context?.CorrelationId ?? string.Empty,
            ThreadId = Environment.CurrentManagedThreadId,
            UiThread = _uiThreadId != 0 && Environment.CurrentManagedThreadId == _uiThreadId,
            Component = component,
            Action = action,
            Stage = stage,
            Result = result,
            Fields = ToDictionary(fields)
        };
        sink.Write(diagnosticEvent);
    }

    /// <summary>
    /// Adds the exception's type, its redacted message and its path-sanitized stack to the caller's
    /// fields and emits with result FAIL, which maps to level ERROR. A stack trace is null for an
    /// exception that was never thrown, and it then becomes an empty string. These keys come last,
    /// so they override caller fields with the same names.
    /// </summary>
    public static void EmitException(
        string component,
        string action,
        string stage,
        Exception exception,
        params (string Key, object? Value)[] fields)
    {
        var extended = fields.ToList();
        extended.Add(("exceptionType", exception.GetType().FullName));
        extended.Add(("exceptionMessage", RedactText(exception.Message, true)));
        extended.Add(("safeStack", RedactText(exception.StackTrace, true)));
        Emit(component, action, stage, "FAIL", extended.ToArray());
    }

    /// <summary>
    /// Creates no new context, so the events carry the enclosing operation's ids. With stage
    /// "load", the stages are "load.START", then "load.SUCCESS" or "load.FAIL". Only the closing
    /// event gets elapsedMs. A plain throw rethrows the original exception with its stack intact.
    /// </summary>
    public static T Measure<T>(
        string component,
        string action,
        string stage,
        Func<T> work,
        params (string Key, object? Value)[] fields)
    {
        if (!_sink.IsEnabled)
            return work();

        var stopwatch = Stopwatch.StartNew();
        Emit(component, action, stage + ".START", "START", fields);
        try
        {
            var result = work();
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            Emit(component, action, stage + ".SUCCESS", "SUCCESS", extended.ToArray());
            return result;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            EmitException(component, action, stage + ".FAIL", exception, extended.ToArray());
            throw;
        }
    }

    /// <summary>
    /// Because of ConfigureAwait(false), the closing event may be emitted on a pool thread and
    /// report UiThread false even when work started on the UI thread.
    /// </summary>
    public static async Task<T> MeasureAsync<T>(
        string component,
        string action,
        string stage,
        Func<Task<T>> work,
        params (string Key, object? Value)[] fields)
    {
        if (!_sink.IsEnabled)
            return await work().ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();
        Emit(component, action, stage + ".START", "START", fields);
        try
        {
            var result = await work().ConfigureAwait(false);
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            Emit(component, action, stage + ".SUCCESS", "SUCCESS", extended.ToArray());
            return result;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            EmitException(component, action, stage + ".FAIL", exception, extended.ToArray());
            throw;
        }
    }

    /// <summary>
    /// Same event sequence as the generic overload for work that returns no value.
    /// </summary>
    public static async Task MeasureAsync(
        string component,
        string action,
        string stage,
        Func<Task> work,
        params (string Key, object? Value)[] fields)
    {
        if (!_sink.IsEnabled)
        {
            await work().ConfigureAwait(false);
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        Emit(component, action, stage + ".START", "START", fields);
        try
        {
            await work().ConfigureAwait(false);
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            Emit(component, action, stage + ".SUCCESS", "SUCCESS", extended.ToArray());
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            var extended = fields.ToList();
            extended.Add(("elapsedMs", stopwatch.ElapsedMilliseconds));
            EmitException(component, action, stage + ".FAIL", exception, extended.ToArray());
            throw;
        }
    }

    internal static void RestoreContext(LauncherDiagnosticContext? context)
    {
        CurrentContext.Value = context;
    }

    /// <summary>
    /// Returns the current context's live dictionary rather than a copy, or a shared empty one
    /// outside any operation.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> CurrentFields()
    {
        return CurrentContext.Value?.Fields ?? EmptyFields;
    }

    /// <summary>
    /// Writes only to the innermost context and does nothing outside an operation.
    /// </summary>
    internal static void SetCurrentField(string key, string value)
    {
        var context = CurrentContext.Value;
        if (context is null)
            return;
        context.Fields[key] = value;
    }

    /// <summary>
    /// Steps run in order: the external redaction, bearer tokens, query-style secrets, each key
    /// fragment, then paths if requested. For example, "password": "abc" matches the prefix
    /// "password": " and its value stops at the quote, giving "password": "[REDACTED]".
    /// </summary>
    public static string RedactText(string? value, bool sanitizePaths = false)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        var sanitized = Security.SensitiveDownloadRedaction.Apply(value);
        sanitized = BearerRedactionRegex.Replace(sanitized, "$1[REDACTED]");
        sanitized = QuerySecretRedactionRegex.Replace(sanitized, "${key}[REDACTED]");
        foreach (var fragment in SecretKeyRedactionFragments)
        {
            sanitized = Regex.Replace(
                sanitized,
                "(\"?" + Regex.Escape(fragment) + "\"?\\s*[=:]\\s*\"?)([^\"\\s&,;}]+)",
                "$1[REDACTED]",
                RegexOptions.IgnoreCase);
        }
        // Path replacement is off by default; MaskUserPaths relies on this so that paths survive
        // until they are masked.
        if (sanitizePaths)
        {
            sanitized = WindowsPathRedactionRegex.Replace(sanitized, "[LOCAL_PATH]");
            sanitized = JsonEscapedWindowsPathRedactionRegex.Replace(sanitized, "[LOCAL_PATH]");
        }
        return sanitized;
    }

    // Masks the current user profile and any "<drive>:\Users\<name>" prefix as "<USER>", so durable
    // traces keep the rest of the path observable while removing the Windows account name.
    public static string MaskUserPaths(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        // Paths are kept here so the profile masking below can still find them.
        var sanitized = RedactText(value, sanitizePaths: false);
        // Replace any explicit literal "C:\Users\<name>" or "C:/Users/<name>" prefix first, which is
        // cheaper and safer than regex against arbitrary user names.
        try
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile))
            {
                // Trimming lets a profile reported with a trailing separator still match paths
                // that continue past it.
                var normalized = profile.TrimEnd('\\', '/');
                // Skips near-empty values, such as a bare drive "C:" left after trimming, which
                // would otherwise replace every drive prefix.
                if (normalized.Length >= 4)
                {
                    // The three replacements cover native backslashes, forward slashes, and
                    // JSON-escaped doubled backslashes.
                    sanitized = sanitized.Replace(normalized, "<USER>", StringComparison.OrdinalIgnoreCase);
                    sanitized = sanitized.Replace(
                        normalized.Replace('\\', '/'), "<USER>", StringComparison.OrdinalIgnoreCase);
                    sanitized = sanitized.Replace(
                        normalized.Replace("\\", "\\\\"), "<USER>", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch { }
        // Catches other accounts, or every case when the profile lookup threw;
        // "D:/Users/u1/app/log.txt" becomes "<USER>/app/log.txt".
        sanitized = WindowsUserProfileMaskRegex.Replace(sanitized, "<USER>");
        return sanitized;
    }

    /// <summary>
    /// Drops blank keys, trims the rest, turns null values into empty strings, and lets a later
    /// duplicate key win regardless of case: (" Id ", "a") then ("id", "b") leaves the value "b".
    /// </summary>
    private static Dictionary<string, string> ToDictionary(
        IEnumerable<(string Key, object? Value)> fields)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in fields)
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;
            dictionary[key.Trim()] = value?.ToString() ?? string.Empty;
        }
        return dictionary;
    }

    /// <summary>
    /// Reports itself disabled, so Emit and the Measure helpers skip all event work.
    /// </summary>
    private sealed class NullLauncherDiagnosticSink : ILauncherDiagnosticSink
    {
        public bool IsEnabled => false;
        public void Write(LauncherDiagnosticEvent diagnosticEvent) { }
    }
}

/// <summary>
/// Use in a using block. Complete and Fail are one-shot, and whichever runs first decides the
/// closing event. Dispose always restores this operation's parent context, even after Complete.
/// </summary>
public sealed class LauncherDiagnosticOperation : IDisposable
{
    private readonly string _component;
    private readonly string _action;
    private readonly LauncherDiagnosticContext _context;
    private readonly Stopwatch _stopwatch;
    private bool _completed;
    internal LauncherDiagnosticOperation(
        string component,
        string action,
        LauncherDiagnosticContext context,
        Stopwatch stopwatch)
    {
        _component = component;
        _action = action;
        _context = context;
        _stopwatch = stopwatch;
    }

    public string OperationId => _context.OperationId;
    public string CorrelationId => _context.CorrelationId;

    /// <summary>
    /// Writes to whatever context is innermost when called, which is this operation's only while no
    /// nested operation is open.
    /// </summary>
    public void SetField(string key, object? value)
    {
        LauncherDiagnostics.SetCurrentField(key, value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Emits stage "END" but leaves the context in place; only Dispose pops it.
    /// </summary>
    public void Complete(string result = "SUCCESS", params (string Key, object? Value)[] fields)
    {
        if (_completed)
            return;
        _completed = true;
        _stopwatch.Stop();
        var extended = fields.ToList();
        extended.Add(("elapsedMs", _stopwatch.ElapsedMilliseconds));
        LauncherDiagnostics.Emit(_component, _action, "END", result, extended.ToArray());
    }

    public void Fail(Exception exception, params (string Key, object? Value)[] fields)
    {
        if (_completed)
            return;
        _completed = true;
        _stopwatch.Stop();
        var extended = fields.ToList();
        extended.Add(("elapsedMs", _stopwatch.ElapsedMilliseconds));
        LauncherDiagnostics.EmitException(_component, _action, "FAIL", exception, extended.ToArray());
    }

    /// <summary>
    /// An operation disposed without Complete or Fail ends with result "END", which maps to level
    /// INFO.
    /// </summary>
    public void Dispose()
    {
        if (!_completed)
            Complete("END");
        LauncherDiagnostics.RestoreContext(_context.Parent);
    }
}

/// <summary>
/// Parent links form the chain that Dispose walks back one step at a time; Fields is a mutable
/// per-context bag filled through SetCurrentField.
/// </summary>
internal sealed record LauncherDiagnosticContext(
    string OperationId,
    string CorrelationId,
    LauncherDiagnosticContext? Parent)
{
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
}
