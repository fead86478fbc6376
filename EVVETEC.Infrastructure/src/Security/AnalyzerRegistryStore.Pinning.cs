/*
 * Keeps a signed registry of analysis modules in a JSON cache file and pins it, so that only newer
 * revisions, or an identical one, can replace it. AcceptAsync validates an incoming registry and
 * takes an exclusive lock file. It then compares the registry with the cached or in-memory copy,
 * rejecting rollbacks, same-revision conflicts and dropped revocations, and writes it through a
 * temporary file that is moved into place. SelectAsync and DiscoverySnapshotAsync reread and
 * revalidate the file on every call. All three share one semaphore and the _current field, the
 * highest revision seen in this process, which acts as a floor when an older file appears on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

/// <summary>Exact-pins the offline analysis-module trust registry.</summary>
public sealed class AnalyzerRegistryStore : IDisposable
{
    /// <summary>
    /// _key holds the trust anchor's SPKI bytes, and _minimumRevision is the lowest revision
    /// Validate will ever accept.
    /// </summary>
    private readonly string _path; private readonly byte[] _key; private readonly string _keyId; private readonly TimeProvider _clock; private readonly long _minimumRevision;
    /// <summary>
    /// _current is the last registry accepted or verified in this process, so a rollback is still
    /// caught after the cache file is replaced or deleted.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1); private AnalyzerModuleRegistry? _current;
    /// <summary>
    /// The cache file name is fixed under the fully resolved directory, and the key is imported
    /// once only to prove that it parses.
    /// </summary>
    public AnalyzerRegistryStore(string cacheDirectory, string publicKeySpkiBase64, string keyId, long minimumRevision = 1, TimeProvider? clock = null)
    { _path = Path.Combine(Path.GetFullPath(cacheDirectory), "analysis-registry.json"); _key = Convert.FromBase64String(publicKeySpkiBase64); using var probe = ECDsa.Create(); probe.ImportSubjectPublicKeyInfo(_key, out _);
        // Only 256-bit keys and a minimum revision of at least 1 pass, and the clock defaults to
        // the system clock.
        if (probe.KeySize != 256 || minimumRevision < 1) throw new ArgumentException("Invalid registry trust anchor."); _keyId = keyId; _minimumRevision = minimumRevision; _clock = clock ?? TimeProvider.System; }
    public async Task<AnalyzerRegistryResult> AcceptAsync(AnalyzerModuleRegistry registry, CancellationToken ct = default)
    {
        // temporary tracks a partial file, which the finally block deletes if the method exits
        // before the move.
        await _gate.WaitAsync(ct); string? temporary = null;
        try {
            // Full validation, including freshness, runs before anything on disk is touched.
            var verified = Validate(registry, requireFresh: true); if (!verified.Success) return verified;
            if (!SafeAncestors()) return new(false, "REGISTRY_CACHE_UNSAFE"); Directory.CreateDirectory(Path.GetDirectoryName(_path)!); var lockPath = _path + ".lock"; if (File.Exists(lockPath) && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0) return new(false, "REGISTRY_CACHE_UNSAFE");
            // The handle is held until the method returns, so another opener that honours
            // FileShare.None gets an IOException, which maps to REGISTRY_CACHE_UNAVAILABLE.
            using var handle = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // A cache file that exists but fails to read or validate blocks acceptance instead of
            // being overwritten. If _current is newer, it becomes the baseline: with the file at
            // revision 5 and _current at 7, comparisons use 7.
            var stored = await ReadCached(ct); if (File.Exists(_path) && stored is null) return new(false, "REGISTRY_CACHE_INVALID"); if (_current is not null && (stored is null || stored.Revision < _current.Revision)) stored = _current;
            if (stored is not null)
            {
                // With revision 7 stored, an incoming revision 6 is refused.
                if (registry.Revision < stored.Revision) return new(false, "REGISTRY_ROLLBACK_REJECTED");
                // An equal revision is allowed only when its signing payload matches exactly, so
                // re-accepting the same registry succeeds.
                if (registry.Revision == stored.Revision && AnalyzerRegistrySigningPayload.Create(registry) != AnalyzerRegistrySigningPayload.Create(stored)) return new(false, "REGISTRY_REVISION_CONFLICT");
                // Each stored revoked hash must still be present (case-insensitive), so new
                // revocations may be added but none removed.
                if (stored.RevokedPayloadHashes.Any(hash => !registry.RevokedPayloadHashes.Contains(hash, StringComparer.OrdinalIgnoreCase))) return new(false, "REGISTRY_REVOCATION_REMOVAL_REJECTED");
            }
            // A unique name with CreateNew means no existing file is overwritten, and the stream
            // closes before the move.
            temporary = _path + "." + Guid.NewGuid().ToString("N") + ".partial"; await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) await JsonSerializer.SerializeAsync(stream, registry, AppJsonContext.Default.AnalyzerModuleRegistry, ct);
            // The ancestors are rechecked just before the overwrite move, temporary is cleared so
            // the finally block leaves the moved file alone, and _current changes only after
            // success.
            ct.ThrowIfCancellationRequested(); if (!SafeAncestors()) return new(false, "REGISTRY_CACHE_UNSAFE"); File.Move(temporary, _path, true); temporary = null; _current = registry; return new(true, "REGISTRY_ACCEPTED", registry.Revision);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(false, "REGISTRY_CACHE_UNAVAILABLE"); }
        finally { if (temporary is not null) try { File.Delete(temporary); } catch (IOException) { } _gate.Release(); }
    }
    internal async Task<(AnalyzerModuleSelection? Selection, string ReasonCode)> SelectAsync(string moduleId, string version, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A missing, oversized or invalid file all read as REGISTRY_OFFLINE_UNAVAILABLE.
            if (!SafeAncestors()) return (null, "REGISTRY_CACHE_UNSAFE"); var registry = await ReadCached(ct); if (registry is null) return (null, "REGISTRY_OFFLINE_UNAVAILABLE"); if (_current is not null && registry.Revision < _current.Revision) return (null, "REGISTRY_ROLLBACK_REJECTED");
            // ReadCached validates without freshness, so this second pass is what turns an expired
            // file into REGISTRY_EXPIRED.
            var verified = Validate(registry, requireFresh: true); if (!verified.Success) return (null, verified.ReasonCode);
            // SingleOrDefault cannot throw on duplicates because Validate rejects repeated
            // (ModuleId, Version) pairs. The revocation set is copied case-insensitively into the
            // selection.
            var module = registry.Modules.SingleOrDefault(module => module.ModuleId == moduleId && module.Version == version); if (module is null) return (null, "MODULE_NOT_REGISTERED"); _current = registry; return (new(module, new HashSet<string>(registry.RevokedPayloadHashes, StringComparer.OrdinalIgnoreCase), registry.ValidUntil), "REGISTRY_VERIFIED");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return (null, "REGISTRY_CACHE_UNAVAILABLE"); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Lets a caller recheck a selection later on the store's clock; equality with ValidUntil
    /// counts as stale.
    /// </summary>
    internal bool IsFresh(AnalyzerModuleSelection selection) => selection.RegistryValidUntil > _clock.GetUtcNow();
    internal async Task<(AnalyzerModuleRegistry? Registry, string ReasonCode)> DiscoverySnapshotAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The same rollback and validity gates as SelectAsync, but the whole registry is
            // returned.
            if (!SafeAncestors()) return (null, "REGISTRY_CACHE_UNSAFE"); var registry = await ReadCached(ct); if (registry is null) return (null, "REGISTRY_OFFLINE_UNAVAILABLE"); if (_current is not null && registry.Revision < _current.Revision) return (null, "REGISTRY_ROLLBACK_REJECTED");
            var verified = Validate(registry, requireFresh: true); if (!verified.Success) return (null, verified.ReasonCode); _current = registry; return (registry, "REGISTRY_VERIFIED");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return (null, "REGISTRY_CACHE_UNAVAILABLE"); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Checks run in this order: structure and size bounds, time window, freshness, signer id, then
    /// the signature. ReadCached passes requireFresh false.
    /// </summary>
    private AnalyzerRegistryResult Validate(AnalyzerModuleRegistry registry, bool requireFresh)
    {
        // Strictly amplification-bounded structure validation before signature canonicalization/ECDSA work.
        const int maximumModuleIdLength = 80;
        const int maximumVersionLength = 32;
        const int maximumSignatureLength = 128;
        const int maximumDownloadUrlLength = 2048;
        const int maximumPayloadFormatLength = 32;
        const int maximumEntryPointLength = 240;
        const int maximumAnalysisKinds = 32;
        const int maximumAnalysisKindLength = 80;
        const int maximumEngines = 10;
        const int maximumRuntimeLength = 32;
        const int maximumMinimumCoreVersionLength = 32;
        const int maximumSigningKeyIdLength = 80;
        const int maximumModules = 128;
        const int maximumRevokedHashes = 4_096;
        // Rejects a revision below the minimum, null or oversized collections, null modules,
        // duplicate module pairs, any field outside its bound, revoked hashes that are not 64 hex
        // characters, and case-insensitive duplicate revoked hashes.
        if (registry.Revision < _minimumRevision || registry.Modules is null || registry.Modules.Count > maximumModules || registry.RevokedPayloadHashes is null || registry.RevokedPayloadHashes.Count > maximumRevokedHashes || registry.Modules.Any(module => module is null) || registry.Modules.GroupBy(module => (module.ModuleId, module.Version)).Any(group => group.Count() > 1) || registry.Modules.Any(module =>
            module.ModuleId is not { Length: >= 2 and <= maximumModuleIdLength } || module.Version is not { Length: <= maximumVersionLength } || module.Signature is not { Length: <= maximumSignatureLength } || module.DownloadUrl is not { Length: <= maximumDownloadUrlLength } || module.PayloadFormat is not { Length: <= maximumPayloadFormatLength } || module.EntryPoint is not { Length: <= maximumEntryPointLength } || module.AnalysisKinds is not { Length: <= maximumAnalysisKinds } || module.AnalysisKinds.Any(kind => kind is null || kind.Length > maximumAnalysisKindLength) || module.SupportedEngines is not { Length: <= maximumEngines } || module.Runtime is not { Length: <= maximumRuntimeLength } || module.MinimumCoreVersion is not { Length: <= maximumMinimumCoreVersionLength } || module.SigningKeyId is not { Length: <= maximumSigningKeyIdLength } || module.PayloadSha256 is not { Length: 64 }) || registry.RevokedPayloadHashes.Any(hash => hash is not { Length: 64 } || !hash.All(Uri.IsHexDigit)) || registry.RevokedPayloadHashes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != registry.RevokedPayloadHashes.Count) return new(false, "REGISTRY_INVALID");
        // The window must be positive and at most one day, and IssuedAt may run at most five
        // minutes ahead of now. Issued at 10:00 and valid until 10:01 the next day fails.
        var now = _clock.GetUtcNow(); if (registry.ValidUntil <= registry.IssuedAt || registry.ValidUntil - registry.IssuedAt > TimeSpan.FromDays(1) || registry.IssuedAt > now.AddMinutes(5)) return new(false, "REGISTRY_TIME_INVALID");
        // The key id match is exact and ordinal.
        if (requireFresh && registry.ValidUntil <= now) return new(false, "REGISTRY_EXPIRED"); if (registry.SigningKeyId != _keyId) return new(false, "REGISTRY_SIGNER_UNTRUSTED"); try
        {
            // The 80–128 character bound is checked before Base64 decoding. VerifyData here uses
            // the fixed-size IEEE P1363 format, whose 64 bytes for P-256 encode as 88 characters.
            var signature = registry.Signature; if (signature is null || signature.Length is < 80 or > maximumSignatureLength) return new(false, "REGISTRY_SIGNATURE_INVALID"); using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(_key, out _); return key.VerifyData(Encoding.UTF8.GetBytes(AnalyzerRegistrySigningPayload.Create(registry)), Convert.FromBase64String(registry.Signature), HashAlgorithmName.SHA256) ? new(true, "REGISTRY_VERIFIED", registry.Revision) : new(false, "REGISTRY_SIGNATURE_INVALID");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return new(false, "REGISTRY_SIGNATURE_INVALID"); }
    }
    /// <summary>
    /// Returns null for a missing file, a file of zero bytes or over 1 MiB, or content that fails
    /// Validate. JSON errors propagate to the caller's catch.
    /// </summary>
    private async Task<AnalyzerModuleRegistry?> ReadCached(CancellationToken ct)
    {
        if (!File.Exists(_path)) return null; await using var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read); if (input.Length is <= 0 or > 1_048_576) return null;
        var registry = await JsonSerializer.DeserializeAsync(input, AppJsonContext.Default.AnalyzerModuleRegistry, ct); return registry is not null && Validate(registry, false).Success ? registry : null;
    }
    /// <summary>
    /// Walks from the file path up to the root. Components that do not exist are skipped, and any
    /// existing one marked as a reparse point fails the check.
    /// </summary>
    private bool SafeAncestors() { for (var current = _path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false; return true; }
    public void Dispose() => _gate.Dispose();
}
