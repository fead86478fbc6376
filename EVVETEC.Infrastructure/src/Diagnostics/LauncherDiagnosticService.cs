/*
 * Declares diagnostic contracts: a sink that reports whether it is enabled and accepts events, and
 * a disposable service built on it.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using EVVETEC.Shared;

namespace EVVETEC.Infrastructure.Diagnostics;

public interface ILauncherDiagnosticSink
{
    bool IsEnabled { get; }
    void Write(LauncherDiagnosticEvent diagnosticEvent);
}

/// <summary>
/// Extending the sink lets one service object be handed to code that only writes events.
/// </summary>
public interface ILauncherDiagnosticService : ILauncherDiagnosticSink, IDisposable
{
    string LogDirectory { get; }
    void SetAdminAuthorized(bool authorized);
    void ApplySettings(bool adminPersistentEnabled, DateTimeOffset? supportLoggingExpiresAt);
    void Flush(TimeSpan? timeout = null);
    string CreateSupportBundle(string launcherVersion, string? targetDirectory = null);
}
