/*
 * Fixed string codes for package download and grant failures, each prefixed "PACKAGE_". Code that
 * matches on them compares the exact text, so editing a value breaks matches on the old spelling.
 */
namespace EVVETEC.Shared.Interfaces;

/// <summary>Stable, locale-independent lifecycle classifications.</summary>
public static class DownloadFailureCodes
{
    public const string Timeout = "PACKAGE_DOWNLOAD_TIMEOUT";
    public const string ConnectionReset = "PACKAGE_CONNECTION_RESET";
    public const string HttpFailed = "PACKAGE_HTTP_FAILED";
    public const string StreamInterrupted = "PACKAGE_STREAM_INTERRUPTED";
    public const string LocalWriteFailed = "PACKAGE_LOCAL_WRITE_FAILED";
    public const string GrantFailed = "PACKAGE_GRANT_FAILED";
    public const string GrantExpired = "PACKAGE_GRANT_EXPIRED";
    public const string GrantResponseInvalid = "PACKAGE_GRANT_RESPONSE_INVALID";
}
