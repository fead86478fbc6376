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
    private readonly RSA recipient;
    private readonly string requestSha;
    private readonly string recipientSha, sessionSha;
    private int consumed;
    private bool disposed;

    public string ReleaseId { get; }
    public string Nonce { get; }
    public byte[] RequestBytes { get; }

    /// <summary>
    /// Creates a fresh 3072-bit RSA key pair for this request alone and signs a newline-joined
    /// message with it. The message binds the release, a random nonce, the time, the public-key
    /// hash and the token hash. The session key then signs the message hash. Only the token's hash
    /// goes into the message.
    /// </summary>
    public NativeRecipientRequest(string releaseId, string token, DateTimeOffset now, NativeSessionProof session)
    {
        // The release id must be a hyphenated GUID and the token exactly 64 lowercase hex
        // characters.
        if (!Guid.TryParseExact(releaseId, "D", out _) || !Regex.IsMatch(token, "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Alıcı isteği kimliği geçersiz.");
        ReleaseId = releaseId;
        Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        recipient = RSA.Create(3072);
        byte[] publicSpki = recipient.ExportSubjectPublicKeyInfo();
        recipientSha = Hash(publicSpki);
        byte[] message = Encoding.ASCII.GetBytes(
            $"evvetec.native-recipient.v1\n1\n{releaseId}\n{Nonce}\n{now.ToUnixTimeSeconds()}\n" +
            $"{recipientSha}\n{Hash(Encoding.ASCII.GetBytes(token))}");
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

    private static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static byte[] Unurl(string value)
    {
        // Accepts only unpadded base64url. The re-encode check rejects any non-canonical form,
        // such as stray trailing bits, so each value has exactly one accepted encoding.
        if (value.Length == 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new InvalidDataException();
        byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != value) throw new InvalidDataException();
        return bytes;
    }
    private static void Exact(JsonElement value, params string[] fields)
    {
        // The object must have exactly the listed property names and no others; order does not
        // matter.
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(fields.Order(StringComparer.Ordinal))) throw new InvalidDataException();
    }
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
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        recipient.Dispose();
    }
    /// <summary>
    /// The type name is returned in place of any key material, so logging or displaying this object
    /// exposes nothing.
    /// </summary>
    public override string ToString() => "Geçici native paket alıcısı";
}
