/*
 * Fetches the analyzer module payload described by a manifest, checks its size and SHA-256 against
 * that manifest, and caches it as cacheRoot/moduleId/version/HASH.module. Expected failures come
 * back as a result with a reason code rather than an exception. The public GetAsync picks the
 * manifest from the registry and hands it to the internal GetAsync. It then looks the entry up
 * again and rejects the file if the entry has expired, its signing payload changed, or fresh
 * revocations now fail validation. Cache work runs one call at a time, and a download goes to a
 * random .partial file that is moved into place only after every check passes.
 */
using System.Security.Cryptography;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Models;
namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Failures carry only a reason code; VerifiedPath is set only by the two success returns of the
/// internal GetAsync.
/// </summary>
public sealed record AnalyzerModuleCacheResult(bool Success, string ReasonCode, string? VerifiedPath = null);
public sealed class AnalyzerModuleCache : IDisposable
{
    /// <summary>
    /// _gate admits one internal GetAsync at a time per instance, so two callers never write the
    /// same target or partial file at once.
    /// </summary>
    private readonly string _root; private readonly AnalyzerModuleVerifier _verifier; private readonly HttpClient _http; private readonly TimeSpan _timeout; private readonly SemaphoreSlim _gate = new(1,1);
    /// <summary>
    /// The timeout must lie in (0, 2 minutes] and defaults to 60 seconds. The default handler turns
    /// off automatic redirects so that a 3xx response reaches the status check in GetAsync instead
    /// of being followed.
    /// </summary>
    public AnalyzerModuleCache(string cacheRoot, AnalyzerModuleVerifier verifier, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    { _root = Path.GetFullPath(cacheRoot); _verifier = verifier; _timeout = timeout ?? TimeSpan.FromSeconds(60); if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromMinutes(2)) throw new ArgumentOutOfRangeException(nameof(timeout)); handler ??= new HttpClientHandler { AllowAutoRedirect = false }; _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) }; }
    public async Task<AnalyzerModuleCacheResult> GetAsync(AnalyzerRegistryStore registry, string moduleId, string version, string coreVersion, bool offline = false, CancellationToken ct = default)
    {
        var (selection, reason) = await registry.SelectAsync(moduleId, version, ct);
        if (selection is null) return new(false, reason);
        var result = await GetAsync(selection.Manifest, coreVersion, selection.Revocations, offline, ct);
        if (!result.Success) return result;
        // The second lookup, made after the file is ready, catches registry changes that happened
        // while it was downloading.
        var (fresh,freshReason) = await registry.SelectAsync(moduleId, version, ct);
        if (fresh is null) return new(false, freshReason);
        if (!registry.IsFresh(fresh)) return new(false, "REGISTRY_EXPIRED");
        // Comparing the canonical signing payloads detects any change to signed fields between the
        // two lookups, such as a different hash published mid-download.
        if (AnalyzerModuleSigningPayload.Create(fresh.Manifest) != AnalyzerModuleSigningPayload.Create(selection.Manifest)) return new(false, "MODULE_REGISTRY_CHANGED");
        // The originally selected manifest is checked against the fresh revocation set, so a hash
        // revoked during the download fails here even though the file is already cached.
        var validation = _verifier.Validate(selection.Manifest, coreVersion, fresh.Revocations);
        return validation.Success ? result : new(false, validation.ReasonCode);
    }
    /// <summary>
    /// Does the cache-or-download work for a manifest that has already been chosen, returning the
    /// verified file path on success.
    /// </summary>
    internal async Task<AnalyzerModuleCacheResult> GetAsync(AnalyzerModuleManifest manifest, string coreVersion, IReadOnlySet<string> revokedHashes, bool offline = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Validating first means a rejected manifest never takes the gate or touches the disk.
        var validation = _verifier.Validate(manifest, coreVersion, revokedHashes); if (!validation.Success) return new(false, validation.ReasonCode);
        using var deadline = new CancellationTokenSource(_timeout);
        // The caller token and the deadline are linked so either can stop the work; the catch
        // clauses below tell them apart, rethrowing caller cancellation and reporting any other
        // cancellation, including the HttpClient timeout, as MODULE_DOWNLOAD_TIMEOUT.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        // entered lets finally release the semaphore only if it was taken. temporary holds the
        // partial file name until the move, so finally deletes it after every early return or
        // failure.
        var token = linked.Token; var entered = false; string? temporary = null;
        try
        {
            await _gate.WaitAsync(token);
            entered = true;
            var directory = Path.Combine(_root, manifest.ModuleId, manifest.Version);
            if (!HasSafeAncestors(directory)) return new(false, "MODULE_CACHE_PATH_UNSAFE");
            Directory.CreateDirectory(directory);
            // Upper-casing the hash gives one file name per payload, whatever hex casing the
            // manifest uses.
            var path = Path.Combine(directory, manifest.PayloadSha256.ToUpperInvariant() + ".module");
            if (File.Exists(path))
            {
                if (!HasSafeAncestors(path)) return new(false, "MODULE_CACHE_PATH_UNSAFE");
                // A cached file that fails Matches (wrong length or hash) falls through to a fresh
                // download, which later overwrites it.
                if (await Matches(path, manifest, token))
                {
                    var cached = _verifier.Validate(manifest, coreVersion, revokedHashes);
                    return cached.Success ? new(true, "MODULE_CACHE_VERIFIED", path) : new(false, cached.ReasonCode);
                }
            }
            // Offline mode can only serve a cached file that matches.
            if (offline) return new(false, "MODULE_OFFLINE_UNAVAILABLE");
            // ResponseHeadersRead lets the status and length headers be checked before the body is
            // read.
            using var response = await _http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is >= 300 and < 400) return new(false, "MODULE_REDIRECT_REJECTED");
            if (!response.IsSuccessStatusCode) return new(false, "MODULE_DOWNLOAD_UNAVAILABLE");
            // A missing Content-Length is allowed; the counting loop below still enforces the
            // size.
            if (response.Content.Headers.ContentLength is { } remote && remote != manifest.PayloadBytes) return new(false, "MODULE_SIZE_MISMATCH");
            // A random name in the target directory keeps the final move within one directory, and
            // CreateNew fails rather than reuse an existing file.
            temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920]; long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer.AsMemory(), token); if (read == 0) break;
                    // Stops as soon as the body grows past the declared size. For example, with
                    // PayloadBytes 1000, a read that brings total to 1001 returns before that
                    // chunk is written.
                    total += read; if (total > manifest.PayloadBytes) return new(false, "MODULE_SIZE_MISMATCH");
                    await output.WriteAsync(buffer.AsMemory(0,read), token);
                }
                // Rejects a body shorter than declared.
                if (total != manifest.PayloadBytes) return new(false, "MODULE_SIZE_MISMATCH");
            }
            // Both streams are closed by now, so Matches rereads the complete partial file from
            // disk.
            if (!await Matches(temporary, manifest, token)) return new(false, "MODULE_HASH_MISMATCH");
            var downloaded = _verifier.Validate(manifest, coreVersion, revokedHashes);
            if (!downloaded.Success) return new(false, downloaded.ReasonCode);
            // Checked again right before the move, because the directory tree may have changed
            // during the download.
            if (!HasSafeAncestors(path)) return new(false, "MODULE_CACHE_PATH_UNSAFE");
            // overwrite replaces a stale cached file that failed Matches; clearing temporary keeps
            // finally from deleting the file just moved.
            File.Move(temporary, path, overwrite: true); temporary = null;
            return new(true, "MODULE_DOWNLOADED_VERIFIED", path);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return new(false, "MODULE_DOWNLOAD_TIMEOUT"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException) { return new(false, "MODULE_CACHE_UNAVAILABLE"); }
        finally { if (temporary is not null) { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } if (entered) _gate.Release(); }
    }
    /// <summary>
    /// Checks the length first, so a wrong-size file is rejected without hashing; the hex digest is
    /// compared case-insensitively.
    /// </summary>
    private static async Task<bool> Matches(string path, AnalyzerModuleManifest manifest, CancellationToken ct)
    { await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync:true); if (stream.Length != manifest.PayloadBytes) return false; var hash = await SHA256.HashDataAsync(stream,ct); return string.Equals(Convert.ToHexString(hash), manifest.PayloadSha256, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from path up to its root through Path.GetDirectoryName, skipping levels that do not
    /// exist yet, and fails if any existing file or directory carries the ReparsePoint attribute
    /// (symbolic link or junction).
    /// </summary>
    private static bool HasSafeAncestors(string path)
    {
        for (string? current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return false;
        }
        return true;
    }
    public void Dispose() { _http.Dispose(); _gate.Dispose(); }
}
