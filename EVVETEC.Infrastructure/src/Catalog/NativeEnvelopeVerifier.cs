/*
 * Checks a signed JSON envelope and returns its inner payload, or throws InvalidDataException.
 * Require failures throw that exception directly, and Verify rewraps the listed parse, decode and
 * crypto exceptions as the same type. VerifyCore first checks the envelope: its exact field set,
 * kind, algorithm, and a key id that must be pinned. It checks that payload and signature are
 * canonical base64 and that the hash matches, then verifies an ECDSA signature over a fixed text
 * message. It then checks the payload's exact fields, issuer, audience, channel and id, and a
 * validity window of at most 300 seconds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EVVETEC.Infrastructure.Catalog;

public static class NativeEnvelopeVerifier
{
    /// <summary>
    /// 2 MiB cap on the envelope bytes.
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// issuedAt may be up to 5 seconds ahead of now, to tolerate clock skew.
    /// </summary>
    public const int IssuedAtLeewaySeconds = 5;
    public const string Issuer = "https://launcher.evvetec.example";
    public const string Audience = "of-launcher-native-v1";

    public static JsonElement Verify(ReadOnlyMemory<byte> bytes, string kind,
        IReadOnlyDictionary<string, string> pins, DateTimeOffset now)
    {
        try { return VerifyCore(bytes, kind, pins, now); }
        catch (Exception exception) when (exception is JsonException or CryptographicException
            or FormatException or InvalidOperationException or ArgumentException
            or KeyNotFoundException or OverflowException)
        { throw new InvalidDataException("Native katalog kimliği veya imzası doğrulanamadı.", exception); }
    }

    private static JsonElement VerifyCore(ReadOnlyMemory<byte> bytes, string kind,
        IReadOnlyDictionary<string, string> pins, DateTimeOffset now)
    {
        // Rejects empty or oversized input and any kind outside the five listed.
        Require(bytes.Length is > 0 and <= MaximumBytes && kind is "catalog" or "release" or "delivery" or "key-release" or "update");
        using var root = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        // Duplicate property names fail anywhere in the tree, and every number must be an integer
        // that fits in Int64.
        UniqueProperties(root.RootElement);
        ExactFields(root.RootElement, "algorithm", "kind", "payload", "payloadSha256", "schemaVersion", "signature", "signingKeyId");
        var envelope = root.RootElement;
        Require(envelope.GetProperty("schemaVersion").GetInt32() == 1 && envelope.GetProperty("kind").GetString() == kind
            && envelope.GetProperty("algorithm").GetString() == "ECDSA_P256_SHA256_DER");
        var keyId = envelope.GetProperty("signingKeyId").GetString()!;
        // The key id prefix depends on kind: delivery and key-release share one, update has its
        // own, and catalog and release use the catalog prefix. The suffix is 1 to 60 lowercase
        // letters, digits or '-'.
        var idPattern = kind is "delivery" or "key-release" ? "^native-delivery-[a-z0-9-]{1,60}$" : kind == "update" ? "^native-update-[a-z0-9-]{1,60}$" : "^native-catalog-[a-z0-9-]{1,60}$";
        Require(Regex.IsMatch(keyId, idPattern, RegexOptions.CultureInvariant));
        // Only key ids present in pins are accepted, and the PEM comes from pins, not from the
        // envelope.
        Require(pins.TryGetValue(keyId, out var pem));
        var payloadText = envelope.GetProperty("payload").GetString()!;
        var payload = Convert.FromBase64String(payloadText);
        var signatureText = envelope.GetProperty("signature").GetString()!;
        var signature = Convert.FromBase64String(signatureText);
        var expectedHash = envelope.GetProperty("payloadSha256").GetString()!;
        // Re-encoding must reproduce the exact text, so only canonical base64 passes. The DER
        // signature must be 1 to 72 bytes, and the hash is compared as lowercase hex.
        Require(Convert.ToBase64String(payload) == payloadText && Convert.ToBase64String(signature) == signatureText
            && signature.Length is > 0 and <= 72 && expectedHash == Convert.ToHexStringLower(SHA256.HashData(payload)));
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        var parameters = ecdsa.ExportParameters(false);
        // The imported key's curve identifier must equal this fixed value.
        Require(parameters.Curve.Oid.Value == "1.2.840.10045.3.1.7");
        // The signature covers a newline-joined text of a fixed tag, version 1, kind, key id and
        // payload hash. It does not cover the payload bytes; the hash check above ties them
        // together.
        var message = Encoding.UTF8.GetBytes($"evvetec.native-document.v1\n1\n{kind}\n{keyId}\n{expectedHash}");
        Require(ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        using var doc = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 64 });
        var value = doc.RootElement; UniqueProperties(value);
        ExactFields(value, "audience", "channel", "data", "documentId", "expiresAt", "issuedAt", "issuer", "schemaVersion");
        var issuedAt = value.GetProperty("issuedAt").GetInt64();
        var expiresAt = value.GetProperty("expiresAt").GetInt64();
        // With now at 1000, issuedAt must lie in 1..1005, and expiresAt must be over 1000, over
        // issuedAt, and at most issuedAt + 300.
        Require(value.GetProperty("schemaVersion").GetInt32() == 1 && value.GetProperty("issuer").GetString() == Issuer
            && value.GetProperty("audience").GetString() == Audience && value.GetProperty("channel").GetString() == "private"
            && Guid.TryParseExact(value.GetProperty("documentId").GetString(), "D", out _) && issuedAt > 0
            && issuedAt <= now.ToUnixTimeSeconds() + IssuedAtLeewaySeconds && expiresAt > now.ToUnixTimeSeconds() && expiresAt > issuedAt
            && expiresAt - issuedAt <= 300 && value.GetProperty("data").ValueKind == JsonValueKind.Object);
        // Cloned so the element stays valid after doc is disposed.
        return value.Clone();
    }

    private static void ExactFields(JsonElement value, params string[] expected)
    {
        Require(value.ValueKind == JsonValueKind.Object);
        // Sorted ordinal comparison, so any missing or extra name fails.
        Require(value.EnumerateObject().Select(static item => item.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(expected.Order(StringComparer.Ordinal), StringComparer.Ordinal));
    }

    /// <summary>
    /// Recurses into every object and array.
    /// </summary>
    private static void UniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in value.EnumerateObject()) { Require(names.Add(item.Name)); UniqueProperties(item.Value); }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) UniqueProperties(item);
        else if (value.ValueKind == JsonValueKind.Number) Require(value.TryGetInt64(out _));
    }

    private static void Require(bool condition)
    {
        if (!condition) throw new InvalidDataException("Native katalog sözleşmesi geçersiz veya süresi dolmuş.");
    }
}
