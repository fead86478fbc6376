using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.InstallStrategies;

/// <summary>
/// bepinex_plugin kurulum modu. Eklenti dosyaları manifestteki BepInEx yollarına yerleştirilir;
/// dosya kopyalama işini FileOverlayInstallStrategy'ye devreder.
/// </summary>
public sealed class BepInExPluginInstallStrategy : IInstallStrategy
{
    private readonly FileOverlayInstallStrategy _overlay = new();

    public InstallStrategyKind Kind => InstallStrategyKind.BepInExPlugin;

    public Task<InstallResult> InstallAsync(InstallContext context)
    {
        return _overlay.InstallAsync(context);
    }
}
