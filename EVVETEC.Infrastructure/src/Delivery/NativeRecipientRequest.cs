/*
 * Builds a one-time key-release request and later opens the matching answer. The constructor
 * validates the release id and token and creates a fresh 3072-bit RSA key. It signs an ASCII
 * message binding release, nonce, time, the key's hash and the token's hash, has the session proof
 * sign that message's hash, and serializes everything to JSON in RequestBytes. Open checks the
 * answer against the hashes and nonce kept from construction and unwraps the package key with the
 * same RSA key, so one instance must serve both calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EVVETEC.Infrastructure.Auth;

namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Sunucuya özel tüketilir; RSA anahtar nesnesi hiçbir dosyaya, log'a veya UI metnine verilmez.
/// </summary>
public sealed class NativeRecipientRequest : IDisposable
{
    /// <summary>
    /// Signs the request and unwraps the package key; only its public SPKI ever leaves this object.
    /// </summary>
    private readonly RSA recipient;
    /// <summary>
    /// Lowercase hex SHA-256 digests kept from construction; Open compares the key-release document
    /// against them.
    /// </summary>
    private readonly string requestSha;
    private readonly string recipientSha, sessionSha;
    /// <summary>
    /// Stays 0 until Open runs once, then becomes 1; it is changed only through
    /// Interlocked.Exchange.
    /// </summary>
    private int consumed;
    private bool disposed;

    public string ReleaseId { get; }
    public string Nonce { get; }
    public byte[] RequestBytes { get; }

    public NativeRecipientRequest(string releaseId, string token, DateTimeOffset now, NativeSessionProof session)
    {
        // The release id must be a hyphenated GUID ("D" format) and the token exactly 64 lowercase
        // hex characters; otherwise this throws before any key is generated.
        if (!Guid.TryParseExact(releaseId, "D", out _) || !Regex.IsMatch(token, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Alıcı isteği kimliği geçersiz.");
        ReleaseId = releaseId;
        Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        recipient = RSA.Create(3072);
        byte[] publicSpki = recipient.ExportSubjectPublicKeyInfo();
        recipientSha = Hash(publicSpki);
        // Fields are newline-separated in a fixed order. The token enters only as its SHA-256, and
        // the message itself is not serialized, only its fields and signatures.
        byte[] message = Encoding.ASCII.GetBytes(
            $"evvetec.native-recipient.v1\n1\n{releaseId}\n{Nonce}\n{now.ToUnixTimeSeconds()}\n" +
            $"{recipientSha}\n{Hash(Encoding.ASCII.GetBytes(token))}");
        // Hash of the exact signed bytes; the session proof signs this value and the answer must
        // echo it.
        requestSha = Hash(message);
        sessionSha = session.Sha256;
        RequestBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol_version = 1,
            release_id = releaseId,
            request_nonce = Nonce,
            created_at = now.ToUnixTimeSeconds(),
            recipient_spki = Convert.ToBase64String(publicSpki),
            recipient_signature = Convert.ToBase64String(recipient.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)),
            session = session.PublicSpki,
            session_signature = session.Sign(requestSha)
        });
    }

    /// <summary>
    /// Opens the key-release answer to this request, once. The answer holds exactly "delivery",
    /// the signed delivery lease, and "keyRelease", a signed key-release document, each as the
    /// unpadded base64url of its envelope bytes. The lease goes through NativeDeliveryLeaseVerifier;
    /// the key release must be signed by a pinned delivery key and name this request (its hash,
    /// nonce, recipient key and session key), the lease's key release id, the release and the
    /// package key id. Its wrappedKey is the package key encrypted to this request's RSA key with
    /// OAEP SHA-256 and must open to 32 bytes.
    /// </summary>
    public (NativeCiphertextLease Lease, EVVETEC.Shared.Models.PackageDecryptionMaterial Material) Open(byte[] response,
        byte[] signedRelease, EVVETEC.Infrastructure.Config.NativeClientOptions options, string subject, long xfId,
        long sessionExpiry, string keyId, DateTimeOffset now)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A request opens at most one answer, so a replayed or second answer is refused.
        if (Interlocked.Exchange(ref consumed, 1) != 0) throw new InvalidDataException("Alıcı isteği zaten kullanıldı.");
        byte[]? key = null;
        try
        {
            // Nesting deeper than 8 levels throws JsonException, which the catch below converts.
            using var document = JsonDocument.Parse(response, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // Duplicate names at any depth are refused first, so the lookups below cannot be
            // steered by a repeated key. Exact then requires exactly the two fields.
            Unique(root);
            Exact(root, "delivery", "keyRelease");
            var lease = NativeDeliveryLeaseVerifier.Verify(Unurl(root.GetProperty("delivery").GetString() ?? ""), signedRelease,
                options, subject, xfId, sessionExpiry, Nonce, now);
            var release = EVVETEC.Infrastructure.Catalog.NativeEnvelopeVerifier.Verify(
                Unurl(root.GetProperty("keyRelease").GetString() ?? ""), "key-release", options.DeliveryPins, now).GetProperty("data");
            Exact(release, "keyId", "keyReleaseId", "nonce", "recipientSha256", "releaseId", "requestSha256", "sessionSha256", "wrappedKey");
            // Exact already guarantees each field exists. A non-string value makes GetString throw
            // InvalidOperationException, and any mismatch under ordinal comparison rejects the
            // answer.
            if (release.GetProperty("keyReleaseId").GetString() != lease.KeyReleaseId
                || release.GetProperty("releaseId").GetString() != ReleaseId
                || release.GetProperty("nonce").GetString() != Nonce
                || release.GetProperty("requestSha256").GetString() != requestSha
                || release.GetProperty("recipientSha256").GetString() != recipientSha
                || release.GetProperty("sessionSha256").GetString() != sessionSha
                || release.GetProperty("keyId").GetString() != keyId)
                throw new InvalidDataException();
            key = recipient.Decrypt(Unurl(release.GetProperty("wrappedKey").GetString() ?? ""), RSAEncryptionPadding.OaepSHA256);
            // On success the array passes to PackageDecryptionMaterial and is not cleared here.
            if (key.Length != 32) throw new InvalidDataException();
            return (lease, new EVVETEC.Shared.Models.PackageDecryptionMaterial(key));
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException or InvalidOperationException
            or KeyNotFoundException or ArgumentException or InvalidDataException)
        {
            // A key that was unwrapped but then rejected is zeroed. Every listed failure is
            // rethrown as one InvalidDataException with the cause as inner exception. The disposed
            // check sits outside the try, so its exception escapes unchanged.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("Paket anahtarı teslimi doğrulanamadı.", ex);
        }
    }

    private static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Accepts only unpadded base64url. Padding is restored to a multiple of four, so "AQI" becomes
    /// "AQI=" and yields 2 bytes. The bytes are then re-encoded and compared, so a non-canonical
    /// form such as "AQJ" is refused. A length of 4k+1 gets three '=' and makes FromBase64String
    /// throw FormatException.
    /// </summary>
    private static byte[] Unurl(string value)
    {
        if (value.Length == 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new InvalidDataException();
        byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != value) throw new InvalidDataException();
        return bytes;
    }
    private static void Exact(JsonElement value, params string[] fields)
    {
        // Compares ordinally sorted property names with the sorted expected names. Order does not
        // matter, but the sets must match exactly and a non-object throws.
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(fields.Order(StringComparer.Ordinal))) throw new InvalidDataException();
    }
    /// <summary>
    /// Recurses through every object and array, so a repeated name at any depth throws.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new InvalidDataException();
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in value.EnumerateArray()) Unique(item);
        }
    }
    /// <summary>
    /// Repeated calls do nothing; after disposal, Open throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        recipient.Dispose();
    }
    /// <summary>
    /// Fixed text, so formatting the object into logs or UI never shows key material.
    /// </summary>
    public override string ToString() => "Geçici native paket alıcısı";
}
