using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Authorization-neutral facade over the backend versioned realm and
/// entitlement-bound native grant protocols.
/// </summary>
public interface INativeContentDelivery
{
    /// <summary>
    /// Check IsConfigured before calling DownloadContentAsync.
    /// </summary>
    bool IsConfigured { get; }
    /// <summary>
    /// The returned string is produced by the implementation; the contract here does not say what
    /// it holds.
    /// </summary>
    Task<string> DownloadContentAsync(
        GameDefinition game,
        PatchManifest manifest,
        string cacheDirectory,
        IProgress<InstallationProgress>? progress,
        CancellationToken ct = default);
}
