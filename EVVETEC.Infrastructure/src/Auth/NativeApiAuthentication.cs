using System.Net;
using System.Net.Http;

namespace EVVETEC.Infrastructure.Auth;

/// <summary>
/// Sends a request on the API client and recovers once from an expired access token.
/// </summary>
public static class NativeApiAuthentication
{
    private static readonly TimeSpan RecoveryWindow = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RecoveryPoll = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A 401 on an authenticated request makes the client's session guard hand the session to
    /// NativeAuthenticationService, which refreshes it in the background and sets a new bearer on
    /// the same client. The request is sent again once that new bearer appears, within ten
    /// seconds. Returns null when the request could not be sent or the session did not recover,
    /// so the caller treats it like any failed check.
    /// </summary>
    public static async Task<HttpResponseMessage?> SendWithRecoveryAsync(HttpClient client, string method, string path, HttpContent? body, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var bearer = client.DefaultRequestHeaders.Authorization?.Parameter;
            HttpResponseMessage response;
            try
            {
                // Not disposed, because disposing the request would also dispose a body that the
                // retry sends again.
                var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = body };
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null;
            }

            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0 || bearer is null)
                return response;
            response.Dispose();
            var deadline = DateTimeOffset.UtcNow + RecoveryWindow;
            while (client.DefaultRequestHeaders.Authorization?.Parameter is var current
                   && (current is null || current == bearer))
            {
                // A cleared bearer means the session ended instead of refreshing.
                if (current is null || DateTimeOffset.UtcNow >= deadline) return null;
                await Task.Delay(RecoveryPoll, ct).ConfigureAwait(false);
            }
        }
    }
}
