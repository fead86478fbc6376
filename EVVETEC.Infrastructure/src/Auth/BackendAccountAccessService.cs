/*
 * Asks the backend whether the current account may use the launcher and turns the HTTP reply into
 * an AccountAccessResult. CheckAccessAsync builds a query path and sends it through
 * SendWithSingleRateLimitRetryAsync under a linked deadline. It then sorts the response by status
 * code and JSON body, and denies whenever the body is missing, malformed or lacks required flags.
 * Helpers read headers, bound and parse the body, and build diagnostics. Every outcome passes
 * through the local Completed function, so each request logs a start line and a completion line
 * tied to one correlation id.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Auth;

/// <summary>
/// Launcher gate backed by the backend's launcher entitlement endpoint.
/// </summary>
public sealed class BackendAccountAccessService : IAccountAccessService
{
	private const string LogicalEndpoint = "account/access";
	/// <summary>
	/// Bodies over 64 KiB (65,536 bytes) are treated as malformed and not parsed.
	/// </summary>
	private const int MaximumResponseBytes = 64 * 1024;
	private readonly EvvetecHttpClientFactory _httpFactory;
	private readonly EvvetecLogger? _logger;
	private readonly string? _appVersion;
	/// <summary>
	/// Wait used before the single rate-limit retry; it defaults to Task.Delay and can be swapped
	/// for another function.
	/// </summary>
	private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
	private readonly TimeSpan _checkTimeout;

	public BackendAccountAccessService(
		EvvetecHttpClientFactory httpFactory,
		EvvetecLogger? logger = null,
		string? appVersion = null,
		Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
		TimeSpan? checkTimeout = null)
	{
		_httpFactory = httpFactory;
		_logger = logger;
		// The version is trimmed and kept only if it has at most 32 letters, digits, '-', '.' or
		// '_'; otherwise it is null and never sent.
		_appVersion = SafeQueryToken(appVersion, maxLength: 32);
		_delayAsync = delayAsync ?? Task.Delay;
		// The default of 20 seconds bounds the whole check, including the retry wait and the body
		// read.
		_checkTimeout = checkTimeout ?? TimeSpan.FromSeconds(20);
	}

	public async Task<AccountAccessResult> CheckAccessAsync(AccountAccessOperation operation, bool forceRefresh = false,
		CancellationToken ct = default, string? gameId = null)
	{
		// Linking to ct lets the catch blocks tell caller cancellation, which is rethrown, from
		// this internal deadline, which is reported as a timeout.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(_checkTimeout);
		// Format "N" gives 32 hex digits without dashes; this id is sent on every attempt and used
		// when the server returns none.
		var clientCorrelationId = Guid.NewGuid().ToString("N");
		// The path is relative. Optional launcherVersion and gameId parameters are appended only
		// when non-blank, and each is escaped.
		var path = $"{LogicalEndpoint}?operation={Uri.EscapeDataString(operation.ToString())}&fresh={(forceRefresh ? "true" : "false")}";
		if (!string.IsNullOrWhiteSpace(_appVersion))
			path += $"&launcherVersion={Uri.EscapeDataString(_appVersion)}";
		if (!string.IsNullOrWhiteSpace(gameId))
			path += $"&gameId={Uri.EscapeDataString(gameId)}";
		// The game id is logged only if SanitizeGameId accepts it, and as NONE otherwise.
		_logger?.Info($"AccountAccess request started endpoint={LogicalEndpoint} operation={operation} " +
			$"fresh={forceRefresh.ToString().ToLowerInvariant()} game_id={SanitizeGameId(gameId)} " +
			$"correlation_id={clientCorrelationId}");

		try
		{
			var (response, attempts) = await SendWithSingleRateLimitRetryAsync(path, clientCorrelationId, deadline.Token);
			using (response)
			{
				// A server-supplied correlation id is used when it passes ReadCorrelationId's
				// checks; otherwise the client id is used.
				var correlationId = ReadCorrelationId(response) ?? clientCorrelationId;
				var rateLimited = response.StatusCode == HttpStatusCode.TooManyRequests;
				// Retry fields are set only for a 429. Attempts is 1 when the first 429 was not
				// retried (Retry-After over 2 s) and 2 when the retry also got 429. Max is 2 and
				// exhausted is true.
				var diagnostics = CreateDiagnostics(
					response.StatusCode,
					correlationId,
					ResolveRetryAfter(response),
					rateLimited ? attempts : null,
					rateLimited ? 2 : null,
					rateLimited ? true : null);
				// Rate limiting and 5xx are decided by status alone, before the body is read, and
				// both keep authenticated true.
				if (response.StatusCode == HttpStatusCode.TooManyRequests)
					return Completed(AccountAccessResult.Denied(
						AccountAccessStatus.RateLimited, authenticated: true,
						reasonCode: "RATE_LIMITED", diagnostics: diagnostics));
				if ((int)response.StatusCode >= 500)
					return Completed(AccountAccessResult.Denied(
						AccountAccessStatus.BackendUnavailable, authenticated: true,
						reasonCode: "BACKEND_UNAVAILABLE", diagnostics: diagnostics));

				// Null here covers oversized, empty and non-JSON bodies.
				using var document = await ReadJsonAsync(response, deadline.Token);
				// A 401 without a usable body is reported as unauthenticated; any other status
				// keeps authenticated true.
				if (document == null || document.RootElement.ValueKind != JsonValueKind.Object)
					return Completed(AccountAccessResult.Denied(
						AccountAccessStatus.StatusUnknown,
						authenticated: response.StatusCode != HttpStatusCode.Unauthorized,
						reasonCode: "MALFORMED_RESPONSE", diagnostics: diagnostics));

				var root = document.RootElement;
				var reasonCode = ReadString(root, "reasonCode");
				var status = AccountAccessResult.ResolveResponseStatus(ReadString(root, "accountStatus"), reasonCode);
				// True only for JSON true or a string bool.TryParse reads as true; a missing field
				// or any other value gives false.
				var authenticated = TryReadBoolean(root, "authenticated", out var authenticatedValue) && authenticatedValue;
				// A transport-security status wins over every HTTP code, even 2xx, and is always
				// reported as unauthenticated.
				if (status == AccountAccessStatus.TransportSecurityFailure)
					return Completed(AccountAccessResult.Denied(status, authenticated: false,
						reasonCode: reasonCode ?? AccountAccessResult.ToReasonCode(status), diagnostics: diagnostics));
				if (response.StatusCode == HttpStatusCode.Forbidden)
				{
					// A 403 keeps only the listed denial states. Any other body status, Active
					// included, becomes StatusUnknown, so a forbidden reply can never grant
					// access.
					var mapped = status is AccountAccessStatus.SessionExpired or AccountAccessStatus.EntitlementDenied
						or AccountAccessStatus.Pending or AccountAccessStatus.AccountRestricted or AccountAccessStatus.BackendUnavailable
						? status : AccountAccessStatus.StatusUnknown;
					return Completed(AccountAccessResult.Denied(mapped, authenticated,
						reasonCode: reasonCode ?? AccountAccessResult.ToReasonCode(mapped), diagnostics: diagnostics));
				}
				// Any other non-2xx code, such as a 401 with a valid body, is denied as
				// StatusUnknown.
				if (!response.IsSuccessStatusCode)
					return Completed(AccountAccessResult.Denied(AccountAccessStatus.StatusUnknown, authenticated,
						reasonCode: reasonCode ?? "UNEXPECTED_HTTP_STATUS", diagnostics: diagnostics));
				// A 2xx reply is still denied unless the body resolves to Active.
				if (status != AccountAccessStatus.Active)
					return Completed(AccountAccessResult.Denied(status, authenticated,
						reasonCode: reasonCode ?? AccountAccessResult.ToReasonCode(status), diagnostics: diagnostics));

				// The non-short-circuiting & runs all four reads, so every out value is assigned.
				// The result is true only when all four fields are present as booleans, even if
				// some of them are false.
				var hasRequiredPositiveFields = TryReadBoolean(root, "canUseLauncher", out var launcher)
					& TryReadBoolean(root, "canViewCatalog", out var catalog)
					& TryReadBoolean(root, "canDownload", out var download)
					& TryReadBoolean(root, "canInstall", out var install);
				// The admin flag is optional and defaults to false.
				var isLauncherAdmin = TryReadBoolean(root, "isLauncherAdmin", out var adminValue) && adminValue;
				if (!authenticated || !hasRequiredPositiveFields)
					return Completed(AccountAccessResult.Denied(
						AccountAccessStatus.StatusUnknown,
						authenticated,
						reasonCode: "INCOMPLETE_RESPONSE",
						diagnostics: diagnostics));
				// Reaching here means 2xx, Active, authenticated and all four flags present;
				// individual flags may still be false.
				var result = new AccountAccessResult
				{
					Authenticated = true,
					Status = AccountAccessStatus.Active,
					CanUseLauncher = launcher,
					CanViewCatalog = catalog,
					CanDownload = download,
					CanInstall = install,
					IsLauncherAdmin = isLauncherAdmin,
					ReasonCode = reasonCode ?? "ACTIVE",
					Diagnostics = diagnostics
				};
				return Completed(result);
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
		catch (OperationCanceledException)
		{
			// Only the internal deadline reaches here, since caller cancellation is rethrown by
			// the filter above; no HTTP status exists, so none is recorded.
			return Completed(AccountAccessResult.Denied(AccountAccessStatus.BackendUnavailable,
				authenticated: true, reasonCode: "BACKEND_TIMEOUT",
				diagnostics: CreateDiagnostics(null, clientCorrelationId)));
		}
		catch (HttpRequestException)
		{
			return Completed(AccountAccessResult.Denied(AccountAccessStatus.BackendUnavailable,
				authenticated: true, reasonCode: "BACKEND_NETWORK_ERROR",
				diagnostics: CreateDiagnostics(null, clientCorrelationId)));
		}

		// Shared by every return path, so each result is logged once with its mapped state and
		// correlation id.
		AccountAccessResult Completed(AccountAccessResult result)
		{
			_logger?.Info($"AccountAccess request completed endpoint={LogicalEndpoint} " +
				$"http_status={result.Diagnostics?.HttpStatus?.ToString() ?? "NONE"} " +
				$"mapped_account_state={result.Status} reason_code={result.ReasonCode} " +
				$"correlation_id={result.Diagnostics?.CorrelationId ?? clientCorrelationId}");
			return result;
		}
	}

	private async Task<(HttpResponseMessage Response, int Attempts)> SendWithSingleRateLimitRetryAsync(
		string path, string clientCorrelationId, CancellationToken ct)
	{
		for (var attempt = 0; attempt < 2; attempt++)
		{
			var response = await SendAccessRequestAsync(path, clientCorrelationId, ct);
			// Returns any non-429 reply at once, and returns the second reply whatever its status.
			if (response.StatusCode != HttpStatusCode.TooManyRequests || attempt > 0)
				return (response, attempt + 1);

			// With no usable Retry-After the wait is 750 ms and the request is retried. With
			// Retry-After of 5 s the wait is over 2 s, so the 429 is returned with attempts 1.
			var delay = ResolveRetryAfter(response) ?? TimeSpan.FromMilliseconds(750);
			if (delay > TimeSpan.FromSeconds(2))
				return (response, attempt + 1);
			// The first response is disposed before being replaced; only the returned one is
			// disposed by CheckAccessAsync.
			response.Dispose();
			_logger?.Warning($"AccountAccess rate-limited; retrying once after {delay.TotalMilliseconds:0}ms " +
				$"correlation_id={clientCorrelationId}");
			// The wait honours the deadline token, so a timeout during it surfaces as
			// OperationCanceledException in CheckAccessAsync.
			await _delayAsync(delay, ct);
		}
		throw new InvalidOperationException("Unreachable account access retry loop state.");
	}

	private async Task<HttpResponseMessage> SendAccessRequestAsync(string path, string clientCorrelationId, CancellationToken ct)
	{
		// A new message is built per attempt, because HttpClient does not send the same
		// HttpRequestMessage twice.
		using var request = new HttpRequestMessage(HttpMethod.Get, path);
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
		request.Headers.TryAddWithoutValidation("X-Correlation-ID", clientCorrelationId);
		return await _httpFactory.Client.SendAsync(request, ct);
	}

	private static TimeSpan? ResolveRetryAfter(HttpResponseMessage response)
	{
		var retryAfter = response.Headers.RetryAfter;
		// The delta form is checked first and used only if positive. The date form yields the time
		// remaining, so a past date gives null and the caller's default applies.
		if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero) return delta;
		if (retryAfter?.Date is { } date && date - DateTimeOffset.UtcNow is var remaining && remaining > TimeSpan.Zero)
			return remaining;
		return null;
	}

	private static async Task<JsonDocument?> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
	{
		// A missing Content-Length compares false, so the body is still read and its actual size
		// is checked below.
		if (response.Content.Headers.ContentLength > MaximumResponseBytes)
			return null;
		var bytes = await response.Content.ReadAsByteArrayAsync(ct);
		if (bytes.Length == 0 || bytes.Length > MaximumResponseBytes)
			return null;
		try
		{
			return JsonDocument.Parse(bytes);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// RetryAfterSeconds rounds up, so 750 ms becomes 1 and 1.2 s becomes 2.
	/// </summary>
	private static AccountAccessDiagnostics CreateDiagnostics(
		HttpStatusCode? status,
		string correlationId,
		TimeSpan? retryAfter = null,
		int? retryAttempt = null,
		int? retryMax = null,
		bool? retryExhausted = null)
		=> new()
		{
			EndpointLogicalName = LogicalEndpoint,
			HttpStatus = status is null ? null : (int)status.Value,
			CorrelationId = correlationId,
			RetryAfterSeconds = retryAfter is null ? null : Math.Ceiling(retryAfter.Value.TotalSeconds),
            RetryAttempt = retryAttempt,
            RetryMax = retryMax,
            RetryExhausted = retryExhausted
		};

	private static string? ReadCorrelationId(HttpResponseMessage response)
	{
		// Headers are tried in this order, and the first one with an acceptable first value wins.
		foreach (var headerName in new[] { "X-Correlation-ID", "X-Request-ID", "Request-Id" })
		{
			if (!response.Headers.TryGetValues(headerName, out var values))
				continue;
			var value = values.FirstOrDefault();
			// Accepted only if non-blank, at most 128 characters, and made of letters, digits,
			// '-', '.', ':' or '_'; otherwise the next header is tried.
			if (!string.IsNullOrWhiteSpace(value) && value.Length <= 128
				&& value.All(static character => char.IsLetterOrDigit(character) || character is '-' or '.' or ':' or '_'))
			{
				return value;
			}
		}
		return null;
	}

	/// <summary>
	/// Numbers, null and other non-string values read as null.
	/// </summary>
	private static string? ReadString(JsonElement element, string name)
		=> element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	private static bool TryReadBoolean(JsonElement element, string name, out bool result)
	{
		result = false;
		if (!element.TryGetProperty(name, out var value))
			return false;
		if (value.ValueKind == JsonValueKind.True)
		{
			result = true;
			return true;
		}
		if (value.ValueKind == JsonValueKind.False)
			return true;
		// Strings "true" and "false" are accepted case-insensitively; other kinds or unparsable
		// strings return false with result false.
		return value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out result);
	}

	/// <summary>
	/// Allows at most 80 ASCII letters, digits or '-', else NONE.
	/// </summary>
	private static string SanitizeGameId(string? value)
		=> !string.IsNullOrWhiteSpace(value) && value.Length <= 80
			&& value.All(static character => char.IsAsciiLetterOrDigit(character) || character == '-')
				? value : "NONE";

	private static string? SafeQueryToken(string? value, int maxLength)
	{
		if (string.IsNullOrWhiteSpace(value)) return null;
		var trimmed = value.Trim();
		return trimmed.Length <= maxLength
			&& trimmed.All(static character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
				? trimmed : null;
	}
}
