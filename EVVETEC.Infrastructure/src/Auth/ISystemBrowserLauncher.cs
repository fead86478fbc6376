/*
 * Contract for opening an authorization address in the system browser.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Auth;

public interface ISystemBrowserLauncher
{
    void Open(Uri authorizationUri);
}
