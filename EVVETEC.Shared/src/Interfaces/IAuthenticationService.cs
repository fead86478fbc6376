/*
 * Authentication contract: it reports whether a user is signed in or mocked, logs in, logs out,
 * refreshes, and returns the current user.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EVVETEC.Shared.Interfaces;

public interface IAuthenticationService
{
    bool IsAuthenticated { get; }
    bool IsMock { get; }
    Task<AuthResult> LoginAsync(CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<AuthResult> RefreshAsync(CancellationToken ct = default);
    Task<UserInfo> GetCurrentUserAsync(CancellationToken ct = default);
}
