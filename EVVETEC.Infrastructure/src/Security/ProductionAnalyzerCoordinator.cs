/*
 * Runs one analysis on a game folder. Before each run it refreshes the module registry from the
 * server, at most once every five minutes. The constructor builds a single verifier from the
 * configured key and repository URL and shares it among the cache, the discovery and the runner,
 * which all read the same registry store. Each call goes through the refresh, then discovery for
 * the engine and core version, then execution. Outcomes go out as reason codes through the
 * optional diagnostic callback, and the method returns null when no observation comes back.
 */
using System.Net.Http.Json;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Branding;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public sealed class ProductionAnalyzerCoordinator : IDisposable
{
    private readonly EvvetecHttpClientFactory _http;
    private readonly AnalyzerRegistryStore _registry;
    private readonly AnalyzerModuleCache _cache;
    private readonly AnalyzerModuleDiscovery _discovery;
    private readonly VerifiedAnalyzerRunner _runner;
    private readonly Action<string>? _diagnostic;
    private readonly string _coreVersion;
    /// <summary>
    /// Serializes refreshes so that concurrent analyses never send parallel registry requests; a
    /// caller that waited here finds the timestamp already fresh and returns at once.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Starts at MinValue so the first call always attempts a refresh.
    /// </summary>
    private DateTimeOffset _lastRefreshAttempt = DateTimeOffset.MinValue;

    public ProductionAnalyzerCoordinator(AppConfiguration config, EvvetecHttpClientFactory http, Action<string>? diagnostic = null, string? coreVersion = null)
    {
        _http = http; _diagnostic = diagnostic;
        // Falls back to the launcher version; this value is passed to both discovery and
        // execution.
        _coreVersion = coreVersion ?? EvvetecBranding.LauncherVersion;
        _registry = new AnalyzerRegistryStore(config.StateRoot, config.AnalyzerModulePublicKeySpkiBase64, config.AnalyzerModuleKeyId, 1, null);
        AnalyzerModuleVerifier verifier = new(config.AnalyzerModulePublicKeySpkiBase64, config.AnalyzerModuleKeyId, new Uri(config.AnalyzerModuleRepositoryUrl));
        _cache = new AnalyzerModuleCache(Path.Combine(config.CacheRoot, "AnalyzerModules"), verifier);
        _discovery = new AnalyzerModuleDiscovery(_registry, verifier);
        _runner = new VerifiedAnalyzerRunner(_registry, _cache, verifier);
    }

    /// <summary>
    /// Returns null when the module transport fails or no module matches; caller cancellation is
    /// not caught and propagates.
    /// </summary>
    public async Task<AnalyzerWorkerResponse?> AnalyzeAsync(GameEngineKind engine, string folder, string analysisKind, string relativePath, CancellationToken ct)
    {
        try
        {
            // Yavaş bir yenilemenin çağırana devam ettirilmemesi için zaman aşımı + önbellekli denetim.
            await RefreshRegistryAsync(ct).ConfigureAwait(false);
            AnalyzerDiscoveryResult discovery = await _discovery.DiscoverAsync(engine, _coreVersion, ct).ConfigureAwait(false);
            // Takes the first module, in discovery order, that lists the kind under exact
            // case-sensitive comparison.
            AvailableAnalyzerModule? module = discovery.Modules.FirstOrDefault(candidate => candidate.AnalysisKinds.Contains(analysisKind, StringComparer.Ordinal));
            // A successful discovery with no matching module still reports the discovery's own
            // reason code.
            if (!discovery.Success || module is null) { _diagnostic?.Invoke(discovery.ReasonCode); return null; }
            // The single input source uses the analysis kind as its id.
            AnalyzerExecutionResult result = await _runner.AnalyzeAsync(module.ModuleId, module.Version, _coreVersion, folder, analysisKind, [new AnalyzerInputSource(analysisKind, relativePath)], false, ct).ConfigureAwait(false);
            _diagnostic?.Invoke(result.ReasonCode);
            return result.Observation;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { _diagnostic?.Invoke("MODULE_TRANSPORT_UNAVAILABLE"); return null; }
    }

    private async Task RefreshRegistryAsync(CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
        // The timestamp is set before the request, so a failed or timed-out attempt also
        // suppresses retries for five minutes.
        if (DateTimeOffset.UtcNow - _lastRefreshAttempt < TimeSpan.FromMinutes(5)) return;
        _lastRefreshAttempt = DateTimeOffset.UtcNow;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, "intelligence/analyzer-registry");
            using HttpResponseMessage response = await _http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // An HTTP error keeps the previously stored registry in place.
            if (!response.IsSuccessStatusCode) { _diagnostic?.Invoke("REGISTRY_ENDPOINT_UNAVAILABLE"); return; }
            // Rejects a declared body over 1 MiB before reading it.
            if (response.Content.Headers.ContentLength > 1_048_576) return;
            await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using MemoryStream bytes = new(); byte[] buffer = new byte[16 * 1024];
            // Enforces the same 1 MiB cap while reading, for a missing or wrong Content-Length:
            // with 1,040,000 bytes buffered, a 16,384-byte read gives 1,056,384 and the refresh is
            // dropped silently.
            while (true) { int read = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false); if (read == 0) break; if (bytes.Length + read > 1_048_576) return; bytes.Write(buffer, 0, read); }
            // Web defaults give camelCase, case-insensitive property names, and enums are read
            // from their string names.
            AnalyzerModuleRegistry? registry = System.Text.Json.JsonSerializer.Deserialize<AnalyzerModuleRegistry>(bytes.ToArray(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });
            if (registry is null) return;
            // The store, built with the configured public key and key id, decides whether to
            // accept the registry; its reason code is reported.
            AnalyzerRegistryResult result = await _registry.AcceptAsync(registry, timeout.Token).ConfigureAwait(false);
            _diagnostic?.Invoke(result.ReasonCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { _diagnostic?.Invoke("REGISTRY_REFRESH_TIMEOUT"); return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Text.Json.JsonException)
        { _diagnostic?.Invoke("REGISTRY_REFRESH_UNAVAILABLE"); return; }
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Disposes the cache, the registry store and the gate.
    /// </summary>
    public void Dispose() { _cache.Dispose(); _registry.Dispose(); _refreshGate.Dispose(); }
}
