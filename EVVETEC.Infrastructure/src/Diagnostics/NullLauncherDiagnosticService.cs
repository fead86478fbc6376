/*
 * A do-nothing ILauncherDiagnosticService: it reports logging as disabled, ignores events and
 * settings, and returns an empty string instead of a bundle path. Only LogDirectory keeps the
 * value it was given.
 */
namespace EVVETEC.Infrastructure.Diagnostics;

public sealed class NullLauncherDiagnosticService : ILauncherDiagnosticService
{
    public NullLauncherDiagnosticService(string logDirectory) => LogDirectory = logDirectory;
    public bool IsEnabled => false;
    public string LogDirectory { get; }
    public void SetAdminAuthorized(bool authorized)
    {
    }
    public void ApplySettings(bool adminPersistentEnabled, DateTimeOffset? supportLoggingExpiresAt)
    {
    }
    public void Flush(TimeSpan? timeout = null)
    {
    }
    public string CreateSupportBundle(string launcherVersion, string? targetDirectory = null) => string.Empty;
    public void Write(LauncherDiagnosticEvent diagnosticEvent)
    {
    }
    public void Dispose()
    {
    }
}
