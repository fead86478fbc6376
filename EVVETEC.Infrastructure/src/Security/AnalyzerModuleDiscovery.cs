/*
 * Lists the analyzer modules usable for one game engine and core version. It reads a registry
 * snapshot from the store and keeps the modules that the verifier accepts against that snapshot's
 * revoked hashes. It then reduces them to the newest version of each module id, sorted by id.
 */
using System.Security.Authentication;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public sealed record AvailableAnalyzerModule(
    string ModuleId,
    string Version,
    IReadOnlyList<string> AnalysisKinds);

public sealed record AnalyzerDiscoveryResult(
    bool Success,
    string ReasonCode,
    IReadOnlyList<AvailableAnalyzerModule> Modules);

public sealed class AnalyzerModuleDiscovery(
    AnalyzerRegistryStore registry,
    AnalyzerModuleVerifier verifier)
{
    public async Task<AnalyzerDiscoveryResult> DiscoverAsync(
        GameEngineKind engine,
        string coreVersion,
        CancellationToken ct = default)
    {
        var snapshot = await registry.DiscoverySnapshotAsync(ct);
        var cached = snapshot.Registry;
        // A missing registry ends discovery with the snapshot's own reason code and an empty
        // module list.
        if (cached is null)
            return new AnalyzerDiscoveryResult(
                false,
                snapshot.ReasonCode,
                Array.Empty<AvailableAnalyzerModule>());
        // Hashes match regardless of case, so an upper-case revocation entry still blocks a
        // lower-case manifest hash.
        var revocations = new HashSet<string>(
            cached.RevokedPayloadHashes,
            StringComparer.OrdinalIgnoreCase);
        // Version.Parse cannot fail here, because only manifests that passed the verifier's
        // version checks reach the grouping. Ordering by Version picks 1.10 over 1.9, which a
        // string sort would not.
        var modules = cached.Modules
            .Where(module =>
                module.SupportedEngines.Contains(engine) &&
                module.AnalysisKinds.Length > 0 &&
                verifier.Validate(module, coreVersion, revocations).Success)
            .GroupBy(module => module.ModuleId, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(module => Version.Parse(module.Version))
                .First())
            .OrderBy(module => module.ModuleId, StringComparer.Ordinal)
            .Select(module => new AvailableAnalyzerModule(
                module.ModuleId,
                module.Version,
                module.AnalysisKinds.ToArray()))
            .ToArray();
        // Success is true even when nothing qualified, and the reason code tells the empty result
        // apart.
        return new AnalyzerDiscoveryResult(
            true,
            modules.Length == 0
                ? "MODULE_ENGINE_UNAVAILABLE"
                : "MODULE_DISCOVERY_COMPLETE",
            modules);
    }
}
