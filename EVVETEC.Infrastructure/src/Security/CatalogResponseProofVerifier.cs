/*
 * Verifies a Base64 JSON proof attached to a catalog response, binding it to the route, owner,
 * nonce, SHA-256 of the body and an expiry, and returns the body hash as uppercase hex. Every
 * failure is thrown as CatalogProofValidationException, whose VerificationStep names the failed
 * check; parse and crypto errors become MALFORMED. An optional second signature over issuedAt lets
 * VerifyForRequest measure the lifetime against elapsed request time instead of the wall clock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// Derives from CryptographicException so callers that catch crypto failures also catch it, with
/// the failed step kept separately from the fixed message.
/// </summary>
public sealed class CatalogProofValidationException : CryptographicException
{
    public CatalogProofValidationException(string verificationStep) : base("Katalog yanıtının imzası veya güncellik kanıtı doğrulanamadı.") { VerificationStep = verificationStep; }
    public string VerificationStep { get; }
}

/// <summary>Verifies ECDSA-signed, route/owner/nonce/time-bound catalog responses.</summary>
public sealed class CatalogResponseProofVerifier
{
    public const string Header = "X-EVVETEC-Catalog-Proof";
    /// <summary>
    /// The default key, used when the constructor receives null.
    /// </summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==";
    private readonly string _publicKey;
    public CatalogResponseProofVerifier(string? publicKey = null) { _publicKey = publicKey ?? PublicKey; }
    public string Verify(string proof, byte[] body, string route, string owner, string nonce, DateTimeOffset now) => VerifyCore(proof, body, route, owner, nonce, now, null);
    /// <summary>
    /// Elapsed time is measured from the caller's start timestamp, which makes this path
    /// independent of wall-clock skew.
    /// </summary>
    public string VerifyForRequest(string proof, byte[] body, string route, string owner, string nonce, DateTimeOffset now, TimeProvider timeProvider, long requestStartedTimestamp) => VerifyCore(proof, body, route, owner, nonce, now, () => timeProvider.GetElapsedTime(requestStartedTimestamp));
    private string VerifyCore(string proof, byte[] body, string route, string owner, string nonce, DateTimeOffset now, Func<TimeSpan>? requestElapsed)
    {
        void Require(bool valid, string step) { if (!valid) throw new CatalogProofValidationException(step); }
        try
        {
            // The 8192-character cap applies before decoding. String throws KeyNotFoundException
            // for an absent property, which becomes MALFORMED.
            Require(proof.Length <= 8192, "PROOF_SIZE"); using var document = JsonDocument.Parse(Convert.FromBase64String(proof)); var root = document.RootElement; string String(string value) => root.GetProperty(value).GetString()!;
            // Convert.ToHexString yields uppercase and the comparison is ordinal, so the proof's
            // sha256 must be uppercase hex.
            var expires = root.GetProperty("expires").GetInt64(); var hash = Convert.ToHexString(SHA256.HashData(body)); Require(root.GetProperty("schemaVersion").GetInt32() == 1, "SCHEMA"); Require(String("keyId") == "package-release-2026-01", "KEY_ID"); Require(String("route") == route, "ROUTE"); Require(String("owner") == owner, "OWNER"); Require(String("nonce") == nonce, "NONCE"); Require(String("sha256") == hash, "BODY_SHA256");
            var signed = Canonical(route, owner, nonce, expires, hash);
            // The signatures are DER-encoded, unlike the fixed-size format used by the registry
            // and manifest checks.
            using var key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _); Require(key.KeySize == 256 && key.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(String("signature")), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence), "ECDSA");
            // issuedAt and timeSignature must appear together or not at all.
            var hasIssuedAt = root.TryGetProperty("issuedAt", out var issuedAtProperty); var hasTimeSignature = root.TryGetProperty("timeSignature", out var timeSignatureProperty); Require(hasIssuedAt == hasTimeSignature, "TIME_PROOF_MISSING");
            if (hasIssuedAt)
            {
                // Lifetime is capped at 120 seconds.
                var issuedAt = issuedAtProperty.GetInt64(); Require(issuedAt >= 0 && expires > issuedAt && expires - issuedAt <= 120, "TIME_LIFETIME");
                var signedTime = CanonicalTime(route, owner, nonce, issuedAt, expires, hash); Require(key.VerifyData(Encoding.UTF8.GetBytes(signedTime), Convert.FromBase64String(timeSignatureProperty.GetString()!), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence), "TIME_ECDSA");
                // Elapsed time must stay below the lifetime minus one second: with issuedAt 1000
                // and expires 1060, it must be under 59 s. This path returns without the
                // wall-clock checks.
                if (requestElapsed is not null) { var elapsed = requestElapsed(); Require(elapsed >= TimeSpan.Zero && elapsed < TimeSpan.FromSeconds(expires - issuedAt) - TimeSpan.FromSeconds(1), "REQUEST_EXPIRED"); return hash; }
            }
            // Expiry must not be past, and may sit at most five minutes ahead of now.
            Require(expires >= now.ToUnixTimeSeconds(), "EXPIRED"); Require(expires <= now.AddMinutes(5).ToUnixTimeSeconds(), "CLOCK_BEHIND"); return hash;
        }
        catch (CatalogProofValidationException) { throw; }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException or ArgumentException or CryptographicException) { throw new CatalogProofValidationException("MALFORMED"); }
    }
    /// <summary>
    /// Each field is Base64-encoded after UTF-8 so that newlines inside values cannot shift field
    /// boundaries; expires 60 becomes "NjA=".
    /// </summary>
    public static string Canonical(string route, string owner, string nonce, long expires, string hash) => "evvetec.catalog-response.v1\n" + string.Join('\n', new[] { route, owner, nonce, expires.ToString(CultureInfo.InvariantCulture), hash }.Select(s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s))));
    /// <summary>
    /// A distinct label keeps a response signature from verifying as a time signature.
    /// </summary>
    public static string CanonicalTime(string route, string owner, string nonce, long issuedAt, long expires, string hash) => "evvetec.catalog-response-time.v1\n" + string.Join('\n', new[] { route, owner, nonce, issuedAt.ToString(CultureInfo.InvariantCulture), expires.ToString(CultureInfo.InvariantCulture), hash }.Select(s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s))));
}
