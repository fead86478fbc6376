/*
 * Runs a one-shot local HTTP listener that receives a single OAuth redirect from the browser and
 * hands its parsed query back to the caller. Start binds only one fixed loopback callback address.
 * WaitForCallbackAsync then accepts one request, rejects senders that are not loopback, and turns
 * the query into an AuthorizationCallback via ParseCallback and ParseQuery. It answers the browser
 * with an HTML page from WriteResponseAsync before returning. Cancellation and Dispose both close
 * the one HttpListener the instance owns, so each instance serves a single wait.
 */
using System.Net;

namespace EVVETEC.Infrastructure.Auth;

/// <summary>
/// Yalnız loopback üzerinden tek XenForo OAuth callback isteğini okur.
///
/// Bu sınıf yalnız yerel HTTP dinleyicisi olarak kalır.
/// </summary>
internal sealed class LoopbackAuthorizationListener : IDisposable
{
    private readonly HttpListener _listener;
    /// <summary>
    /// Set on the first Dispose so later calls skip closing the listener again.
    /// </summary>
    private bool _disposed;

    private LoopbackAuthorizationListener(HttpListener listener, Uri redirectUri)
    {
        _listener = listener;
        RedirectUri = redirectUri;
    }

    public Uri RedirectUri { get; }

    public static LoopbackAuthorizationListener Start(Uri redirectUri)
    {
        ArgumentNullException.ThrowIfNull(redirectUri);
        // Ordinal comparison of AbsoluteUri requires an exact match, including scheme, host, port,
        // path case and the trailing slash that HttpListener prefixes need; any other address is
        // refused before a port is bound.
        if (!string.Equals(
                redirectUri.AbsoluteUri,
                "http://127.0.0.1:43821/callback/",
                StringComparison.Ordinal))
            throw new InvalidOperationException("XenForo OAuth callback adresi beklenen yerel adresle eşleşmiyor.");

        var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri.AbsoluteUri);
        try
        {
            listener.Start();
            return new LoopbackAuthorizationListener(listener, redirectUri);
        }
        catch (HttpListenerException)
        {
            // Start failed, so the listener is closed here because no instance exists to dispose
            // it. The failure is rethrown as a port-in-use message without the inner exception.
            listener.Close();
            throw new InvalidOperationException(
                "EVVETEC Türkçe Yama Launcher callback portu (43821) başka bir uygulama tarafından kullanılıyor. Lütfen ilgili uygulamayı kapatıp tekrar deneyin.");
        }
    }

    public async Task<AuthorizationCallback> WaitForCallbackAsync(CancellationToken ct)
    {
        // A cancelled token closes the listener, which makes the pending GetContextAsync throw;
        // the catch filters below turn that into OperationCanceledException. Disposing the
        // registration at method exit stops a later cancellation from closing it.
        using var registration = ct.Register(static state => ((HttpListener)state!).Close(), _listener);

        try
        {
            var context = await _listener.GetContextAsync();
            // A null endpoint counts as not loopback. The sender gets 403 and the result carries
            // no state.
            if (context.Request.RemoteEndPoint is null ||
                !IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address))
            {
                await WriteResponseAsync(context.Response, "Bu callback yalnızca yerel bilgisayardan kabul edilir.", 403);
                return AuthorizationCallback.Fail("Geçersiz callback kaynağı.");
            }

            var query = context.Request.Url?.Query;
            var callback = ParseCallback(query);
            // The browser is answered before the result returns, with 200 on success and 400 on
            // any parse failure.
            await WriteResponseAsync(
                context.Response,
                callback.IsSuccess
                    ? "Giriş başarılı. Launcher'a dönebilirsiniz. Bu sekmeyi Ctrl+W ile kapatabilirsiniz."
                    : "Giriş tamamlanamadı. Launcher'a dönüp tekrar deneyin.",
                callback.IsSuccess ? 200 : 400);
            return callback;
        }
        catch (ObjectDisposedException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (HttpListenerException) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _listener.Close();
    }

    private static async Task WriteResponseAsync(HttpListenerResponse response, string message, int statusCode)
    {
        // Only a 2xx status gives the success title, accent colour and auto-close script, so the
        // 400 and 403 pages stay open.
        var success = statusCode is >= 200 and < 300;
        var title = success ? "EVVETEC bağlantısı tamamlandı" : "Giriş tamamlanamadı";
        var accent = success ? "#4169df" : "#d94b4b";
        var autoClose = success ? "window.setTimeout(closeEvvetecCallback, 900);" : string.Empty;
        var script = "<script>\r\n" +
                     "  function closeEvvetecCallback() {\r\n" +
                     "    window.open('', '_self');\r\n" +
                     "    window.close();\r\n" +
                     "    window.setTimeout(function () {\r\n" +
                     "      var fallback = document.getElementById('closeFallback');\r\n" +
                     "      if (fallback) fallback.style.display = 'block';\r\n" +
                     "    }, 350);\r\n" +
                     "  }\r\n" +
                     "  " + autoClose + "\r\n" +
                     "</script>";
        var html = $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{WebUtility.HtmlEncode(title)}}</title>
  <style>
    * { box-sizing: border-box; }
    body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: #f3f6fc; color: #10234b; font-family: "Segoe UI", Arial, sans-serif; }
    main { width: min(520px, calc(100% - 40px)); padding: 38px; border: 1px solid #dfe6f2; border-radius: 20px; background: #fff; box-shadow: 0 18px 48px rgba(35, 55, 95, .12); text-align: center; }
    .mark { width: 54px; height: 54px; margin: 0 auto 20px; display: grid; place-items: center; border-radius: 18px; background: {{accent}}; color: #fff; font-size: 24px; font-weight: 700; }
    h1 { margin: 0 0 12px; font-size: 25px; }
    p { margin: 0 0 24px; color: #60708e; font-size: 16px; line-height: 1.55; }
    .fallback { display: none; margin-top: 18px; font-size: 13px; color: #60708e; }
    button { border: 0; border-radius: 12px; padding: 12px 22px; background: {{accent}}; color: #fff; font: 600 15px "Segoe UI", Arial, sans-serif; cursor: pointer; }
  </style>
</head>
<body>
  <main>
    <div class="mark">O</div>
    <h1>{{WebUtility.HtmlEncode(title)}}</h1>
    <p>{{WebUtility.HtmlEncode(message)}}</p>
    <button type="button" onclick="closeEvvetecCallback()">Bu sekmeyi kapat</button>
    <p id="closeFallback" class="fallback">Giriş başarılı. Launcher'a dönebilirsiniz. Bu sekmeyi Ctrl+W ile kapatabilirsiniz.</p>
  </main>
  {{script}}
</body>
</html>
""";
        // ContentLength64 must be the UTF-8 byte count, not the string length, because the Turkish
        // text has multi-byte characters.
        var bytes = System.Text.Encoding.UTF8.GetBytes(html);
        response.StatusCode = statusCode;
        response.ContentType = "text/html; charset=utf-8";
        response.Headers["Cache-Control"] = "no-store";
        // Allows only the page's own inline styles and script, loads nothing external, and forbids
        // embedding the page in a frame.
        response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; frame-ancestors 'none'";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        // Closing the response sends it to the browser and ends the request.
        response.Close();
    }

    /// <summary>
    /// Checks run in order: unreadable escapes, then a missing or blank state, then an error
    /// parameter, then a missing or blank code. Every failure after the state check keeps the state
    /// for the caller to compare.
    /// </summary>
    internal static AuthorizationCallback ParseCallback(string? query)
    {
        Dictionary<string, string> values;
        try
        {
            values = ParseQuery(query);
        }
        catch (UriFormatException)
        {
            return AuthorizationCallback.Fail("Kimlik doğrulama callback verisi geçersiz.");
        }
        var state = values.GetValueOrDefault("state");
        if (string.IsNullOrWhiteSpace(state))
            return AuthorizationCallback.Fail("OAuth state doğrulaması başarısız.");
        // An error wins even if a code is also present. Only access_denied gets the user-cancelled
        // message.
        if (values.TryGetValue("error", out var error))
            return AuthorizationCallback.Fail(
                string.Equals(error, "access_denied", StringComparison.Ordinal)
                    ? "Kullanıcı girişten vazgeçti."
                    : "Giriş tamamlanamadı.",
                state);
        if (!values.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code))
            return AuthorizationCallback.Fail("Kimlik doğrulama kodu alınamadı.", state);

        return AuthorizationCallback.Success(code, state);
    }

    private static Dictionary<string, string> ParseQuery(string? query)
    {
        // Keys are case-sensitive, so "State" does not satisfy the lookup of "state".
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Example: "?code=a+b&state=x&state=y&flag" gives code "a b" and state "x", because the
        // first duplicate wins, and flag gets an empty value. '+' becomes a space before
        // unescaping, so "%2B" still decodes to a literal plus.
        foreach (var pair in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var rawKey = separator < 0 ? pair : pair[..separator];
            var rawValue = separator < 0 ? string.Empty : pair[(separator + 1)..];
            // A malformed escape sequence throws UriFormatException, which ParseCallback turns
            // into a failed result.
            var key = Uri.UnescapeDataString(rawKey.Replace('+', ' '));
            var value = Uri.UnescapeDataString(rawValue.Replace('+', ' '));
            if (!string.IsNullOrWhiteSpace(key) && !values.ContainsKey(key))
                values[key] = value;
        }
        return values;
    }
}

/// <summary>
/// Success always has a code and state and no message. Fail has no code, a message and an optional
/// state.
/// </summary>
internal sealed record AuthorizationCallback(bool IsSuccess, string? Code, string? State, string? ErrorMessage)
{
    public static AuthorizationCallback Success(string code, string state) =>
        new(true, code, state, null);

    public static AuthorizationCallback Fail(string message, string? state = null) =>
        new(false, null, state, message);
}
