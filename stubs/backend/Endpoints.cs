// Stand-in for the EVVETEC launcher's backend: the routes of the native API, the sign-in portal, the delivery host
// and the image hosts, each answered from the data folder, the stand-in's keys and the requests it has seen.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EVVETEC.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace EVVETEC.Stubs.Backend;

public sealed partial class StandInBackend
{
    void MapApi(WebApplication app)
    {
        app.MapGet(Api + "session", (HttpContext context) =>
        {
            var (token, refusal) = Authenticate(context);
            if (token is null) return refusal!;
            return Json(new JsonObject
            {
                ["schemaVersion"] = 1, ["issuer"] = RoleKeys.Issuer, ["audience"] = RoleKeys.Audience, ["clientId"] = _clientId,
                ["scope"] = Scope, ["xf_id"] = State.XfId, ["sub"] = State.Subject, ["exp"] = token.Expires.ToUnixTimeSeconds(),
                ["username"] = State.Username, ["forumReplyBypass"] = State.ForumReplyBypass, ["patchQuota"] = QuotaState(),
                ["permissions"] = new JsonArray()
            });
        });
        app.MapGet(Api + "catalog", (HttpContext context) =>
            Authenticate(context).Refusal ?? Results.Bytes(Current(reread: true).Catalog, "application/json"));
        app.MapGet(Api + "releases/{id}", (HttpContext context, string id) =>
            Authenticate(context).Refusal ?? (Current().Releases.TryGetValue(id, out var release)
                ? Results.Bytes(release, "application/json") : Error(404, "RELEASE_NOT_FOUND")));
        app.MapGet(Api + "releases/{id}/installation", (HttpContext context, string id) =>
            Authenticate(context).Refusal ?? (_installations.TryGetValue(id, out var installation)
                ? Results.Bytes(installation, "application/json") : Error(404, "RELEASE_NOT_FOUND")));
        app.MapPost(Api + "releases/{id}/key-releases", KeyReleaseAsync);

        app.MapGet(Api + "status", (HttpContext context) =>
        {
            var body = Encoding.UTF8.GetBytes(Status().ToJsonString());
            var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..32] + "\"";
            context.Response.Headers.ETag = etag;
            return context.Request.Headers.IfNoneMatch == etag ? Results.StatusCode(304) : Results.Bytes(body, "application/json");
        });
        app.MapGet(Api + "community-metrics", () =>
        {
            var games = new JsonObject();
            foreach (var game in _data.Games)
            {
                var installs = State.Syncs.Count(s => s.Action == "install" && string.Equals(s.GameId, game.GameId, StringComparison.OrdinalIgnoreCase));
                var metric = new JsonObject
                {
                    ["uniqueInstallCount"] = installs > 0 ? 1 : 0, ["totalInstallOperations"] = installs,
                    ["forumReplyCount"] = State.ForumReplies.ContainsKey(game.GameId) ? 1 : 0
                };
                if (State.Maintenance) { metric["downloadAvailable"] = false; metric["availabilityStatus"] = "MAINTENANCE"; }
                games[game.GameId] = metric;
            }
            return Json(new JsonObject { ["schemaVersion"] = 1, ["games"] = games });
        });
        app.MapGet(Api + "bootstrap", () => Json(new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["status"] = Status(), ["announcements"] = _data.Announcements.DeepClone(), ["sponsorCampaigns"] = _data.SponsorCampaigns.DeepClone()
            }
        }));
        app.MapGet(Api + "updates/executable", (HttpContext context) =>
        {
            if (_updateManifest is null) return Error(404, "UPDATE_NOT_PUBLISHED");
            var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // The update document carries the signed manifest itself plus the kind of manifest it is.
            var data = JsonNode.Parse(State.UnpinnedUpdateKey ? SignUpdate(_data.Update!, RoleKeys.UnpinnedCatalog) : _updateManifest)!.AsObject();
            data["kind"] = "executable";
            return Results.Bytes(_keys.Envelope("update", RoleKeys.Update, data, Guid.NewGuid().ToString("D"), now, now.AddSeconds(300)),
                "application/json");
        });

        app.MapGet(Api + "installations/quota", (HttpContext context) => Authenticate(context).Refusal ?? Json(QuotaSnapshot()));
        app.MapPost(Api + "installations/sync", async (HttpContext context) =>
        {
            if (Authenticate(context).Refusal is { } refusal) return refusal;
            var request = await JsonSerializer.DeserializeAsync(context.Request.Body, AppJsonContext.Default.PatchQuotaSyncRequest);
            if (request is null) return Error(400, "INVALID_REQUEST");
            State.Syncs.Enqueue(request);
            lock (State.ActiveGameIds)
            {
                var active = State.ActiveGameIds;
                switch (request.Action)
                {
                    case "snapshot" when request.Reconcile:
                        active.Clear();
                        active.AddRange((request.ActiveGameIds ?? []).Select(id => Game(id)?.GameId).OfType<string>().Distinct());
                        break;
                    case "install" when Game(request.GameId) is { } game && !active.Contains(game.GameId):
                        if (QuotaFull()) return QuotaExceeded();
                        active.Add(game.GameId);
                        break;
                    case "uninstall":
                        active.RemoveAll(id => string.Equals(id, request.GameId, StringComparison.OrdinalIgnoreCase));
                        break;
                }
            }
            return Json(QuotaSnapshot());
        });

        app.MapPost(Api + "games/{id}/feedback", async (HttpContext context, string id) =>
        {
            if (Authenticate(context).Refusal is { } refusal) return refusal;
            var request = await JsonSerializer.DeserializeAsync(context.Request.Body, AppJsonContext.Default.GameFeedbackSubmissionRequest);
            if (Game(id) is null || request is null || !string.Equals(request.GameId, id, StringComparison.OrdinalIgnoreCase))
                return Error(404, "GAME_NOT_FOUND");
            State.Feedback.Enqueue(request);
            return Json(new JsonObject { ["accepted"] = true, ["feedbackId"] = Guid.NewGuid().ToString("D") });
        });
        app.MapPost(Api + "sponsors/{id}/click", async (HttpContext context, string id) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body);
            if ((string?)body?["campaign_id"] != id) return Error(400, "INVALID_REQUEST");
            State.SponsorClicks.Enqueue((id, (string?)body!["game_id"]));
            return Json(new JsonObject { ["recorded"] = true });
        });
        app.MapPost(Api + "analytics/events", async (HttpContext context) =>
        {
            var batch = await JsonSerializer.DeserializeAsync(context.Request.Body, AppJsonContext.Default.AnalyticsBatchRequest);
            if (batch is null || string.IsNullOrWhiteSpace(batch.SessionId))
                return Json(new JsonObject { ["accepted"] = false, ["reasonCode"] = "INVALID_BATCH" }, 400);
            State.AnalyticsBatches.Enqueue(batch);
            return Json(new JsonObject { ["accepted"] = true, ["reasonCode"] = null });
        });
        app.MapPost(Api + "support-reports", async (HttpContext context) =>
        {
            using var report = await JsonDocument.ParseAsync(context.Request.Body);
            State.SupportReports.Enqueue(report.RootElement.Clone());
            return Json(new JsonObject
            {
                ["id"] = report.RootElement.TryGetProperty("reportId", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString() : Guid.NewGuid().ToString("D")
            });
        });
        app.MapPost(Api + "intelligence/observations", async (HttpContext context) =>
        {
            if (Authenticate(context).Refusal is { } refusal) return refusal;
            using var observation = await JsonDocument.ParseAsync(context.Request.Body);
            State.Observations.Enqueue(observation.RootElement.Clone());
            return Json(new JsonObject { ["ok"] = true, ["code"] = "OBSERVATION_ACCEPTED", ["message"] = "", ["id"] = Guid.NewGuid().ToString("D") });
        });

        // Host-absolute on the API host: whether the user's reply on the game's forum thread has been seen.
        app.MapGet("/__host/{host}/api/forum/access", (HttpContext context, string? gameId) =>
        {
            if (Authenticate(context).Refusal is { } refusal) return refusal;
            if (Game(gameId) is not { } game) return Error(404, "GAME_NOT_FOUND");
            if (State.ForumUnavailable) return Error(503, "FORUM_UNAVAILABLE");
            var replied = State.ForumReplies.TryGetValue(game.GameId, out var at);
            return Json(new JsonObject
            {
                ["gameId"] = game.GameId, ["forumThreadId"] = game.ForumThreadId > 0 ? game.ForumThreadId : null,
                ["verified"] = replied, ["status"] = replied ? "FORUM_REPLY_VERIFIED" : "FORUM_REPLY_REQUIRED",
                ["verifiedAt"] = replied ? at.ToString("O") : null
            });
        });
    }

    JsonObject Status() => new()
    {
        ["operational"] = true,
        ["maintenance"] = new JsonObject
        {
            ["enabled"] = State.Maintenance, ["title"] = "Planlı Bakım Çalışması",
            ["message"] = "EVVETEC sunucusunda bakım çalışması yapılıyor.", ["retryAfterSeconds"] = 60
        },
        ["minimumClientVersion"] = "", ["recommendedClientVersion"] = _data.Update?.LauncherVersion ?? "",
        ["announcements"] = _data.Announcements.DeepClone()
    };

    bool QuotaFull() => State.MaxActive is { } max && State.ActiveGameIds.Count >= max;

    JsonObject QuotaState()
    {
        lock (State.ActiveGameIds)
            return new JsonObject
            {
                ["isUnlimited"] = State.MaxActive is null, ["maxActive"] = State.MaxActive, ["activeCount"] = State.ActiveGameIds.Count,
                ["isSupporter"] = false, ["expiresAt"] = null, ["source"] = "system_default"
            };
    }

    JsonArray ActiveInstallations()
    {
        lock (State.ActiveGameIds)
            return new JsonArray(State.ActiveGameIds.Select(id => (JsonNode)new JsonObject { ["gameId"] = id, ["name"] = Game(id)?.Name ?? id }).ToArray());
    }

    JsonObject QuotaSnapshot() => new()
    {
        ["schemaVersion"] = 1, ["xfId"] = State.XfId, ["forumReplyBypass"] = State.ForumReplyBypass,
        ["quota"] = QuotaState(), ["activeInstallations"] = ActiveInstallations()
    };

    IResult QuotaExceeded() => Json(new JsonObject
    {
        ["code"] = "ACTIVE_PATCH_QUOTA_EXCEEDED", ["message"] = "Aktif Türkçe yama kurulum kotanız dolu.",
        ["quota"] = QuotaState(), ["activeInstallations"] = ActiveInstallations()
    }, 409);

    void MapPortal(WebApplication app)
    {
        // A browser already signed in to the portal is sent straight back to the launcher's loopback callback.
        app.MapGet("/__host/{host}/integrations/native/authorize", (HttpContext context) =>
        {
            var q = context.Request.Query;
            string redirect = q["redirect_uri"].ToString(), challenge = q["code_challenge"].ToString(), state = q["state"].ToString();
            if (q["client_id"] != _clientId || q["response_type"] != "code" || q["code_challenge_method"] != "S256" || q["scope"] != Scope
                || !CallbackPattern().IsMatch(redirect) || challenge.Length != 43 || state.Length == 0)
                return Results.Text("Geçersiz yetkilendirme isteği.", "text/plain", Encoding.UTF8, 400);
            var code = Hex(32);
            _codes[code] = new Grant(challenge, redirect, DateTimeOffset.UtcNow.AddMinutes(1));
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(state)}&iss={Uri.EscapeDataString(PortalIssuer)}");
        });
        app.MapPost("/__host/{host}/api/v1/native/oauth/token", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form["client_id"] != _clientId) return Error(401, "invalid_client");
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    var verifierHash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (!_codes.TryRemove(form["code"].ToString(), out var grant) || grant.Expires <= DateTimeOffset.UtcNow
                        || grant.RedirectUri != form["redirect_uri"] || grant.Challenge != verifierHash || form["refresh_mode"] != "proof_bound_v1"
                        || !IsDeviceKey(form["recipient_public_key"].ToString()))
                        return Error(400, "invalid_grant");
                    return Json(Issue(form["recipient_public_key"].ToString()));
                default:
                    return RefreshGrant(form);
            }
        });
        app.MapPost("/__host/{host}/api/v1/native/oauth/revoke", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            if (form["client_id"] != _clientId) return Error(401, "invalid_client");
            var value = form["token"].ToString();
            if (_access.TryRemove(value, out var token) || _refresh.TryRemove(value, out token))
            {
                _access.TryRemove(token.Access, out _);
                _refresh.TryRemove(token.Refresh, out _);
            }
            State.RevokedTokens.Enqueue(value);
            return Results.Ok();
        });
    }

    /// <summary>Whether the device's key, which every token issued to it is bound to, is a P-256 public key.</summary>
    static bool IsDeviceKey(string spkiBase64)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
            return key.ExportParameters(false).Curve.Oid.Value == "1.2.840.10045.3.1.7";
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    JsonObject Issue(string deviceSpki)
    {
        var token = new Token(Hex(32), Hex(32), deviceSpki, DateTimeOffset.UtcNow.AddSeconds(300));
        _access[token.Access] = token;
        _refresh[token.Refresh] = token;
        return new JsonObject
        {
            ["access_token"] = token.Access, ["refresh_token"] = token.Refresh, ["expires_in"] = 300, ["token_type"] = "Bearer",
            ["scope"] = Scope, ["cnf"] = new JsonObject { ["spki_sha256"] = Hash(Convert.FromBase64String(deviceSpki)) }
        };
    }

    void MapHosts(WebApplication app)
    {
        // Delivery host: presigned, anonymous object reads with Range support, as an object store serves them.
        app.MapGet("/__host/{host}/packages/{**key}", async (HttpContext context, string host, string key) =>
        {
            var package = _packages.Values.FirstOrDefault(p => p.Descriptor.ObjectKey == "packages/" + key);
            if (host != DeliveryHost || package is null) return Error(404, "NoSuchKey");
            if (context.Request.Headers.Authorization.Count > 0 || !PresignedValid(context, "packages/" + key)) return Error(403, "AccessDenied");
            if (State.HoldDeliveries)
            {
                // Half the package, then nothing more until the launcher gives the download up.
                var bytes = await File.ReadAllBytesAsync(package.CiphertextPath);
                context.Response.ContentLength = bytes.Length;
                await context.Response.Body.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
                await context.Response.Body.FlushAsync();
                try { await Task.Delay(Timeout.Infinite, context.RequestAborted); } catch (OperationCanceledException) { }
                return Results.Empty;
            }
            return Results.File(package.CiphertextPath, "application/octet-stream", enableRangeProcessing: true);
        });
        app.MapGet("/__host/{host}/launcher/{version}/{file}", (string host, string version, string file) =>
            host == DeliveryHost && _data.Update is { } update && update.LauncherVersion == version && update.FileName == file
                ? Results.File(update.FilePath, "application/octet-stream", enableRangeProcessing: true) : Error(404, "NoSuchKey"));
        // Image hosts: images/<host>/<path> in the data folder.
        var types = new FileExtensionContentTypeProvider();
        app.MapGet("/__host/{host}/{**path}", (string host, string path) =>
        {
            var images = Path.Combine(_data.Folder, "images");
            var file = Path.GetFullPath(Path.Combine(images, host, path));
            if (!file.StartsWith(images + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) return Results.NotFound();
            return Results.File(file, types.TryGetContentType(file, out var type) ? type : "application/octet-stream");
        });
    }
}
