using System.Security.Cryptography;
using System.Text;
using EVVETEC.Shared.Interfaces;

namespace EVVETEC.Infrastructure.Crypto;

/// <summary>
/// SHA256 hash hesaplama ve doğrulama.
/// </summary>
public sealed class Sha256Service : IIntegrityService
{
    /// <summary>
    /// Dosyanın SHA256 hash'ini hesaplar.
    /// </summary>
    public async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        // Shared read lets other readers keep the file open while it is being hashed.
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return await ComputeSha256Async(stream, ct);
    }

    /// <summary>
    /// Stream'in SHA256 hash'ini hesaplar.
    /// </summary>
    public async Task<string> ComputeSha256Async(Stream stream, CancellationToken ct = default)
    {
        using var sha = SHA256.Create();
        var buffer = new byte[81920]; // 80KB buffer
        int bytesRead;

        // Reads until end of stream; an empty stream hashes to the SHA-256 of zero bytes.
        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            sha.TransformBlock(buffer, 0, bytesRead, buffer, 0);
        }

        // The final block must be applied before Hash is read; otherwise Hash is not set.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return ToHex(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// Dosyanın beklenen hash ile eşleştiğini doğrular.
    /// </summary>
    public bool VerifySha256(string filePath, string expectedHash)
    {
        if (!File.Exists(filePath))
            return false;

        using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(stream);
        var computed = ToHex(hash).ToLowerInvariant();
        // Comparison is case-insensitive only on the expected side; the computed value is always
        // lower-case hex.
        return string.Equals(computed, expectedHash.ToLowerInvariant(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Dosyanın beklenen hash ile eşleştiğini doğrular (async).
    /// </summary>
    public async Task<bool> VerifySha256Async(string filePath, string expectedHash, CancellationToken ct = default)
    {
        var computed = await ComputeSha256Async(filePath, ct);
        return string.Equals(computed, expectedHash.ToLowerInvariant(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Birden fazla dosyanın tek bir "ağaç hash'ini" hesaplar.
    /// Sıralama path'e göre yapılır. Format: "path:hash\n" her satır için.
    /// </summary>
    public static async Task<string> ComputeTreeSha256Async(
        IEnumerable<(string Path, string Hash)> fileHashes)
    {
        // Sorting by path makes the tree hash independent of input order; paths that differ only
        // in case keep their input order.
        var sorted = fileHashes
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => $"{f.Path}:{f.Hash}");

        // Lines are joined with "\n" and no trailing newline, so adding one to a producer changes
        // every tree hash.
        var concatenated = string.Join("\n", sorted);
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(concatenated);
        var hash = sha.ComputeHash(bytes);
        return ToHex(hash).ToLowerInvariant();
    }

    private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
}
