using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Auth;

/// <summary>
/// Sign-in for the legacy backend through the XenForo public OAuth2 client: PKCE in the system
/// browser with the fixed loopback callback, the code exchanged at the token endpoint, the account
/// read from the current-user endpoint, and the access token used as the API bearer. Tokens are
/// kept in TokenStorage and renewed with the refresh_token grant.
/// </summary>
public sealed class BackendAuthenticationService : IAuthenticationService, IDisposable
{
    private readonly AuthenticationConfiguration _configuration;
    private readonly TokenStorage _storage;
    private readonly EvvetecHttpClientFactory _api;
    private readonly ISystemBrowserLauncher _browser;
    private readonly HttpClient _identity;
    private readonly EvvetecLogger? _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredTokens? _tokens;

    public BackendAuthenticationService(
        AuthenticationConfiguration configuration,
        TokenStorage storage,
        EvvetecHttpClientFactory api,
        ISystemBrowserLauncher? browser = null,
        HttpMessageHandler? integrationIdentity = null,
        EvvetecLogger? logger = null)
    {
        _configuration = configuration;
        _storage = storage;
        _api = api;
        _browser = browser ?? new SystemBrowserLauncher();
        _logger = logger;
        // Integration runs hand in the identity transport; the handler built here follows no
        // redirect and sends no cookie.
        _identity = new HttpClient(integrationIdentity ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            disposeHandler: integrationIdentity is null)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        _tokens = storage.LoadTokens();
        if (_tokens is not null && string.IsNullOrEmpty(_tokens.AccessToken)) Clear();
        if (IsAuthenticated)
        {
            _api.SetBearerToken(_tokens!.AccessToken);
            _api.SetLastKnownUserId(_tokens.UserId);
        }
        _api.SessionTerminationObserved += OnApiSessionTerminationObserved;
    }

    public bool IsAuthenticated => _tokens is { IsExpired: false };
    public bool IsMock => false;

    /// <summary>
    /// True in the last minute of the access token's life, or after it has expired, as long as a
    /// refresh token is held.
    /// </summary>
    public bool ShouldRefreshBeforeProtectedCall =>
        _tokens?.RefreshToken is not null && _tokens.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(60);

    private void OnApiSessionTerminationObserved(int statusCode, bool isBanned, string? reasonCode)
    {
        // A ban ends the session. Any other termination only expires the access token, so the next
        // protected call refreshes it first.
        if (isBanned) Clear();
        else if (_tokens is not null) _tokens.ExpiresAt = DateTimeOffset.MinValue;
    }

    public async Task<AuthResult> LoginAsync(CancellationToken ct = default)
    {
        if (!_configuration.IsConfigured)
            return AuthResult.Fail("EVVETEC giriş yapılandırması bu derlemede eksik.");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Clear();
            var pending = PkceAuthorization.CreateSession();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromMinutes(3));
            var redirectUri = _configuration.GetRedirectUri();
            LoopbackAuthorizationListener listener;
            try
            {
                listener = LoopbackAuthorizationListener.Start(redirectUri);
            }
            catch (InvalidOperationException busy)
            {
                // The listener's message tells the user which callback port is taken.
                return AuthResult.Fail(busy.Message);
            }
            using var _ = listener;
            var parameters = new Dictionary<string, string>
            {
                ["client_id"] = _configuration.ClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = redirectUri.AbsoluteUri,
                ["scope"] = _configuration.Scopes,
                ["state"] = pending.State,
                ["code_challenge"] = pending.Challenge,
                ["code_challenge_method"] = "S256"
            };
            _browser.Open(new Uri(_configuration.AuthorizationEndpoint + "?" + string.Join('&', parameters.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)))));
            var callback = await listener.WaitForCallbackAsync(deadline.Token).ConfigureAwait(false);
            if (!callback.IsSuccess || !PkceAuthorization.StatesMatch(pending.State, callback.State))
            {
                _logger?.Warning("Giriş callback'i doğrulanamadı.");
                return AuthResult.Fail(callback.ErrorMessage ?? "OAuth state doğrulaması başarısız.");
            }

            using var response = await _identity.PostAsync(_configuration.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _configuration.ClientId,
                ["code"] = callback.Code!,
                ["redirect_uri"] = redirectUri.AbsoluteUri,
                ["code_verifier"] = pending.Verifier
            }), deadline.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            AcceptTokens(await NativeHttp.ReadAsync(response, 16384, deadline.Token).ConfigureAwait(false));
            var user = await ReadCurrentUserAsync(deadline.Token).ConfigureAwait(false);
            Persist();
            _logger?.Info("EVVETEC hesabıyla giriş yapıldı.");
            return AuthResult.Ok(user);
        }
        catch (AccountAccessException banned) when (banned.Status == AccountAccessStatus.AccountBanned)
        {
            Clear();
            return AuthResult.Fail("Hesabınızın erişimi kısıtlandığı için giriş yapılamadı.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Clear();
            return AuthResult.Fail("Tarayıcıdaki giriş işlemi zaman aşımına uğradı. Lütfen yeniden deneyin.");
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or KeyNotFoundException
            or InvalidOperationException or IOException or FormatException)
        {
            Clear();
            _logger?.Warning("Giriş doğrulanamadı: " + ex.GetType().Name);
            return AuthResult.Fail("Giriş doğrulanamadı. Yeniden giriş yapın.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// While the access token has more than a minute left only the account is read again;
    /// otherwise the refresh token is exchanged first. An unreachable service keeps the tokens; a
    /// refused refresh token ends the session.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_tokens is null || !IsAuthenticated && _tokens.RefreshToken is null)
                return AuthResult.Fail("Oturum bulunamadı. Devam etmek için giriş yapın.");
            if (ShouldRefreshBeforeProtectedCall)
            {
                using var response = await _identity.PostAsync(_configuration.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = _configuration.ClientId,
                    ["refresh_token"] = _tokens.RefreshToken!
                }), ct).ConfigureAwait(false);
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    Clear();
                    return AuthResult.Fail("Oturumunuzun süresi doldu. Devam etmek için yeniden giriş yapın.");
                }
                response.EnsureSuccessStatusCode();
                AcceptTokens(await NativeHttp.ReadAsync(response, 16384, ct).ConfigureAwait(false));
                Persist();
            }
            var user = await ReadCurrentUserAsync(ct).ConfigureAwait(false);
            Persist();
            return AuthResult.Ok(user);
        }
        catch (AccountAccessException banned) when (banned.Status == AccountAccessStatus.AccountBanned)
        {
            Clear();
            return AuthResult.Fail("Hesabınızın erişimi kısıtlandığı için oturum kapatıldı.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return AuthResult.Fail("EVVETEC sunucusuna şu an ulaşılamıyor. Bağlantı düzelince yeniden deneyin.");
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Clear();
            _logger?.Warning("Oturum yenilenemedi: " + ex.GetType().Name);
            return AuthResult.Fail("Oturum yenilenemedi. Yeniden giriş yapın.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<UserInfo?> GetCurrentUserAsync(CancellationToken ct = default)
    {
        var result = await RefreshAsync(ct).ConfigureAwait(false);
        return result.Success ? result.User : null;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Local state is wiped first; a failed revoke still reaches the caller.
            var accessToken = _tokens?.AccessToken;
            Clear();
            if (string.IsNullOrEmpty(accessToken)) return;
            using var response = await _identity.PostAsync(_configuration.LogoutEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = _configuration.ClientId,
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
    /// Reads an OAuth2 token answer: a Bearer access token with a positive lifetime and an
    /// optional refresh token, which otherwise carries over from the previous record.
    /// </summary>
    private void AcceptTokens(JsonElement body)
    {
        var access = body.GetProperty("access_token").GetString();
        var expires = body.GetProperty("expires_in").GetInt32();
        var refresh = body.TryGetProperty("refresh_token", out var refreshElement) && refreshElement.ValueKind == JsonValueKind.String
            ? refreshElement.GetString()
            : _tokens?.RefreshToken;
        if (string.IsNullOrWhiteSpace(access) || access.Length > 2048 || expires < 1
            || !string.Equals(body.GetProperty("token_type").GetString(), "Bearer", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Erişim yanıtı doğrulanamadı.");
        _tokens = new StoredTokens
        {
            AccessToken = access,
            RefreshToken = string.IsNullOrWhiteSpace(refresh) ? null : refresh,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expires),
            UserId = _tokens?.UserId ?? "",
            Username = _tokens?.Username ?? "",
            AvatarUrl = _tokens?.AvatarUrl
        };
        _api.SetBearerToken(access);
    }

    /// <summary>
    /// Reads the XenForo current-user answer, {"me": {user_id, username, avatar_urls, is_banned,
    /// user_state}}. The account must stay the one already stored, and a banned account throws.
    /// </summary>
    private async Task<UserInfo> ReadCurrentUserAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _configuration.CurrentUserEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokens!.AccessToken);
        using var response = await _identity.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidDataException("Hesap bilgisi okunamadı.");
        response.EnsureSuccessStatusCode();
        var me = (await NativeHttp.ReadAsync(response, 65536, ct).ConfigureAwait(false)).GetProperty("me");
        var userId = me.GetProperty("user_id").GetInt64();
        var id = userId.ToString(CultureInfo.InvariantCulture);
        if (userId < 1 || (_tokens.UserId.Length > 0 && _tokens.UserId != id))
            throw new InvalidDataException("Hesap kimliği doğrulanamadı.");
        var banned = me.TryGetProperty("is_banned", out var bannedElement) && bannedElement.ValueKind == JsonValueKind.True;
        if (banned) throw new AccountAccessException(AccountAccessStatus.AccountBanned, "ACCOUNT_BANNED");
        var username = me.GetProperty("username").GetString();
        var displayName = string.IsNullOrWhiteSpace(username) ? "Üye #" + id : username.Trim();
        string? avatar = me.TryGetProperty("avatar_urls", out var avatars) && avatars.ValueKind == JsonValueKind.Object
            && avatars.TryGetProperty("m", out var medium) && medium.ValueKind == JsonValueKind.String
            && Uri.TryCreate(medium.GetString(), UriKind.Absolute, out var avatarUri) && avatarUri.Scheme == Uri.UriSchemeHttps
            ? avatarUri.AbsoluteUri
            : null;
        _tokens.UserId = id;
        _tokens.Username = displayName;
        _tokens.AvatarUrl = avatar;
        _api.SetLastKnownUserId(id);
        return new UserInfo
        {
            UserId = id,
            Username = displayName,
            DisplayName = displayName,
            AvatarUrl = avatar,
            AccountState = me.TryGetProperty("user_state", out var state) && state.ValueKind == JsonValueKind.String ? state.GetString() : null,
            IsBanned = false,
            IsBanStatusKnown = bannedElement.ValueKind is JsonValueKind.False
        };
    }

    private void Persist()
    {
        if (_tokens is null) return;
        try
        {
            _storage.SaveTokens(_tokens);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Token storage is best effort; the session still works in memory.
            _logger?.Warning("Oturum kaydı yazılamadı: " + ex.GetType().Name);
        }
    }

    private void Clear()
    {
        _tokens = null;
        _storage.ClearTokens();
        _api.ClearBearerToken();
        _api.ClearLastKnownUserId();
    }

    public void Dispose()
    {
        _api.SessionTerminationObserved -= OnApiSessionTerminationObserved;
        _identity.Dispose();
        _gate.Dispose();
    }
}
