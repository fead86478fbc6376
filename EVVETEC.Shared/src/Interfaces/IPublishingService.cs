using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Abstraction for publishing games via a GameBackend Provider.
/// </summary>
public interface IPublishingService
{
    /// <summary>Provider identifier or human-readable service name.</summary>
    string ServiceName { get; }

    /// <summary>True when the service is ready to accept publish requests.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Publish a game definition and its package to the catalog.
    /// </summary>
    Task<PublishResult> PublishGameAsync(
        GameDefinition game,
        PatchManifest manifest,
        string packageZipPath,
        IProgress<string>? log = null,
        CancellationToken ct = default);

    /// <summary>Publish or update the full catalog document.</summary>
    Task<PublishResult> PublishCatalogAsync(
        LauncherCatalog catalog,
        IProgress<string>? log = null,
        CancellationToken ct = default);

    /// <summary>Remove a game from the published catalog.</summary>
    Task<PublishResult> UnpublishGameAsync(
        string gameId,
        IProgress<string>? log = null,
        CancellationToken ct = default);
}
