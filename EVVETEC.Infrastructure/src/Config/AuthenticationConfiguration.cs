/*
 * Holds the OAuth endpoint set for the launcher's public client and checks it against one fixed
 * contract of constants. CreateXenForoLauncherPublicClient fills every field from those constants.
 * IsConfigured is true only when each endpoint is an absolute HTTPS URL on the fixed host whose
 * normalized form equals its constant, and the redirect URI, client id and scope match exactly.
 * AppConfiguration.Validate relies on IsConfigured in production, and GetRedirectUri hands out the
 * redirect as a Uri only if it normalizes back to the constant.
 */
namespace EVVETEC.Infrastructure.Config;

/// <summary>
/// Production authentication explicit endpoint contract.
///
/// XenForo's launcher client is a public OAuth2 client: it receives an access
/// token, never a confidential client_secret.
/// </summary>
public sealed class AuthenticationConfiguration
{
    public string AuthorizationEndpoint { get; set; } = string.Empty;

    public string TokenEndpoint { get; set; } = string.Empty;

    public string LogoutEndpoint { get; set; } = string.Empty;

    public string CurrentUserEndpoint { get; set; } = string.Empty;

    public string RedirectUri { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other fields, Scopes starts out non-blank, holding the minimum scope.
    /// </summary>
    public string Scopes { get; set; } = "user:read";

    public const string XenForoHost = "evvetec.com";
    public const string XenForoAuthorizationEndpoint = "https://evvetec.com/oauth2/authorize";
    public const string XenForoTokenEndpoint = "https://evvetec.com/api/oauth2/token";
    public const string XenForoRevokeEndpoint = "https://evvetec.com/api/oauth2/revoke";
    public const string XenForoCurrentUserEndpoint = "https://evvetec.com/api/me/";
    /// <summary>
    /// The redirect is a loopback HTTP address. IsConfigured therefore compares it by exact string
    /// instead of through HasExactUrl, which would reject any non-HTTPS URL.
    /// </summary>
    public const string XenForoRedirectUri = "http://127.0.0.1:43821/callback/";
    public const string XenForoMinimumScope = "user:read";
    public const string XenForoLauncherClientId = "YOUR_XENFORO_CLIENT_ID";

    public static AuthenticationConfiguration CreateXenForoLauncherPublicClient() => new()
    {
        AuthorizationEndpoint = XenForoAuthorizationEndpoint,
        TokenEndpoint = XenForoTokenEndpoint,
        LogoutEndpoint = XenForoRevokeEndpoint,
        CurrentUserEndpoint = XenForoCurrentUserEndpoint,
        RedirectUri = XenForoRedirectUri,
        ClientId = XenForoLauncherClientId,
        Scopes = XenForoMinimumScope
    };

    /// <summary>
    /// Scopes is left out because its non-empty default would make this always true.
    /// </summary>
    public bool HasAnyValue =>
        !string.IsNullOrWhiteSpace(AuthorizationEndpoint) ||
        !string.IsNullOrWhiteSpace(TokenEndpoint) ||
        !string.IsNullOrWhiteSpace(LogoutEndpoint) ||
        !string.IsNullOrWhiteSpace(CurrentUserEndpoint) ||
        !string.IsNullOrWhiteSpace(RedirectUri) ||
        !string.IsNullOrWhiteSpace(ClientId);

    /// <summary>
    /// Example: a token endpoint written with an upper-case host still matches, because AbsoluteUri
    /// lower-cases the host. A missing or extra trailing slash fails.
    /// </summary>
    public bool IsConfigured =>
        HasExactUrl(AuthorizationEndpoint, XenForoAuthorizationEndpoint) &&
        HasExactUrl(TokenEndpoint, XenForoTokenEndpoint) &&
        HasExactUrl(LogoutEndpoint, XenForoRevokeEndpoint) &&
        HasExactUrl(CurrentUserEndpoint, XenForoCurrentUserEndpoint) &&
        string.Equals(RedirectUri, XenForoRedirectUri, StringComparison.Ordinal) &&
        string.Equals(ClientId, XenForoLauncherClientId, StringComparison.Ordinal) &&
        string.Equals(Scopes, XenForoMinimumScope, StringComparison.Ordinal);

    /// <summary>
    /// The value must parse and its AbsoluteUri must equal the constant exactly, so a redirect
    /// without the trailing slash throws.
    /// </summary>
    public Uri GetRedirectUri()
    {
        if (!Uri.TryCreate(RedirectUri, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.AbsoluteUri, XenForoRedirectUri, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("XenForo OAuth redirect URI yapılandırması geçersiz.");
        }

        return uri;
    }

    /// <summary>
    /// Both strings go through the same Uri normalization before the ordinal compare. The scheme
    /// and host checks then pin the result to HTTPS on the fixed host.
    /// </summary>
    private static bool HasExactUrl(string value, string expected) =>
        Uri.TryCreate(value, UriKind.Absolute, out var actual) &&
        Uri.TryCreate(expected, UriKind.Absolute, out var expectedUri) &&
        string.Equals(actual.AbsoluteUri, expectedUri.AbsoluteUri, StringComparison.Ordinal) &&
        string.Equals(actual.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(actual.Host, XenForoHost, StringComparison.OrdinalIgnoreCase);
}
