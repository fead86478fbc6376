using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using EVVETEC.Shared;

namespace EVVETEC.Infrastructure.Logging;

/// <summary>
/// Log levels, ordered from least to most severe.
/// </summary>
public enum LogSeverity
{
    Debug,
    Info,
    Warning,
    Error
}

/// <summary>
/// One log line; the message is already redacted when the entry is made.
/// </summary>
public sealed class LogEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public LogSeverity Severity { get; init; }
    public string Component { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
