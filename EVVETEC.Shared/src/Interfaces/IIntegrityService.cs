/*
 * SHA-256 hashing contract: it hashes a file path or a caller-supplied stream, and verifies a file
 * against an expected hash synchronously or asynchronously.
 */
namespace EVVETEC.Shared.Interfaces;

public interface IIntegrityService
{
    Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default);
    Task<string> ComputeSha256Async(Stream stream, CancellationToken ct = default);
    bool VerifySha256(string filePath, string expectedHash);
    Task<bool> VerifySha256Async(string filePath, string expectedHash, CancellationToken ct = default);
}
