/*
 * Masks credentials in text. URLs that look like signed storage links are replaced whole. After
 * that, bearer tokens, cookie headers and named key or grant fields keep their label, and their
 * value is swapped for a marker.
 */
using System.Text.RegularExpressions;
namespace EVVETEC.Infrastructure.Security;
internal static class SensitiveDownloadRedaction
{
 /// <summary>
 /// Matches a scheme followed by "://" where the colon may be percent-encoded and each slash may be
 /// "/", "\/" or "%2f", so JSON-escaped and encoded URLs are caught too.
 /// </summary>
 private static readonly Regex Url = new(@"https?(?::|%3a)(?:\\?/|%2f){2}[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
 private static readonly Regex Fields = new("((?:X-EVVETEC-(?:Download|Payload)-Grant|X-Amz-(?:Credential|Signature|Security-Token)|(?:OFLAUNCHER_R2_(?:PRIVATE_)?)?(?:ACCESS_KEY_ID|SECRET_ACCESS_KEY))\\s*[\"']?\\s*[=:]\\s*[\"']?)([^\\s&\"',;}]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
 private static readonly Regex Bearer = new(@"(Bearer\s+)[^\s""',;}]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
 private static readonly Regex Cookies = new(@"((?:Cookie|Set-Cookie)\s*[:=]\s*)[^\r\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
 internal static string Apply(string text)
 {
  string value = Url.Replace(text, match =>
  {
   // Undoes JSON slash escaping and percent-encoding before the check, so an encoded "X-Amz-"
   // query still triggers replacement of the whole URL.
   string candidate = Uri.UnescapeDataString(match.Value.Replace(@"\/", "/", StringComparison.Ordinal));
   return candidate.Contains("X-Amz-", StringComparison.OrdinalIgnoreCase) || candidate.Contains(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase) ? "[SURELI_URL_GIZLENDI]" : match.Value;
  });
  value = Bearer.Replace(value, "$1[REDACTED]");
  value = Cookies.Replace(value, "$1[REDACTED]");
  // Runs last, so field values inside already-hidden URLs are gone; for example
  // "X-Amz-Signature=abc&x=1" becomes "X-Amz-Signature=[REDACTED]&x=1".
  return Fields.Replace(value, "$1[REDACTED]");
 }
}
