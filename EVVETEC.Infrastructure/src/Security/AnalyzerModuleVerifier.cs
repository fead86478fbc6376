/*
 * Decides whether a signed analyzer module manifest may be used by this build. The constructor
 * fixes the trust settings once: an HTTPS repository directory, a P-256 public key with its key
 * id, and a clock. Validate runs the manifest through a fixed order of checks and returns the
 * first failing reason code. It returns success only once the ECDSA signature over the manifest's
 * signing payload verifies.
 */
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
        // The trailing slash makes the repository a directory, so the IsBaseOf test in Validate
        // admits only downloads beneath it.
        if (!repository.IsAbsoluteUri || repository.Scheme != "https" ||
            repository.UserInfo != "" || repository.Query != "" ||
            repository.Fragment != "" || !repository.AbsolutePath.EndsWith('/'))
            throw new ArgumentException(
                "Module repository must be a fixed HTTPS directory.",
                nameof(repository));
        _publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        // Importing the key once here makes a malformed or non-EC key fail at construction rather
        // than during validation.
        using var check = ECDsa.Create();
        check.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (check.KeySize != 256)
            throw new CryptographicException("Only P-256 module keys are supported.");
        _keyId = keyId;
        _repository = repository;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Checks one module against this build and returns a reason code instead of throwing: the
    /// pinned signer and its signature, the module's own expiry and revocation, an HTTPS download
    /// beneath the repository, the worker executable format, and a core version at or above the
    /// module's minimum.
    /// </summary>
    public AnalyzerModuleValidation Validate(AnalyzerModuleManifest manifest, string coreVersion, IReadOnlySet<string> revokedPayloadHashes)
    {
        // A SHA-256 digest written in hex is exactly 64 characters, and IsHexDigit accepts either
        // letter case.
        if (manifest is null || manifest.ApiVersion != 1 || manifest.PayloadFormat != "native-executable-v1"
            || manifest.EntryPoint != "worker.exe" || manifest.PayloadBytes <= 0
            || manifest.PayloadSha256 is not { Length: 64 } || !manifest.PayloadSha256.All(Uri.IsHexDigit))
            return new(false, "MODULE_MANIFEST_INVALID");
        if (!TryVersion(manifest.Version, out _) || !TryVersion(manifest.MinimumCoreVersion, out var minimum)
            || !TryVersion(coreVersion, out var core))
            return new(false, "MODULE_VERSION_INVALID");
        // Versions compare numerically by component, so core 1.4 against a minimum of 1.10 is
        // unsupported.
        if (core < minimum) return new(false, "MODULE_CORE_UNSUPPORTED");
        // The revocation set compares hashes without regard to case.
        if (manifest.Revoked || revokedPayloadHashes.Contains(manifest.PayloadSha256)) return new(false, "MODULE_REVOKED");
        // A ValidUntil equal to the current time already counts as expired. Because revocation is
        // checked first, a manifest that is both revoked and expired reports MODULE_REVOKED.
        if (manifest.ValidUntil <= _clock.GetUtcNow()) return new(false, "MODULE_EXPIRED");
        // IsBaseOf compares scheme, host, port and the normalised path prefix, so "..", another
        // host or plain HTTP cannot leave the repository directory.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var download) || download.Scheme != "https"
            || download.UserInfo != "" || download.Query != "" || download.Fragment != "" || !_repository.IsBaseOf(download))
            return new(false, "MODULE_SOURCE_UNTRUSTED");
        // Key ids compare ordinally and case-sensitively.
        if (manifest.SigningKeyId != _keyId) return new(false, "MODULE_SIGNER_UNTRUSTED");
        try
        {
            // A fresh ECDsa instance is built from the stored key bytes on each call and disposed
            // when the call returns.
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_publicKey, out _);
            // The signature field is Base64 over the UTF-8 bytes of the signing payload. A
            // malformed or null signature throws and lands in the catch below.
            return key.VerifyData(System.Text.Encoding.UTF8.GetBytes(AnalyzerModuleSigningPayload.Create(manifest)),
                    Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256)
                ? new(true, "MODULE_VERIFIED")
                : new(false, "MODULE_SIGNATURE_INVALID");
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentNullException)
        {
            return new(false, "MODULE_SIGNATURE_INVALID");
        }
    }

    /// <summary>
    /// Accepts only 3 to 32 characters made of ASCII digits and dots. So "1.2" passes, while "1",
    /// "v1.2" or "1.2-beta" fail.
    /// </summary>
    private static bool TryVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        return value is { Length: >= 3 and <= 32 } &&
            value.All(character => char.IsAsciiDigit(character) || character == '.') &&
            Version.TryParse(value, out version!);
    }
}
