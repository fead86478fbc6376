/*
 * Signs a desktop client in through the system browser with an authorization code and PKCE, and
 * keeps the resulting session valid. A loopback TCP listener serves a bridge page that sends the
 * browser to the authorize URL, then receives the callback. The code is exchanged for access and
 * refresh tokens bound to the session-proof key, and the session endpoint is queried to confirm
 * the user. Only then are the tokens persisted. `_tokens`, `_refreshToken` and `_sessionProof` are
 * shared by login, refresh, remote invalidation and `Clear`, while `_gate` serializes browser
 * login and logout. API-observed terminations either schedule a background refresh or wipe the
 * session.
 */
using System.Globalization;
using System.Linq;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EVVETEC.Infrastructure.Auth;

public sealed partial class NativeAuthenticationService : IAuthenticationService, IDisposable
{
    /// <summary>
    /// The bridge response at the start path carries the full authorize URL in this header,
    /// alongside the HTML page that redirects to it.
    /// </summary>
    public const string AuthorizeUrlHeader = "X-EVVETEC-Authorize-Url";

    private readonly NativeClientOptions _options;
    /// <summary>
    /// Shared API client factory. This class sets and clears its bearer token and last known user
    /// id, and subscribes to its session-termination event.
    /// </summary>
    private readonly EvvetecHttpClientFactory _api;
    /// <summary>
    /// Own client for the token and revoke endpoints. The default handler disables redirects and
    /// cookies, and every request is capped at 20 seconds.
    /// </summary>
    private readonly HttpClient _portal;
    private readonly TokenStorage _storage;
    private readonly ISystemBrowserLauncher _browser;
    /// <summary>
    /// One-slot semaphore, so that browser login and logout never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Current access token, expiry and cached profile. Null means no session; forcing `ExpiresAt`
    /// to `MinValue` makes `IsAuthenticated` false at once.
    /// </summary>
    private StoredTokens? _tokens;
    /// <summary>
    /// Held apart from `_tokens.RefreshToken` in memory and copied into it only by `Persist`.
    /// Non-null means the session can be renewed without the browser.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Set by `InvalidateSessionFromRemote` and reset at browser-login start. It becomes the
    /// failure message when the user check after the token exchange returns null.
    /// </summary>
    private string? _lastInvalidationNotice;
    /// <summary>
    /// Key pair whose public SPKI is sent in the token exchange, and whose SHA-256 must match the
    /// token response's `cnf` claim. It is exported with the refresh token and restored at startup.
    /// </summary>
    private readonly NativeSessionProof _sessionProof;
    /// <summary>
    /// 0/1 flag swapped with `Interlocked`, so at most one background refresh started by
    /// termination events runs at a time.
    /// </summary>
    private int _backgroundRefreshScheduled;
    /// <summary>
    /// True only while `LoginAsync` runs its silent refresh. While set, non-ban invalidations clear
    /// state without raising `SessionInvalidated`.
    /// </summary>
    private volatile bool _silentLoginAttempt;

    /// <summary>
    /// Stays true after the access token expires, as long as a refresh token is held.
    /// </summary>
    public bool HasRecoverableSession => _refreshToken is not null;

    // Türkçe: AuthResult zaten mevcut olduğu için imzayı bozmuyoruz; geçici bağlantı kaybı ile kalıcı
    // erişim reddi arayüzde ayrı yönetilir.
    public bool LastFailureWasTransient { get; private set; }
    /// <summary>
    /// Returned by `Transient()` together with setting `LastFailureWasTransient`, so callers can
    /// keep the session and retry later.
    /// </summary>
    public const string TransientFailureMessage =
        "EVVETEC sunucusuna şu an ulaşılamıyor. Oturumunuz korunuyor; bağlantı düzelince kaldığınız yerden devam edebilirsiniz.";

    /// <summary>
    /// Needs both a token record and an unexpired access token.
    /// </summary>
    public bool IsAuthenticated => _tokens is { IsExpired: false };
    public bool IsMock => false;

    // Türkçe: Arayüz uzun süre rastgele bir anda yenilemek zorunda kalmaz. Ortalama 300 saniyelik access
    // token'ın son dakikasında, kullanıcı isterse kendi akışında günceller; 401 yolu yine de korunur.
    // Yeni AuthResult/record eklenmeden kontrat belirsizliği oluşturmaması için kalan ömür burada okunur.
    public bool ShouldRefreshBeforeProtectedCall =>
        _refreshToken is not null && (_tokens?.ExpiresAt ?? DateTimeOffset.MinValue) <= DateTimeOffset.UtcNow.AddSeconds(60);

    // Türkçe: Mevcut IAuthenticationService yüzeyini bozmadan, yerel callback tamamlandıktan hemen sonra
    // pencere etkinleştirme isteği orkestratöre operasyon komutundan bağımsız verilir. Dinleyici yoksa API
    // yanıtı engelleme.
    public Action? ForegroundActivationRequested { get; set; }

    // Türkçe: Iki parametreli temsilci imzası, portaldaki is_banned alanını dosya/servis bağımlılığı
    // olmadan uygulama akışına taşır; orkestratör token temizliği sonrası UI etkinleştirir.
    public event Action<bool, string?>? SessionInvalidated;

    /// <summary>
    /// Restores persisted tokens and keeps the refresh token only when the record passes every
    /// binding check; otherwise it wipes storage. Example: both tokens 64-char hex, distinct,
    /// expiring in 200 s, with a restorable session key, keeps the refresh token. The same record
    /// expiring 10 minutes ahead is cleared. A record without a refresh token, with a hex access
    /// token valid for 200 s, matches neither branch and stays as an access-only session.
    /// </summary>
    public NativeAuthenticationService(
        NativeClientOptions options,
        EvvetecHttpClientFactory api,
        TokenStorage storage,
        ISystemBrowserLauncher? browser = null,
        HttpMessageHandler? handler = null,
        NativeSessionProof? sessionProof = null)
    {
        _options = options;
        _api = api;
        _storage = storage;
        // Without an injected launcher or proof, defaults are created here and owned by this
        // instance.
        _browser = browser ?? new SystemBrowserLauncher();
        _sessionProof = sessionProof ?? new NativeSessionProof();
        // An injected handler replaces the default one entirely, including its redirect and cookie
        // settings.
        _portal = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Loaded before any check; the checks below decide whether it survives.
        _tokens = storage.LoadTokens();
        // Expiry at most 300 s ahead matches the longest lifetime `AcceptTokens` accepts. The
        // session key must restore into `_sessionProof`, or the refresh token cannot be used.
        if (_tokens is not null
            && _tokens.RefreshToken is { } persistedRefreshToken
            && Regex.IsMatch(persistedRefreshToken, "^[a-f0-9]{64}$")
            && Regex.IsMatch(_tokens.AccessToken, "^[a-f0-9]{64}$")
            && _tokens.AccessToken != persistedRefreshToken
            && _tokens.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(300)
            && _sessionProof.TryRestoreFromProtectedStore(_tokens.SessionKey))
        {
            _refreshToken = persistedRefreshToken;
        }
        else if (_tokens is not null
                 && (_tokens.RefreshToken is not null
                     || !Regex.IsMatch(_tokens.AccessToken, "^[a-f0-9]{64}$")
                     || _tokens.IsExpired
                     || _tokens.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(300)))
        {
            // Old refresh-token-only artifacts, when accepted without the current proof-binding contract,
            // are replayable backup secrets rather than useful sessions. Clear them before any UI path.
            Clear();
        }
        // An expired access token is never installed as the bearer; with a refresh token it waits
        // for a refresh instead.
        if (IsAuthenticated)
        {
            _api.SetBearerToken(_tokens!.AccessToken);
        }

        // Removed again in `Dispose`.
        _api.SessionTerminationObserved += OnApiSessionTerminationObserved;
    }

    /// <summary>
    /// A ban, by flag or by case-insensitive `ACCOUNT_BANNED` reason, or the lack of a refresh
    /// token, leads to full invalidation. Otherwise the access token is expired locally and one
    /// background refresh is started.
    /// </summary>
    private void OnApiSessionTerminationObserved(int statusCode, bool isBanned, string reasonCode)
    {
        bool sessionTerminatedByAccountAccess = isBanned
            || string.Equals(reasonCode, "ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase);
        if (!sessionTerminatedByAccountAccess && _refreshToken is not null)
        {
            if (_tokens is not null)
            {
                // Invalidate the current accessible session immediately so the next attempted request
                // no longer assumed validity. Refresh token is kept so RefreshAsync can replay on dedicated path.
                _tokens.ExpiresAt = DateTimeOffset.MinValue;
            }

            // Only the caller that swaps 0 to 1 starts the task; concurrent events return without
            // scheduling. The flag goes back to 0 when the refresh ends, so a later termination
            // can schedule again.
            if (Interlocked.Exchange(ref _backgroundRefreshScheduled, 1) == 0)
            {
                // Fire-and-forget with `CancellationToken.None`, so the refresh is not tied to any
                // caller's cancellation.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await RefreshAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Background replay is best effort; the normal foreground path will surface failures.
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _backgroundRefreshScheduled, 0);
                    }
                });
            }

            // Returning here keeps the refresh path from also wiping the session.
            return;
        }

        InvalidateSessionFromRemote(sessionTerminatedByAccountAccess, reasonCode);
    }

    /// <summary>
    /// Makes `IsAuthenticated` false without touching the refresh token, storage or the API bearer.
    /// </summary>
    public void InvalidateAccessForTests()
    {
        if (_tokens is not null)
        {
            _tokens.ExpiresAt = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Writes nothing without a token record. The session key is exported only while a refresh
    /// token exists, so a stored key never outlives its refresh token.
    /// </summary>
    private void Persist()
    {
        if (_tokens is null) return;

        _tokens.RefreshToken = _refreshToken;
        _tokens.SessionKey = _refreshToken is null
            ? null
            : _sessionProof.ExportForProtectedStore();
        try
        {
            // Only I/O, access and crypto failures are caught and logged by type name; any other
            // exception reaches the caller.
            _storage.SaveTokens(_tokens);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Token storage is best-effort — do not crash the host process.
            System.Diagnostics.Trace.TraceWarning("Stored token write failed: " + ex.GetType().FullName);
        }
    }

    /// <summary>
    /// Sets the transient flag and returns the fixed message.
    /// </summary>
    private AuthResult Transient()
    {
        LastFailureWasTransient = true;
        return AuthResult.Fail(TransientFailureMessage);
    }

    /// <summary>
    /// Clears all state, stores a ban or expiry notice, and decides whether the UI hears about it.
    /// Example: a silent refresh fails without a ban while `_silentLoginAttempt` is true, so the
    /// notice is stored, no event fires, and `LoginAsync` goes on to the browser.
    /// </summary>
    public void InvalidateSessionFromRemote(bool isBanned, string? reasonCode = null)
    {
        // Must be computed before `Clear`, which empties all three sources.
        bool hadSession = _tokens is not null
            || _refreshToken is not null
            || !string.IsNullOrEmpty(_api.LastKnownUserId);

        Clear();

        string notice = (isBanned || string.Equals(reasonCode, "ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase))
            ? "Hesabınızın erişimi kısıtlandığı için oturumunuz güvenli şekilde kapatıldı."
            : "Oturumunuzun süresi doldu veya sonlandırıldı. Devam etmek için yeniden giriş yapabilirsiniz.";

        _lastInvalidationNotice = notice;

        // Only `isBanned`, not the reason code, forces the event past the session and silent-login
        // checks; the reason code only picks the message.
        bool fireSessionInvalidatedOnUi = (hadSession && !_silentLoginAttempt) || isBanned;
        if (fireSessionInvalidatedOnUi)
        {
            try
            {
                // Handler exceptions are swallowed, so the logout has already happened when this
                // runs.
                SessionInvalidated?.Invoke(isBanned, notice);
            }
            catch
            {
                // Event handlers are best-effort; never let UI/shell exceptions block logout.
            }
        }
    }

    /// <summary>
    /// Wipes memory, storage, the API bearer and user id, and the proof key; every failure path of
    /// `LoginAsync` ends here.
    /// </summary>
    private void Clear()
    {
        _tokens = null;
        _refreshToken = null;
        _storage.ClearTokens();
        _api.ClearBearerToken();
        _api.ClearLastKnownUserId();
        _sessionProof.Reset();
    }

    /// <summary>
    /// First tries a silent refresh when a refresh token exists. Otherwise, or after a
    /// non-transient refresh failure, it runs the full browser flow under `_gate`: listener,
    /// bridge, callback, token exchange, session check, persist.
    /// </summary>
    public async Task<AuthResult> LoginAsync(CancellationToken ct = default)
    {
        // Returns before touching any state when the client is not configured.
        if (!_options.IsConfigured)
        {
            return AuthResult.Fail("Launcher erişiminin sunucu kaydı ve güven anahtarı henüz hazır değil.");
        }

        // Existing trusted tokens can be refreshed without opening a browser. Only
        // replace the loopback listener when no trusted local session exists.
        if (_refreshToken is not null && !IsAuthenticated)
        {
            // The flag is cleared in `finally`, so an exception from the refresh cannot leave
            // invalidation events suppressed.
            _silentLoginAttempt = true;
            AuthResult? refreshed;
            try
            {
                refreshed = await RefreshAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _silentLoginAttempt = false;
            }

            // On a non-transient failure the code falls through to the browser flow, which clears
            // the remaining state first.
            if (refreshed.Success || LastFailureWasTransient)
            {
                // Offline desteklenen: geçici olarak ulaşılamadıysa, invalidation bildirimi olmadan geri dön.
                return refreshed;
            }
        }

        // Taken only after the silent refresh, so that refresh is not serialized with logout by
        // this gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A trusted but non-proof-bound persisted session cannot drive the browser window.
            Clear();
            // A notice from the silent attempt is dropped, so only notices raised during this
            // login become its failure message.
            _lastInvalidationNotice = null;
            // Provides the state, challenge and verifier; the verifier is sent only in the token
            // exchange.
            var pending = PkceAuthorization.CreateSession();

            // The three-minute limit is linked to the caller's token. The catch filters below tell
            // a caller cancel from this timeout.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(3));

            // Bound to loopback only. The bound port is read from `LocalEndpoint`, so the URIs
            // stay correct when the system picks the port.
            using var listener = new TcpListener(IPAddress.Loopback, _options.LoopbackPort);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                // Local state has already been cleared at this point, so a busy port still ends
                // the old session.
                return AuthResult.Fail($"Launcher giriş portu ({_options.LoopbackPort}) başka bir uygulama tarafından kullanılıyor. İlgili uygulamayı kapatıp yeniden deneyin.");
            }

            int boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Sent again as `redirect_uri` in the token exchange, where it must match exactly.
            var callbackUri = $"http://127.0.0.1:{boundPort}/oflauncher/callback";
            var bridgeUri = $"http://127.0.0.1:{boundPort}/giris-baslat";
            var parameters = new Dictionary<string, string>
            {
                ["client_id"] = _options.PublicClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = callbackUri,
                ["state"] = pending.State,
                ["code_challenge"] = pending.Challenge,
                ["code_challenge_method"] = "S256",
                ["scope"] = "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request"
            };
            // Every key and value is escaped. The scope string must equal the one that
            // `AcceptTokens` and `ReadCurrentUserAsync` require back.
            var authorizeUrl = "https://portal.evvetec.example/integrations/native/authorize?"
                + string.Join('&', parameters.Select(pair =>
                    Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
            // Türkçe: Sağlayıcı authorize URL'sini doğrudan WinUI'den açmak yerine önce yerel sayfayı açar.
            // Böylece ana pencere tarayıcı kadar öne gelmez; sayfa authorize adresine kendi güvenli sekmesinde
            // gider ve tamamlandığında yalnız yukarıdaki listener aktivasyon sinyali üretir.
            _browser.Open(new Uri(bridgeUri));
            // Stays null until a callback passes `ValidateCallback`.
            string? code = null;
            // Each pass serves one connection. Example: bridge page, a stray request answered with
            // 204, then the callback uses three passes. After 32 passes without a code the login
            // fails, and a wait past the deadline throws `OperationCanceledException`.
            for (var attempt = 0; attempt < 32 && code is null; attempt++)
            {
                using var client = await listener.AcceptTcpClientAsync(deadline.Token).ConfigureAwait(false);
                // Peers that are not loopback are dropped without a response.
                if (client.Client.RemoteEndPoint is not IPEndPoint remote || !IPAddress.IsLoopback(remote.Address))
                    continue;
                await using var stream = client.GetStream();
                // Null parts mean a timeout, EOF, an oversized header or a malformed request line;
                // that connection is dropped silently.
                var (method, target) = await ReadHttpRequestTargetAsync(stream, deadline.Token).ConfigureAwait(false);
                if (method is null || target is null)
                    continue;
                // The target gets a leading slash if it lacks one and is resolved against the
                // loopback base; a non-GET method or an unparseable target gets a 400.
                if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                    || !Uri.TryCreate($"http://127.0.0.1:{boundPort}{(target.StartsWith('/') ? target : "/" + target)}", UriKind.Absolute, out var uri))
                {
                    await WriteHttpResponseAsync(stream, 400, "text/html; charset=utf-8", BuildCallbackHtml(false, "Giriş isteği geçersiz."), null, deadline.Token).ConfigureAwait(false);
                    continue;
                }

                // A trailing slash is trimmed, so "/giris-baslat/" also matches; the bare root
                // becomes empty and falls through to the 204.
                var requestPath = uri.AbsolutePath.TrimEnd('/');
                if (string.Equals(requestPath, "/giris-baslat", StringComparison.Ordinal))
                {
                    // The authorize URL goes both into the page script and into the response
                    // header.
                    var bridge = BuildBridgeHtml(authorizeUrl);
                    await WriteHttpResponseAsync(stream, 200, "text/html; charset=utf-8", bridge, new Dictionary<string, string> { [AuthorizeUrlHeader] = authorizeUrl }, deadline.Token).ConfigureAwait(false);
                    continue;
                }

                if (string.Equals(requestPath, "/giris-tamamlandi", StringComparison.Ordinal))
                {
                    // Serves the path that the callback page writes into the address bar, for
                    // example when that tab is reloaded. It never yields a code.
                    var completePage = BuildCallbackHtml(true, "Giriş doğrulandı. OF Launcher penceresine aktarılıyorsunuz.");
                    await WriteHttpResponseAsync(stream, 200, "text/html; charset=utf-8", completePage, null, deadline.Token).ConfigureAwait(false);
                    continue;
                }

                if (string.Equals(requestPath, "/oflauncher/callback", StringComparison.Ordinal))
                {
                    try
                    {
                        // Invalid callbacks turn into a 400 page, and the loop keeps waiting for a
                        // valid one.
                        code = ValidateCallback(uri.Query, pending.State);
                    }
                    catch (InvalidDataException)
                    {
                        code = null;
                    }

                    if (code is null)
                    {
                        var failurePage = BuildCallbackHtml(false, "Giriş doğrulaması tamamlanamadı. OF Launcher üzerinden yeniden deneyebilirsiniz.");
                        await WriteHttpResponseAsync(stream, 400, "text/html; charset=utf-8", failurePage, null, deadline.Token).ConfigureAwait(false);
                        continue;
                    }

                    // The success page is written before leaving the loop, so the browser gets its
                    // answer before the listener stops.
                    var page = BuildCallbackHtml(true, "Giriş doğrulandı. OF Launcher penceresine aktarılıyorsunuz.");
                    await WriteHttpResponseAsync(stream, 200, "text/html; charset=utf-8", page, null, deadline.Token).ConfigureAwait(false);

                    // User may leave the publisher's browser tab open and return to the host
                    // Launcher. Use the actual WinUI-owned window foreground request, not only
                    // Activation registration. Failure is non-fatal because the completed auth
                    // result still proceeds.
                    try
                    {
                        // Raised only after the response is flushed; a throwing listener cannot
                        // undo the login.
                        ForegroundActivationRequested?.Invoke();
                    }
                    catch
                    {
                        // Browser was not asked to focus; authentication already succeeded.
                    }

                    // Leaves the loop with `code` set, skipping the 204 below.
                    break;
                }

                // Any other path, such as the root, gets an empty 204.
                await WriteHttpResponseAsync(stream, 204, "text/plain; charset=utf-8", string.Empty, null, deadline.Token).ConfigureAwait(false);
            }

            // Once a callback has been accepted, avoid replaying the loopback request.
            listener.Stop();
            // Reached when 32 connections came without a valid callback.
            if (code is null)
                return AuthResult.Fail("Yerel giriş yanıtı doğrulanamadı.");

            // Sends the code, the PKCE verifier, the same redirect URI and the proof public key,
            // so the issued tokens are bound to this client's key.
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "https://portal.evvetec.example/api/v1/native/oauth/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["client_id"] = _options.PublicClientId,
                    ["code"] = code,
                    ["redirect_uri"] = callbackUri,
                    ["code_verifier"] = pending.Verifier,
                    ["recipient_public_key"] = _sessionProof.PublicSpki,
                    ["refresh_mode"] = "proof_bound_v1"
                })
            };
            // A non-success status throws `HttpRequestException`, which is mapped to the generic
            // failure below after `Clear`.
            using var response = await _portal.SendAsync(tokenRequest, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The limit of 8192 is passed to `NativeHttp.ReadAsync` for the token response.
            var body = await NativeHttp.ReadAsync(response, 8192, deadline.Token).ConfigureAwait(false);
            // Throws on any mismatch; on success the bearer is already installed for the session
            // call that follows.
            AcceptTokens(body);
            // Null means the session check invalidated or rejected the session; a ban surfaces as
            // `AccountAccessException` instead.
            var login = await ReadCurrentUserAsync(deadline.Token).ConfigureAwait(false);
            if (login is null)
            {
                var invalidation = _lastInvalidationNotice ?? "Merkezi oturum doğrulanamadı.";
                Clear();
                return AuthResult.Fail(invalidation);
            }
            // Tokens are stored only after the user is confirmed, so a failed check never leaves a
            // saved session.
            Persist();
            return AuthResult.Ok(login);
        }
        catch (AccountAccessException authorityFailure) when (authorityFailure.Status == AccountAccessStatus.AccountBanned)
        {
            // Raised by `ReadCurrentUserAsync` when a 200 body reports a ban.
            Clear();
            return AuthResult.Fail("Hesabınızın erişimi kısıtlandığı için giriş yapılamadı.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token is not cancelled, so the three-minute deadline fired.
            Clear();
            return AuthResult.Fail("Tarayıcıdaki giriş işlemi zaman aşımına uğradı. Lütfen yeniden deneyin.");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation still clears state but is rethrown, not turned into a result.
            Clear();
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or IOException or SocketException)
        {
            // Parse errors from `JsonElement` (`KeyNotFoundException`,
            // `InvalidOperationException`) and network errors all become one generic failure;
            // other exception types propagate.
            Clear();
            return AuthResult.Fail("Launcher girişi doğrulanamadı. Yeniden giriş yapın.");
        }
        finally
        {
            // Also runs for the early returns inside the try, such as the busy-port case.
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads until the blank line ending the headers, then splits the request line into method and
    /// target. Example: "GET /oflauncher/callback?code=…&amp;state=… HTTP/1.1\r\nHost: …\r\n\r\n"
    /// gives ("GET", "/oflauncher/callback?code=…&amp;state=…").
    /// </summary>
    private static async Task<(string? Method, string? Target)> ReadHttpRequestTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each request gets 5 seconds within the overall login deadline.
        readTimeout.CancelAfter(TimeSpan.FromSeconds(5));

        // Headers must fit in 8192 bytes; a full buffer without a blank line returns nulls.
        var buffer = new byte[8192];
        var total = 0;
        while (total < buffer.Length)
        {
            int read;
            try
            {
                read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), readTimeout.Token).ConfigureAwait(false);
            }
            catch
            {
                // Any read error, including this 5-second timeout, makes the caller skip the
                // connection.
                return (null, null);
            }
            // EOF before the header terminator ends the loop with nulls.
            if (read <= 0) break;
            total += read;
            // The whole received prefix is decoded again on each read, so a terminator split
            // across reads is still found.
            var request = Encoding.ASCII.GetString(buffer, 0, total);
            var lineEnd = request.IndexOf("\r\n", StringComparison.Ordinal);
            // `lineEnd` must be above 0, so an empty request line is not parsed.
            if (lineEnd > 0 && request.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                var parts = request[..lineEnd].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // Splitting into at most three parts keeps "HTTP/1.1" out of the target; fewer
                // than two parts is malformed.
                return parts.Length >= 2 ? (parts[0], parts[1]) : (null, null);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// The header block is written as ASCII and the body as UTF-8, with `Content-Length` counted in
    /// bytes. Example: a body of "ğ" sends length 2.
    /// </summary>
    private static async Task WriteHttpResponseAsync(NetworkStream stream, int statusCode, string contentType, string body, IReadOnlyDictionary<string, string>? extraHeaders, CancellationToken ct)
    {
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        // Codes outside the three used here get the generic reason text "Response".
        var reason = statusCode switch { 200 => "OK", 204 => "No Content", 400 => "Bad Request", _ => "Response" };
        var headers = new StringBuilder(512);
        headers.Append($"HTTP/1.1 {statusCode} {reason}\r\n");
        headers.Append($"Content-Type: {contentType}\r\n");
        headers.Append($"Content-Length: {bodyBytes.Length}\r\n");
        headers.Append("Cache-Control: no-store, no-cache, must-revalidate\r\n");
        headers.Append("Pragma: no-cache\r\n");
        // Allows only inline styles and scripts, which both generated pages use.
        headers.Append("Content-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; frame-ancestors 'none'\r\n");
        headers.Append("Referrer-Policy: no-referrer\r\n");
        headers.Append("X-Content-Type-Options: nosniff\r\n");
        // Matches the listener's one-request-per-connection handling.
        headers.Append("Connection: close\r\n");
        if (extraHeaders is not null)
        {
            // Extra header values are appended verbatim.
            foreach (var header in extraHeaders)
                headers.Append($"{header.Key}: {header.Value}\r\n");
        }
        headers.Append("\r\n");
        var headerBytes = Encoding.ASCII.GetBytes(headers.ToString());
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
        // Skipped for the empty 204 body.
        if (bodyBytes.Length > 0)
            await stream.WriteAsync(bodyBytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static string BuildBridgeHtml(string authorizeUrl)
    {
        // JavaScript string literal'i JSON encoding ile kurulur.
        var encodedUrl = JsonSerializer.Serialize(authorizeUrl);
        // Each context gets its own encoding: HTML encoding for the link's `href`, JSON string
        // encoding for the script literal.
        var htmlEncodedUrl = WebUtility.HtmlEncode(authorizeUrl);
        // The `$$` raw string makes single braces in the CSS and JS literal; only double braces
        // interpolate.
        return $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>EVVETEC · OF Launcher Giriş</title>
  <style>
    :root { color-scheme: light dark; --bg: #f4f6fa; --card: #ffffff; --border: #c5cedc; --fg: #0f172a; --muted: #475569; --accent: #2563eb; }
    @media (prefers-color-scheme: dark) {
      :root { --bg: #0c1018; --card: #151c28; --border: #2c384e; --fg: #f8fafc; --muted: #94a3b8; --accent: #4c8dff; }
    }
    * { box-sizing: border-box; }
    body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: var(--bg); color: var(--fg); font-family: "Segoe UI", system-ui, sans-serif; }
    main { width: min(460px, calc(100% - 32px)); padding: 32px; border: 1px solid var(--border); border-radius: 18px; background: var(--card); text-align: center; box-shadow: 0 16px 40px rgba(15, 23, 42, .10); }
    .brand { display: inline-block; padding: 5px 12px; border-radius: 999px; border: 1px solid var(--border); font-size: 12px; font-weight: 700; letter-spacing: .04em; color: var(--accent); margin-bottom: 14px; }
    h1 { margin: 0 0 10px; font-size: 21px; }
    p { margin: 0 0 18px; color: var(--muted); font-size: 14px; line-height: 1.55; }
    a { display: inline-block; padding: 10px 18px; border-radius: 10px; background: var(--accent); color: #fff; text-decoration: none; font-weight: 600; font-size: 14px; }
  </style>
</head>
<body>
  <main>
    <div class="brand">EVVETEC · OF Launcher</div>
    <h1>EVVETEC hesabınıza yönlendiriliyorsunuz</h1>
    <p>Tarayıcınız otomatik yönlenmezse aşağıdaki düğmeyi kullanabilirsiniz.</p>
    <a href="{{htmlEncodedUrl}}">Giriş sayfasına devam et</a>
  </main>
  <script>
    (function () {
      var target = {{encodedUrl}};
      try { window.open(target, '_self'); } catch (_) { window.location.replace(target); }
    })();
  </script>
</body>
</html>
""";
    }

    /// <summary>
    /// Builds the result page for the callback. The title, accent colors and message are chosen by
    /// `success`, and every dynamic text is HTML-encoded.
    /// </summary>
    internal static string BuildCallbackHtml(bool success, string message)
    {
        var title = success ? "Giriş tamamlandı" : "Giriş doğrulanamadı";
        var brand = "EVVETEC · OF Launcher";
        // Both variants rewrite the address to the completion path, so a reload never resends the
        // one-time code. Only the success variant tries to close the tab after 350 ms.
        var closeScript = success
            ? """
<script>
  (function () {
    try { history.replaceState({}, '', '/giris-tamamlandi'); } catch (_) {}
    window.setTimeout(function () {
      try { window.open('', '_self'); window.close(); } catch (_) {}
    }, 350);
  })();
</script>
"""
            : """
<script>
  (function () {
    try { history.replaceState({}, '', '/giris-tamamlandi'); } catch (_) {}
  })();
</script>
""";
        // Interpolation uses double braces; `closeScript` is inserted as raw markup.
        return $$"""
<!doctype html>
<html lang="tr">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{WebUtility.HtmlEncode(brand + " — " + title)}}</title>
  <style>
    :root { color-scheme: light dark; --bg: #f4f6fa; --card: #ffffff; --border: #c5cedc; --fg: #0f172a; --muted: #475569; --accent: {{(success ? "#16a34a" : "#dc2626")}}; }
    @media (prefers-color-scheme: dark) {
      :root { --bg: #0c1018; --card: #151c28; --border: #2c384e; --fg: #f8fafc; --muted: #94a3b8; --accent: {{(success ? "#22c55e" : "#ef4444")}}; }
    }
    * { box-sizing: border-box; }
    body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: var(--bg); color: var(--fg); font-family: "Segoe UI", system-ui, sans-serif; }
    main { width: min(460px, calc(100% - 32px)); padding: 34px; border: 1px solid var(--border); border-radius: 18px; background: var(--card); text-align: center; box-shadow: 0 16px 40px rgba(15, 23, 42, .10); }
    .brand { display: inline-block; padding: 5px 12px; border-radius: 999px; border: 1px solid var(--border); font-size: 12px; font-weight: 700; letter-spacing: .04em; color: var(--accent); margin-bottom: 14px; }
    h1 { margin: 0 0 10px; font-size: 22px; }
    p { margin: 0 0 18px; color: var(--muted); font-size: 15px; line-height: 1.55; }
    button { border: 0; border-radius: 10px; padding: 10px 20px; background: var(--accent); color: #fff; font: 600 14px "Segoe UI", system-ui, sans-serif; cursor: pointer; }
  </style>
</head>
<body>
  <main>
    <div class="brand">{{WebUtility.HtmlEncode(brand)}}</div>
    <h1>{{WebUtility.HtmlEncode(title)}}</h1>
    <p>{{WebUtility.HtmlEncode(message)}}</p>
    <button type="button" onclick="try{window.open('','_self');window.close();}catch(_){}">Sekmeyi kapat</button>
  </main>
  {{closeScript}}
</body>
</html>
""";
    }

    /// <summary>
    /// Requires exactly three distinct keys: issuer, state and code. Example: "?code=&lt;64
    /// hex&gt;&amp;state=S&amp;iss=&lt;issuer&gt;" with a matching S returns the code. Adding
    /// "&amp;x=1" makes the count 4 and throws; "?error=access_denied&amp;state=S" throws because
    /// the count is 2.
    /// </summary>
    public static string ValidateCallback(string query, string state)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        // The size cap is checked before any parsing.
        if (query.Length > 2048) throw new InvalidDataException("Callback boyutu geçersiz.");
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.Split('=', 2, StringSplitOptions.None);
            // Splitting on the first '=' lets values contain '='. A pair without '=' or a repeated
            // key throws.
            if (split.Length != 2 || !pairs.TryAdd(Uri.UnescapeDataString(split[0]), Uri.UnescapeDataString(split[1])))
                throw new InvalidDataException("Callback alanı geçersiz.");
        }
        if (pairs.Count != 3
            || pairs.GetValueOrDefault("iss") != "https://portal.evvetec.example"
            || !PkceAuthorization.StatesMatch(state, pairs.GetValueOrDefault("state"))
            || !Regex.IsMatch(pairs.GetValueOrDefault("code") ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Callback bağı doğrulanamadı.");
        return pairs["code"];
    }

    /// <summary>
    /// Every check sits in one condition, so any mismatch rejects the whole response. Missing
    /// fields throw `KeyNotFoundException`, and wrong JSON kinds throw `InvalidOperationException`.
    /// Example: `expires_in` 300 is accepted, while 0 or 301 is rejected. The `cnf` hash must equal
    /// the proof key's hash.
    /// </summary>
    private void AcceptTokens(JsonElement body)
    {
        var token = body.GetProperty("access_token").GetString();
        var refresh = body.GetProperty("refresh_token").GetString();
        var expires = body.GetProperty("expires_in").GetInt32();
        if (token is null || refresh is null || !Regex.IsMatch(token, "^[a-f0-9]{64}$") || !Regex.IsMatch(refresh, "^[a-f0-9]{64}$") || token == refresh || expires is < 1 or > 300 || body.GetProperty("token_type").GetString() != "Bearer" || body.GetProperty("scope").GetString() != "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request" || !body.TryGetProperty("cnf", out var cnf) || cnf.GetProperty("spki_sha256").GetString() != _sessionProof.Sha256)
            throw new InvalidDataException("Erişim yanıtı doğrulanamadı.");
        // The previous profile is carried into the new record, so `ReadCurrentUserAsync` can
        // require the same subject after a refresh. The refresh token reaches the record only in
        // `Persist`.
        _tokens = new StoredTokens { AccessToken = token, ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expires), UserId = _tokens?.UserId ?? "", Username = _tokens?.Username ?? "", AvatarUrl = _tokens?.AvatarUrl };
        _refreshToken = refresh;
        // Installed at once, so the following session call uses the new token.
        _api.SetBearerToken(token);
    }

    /// <summary>
    /// Goes through `RefreshAsync` and returns its user only on success.
    /// </summary>
    public async Task<UserInfo?> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var result = await RefreshAsync(ct).ConfigureAwait(false);
        return result.Success ? result.User : null;
    }

    /// <summary>
    /// Queries the session endpoint, retrying on 503, and handles 401/403 and bans. It checks the
    /// claims, derives the display name, avatar and QA access, then updates `_tokens`.
    /// </summary>
    private async Task<UserInfo?> ReadCurrentUserAsync(CancellationToken ct)
    {
        // Clears without raising `SessionInvalidated`.
        if (!_options.IsConfigured || !IsAuthenticated)
        {
            Clear();
            return null;
        }
        HttpResponseMessage? response = null;
        try
        {
            var attempt = 0;
            // Up to four requests. Example: four 503s in a row give three waits of 1250 ms, then
            // `EnsureSuccessStatusCode` throws `HttpRequestException` on the last one.
            while (true)
            {
                response = await _api.Client.GetAsync("session?schema_version=1", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.ServiceUnavailable || attempt >= 3)
                    break;
                // Nulled after disposing, so the `finally` does not dispose it again.
                response.Dispose();
                response = null;
                await Task.Delay(1250, ct).ConfigureAwait(false);
                attempt++;
            }

            var responseStatus = response!.StatusCode;
            // The body is sniffed for a ban before the session is invalidated with the matching
            // reason.
            if (responseStatus == HttpStatusCode.Unauthorized || responseStatus == HttpStatusCode.Forbidden)
            {
                var observedBan = await ResponseIndicatesBanAsync(response, ct).ConfigureAwait(false);
                InvalidateSessionFromRemote(observedBan, observedBan ? "ACCOUNT_BANNED" : "SESSION_INVALID");
                return null;
            }
            response.EnsureSuccessStatusCode();
            var body = await NativeHttp.ReadAsync(response, 8192, ct).ConfigureAwait(false);

            // Some portals return HTTP 200 with an "is_banned" flag inside the JSON body instead of
            // a 401/403 status. Treat that case authoritatively so BanAware message surfaces correctly.
            if (IsBannedBody(body))
            {
                // Invalidates first, then throws, so `LoginAsync` reports the ban message.
                InvalidateSessionFromRemote(isBanned: true, reasonCode: "ACCOUNT_BANNED");
                throw new AccountAccessException(AccountAccessStatus.AccountBanned, "ACCOUNT_BANNED");
            }

            // Missing fields throw `KeyNotFoundException` out of this method.
            var xfId = body.GetProperty("xf_id").GetInt64();
            var subject = body.GetProperty("sub").GetString();
            var expires = body.GetProperty("exp").GetInt64();
            // The subject must be a hyphenated GUID and must match any user id already known.
            // `exp` must lie after the server clock and no more than 330 s past it. Example: at
            // clock T, T+300 passes, while T and T+331 fail.
            if (body.GetProperty("schemaVersion").GetInt32() != 1
                || body.GetProperty("issuer").GetString() != "https://launcher.evvetec.example"
                || body.GetProperty("audience").GetString() != "of-launcher-native-v1"
                || body.GetProperty("clientId").GetString() != _options.PublicClientId
                || body.GetProperty("scope").GetString() != "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request"
                || xfId < 1
                || !Guid.TryParseExact(subject, "D", out _)
                || (_tokens.UserId.Length > 0 && _tokens.UserId != subject)
                || expires <= ServerClock.UtcNow.ToUnixTimeSeconds()
                || expires > ServerClock.UtcNow.AddSeconds(330).ToUnixTimeSeconds())
            {
                // Cleared before throwing, so a rejected identity leaves no session behind.
                Clear();
                throw new InvalidDataException("Merkezi kimlik doğrulanamadı.");
            }

            var username = body.TryGetProperty("username", out var usernameElement) && usernameElement.ValueKind == JsonValueKind.String
                ? usernameElement.GetString()
                : null;
            // A username that is missing, blank, or over 100 characters after trimming is replaced
            // by the fixed member label plus the numeric id. Example: xfId 42 with "  " gives "Üye
            // #42".
            var stableDisplayName = string.IsNullOrWhiteSpace(username) || username.Trim().Length > 100
                ? "Üye #" + xfId.ToString(CultureInfo.InvariantCulture)
                : username.Trim();

            string? avatarUrl = null;
            // Accepted only with https, the default port, no user info and one of four fixed
            // hosts. Anything else falls back to a path derived from xfId. Example: 12345 gives
            // folder 12 (12345 / 1000) and file 12345.jpg.
            if (body.TryGetProperty("avatar_url", out var avatarElement)
                && avatarElement.ValueKind == JsonValueKind.String
                && avatarElement.GetString() is { } rawAvatar
                && Uri.TryCreate(rawAvatar, UriKind.Absolute, out var avatarUri)
                && avatarUri.Scheme == Uri.UriSchemeHttps
                && avatarUri.IsDefaultPort
                && string.IsNullOrEmpty(avatarUri.UserInfo)
                && (avatarUri.Host.Equals("evvetec.example", StringComparison.OrdinalIgnoreCase)
                    || avatarUri.Host.Equals("www.evvetec.example", StringComparison.OrdinalIgnoreCase)
                    || avatarUri.Host.Equals("portal.evvetec.example", StringComparison.OrdinalIgnoreCase)
                    || avatarUri.Host.Equals("launcher.evvetec.example", StringComparison.OrdinalIgnoreCase)))
            {
                avatarUrl = rawAvatar;
            }
            else
            {
                avatarUrl = $"https://evvetec.example/data/avatars/m/{xfId / 1000}/{xfId}.jpg";
            }

            // Only a JSON `true` literal counts; the string "true" does not.
            var forumReplyBypass = body.TryGetProperty("forumReplyBypass", out var bypassFlag)
                && bypassFlag.ValueKind == JsonValueKind.True;

            PatchQuotaState? patchQuota = null;
            if (body.TryGetProperty("patchQuota", out var quotaElement)
                && quotaElement.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    // Any deserialization failure yields null instead of failing the login.
                    patchQuota = System.Text.Json.JsonSerializer.Deserialize(
                        quotaElement.GetRawText(),
                        EVVETEC.Shared.AppJsonContext.Default.PatchQuotaState);
                }
                catch
                {
                    patchQuota = null;
                }
            }

            // QA access comes from quota source "owner" or "role", otherwise from either
            // permission string, otherwise from the legacy flag. The first match wins, and
            // non-string permission entries are skipped.
            var qaAccess = patchQuota?.Source is "owner" or "role";
            if (!qaAccess && body.TryGetProperty("permissions", out var permissionsElement)
                && permissionsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var permissionElement in permissionsElement.EnumerateArray())
                {
                    if (permissionElement.ValueKind == JsonValueKind.String)
                    {
                        var permissionString = permissionElement.GetString();
                        if (permissionString == "launcher.qa.access" || permissionString == "launcher.admin.access")
                        {
                            qaAccess = true;
                            break;
                        }
                    }
                }
            }

            if (!qaAccess && body.TryGetProperty("canSubmitTestProof", out var legacyQaFlag)
                && legacyQaFlag.ValueKind == JsonValueKind.True)
            {
                qaAccess = true;
            }

            // The stored profile keeps the GUID subject as `UserId`, while the returned `UserInfo`
            // uses xfId as `UserId`.
            _tokens.UserId = subject;
            _tokens.Username = stableDisplayName;
            _tokens.AvatarUrl = avatarUrl;
            // The server may clamp session expiry below the optimistic access-token TTL. Never let a
            // stale local value outlive an authoritative session response.
            _tokens.ExpiresAt = new[] { _tokens.ExpiresAt, DateTimeOffset.FromUnixTimeSeconds(expires) }.Min();
            // Read by `InvalidateSessionFromRemote` to decide whether a session existed.
            _api.SetLastKnownUserId(xfId.ToString(CultureInfo.InvariantCulture));

            return new UserInfo
            {
                UserId = xfId.ToString(CultureInfo.InvariantCulture),
                Username = stableDisplayName,
                DisplayName = stableDisplayName,
                AvatarUrl = avatarUrl,
                ForumReplyBypass = forumReplyBypass,
                PatchQuota = patchQuota,
                CanSubmitTestProof = qaAccess
            };
        }
        finally
        {
            // Disposes whichever response is still held, including after early returns and throws.
            response?.Dispose();
        }
    }

    /// <summary>
    /// Checks two boolean flag spellings, then three status fields for "BANNED" ignoring case and
    /// surrounding spaces. Example: {"status":" banned "} is true, while {"is_banned":"true"} is
    /// false because a JSON `true` is required.
    /// </summary>
    private static bool IsBannedBody(JsonElement body)
    {
        if (body.TryGetProperty("is_banned", out var flag) && flag.ValueKind == JsonValueKind.True)
            return true;
        if (body.TryGetProperty("isBanned", out var flagCamel) && flagCamel.ValueKind == JsonValueKind.True)
            return true;
        foreach (var statusKey in new[] { "account_status", "accountStatus", "status" })
        {
            if (body.TryGetProperty(statusKey, out var status) && status.ValueKind == JsonValueKind.String)
            {
                var value = status.GetString();
                if (value is not null && value.Trim().Equals("BANNED", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads up to 4096 bytes and reports a ban from the ban shape or a `reasonCode` of
    /// `ACCOUNT_BANNED`. An unreadable or non-JSON body counts as no ban.
    /// </summary>
    private static async Task<bool> ResponseIndicatesBanAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Best-effort sniffing of structured 403 portal payloads such as { "isBanned": true }.
        try
        {
            var body = await NativeHttp.ReadAsync(response, 4096, ct).ConfigureAwait(false);
            if (IsBannedBody(body))
                return true;
            if (body.TryGetProperty("reasonCode", out var reason)
                && reason.ValueKind == JsonValueKind.String
                && reason.GetString() is { } rawReason
                && rawReason.Trim().Equals("ACCOUNT_BANNED", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        catch
        {
            // Unstructured 403 is treated as ordinary session invalidation.
        }
        return false;
    }

    /// <summary>
    /// Local state is cleared before the revoke call, so the session is gone locally even if
    /// revocation fails. A non-success status throws to the caller after the gate is released, and
    /// no request is made when there was no access token.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var accessToken = _tokens?.AccessToken;
            Clear();
            if (accessToken is null) return;
            using var response = await _portal.PostAsync("https://portal.evvetec.example/api/v1/native/oauth/revoke",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = _options.PublicClientId,
                    ["token"] = accessToken
                }), ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unsubscribes first, then disposes the objects this instance holds. `_api` and `_storage` are
    /// left to their owner.
    /// </summary>
    public void Dispose()
    {
        _api.SessionTerminationObserved -= OnApiSessionTerminationObserved;
        _portal.Dispose();
        _gate.Dispose();
        _sessionProof.Dispose();
    }
}
