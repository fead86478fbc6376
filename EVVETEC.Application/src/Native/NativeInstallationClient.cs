/*
 * Downloads the signed catalog, release and installation documents, verifies them, and decides
 * which release to install for a game. ForGameAsync verifies the catalog and picks a release id,
 * then hands the same catalog bytes to GetAsync so they are not downloaded again. GetAsync reads
 * the two release documents, verifies all three together, and retries once from fresh copies if
 * verification fails. Every read goes through ReadBytesWithRetryAsync with six attempts and a 2
 * MiB cap. Failures other than cancellation are tagged for diagnostics and rethrown unchanged.
 */
namespace EVVETEC.Application.Native;

using EVVETEC.Infrastructure.Security;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Catalog;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class NativeInstallationClient(EvvetecHttpClientFactory http, NativeClientOptions options)
{
    public async Task<NativeInstallationMetadata?> ForGameAsync(string gameId, CancellationToken ct = default, byte[]? verifiedCatalogBytes = null, string? preferredReleaseId = null)
    {
        try
        {
        // Format "D" accepts only the hyphenated 8-4-4-4-12 form.
        if (!Guid.TryParseExact(gameId, "D", out _)) throw new InvalidDataException("Native oyun kimliği geçersiz.");
        // Caller-supplied bytes skip the download but are still verified on the next line.
        var catalog = verifiedCatalogBytes ?? await ReadBytesWithRetryAsync("catalog", 2 * 1024 * 1024, ct).ConfigureAwait(false);
        var catalogDocument = NativeEnvelopeVerifier.Verify(catalog, "catalog", options.CatalogPins, ServerClock.UtcNow);
        var document = catalogDocument.GetProperty("data");
        var releases = document.GetProperty("releases");
        if (releases.GetArrayLength() > 5000) throw new InvalidDataException("Native yayın listesi sınırı aşıldı.");
        string? selectedRelease = null;
        // A valid preferred id bypasses the catalog search entirely; an invalid one falls back to
        // it, and a release from another game is caught after GetAsync.
        if (!string.IsNullOrWhiteSpace(preferredReleaseId) && Guid.TryParseExact(preferredReleaseId, "D", out _)) selectedRelease = preferredReleaseId;
        else {
            var matches = releases.EnumerateArray().Where(r => r.GetProperty("gameId").GetString() == gameId).ToArray();
            if (matches.Length == 0) {
                // With no listed release, the game's variants are scanned. The last valid
                // releaseId wins unless a primary is reached first: [A, B primary, C] gives B, and
                // [A, C] gives C.
                if (document.TryGetProperty("games", out var games) && games.ValueKind == JsonValueKind.Array) { var game = games.EnumerateArray().FirstOrDefault(g => g.ValueKind == JsonValueKind.Object && g.GetProperty("gameId").GetString() == gameId); if (game.ValueKind == JsonValueKind.Object && game.TryGetProperty("variants", out var variants) && variants.ValueKind == JsonValueKind.Array) foreach (var v in variants.EnumerateArray()) if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("releaseId", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParseExact(id.GetString(), "D", out _)) { selectedRelease = id.GetString(); if (v.TryGetProperty("isPrimary", out var p) && p.ValueKind == JsonValueKind.True) break; } }
                if (selectedRelease is null) return null;
            } else if (matches.Length == 1) selectedRelease = matches[0].GetProperty("releaseId").GetString(); else {
                string? primaryVariantRelease = null; var hasVariants = false;
                // Records that variants exist and takes the releaseId of the first variant flagged
                // primary.
                if (document.TryGetProperty("games", out var games) && games.ValueKind == JsonValueKind.Array) { var game = games.EnumerateArray().FirstOrDefault(g => g.ValueKind == JsonValueKind.Object && g.GetProperty("gameId").GetString() == gameId); if (game.ValueKind == JsonValueKind.Object && game.TryGetProperty("variants", out var variants) && variants.ValueKind == JsonValueKind.Array && variants.GetArrayLength() > 0) { hasVariants = true; foreach (var v in variants.EnumerateArray()) if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("isPrimary", out var p) && p.ValueKind == JsonValueKind.True && v.TryGetProperty("releaseId", out var id) && id.ValueKind == JsonValueKind.String) { primaryVariantRelease = id.GetString(); break; } } }
                // Several releases without any variants are ambiguous and rejected.
                if (!hasVariants) throw new InvalidDataException("Oyun için tek etkin native yayın gerekli.");
                var primaryRelease = string.IsNullOrWhiteSpace(primaryVariantRelease) ? default : matches.FirstOrDefault(r => r.GetProperty("releaseId").GetString() == primaryVariantRelease);
                // The primary variant counts only if it is among the matches. Otherwise the first
                // match is used: with matches [R1, R2], primary R2 gives R2, while a primary R9
                // gives R1.
                selectedRelease = primaryRelease.ValueKind == JsonValueKind.Object ? primaryRelease.GetProperty("releaseId").GetString() : matches[0].GetProperty("releaseId").GetString();
            }
        }
        // Passing the catalog bytes keeps selection and verification on one catalog snapshot.
        var plan = await GetAsync(selectedRelease!, ct, catalog).ConfigureAwait(false);
        if (plan.Game.GameId != gameId) throw new InvalidDataException("Native oyun ile yayın eşleşmiyor.");
        return plan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { NativeDeliveryDiagnostics.Attach(ex, "ManifestFetch"); throw; }
    }
    public async Task<NativeInstallationMetadata> GetAsync(string releaseId, CancellationToken ct = default, byte[]? verifiedCatalogBytes = null)
    {
        try {
        // Validating the id before it is placed into request paths keeps the URLs to a fixed
        // shape.
        if (!Guid.TryParseExact(releaseId, "D", out _)) throw new InvalidDataException("Native release kimliği geçersiz.");
        var catalog = verifiedCatalogBytes ?? await ReadBytesWithRetryAsync("catalog", 2 * 1024 * 1024, ct).ConfigureAwait(false);
        var release = await ReadBytesWithRetryAsync($"releases/{releaseId}", 2 * 1024 * 1024, ct).ConfigureAwait(false);
        var bytes = await ReadBytesWithRetryAsync($"releases/{releaseId}/installation", 2 * 1024 * 1024, ct).ConfigureAwait(false);
        using var document = JsonDocument.Parse(bytes);
        NativeInstallationMetadata plan;
        // Catalog, release and installation data are verified as one set against the options and
        // server time.
        try { plan = await NativeInstallationMetadata.VerifyAsync(catalog, release, document.RootElement, options, ServerClock.UtcNow, ct).ConfigureAwait(false); }
        catch (InvalidDataException) {
            // After a verification failure, waits 500 ms and refetches all three documents,
            // including a caller-supplied catalog. A second failure propagates.
            await Task.Delay(500, ct).ConfigureAwait(false);
            catalog = await ReadBytesWithRetryAsync("catalog", 2 * 1024 * 1024, ct).ConfigureAwait(false);
            release = await ReadBytesWithRetryAsync($"releases/{releaseId}", 2 * 1024 * 1024, ct).ConfigureAwait(false);
            bytes = await ReadBytesWithRetryAsync($"releases/{releaseId}/installation", 2 * 1024 * 1024, ct).ConfigureAwait(false);
            using var freshMetadata = JsonDocument.Parse(bytes);
            plan = await NativeInstallationMetadata.VerifyAsync(catalog, release, freshMetadata.RootElement, options, ServerClock.UtcNow, ct).ConfigureAwait(false);
        }
        // The verified plan must name exactly the requested release.
        if (plan.ReleaseId != releaseId) throw new InvalidDataException("İstenen native release ile yanıt eşleşmiyor.");
        return plan;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { NativeDeliveryDiagnostics.Attach(ex, "ManifestFetch", "NATIVE_MANIFEST_VERIFY_FAILED"); throw; }
    }
    private async Task<byte[]> ReadBytesWithRetryAsync(string path, int maximum, CancellationToken ct)
    {
        // Attempts run from 0 to 5, six requests in total, matching the 6 passed to diagnostics.
        for (var attempt=0; ; attempt++)
        {
            // Reading only headers leaves the body to BytesAsync, which receives the size limit.
            HttpResponseMessage response; try { response = await http.Client.GetAsync($"{path}?schema_version=1", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
            catch (HttpRequestException) when (attempt < 5) { await Task.Delay(NativeEncryptedDeliveryClient.Backoff(attempt, null), ct).ConfigureAwait(false); continue; }
            catch (HttpRequestException ex) { NativeDeliveryDiagnostics.Attach(ex, "ManifestFetch", "MANIFEST_FETCH_NETWORK_ERROR", null, null, null, attempt + 1, 6); throw; }
            // Disposes the response on every path, including the retry continue.
            using (response) {
                if (NativeEncryptedDeliveryClient.IsTransient(response.StatusCode) && attempt < 5) { await Task.Delay(NativeEncryptedDeliveryClient.Backoff(attempt, response), ct).ConfigureAwait(false); continue; }
                // A non-success status, or a transient one on the sixth attempt, goes to
                // ThrowForResponseAsync with the attempt count.
                if (!response.IsSuccessStatusCode) await NativeDeliveryDiagnostics.ThrowForResponseAsync(response, "ManifestFetch", "MANIFEST_FETCH", attempt + 1, 6, ct).ConfigureAwait(false);
                return await NativeHttp.BytesAsync(response, maximum, ct).ConfigureAwait(false);
            }
        }
    }
}
