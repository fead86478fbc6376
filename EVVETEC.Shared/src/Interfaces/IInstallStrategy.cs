/*
 * Install strategy keyed by kind, run with an install context.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IInstallStrategy
{
    InstallStrategyKind Kind { get; }
    Task<InstallResult> InstallAsync(InstallContext context);
}
