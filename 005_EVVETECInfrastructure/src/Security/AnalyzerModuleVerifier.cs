using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public sealed record AnalyzerModuleValidation(
    bool Success,
    string ReasonCode);

public sealed class AnalyzerModuleVerifier
{
    private readonly byte[] _publicKey;
    private readonly string _keyId;
    private readonly Uri _repository;
    private readonly TimeProvider _clock;

    public AnalyzerModuleVerifier(
        string publicKeySpkiBase64,
        string keyId,
        Uri repository,
        TimeProvider? clock = null)
    {
        // The repository must be an absolute HTTPS directory ending in '/' with no user info,
        // query or fragment, so relative paths resolve beneath it.
        if (!repository.IsAbsoluteUri || repository.Scheme != "https" ||
            repository.UserInfo != "" || repository.Query != "" ||
            repository.Fragment != "" || !repository.AbsolutePath.EndsWith('/'))
            throw new ArgumentException(
                "Module repository must be a fixed HTTPS directory.",
                nameof(repository));
        _publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        using var check = ECDsa.Create();
        // Parsing the key here makes a bad key fail at construction rather than on first
        // verification.
        check.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (check.KeySize != 256)
            throw new CryptographicException("Only P-256 module keys are supported.");
        _keyId = keyId;
        _repository = repository;
        _clock = clock ?? TimeProvider.System;
    }

    private static bool TryVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        // Only 3 to 32 characters of ASCII digits and dots are accepted; "1.0" passes, "1" and
        // "v1.0" do not.
        return value is { Length: >= 3 and <= 32 } &&
            value.All(character => char.IsAsciiDigit(character) || character == '.') &&
            Version.TryParse(value, out version!);
    }
}
