using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace EVVETEC.Infrastructure.Auth;

public sealed partial class NativeAuthenticationService
{
    /// <summary>
    /// Renews the session with its proof-bound refresh token. While the access token still has
    /// more than 60 seconds left, only the session is read again, so concurrent callers that
    /// queued behind a refresh never spend the rotated token twice. The token request carries the
    /// refresh token and a signature of this device's proof key over the client id and the token
    /// hash (NativeSessionProof.SignRefresh); the answer is checked like the sign-in answer.
    /// A network failure, timeout, 429 or 5xx keeps the session and reports a transient failure.
    /// A refusal ends the session.
    /// </summary>
    public async Task<AuthResult> RefreshAsync(CancellationToken ct = default)
    {
        LastFailureWasTransient = false;
        if (!_options.IsConfigured)
        {
            return AuthResult.Fail("Launcher erişiminin sunucu kaydı ve güven anahtarı henüz hazır değil.");
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_refreshToken is null && !IsAuthenticated)
            {
                return AuthResult.Fail(_lastInvalidationNotice ?? "Oturum bulunamadı. Devam etmek için giriş yapın.");
            }

            if (_refreshToken is not null && (!IsAuthenticated || ShouldRefreshBeforeProtectedCall))
            {
                using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, "https://portal.evvetec.example/api/v1/native/oauth/token")
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "refresh_token",
                        ["client_id"] = _options.PublicClientId,
                        ["refresh_token"] = _refreshToken,
                        ["refresh_proof"] = _sessionProof.SignRefresh(_options.PublicClientId, _refreshToken)
                    })
                };
                using var response = await _portal.SendAsync(tokenRequest, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500)
                {
                    return Transient();
                }
                if (!response.IsSuccessStatusCode)
                {
                    // A refused refresh token cannot be retried: the session ends, and a ban in
                    // the body is reported as a ban.
                    var refusedBan = await ResponseIndicatesBanAsync(response, ct).ConfigureAwait(false);
                    InvalidateSessionFromRemote(refusedBan, refusedBan ? "ACCOUNT_BANNED" : "SESSION_INVALID");
                    return AuthResult.Fail(_lastInvalidationNotice!);
                }
                var body = await NativeHttp.ReadAsync(response, 8192, ct).ConfigureAwait(false);
                AcceptTokens(body);
                // The old refresh token is spent once the portal answered, so the rotated one is
                // stored before the session read, which may still fail transiently.
                Persist();
            }

            var user = await ReadCurrentUserAsync(ct).ConfigureAwait(false);
            if (user is null)
            {
                var invalidation = _lastInvalidationNotice ?? "Merkezi oturum doğrulanamadı.";
                Clear();
                return AuthResult.Fail(invalidation);
            }
            Persist();
            return AuthResult.Ok(user);
        }
        catch (AccountAccessException authorityFailure) when (authorityFailure.Status == AccountAccessStatus.AccountBanned)
        {
            Clear();
            return AuthResult.Fail("Hesabınızın erişimi kısıtlandığı için giriş yapılamadı.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Transient();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return Transient();
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Clear();
            return AuthResult.Fail("Launcher oturumu yenilenemedi. Yeniden giriş yapın.");
        }
        finally
        {
            _gate.Release();
        }
    }
}
