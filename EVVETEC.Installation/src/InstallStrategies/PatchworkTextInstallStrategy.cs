/*
 * Patchwork text installs hand the context unchanged to a private file overlay strategy, so they
 * use the same preflight and copy flow.
 */
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using System.IO.Compression;
using EVVETEC.Installation.Security;

namespace EVVETEC.Installation.InstallStrategies;

/// <summary>
/// patchwork_text kurulum modu. Dosya kopyalama işini FileOverlayInstallStrategy'ye devreder.
/// </summary>
public sealed class PatchworkTextInstallStrategy : IInstallStrategy
{
    /// <summary>
    /// Built with the default delta preparation.
    /// </summary>
    private readonly FileOverlayInstallStrategy _overlay = new();

    public InstallStrategyKind Kind => InstallStrategyKind.PatchworkText;

    public Task<InstallResult> InstallAsync(InstallContext context)
    {
        return _overlay.InstallAsync(context);
    }
}
