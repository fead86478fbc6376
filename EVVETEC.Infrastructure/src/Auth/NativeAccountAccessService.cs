/*
 * Derives the launcher's access flags from the current signed-in user. A user means an active
 * account whose download and install rights also depend on delivery configuration and a policy
 * callback. No user means an expired session or, for a NativeAuthenticationService keeping a
 * session through a transient failure, an unreachable backend. Network and data-format exceptions
 * from the lookup are reported as backend-unavailable instead of being thrown.
 */
using System.Net.Http;
using System.Text.Json;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Auth;

/// <summary>
/// Masaüstü sahipliği tek XenForo hesabı üzerinden kurar.
///
/// İndirme ve kurulum yalnızca dağıtım yapılandırılmışsa ve izin politikası onay verirse açılır; aksi halde kapalı kalır.
/// </summary>
public sealed class NativeAccountAccessService : IAccountAccessService
{
    private readonly IAuthenticationService _authentication;
    private readonly bool _deliveryConfigured;
    /// <summary>
    /// Optional gate for download and install. When it is null, both rights stay false.
    /// </summary>
    private readonly Func<bool>? _mutationPolicy;

    public NativeAccountAccessService(
        IAuthenticationService authentication,
        bool deliveryConfigured = false,
        Func<bool>? mutationPolicy = null)
    {
        _authentication = authentication;
        _deliveryConfigured = deliveryConfigured;
        _mutationPolicy = mutationPolicy;
    }

    public async Task<AccountAccessResult> CheckAccessAsync(
        AccountAccessOperation operation,
        bool forceRefresh = false,
        CancellationToken ct = default,
        string? gameId = null)
    {
        try
        {
            var user = await _authentication.GetCurrentUserAsync(ct).ConfigureAwait(false);
            // A session kept through a transient failure means the service is unreachable, not that
            // the session expired.
            var unreachable = _authentication is NativeAuthenticationService { HasRecoverableSession: true, LastFailureWasTransient: true };
            // With no user, Authenticated and all capability flags keep their defaults in the
            // result.
            if (user is null)
                return new AccountAccessResult
                {
                    Status = unreachable ? AccountAccessStatus.BackendUnavailable : AccountAccessStatus.SessionExpired,
                    ReasonCode = unreachable ? "BACKEND_UNAVAILABLE" : "SESSION_EXPIRED"
                };

            return new AccountAccessResult
            {
                Authenticated = true,
                Status = AccountAccessStatus.Active,
                CanUseLauncher = true,
                CanViewCatalog = true,
                CanDownload = _deliveryConfigured && _mutationPolicy?.Invoke() == true,
                CanInstall = _deliveryConfigured && _mutationPolicy?.Invoke() == true,
                IsLauncherAdmin = false,
                User = user,
                ReasonCode = "ACTIVE"
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or KeyNotFoundException)
        {
            return new AccountAccessResult
            {
                Status = AccountAccessStatus.BackendUnavailable,
                ReasonCode = "BACKEND_UNAVAILABLE"
            };
        }
    }
}
