/*
 * Checks that an OAuth authorization URI matches one of three fixed host and path shapes, then
 * passes it over a named pipe to a waiting test browser process. Open throws on a mismatch,
 * otherwise starts SendAsync without awaiting it. SendAsync serves one client, writes the absolute
 * URI as a single line, and logs only the exception type on failure.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using EVVETEC.Infrastructure.Auth;

namespace EVVETEC.Launcher.WinUI;

internal sealed class PlaywrightOAuthBrowser : ISystemBrowserLauncher
{
    private string _pipeName;

    public PlaywrightOAuthBrowser(string pipeName) => _pipeName = pipeName;

    public void Open(Uri authorizationUri)
    {
        var discoveryAuthorization = authorizationUri.Host is "evvetec.com"
            && authorizationUri.AbsolutePath == "/oauth2/authorize";
        var portalClientAuthorization = authorizationUri.Host is "portal.evvetec.com"
            && authorizationUri.AbsolutePath == "/integrations/native/authorize";
        // The path must have no query and end in exactly 48 lowercase hex digits, with an optional
        // /index.php prefix. Uppercase hex or 47 digits fails.
        var launcherAuthorization = authorizationUri.Host is "launcher.evvetec.com"
            && authorizationUri.Query == ""
            && System.Text.RegularExpressions.Regex.IsMatch(authorizationUri.AbsolutePath, "^(/index[.]php)?/native/authorize/[a-f0-9]{48}$");
        if (authorizationUri.Scheme != Uri.UriSchemeHttps || !authorizationUri.IsDefaultPort
            || !string.IsNullOrEmpty(authorizationUri.UserInfo) || !string.IsNullOrEmpty(authorizationUri.Fragment)
            || !(discoveryAuthorization || portalClientAuthorization || launcherAuthorization))
        {
            throw new InvalidOperationException("Test tarayıcısı yalnız gerçek EVVETEC OAuth adresini açabilir.");
        }
        // Open returns before any client connects. SendAsync catches its own exceptions, so the
        // discarded task never faults.
        _ = SendAsync(authorizationUri);
    }

    private async Task SendAsync(Uri uri)
    {
        try
        {
            // One 20-second budget covers both the connection wait and the write, so a missing or
            // stalled reader ends in a logged warning.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Only one server instance is allowed, and CurrentUserOnly limits clients to the same
            // user account.
            await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.Out, 1,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(cancellation.Token);
            await using var writer = new StreamWriter(server);
            await writer.WriteLineAsync(uri.AbsoluteUri.AsMemory(), cancellation.Token);
            await writer.FlushAsync(cancellation.Token);
        }
        catch (Exception exception)
        {
            App.Services?.Logger.Warning("Playwright test tarayıcısı bağlantısı kurulamadı: " + exception.GetType().Name);
        }
    }
}
