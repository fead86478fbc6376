/*
 * Reports and queries a user's quota of active patch installations over HTTP. GetQuotaAsync reads
 * the current snapshot. The install, uninstall and snapshot sync methods build a request and hand
 * it to SendSyncAsync, which posts it and parses the reply with ParseSnapshot. Each request first
 * awaits the optional session refresh, then runs under its own short timeout. Transport errors,
 * timeouts, non-success statuses and malformed bodies become null instead of exceptions. A 409
 * reply carrying the quota-exceeded code becomes a PatchQuotaExceededException, which is either
 * thrown or folded into a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application.Native;

public sealed class NativeInstallationQuotaClient
{
    private readonly EvvetecHttpClientFactory http;
    /// <summary>
    /// Awaited before every request when present. Its exceptions go through the same catch filter
    /// as the request itself.
    /// </summary>
    private readonly Func<CancellationToken, Task>? ensureFreshSession;

    public NativeInstallationQuotaClient(
        EvvetecHttpClientFactory http,
        Func<CancellationToken, Task>? ensureFreshSession = null)
    {
        this.http = http;
        this.ensureFreshSession = ensureFreshSession;
    }

    /// <summary>
    /// Only RecordQuotaExceeded sets this and only ClearLastQuotaExceeded resets it. The sync
    /// methods never set it themselves, so callers must record a caught quota exception explicitly.
    /// </summary>
    public PatchQuotaExceededException? LastQuotaExceeded { get; private set; }

    public void RecordQuotaExceeded(PatchQuotaExceededException exception) =>
        LastQuotaExceeded = exception;

    public void ClearLastQuotaExceeded() => LastQuotaExceeded = null;

    public async Task<PatchQuotaSnapshotResponse?> GetQuotaAsync(CancellationToken ct = default)
    {
        try
        {
            // The refresh runs before the timeout source is created, so its duration does not
            // count against the six seconds.
            if (ensureFreshSession is not null) await ensureFreshSession(ct).ConfigureAwait(false);
            // The linked source cancels either when the caller cancels or after six seconds,
            // whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            // With ResponseHeadersRead the body is not buffered by HttpClient, and
            // NativeHttp.BytesAsync reads it under a 65,536-byte limit.
            using var response = await http.Client.GetAsync(
                "installations/quota?schema_version=1",
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            // Not found and every other non-success status both give null, so callers cannot tell
            // them from a transport failure.
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await NativeHttp.BytesAsync(response, 64 * 1024, timeout.Token)
                .ConfigureAwait(false);
            return ParseSnapshot(bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or JsonException or InvalidDataException or OperationCanceledException
            && !ct.IsCancellationRequested)
        {
            // The filter applies only while the caller's token is not cancelled. A timeout of the
            // linked source surfaces as OperationCanceledException and lands here, while caller
            // cancellation rethrows the exception.
            return null;
        }
    }

    public Task<PatchQuotaSnapshotResponse?> SyncSnapshotAsync(
        IEnumerable<string> installedGameIds,
        CancellationToken ct = default)
    {
        // Ids are trimmed, non-GUIDs are dropped and duplicates are removed case-insensitively.
        // For example, [" 1b4e28ba-2fa1-11d2-883f-0016d3cca427 ",
        // "1B4E28BA-2FA1-11D2-883F-0016D3CCA427", "abc"] sends one id.
        var ids = installedGameIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && Guid.TryParseExact(id.Trim(), "D", out _))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The same filtered list goes out as both installed and active ids, with Reconcile set. A
        // quota conflict comes back as a snapshot instead of being thrown.
        return SendSyncAsync(
            new PatchQuotaSyncRequest
            {
                SchemaVersion = 1,
                Action = "snapshot",
                Reconcile = true,
                InstalledGameIds = ids,
                ActiveGameIds = ids
            },
            throwOnQuotaExceeded: false,
            ct);
    }

    public Task<PatchQuotaSnapshotResponse?> SyncInstallAsync(
        string gameId,
        string? releaseId,
        string? variantKey,
        string? patchVersion,
        CancellationToken ct = default)
    {
        // An invalid game id returns an already completed null task without any network call.
        if (!Guid.TryParseExact(gameId, "D", out _))
            return Task.FromResult<PatchQuotaSnapshotResponse?>(null);
        // A release id that is not a GUID is sent as null, a blank variant becomes "primary", and
        // the patch version is trimmed or left null.
        return SendSyncAsync(
            new PatchQuotaSyncRequest
            {
                SchemaVersion = 1,
                Action = "install",
                GameId = gameId,
                ReleaseId = !string.IsNullOrWhiteSpace(releaseId) &&
                    Guid.TryParseExact(releaseId, "D", out _) ? releaseId : null,
                VariantKey = string.IsNullOrWhiteSpace(variantKey) ? "primary" : variantKey.Trim(),
                PatchVersion = string.IsNullOrWhiteSpace(patchVersion) ? null : patchVersion.Trim()
            },
            throwOnQuotaExceeded: false,
            ct);
    }

    public Task<PatchQuotaSnapshotResponse?> SyncUninstallAsync(
        string gameId,
        CancellationToken ct = default)
    {
        if (!Guid.TryParseExact(gameId, "D", out _))
            return Task.FromResult<PatchQuotaSnapshotResponse?>(null);
        return SendSyncAsync(
            new PatchQuotaSyncRequest
            {
                SchemaVersion = 1,
                Action = "uninstall",
                GameId = gameId
            },
            throwOnQuotaExceeded: false,
            ct);
    }

    /// <summary>
    /// When throwOnQuotaExceeded is false, a quota conflict yields a snapshot built from the
    /// conflict body; when true, it throws PatchQuotaExceededException to the caller.
    /// </summary>
    public async Task<PatchQuotaSnapshotResponse?> SendSyncAsync(
        PatchQuotaSyncRequest request,
        bool throwOnQuotaExceeded,
        CancellationToken ct = default)
    {
        try
        {
            if (ensureFreshSession is not null) await ensureFreshSession(ct).ConfigureAwait(false);
            var json = JsonSerializer.Serialize(
                request,
                AppJsonContext.Default.PatchQuotaSyncRequest);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Sync posts get eight seconds, two more than the quota read.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var msg = new HttpRequestMessage(
                HttpMethod.Post,
                "installations/sync?schema_version=1");
            msg.Content = new StringContent(
                json,
                Encoding.UTF8,
                new MediaTypeHeaderValue("application/json"));
            using var response = await http.Client.SendAsync(
                msg,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            // A 409 response is read fully before deciding, because only its body says whether it
            // is a quota conflict.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                var conflict = await NativeHttp.BytesAsync(
                    response,
                    64 * 1024,
                    timeout.Token).ConfigureAwait(false);
                if (TryParseQuotaExceeded(conflict, out var ex))
                {
                    if (throwOnQuotaExceeded) throw ex!;
                    // The synthesized snapshot carries schema version 1 plus the conflict's quota
                    // and its list of active installations.
                    return new PatchQuotaSnapshotResponse
                    {
                        SchemaVersion = 1,
                        Quota = ex!.Quota,
                        ActiveInstallations = ex.ActiveInstallations.ToList()
                    };
                }
                // A 409 response without the quota-exceeded code is treated like any other
                // failure.
                return null;
            }
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await NativeHttp.BytesAsync(response, 64 * 1024, timeout.Token)
                .ConfigureAwait(false);
            return ParseSnapshot(bytes);
        }
        catch (PatchQuotaExceededException)
        {
            // This explicit rethrow keeps a thrown quota exception from ever falling into the
            // general filter below and becoming null.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or JsonException or InvalidDataException or OperationCanceledException
            && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts either a bare snapshot object or one wrapped in a "data" object. For {"data":{...}}
    /// the inner object is used, while for {"data":5} the root is deserialized as is.
    /// </summary>
    public static PatchQuotaSnapshotResponse ParseSnapshot(ReadOnlySpan<byte> utf8Bytes)
    {
        // The span is copied because JsonDocument.Parse needs memory it can hold, and MaxDepth 16
        // rejects deeper nesting with a JsonException.
        using var doc = JsonDocument.Parse(
            utf8Bytes.ToArray(),
            new JsonDocumentOptions { MaxDepth = 16 });
        var root = doc.RootElement;
        if (root.TryGetProperty("data", out var data) &&
            data.ValueKind == JsonValueKind.Object)
        {
            root = data;
        }
        return JsonSerializer.Deserialize(
                   root.GetRawText(),
                   AppJsonContext.Default.PatchQuotaSnapshotResponse)!;
    }

    public static bool TryParseQuotaExceeded(
        ReadOnlySpan<byte> utf8Bytes,
        out PatchQuotaExceededException? exception)
    {
        exception = null;
        // An empty body is rejected before any parsing.
        if (utf8Bytes.Length == 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(
                utf8Bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 16 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // A string "code" on the root wins, and "error.code" is consulted only when the root
            // has none.
            string? code = null;
            if (root.TryGetProperty("code", out var codeEl) &&
                codeEl.ValueKind == JsonValueKind.String)
            {
                code = codeEl.GetString();
            }
            else if (root.TryGetProperty("error", out var err) &&
                     err.ValueKind == JsonValueKind.Object &&
                     err.TryGetProperty("code", out var errCode) &&
                     errCode.ValueKind == JsonValueKind.String)
            {
                code = errCode.GetString();
            }
            // A missing code stays null, so it fails this comparison and returns false.
            if (!string.Equals(
                    code,
                    "ACTIVE_PATCH_QUOTA_EXCEEDED",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Quota and active installations are optional; when they are absent or of the wrong
            // kind, the exception carries null for them.
            PatchQuotaState? quota = null;
            if (root.TryGetProperty("quota", out var quotaEl) &&
                quotaEl.ValueKind == JsonValueKind.Object)
            {
                quota = JsonSerializer.Deserialize(
                    quotaEl.GetRawText(),
                    AppJsonContext.Default.PatchQuotaState);
            }
            List<ActivePatchInstallationItem>? active = null;
            if (root.TryGetProperty("activeInstallations", out var activeEl) &&
                activeEl.ValueKind == JsonValueKind.Array)
            {
                active = JsonSerializer.Deserialize(
                    activeEl.GetRawText(),
                    AppJsonContext.Default.ListActivePatchInstallationItem);
            }
            // A missing, non-string or blank message falls back to a fixed default text.
            var message = root.TryGetProperty("message", out var msgEl) &&
                          msgEl.ValueKind == JsonValueKind.String &&
                          !string.IsNullOrWhiteSpace(msgEl.GetString())
                ? msgEl.GetString()!
                : "Aktif Türkçe yama kurulum kotanız dolu.";
            exception = new PatchQuotaExceededException(message, quota, active);
            return true;
        }
        catch
        {
            // Any parse or deserialization failure returns false. The exception stays null,
            // because it is assigned only just before returning true.
            return false;
        }
    }
}
