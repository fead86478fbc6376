using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.InstallStrategies;

/// <summary>
/// unity_asset_injection kurulum modu. Yamalı Unity varlık dosyaları oyunun veri klasörüne yazılır;
/// dosya kopyalama işini FileOverlayInstallStrategy'ye devreder.
/// </summary>
public sealed class UnityAssetInjectionInstallStrategy : IInstallStrategy
{
    private readonly FileOverlayInstallStrategy _overlay = new();

    public InstallStrategyKind Kind => InstallStrategyKind.UnityAssetInjection;

    public Task<InstallResult> InstallAsync(InstallContext context)
    {
        return _overlay.InstallAsync(context);
    }
}
