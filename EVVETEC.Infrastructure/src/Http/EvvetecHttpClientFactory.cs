/*
 * Provides HttpClients for the EVVETEC API and its object store, and holds the API client's
 * authentication state: the bearer token, a revision counter and a last-known-user-id header. Only
 * the API client gets the default headers, the optional base address and a guard handler. That
 * handler inspects 401 and 403 responses to requests that carried a bearer token, and raises
 * SessionTerminationObserved when the body or status shows a banned account or an ended session.
 * The object-store client uses the same handler settings but has no guard and no default headers.
 * Dispose releases both clients once, after which the client getters throw.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;

namespace EVVETEC.Infrastructure.Http;

/// <summary>
/// Factory providing pre-configured HttpClients for the EVVETEC API.
/// </summary>
public sealed class EvvetecHttpClientFactory : IDisposable {
    private const string LastKnownUserIdHeader = "X-EVVETEC-Last-User-ID";
    private const string ClientChannelHeader = "X-EVVETEC-Client-Channel";
    private const string ClientVersionHeader = "X-EVVETEC-Client-Version";

    /// <summary>
    /// Forwards each request to the inner handler through an HttpMessageInvoker, then checks the
    /// response for session termination and reports it through the callback passed in by the
    /// factory.
    /// </summary>
    private sealed class SessionGuardObserverHandler : HttpMessageHandler {
        private readonly HttpMessageInvoker _invoker;

        /// <summary>
        /// disposeInner is true only when the factory created the inner handler, so a handler
        /// supplied by the caller is not disposed here.
        /// </summary>
        public SessionGuardObserverHandler(HttpMessageHandler inner, bool disposeInner, Action<int, bool, string?> onTermination) {
            _invoker = new HttpMessageInvoker(inner, disposeInner);
            _onTermination = onTermination;
        }

        private readonly Action<int, bool, string?> _onTermination;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken) {
            // HttpClient copies its default Authorization header into the request before the
            // handler runs, so this also detects a token set through SetBearerToken.
            bool hadBearer = request.Headers.Authorization is not null;
            // The send and receive times bracket the round trip and are passed to
            // ServerClock.Observe with the server Date header for every response, authenticated or
            // not.
            var sentAt = DateTimeOffset.UtcNow;
            HttpResponseMessage response = await _invoker.SendAsync(request, cancellationToken).ConfigureAwait(false);
            ServerClock.Observe(response.Headers.Date, sentAt, DateTimeOffset.UtcNow);
            if (!hadBearer) {
                return response;
            }

            // A 401 is always reported and falls back to SESSION_INVALID when the body gives no
            // reason. A 403 is reported only for a ban or an explicit session code, so an ordinary
            // permission denial does not end the session.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                (bool isBanned, string? reasonCode) = await InspectTerminationPayloadAsync(response).ConfigureAwait(false);
                _onTermination(401, isBanned, reasonCode ?? "SESSION_INVALID");
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden) {
                (bool isBanned, string? reasonCode) = await InspectTerminationPayloadAsync(response).ConfigureAwait(false);
                if (isBanned || reasonCode is "SESSION_REVOKED" or "SESSION_INVALID") {
                    _onTermination(403, isBanned, reasonCode);
                }
            }

            return response;
        }

        /// <summary>
        /// Returns (false, null) when the body is missing, over 8192 bytes or characters, not a
        /// JSON object, or fails in any way, because every exception is caught. Buffering the
        /// content lets the caller still read the body afterwards.
        /// </summary>
        private static async Task<(bool IsBanned, string? ReasonCode)> InspectTerminationPayloadAsync(HttpResponseMessage response) {
            try {
                if (response.Content is null) {
                    return (false, null);
                }
                if (response.Content.Headers.ContentLength is > 8192) {
                    return (false, null);
                }
                // LoadIntoBufferAsync throws if the content is larger than 8192 bytes, which
                // covers bodies with no Content-Length header; the catch below turns that into
                // (false, null).
                await response.Content.LoadIntoBufferAsync(8192).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The IsNullOrWhiteSpace check guarantees TrimStart leaves at least one character,
                // so indexing [0] cannot fail; arrays and plain text are ignored.
                if (string.IsNullOrWhiteSpace(body) || body.Length > 8192 || body.TrimStart()[0] != '{') {
                    return (false, null);
                }

                using var document = System.Text.Json.JsonDocument.Parse(body);
                System.Text.Json.JsonElement root = document.RootElement;
                // Only a JSON true counts as a ban, in snake_case or camelCase; the string "true"
                // does not.
                bool isBanned =
                    (root.TryGetProperty("is_banned", out System.Text.Json.JsonElement snake) &&
                     snake.ValueKind == System.Text.Json.JsonValueKind.True) ||
                    (root.TryGetProperty("isBanned", out System.Text.Json.JsonElement camel) &&
                     camel.ValueKind == System.Text.Json.JsonValueKind.True);

                string? terminationCode = null;
                // Properties are checked in this order. A ban value returns at once, and otherwise
                // the first session code found wins because of ??=. For example,
                // {"status":"TOKEN_REVOKED","error":"UNAUTHORIZED"} gives SESSION_REVOKED.
                foreach (string property in new[] { "reasonCode", "reason_code",
                                                    "accountStatus", "account_status", "status", "error" }) {
                    if (!root.TryGetProperty(property, out System.Text.Json.JsonElement value) ||
                        value.ValueKind != System.Text.Json.JsonValueKind.String) {
                        continue;
                    }
                    string? candidate = value.GetString();
                    if (candidate is not { Length: > 0 and <= 64 }) {
                        continue;
                    }
                    string normalized = candidate.Trim().ToUpperInvariant();
                    if (normalized is "ACCOUNT_BANNED" or "BANNED" or "USER_BANNED") {
                        return (true, "ACCOUNT_BANNED");
                    }
                    if (normalized is "SESSION_REVOKED" or "TOKEN_REVOKED") {
                        terminationCode ??= "SESSION_REVOKED";
                    } else if (normalized is "SESSION_INVALID" or "SESSION_EXPIRED" or "UNAUTHORIZED") {
                        terminationCode ??= "SESSION_INVALID";
                    }
                }
                // A true ban flag replaces any session code with ACCOUNT_BANNED.
                return (isBanned, isBanned ? "ACCOUNT_BANNED" : terminationCode);
            }
            catch {
                return (false, null);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                _invoker.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    private readonly HttpClient _client;
    private readonly HttpClient _objectStoreClient;
    private bool _disposed;
    private string? _lastKnownUserId;
    private long _authenticationRevision;

    /// <summary>
    /// Arguments are the status code (401 or 403), whether the account is banned, and the reason
    /// code.
    /// </summary>
    public event Action<int, bool, string?>? SessionTerminationObserved;

    public EvvetecHttpClientFactory(
        string? apiBaseUrl = null,
        TimeSpan? timeout = null,
        HttpMessageHandler? messageHandler = null,
        string? clientVersion = null,
        string clientChannel = "legacy") {
        // The factory-built handler follows no redirects and keeps no cookies.
        HttpMessageHandler primaryHandler = messageHandler ?? new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            ServerCertificateCustomValidationCallback = null
        };
        _client = new HttpClient(
            new SessionGuardObserverHandler(primaryHandler, messageHandler is null,
                                            NotifySessionTermination)) {
            Timeout = timeout ?? TimeSpan.FromSeconds(60)
        };
        // When a handler is supplied, both clients share that one instance and neither disposes
        // it.
        HttpMessageHandler objectStoreHandler = messageHandler ?? new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        _objectStoreClient = new HttpClient(objectStoreHandler, disposeHandler: messageHandler is null) {
            Timeout = timeout ?? TimeSpan.FromSeconds(60)
        };

        _client.DefaultRequestHeaders.UserAgent.ParseAdd("EVVETEC-Launcher/0.1 (launcher.example)");
        // Only "legacy" and "native" are accepted; any other channel throws after the User-Agent
        // header has been added.
        if (clientChannel is not ("legacy" or "native")) {
            throw new ArgumentException("İstemci kanalı geçersiz.", nameof(clientChannel));
        }
        _client.DefaultRequestHeaders.TryAddWithoutValidation(ClientChannelHeader, clientChannel);
        if (clientVersion is not null) {
            string normalized = clientVersion.Trim();
            if (!IsDottedNumericVersion(normalized)) {
                throw new ArgumentException("EVVETEC client version must be dotted numeric.", nameof(clientVersion));
            }
            _client.DefaultRequestHeaders.TryAddWithoutValidation(ClientVersionHeader, normalized);
        }

        if (!EVVETEC.Infrastructure.Config.AppConfiguration.IsNotConfigured(apiBaseUrl)) {
            if (!EVVETEC.Infrastructure.Config.AppConfiguration.IsHttpsAbsoluteUrl(apiBaseUrl)) {
                throw new InvalidOperationException("EVVETEC API base URL yalnızca HTTPS olabilir.");
            }
            _client.BaseAddress = new Uri($"{apiBaseUrl!.TrimEnd('/')}/");
        }
    }

    /// <summary>
    /// Accepts 2 to 4 dot-separated segments of 1 to 5 ASCII digits, 3 to 23 characters in total.
    /// For example, "1.20.3" passes, while "1", "1.a" and "1.2.3.4.5" fail.
    /// </summary>
    private static bool IsDottedNumericVersion(string value) {
        if (value.Length is < 3 or > 23) {
            return false;
        }
        string[] segments = value.Split('.');
        if (segments.Length is < 2 or > 4) {
            return false;
        }
        return segments.All(segment =>
            segment.Length is >= 1 and <= 5 && segment.All(character => character is >= '0' and <= '9'));
    }

    public HttpClient Client {
        get {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(EvvetecHttpClientFactory));
            }
            return _client;
        }
    }

    /// <summary>The API client, for callers that send host-absolute paths through it.</summary>
    public HttpClient CreateClient() => Client;

    public string? LastKnownUserId => Volatile.Read(ref _lastKnownUserId);

    public HttpClient ObjectStoreClient {
        get {
            if (_disposed) {
                throw new ObjectDisposedException(nameof(EvvetecHttpClientFactory));
            }
            return _objectStoreClient;
        }
    }

    /// <summary>
    /// Read with Interlocked so 64-bit reads are not torn; the value rises when the token changes
    /// or is cleared.
    /// </summary>
    public long AuthenticationRevision => Interlocked.Read(ref _authenticationRevision);

    /// <summary>
    /// The revision is bumped only when the new token differs ordinally from the current one, so
    /// setting the same token again leaves it unchanged.
    /// </summary>
    public void SetBearerToken(string token) {
        if (!string.Equals(_client.DefaultRequestHeaders.Authorization?.Parameter, token, StringComparison.Ordinal)) {
            Interlocked.Increment(ref _authenticationRevision);
        }
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// The old header is removed before validation, so blank or invalid input leaves no header; the
    /// stored value is written only for valid input.
    /// </summary>
    public void SetLastKnownUserId(string? userId) {
        _client.DefaultRequestHeaders.Remove(LastKnownUserIdHeader);
        if (string.IsNullOrWhiteSpace(userId)) {
            return;
        }

        string normalized = userId.Trim();
        // char.IsDigit also accepts non-ASCII Unicode decimal digits.
        if (normalized.Length > 32 || normalized.Any(c => !char.IsDigit(c))) {
            return;
        }

        Volatile.Write(ref _lastKnownUserId, normalized);
        _client.DefaultRequestHeaders.TryAddWithoutValidation(LastKnownUserIdHeader, normalized);
    }

    /// <summary>
    /// The revision is bumped even when no token was set.
    /// </summary>
    public void ClearBearerToken() {
        Interlocked.Increment(ref _authenticationRevision);
        _client.DefaultRequestHeaders.Authorization = null;
    }

    public void ClearLastKnownUserId() {
        Volatile.Write(ref _lastKnownUserId, null);
        _client.DefaultRequestHeaders.Remove(LastKnownUserIdHeader);
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _client.Dispose();
        _objectStoreClient.Dispose();
    }

    /// <summary>
    /// Exceptions thrown by subscribers are swallowed so the response still reaches the caller.
    /// </summary>
    private void NotifySessionTermination(int statusCode, bool isBanned, string? reasonCode) {
        try {
            SessionTerminationObserved?.Invoke(statusCode, isBanned, reasonCode);
        }
        catch {
            // Session cleanup remains best-effort after the original response reaches the caller.
        }
    }
}
