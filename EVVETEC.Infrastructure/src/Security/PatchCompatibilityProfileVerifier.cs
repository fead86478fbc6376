/*
 * Accepts a patch compatibility profile only when its fields pass fixed shape and policy checks
 * and its signature verifies under one configured P-256 key and key ID. Verify runs the field
 * checks first, then the file rules, then the build-ID rules, and only then the ECDSA check over
 * the payload from PatchCompatibilitySigningPayload.Create.
 */
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

/// <summary>Signed allow-list profile verifier; runtime never invents a patch rule.</summary>
public sealed class PatchCompatibilityProfileVerifier
{
    private readonly byte[] _publicKey;
    private readonly string _keyId;
    private readonly TimeProvider _clock;

    public PatchCompatibilityProfileVerifier(string publicKeySpkiBase64, string keyId, TimeProvider? clock = null)
    {
        _publicKey = Convert.FromBase64String(publicKeySpkiBase64);
        _keyId = keyId;
        // An injectable clock lets ValidUntil be tested against a chosen time.
        _clock = clock ?? TimeProvider.System;

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
        if (ecdsa.KeySize != 256)
            throw new CryptographicException("Only P-256 compatibility keys are supported.");
    }

    public bool Verify(PatchCompatibilityProfile profile)
    {
        // ValidUntil must be strictly later than now, so a profile that expires at this instant
        // fails. A signature length of 80–128 admits the 88 Base64 characters of a 64-byte
        // signature. An empty SteamAppId passes here.
        if (!(profile.PolicyVersion == 1 &&
              profile.ApprovalStatus == "APPROVED" &&
              profile.SigningKeyId == _keyId &&
              profile.ValidUntil > _clock.GetUtcNow() &&
              profile.GameId is { Length: >= 2 and <= 80 } &&
              profile.PatchVersion is { Length: > 0 and <= 80 } &&
              profile.GameVersionLabel is { Length: <= 80 } &&
              profile.SteamAppId is { Length: <= 10 } &&
              profile.SteamAppId.All(char.IsAsciiDigit) &&
              IsHash(profile.PackageSha256) &&
              profile.Identity is { } identity &&
              identity.GameId == profile.GameId &&
              IsHash(identity.ExecutableSha256) &&
              identity.ExecutableRelativePath is { Length: > 0 and <= 240 } &&
              identity.RequiredFileSha256 is { Count: >= 1 and <= 16 } &&
              identity.RequiredFileSha256.All(pair => pair.Key is { Length: > 0 and <= 240 } && IsHash(pair.Value)) &&
              profile.FileRules is { Count: >= 1 and <= 20_000 } &&
              profile.ApprovedSteamBuildIds is { Length: <= 128 } &&
              profile.Signature is { Length: >= 80 and <= 128 }))
        {
            return false;
        }

        // Operation must be a defined value other than the default, so an unset rule fails. Each
        // rule may list up to 16 source hashes, and an empty list passes.
        if (!Enum.IsDefined(profile.RequiredEngine) ||
            !profile.FileRules.All(pair =>
                pair.Key is { Length: > 0 and <= 240 } &&
                pair.Value is not null &&
                pair.Value.Operation != default &&
                Enum.IsDefined(pair.Value.Operation) &&
                pair.Value.ApprovedSourceSha256 is { Length: <= 16 } &&
                pair.Value.ApprovedSourceSha256.All(IsHash)))
        {
            return false;
        }

        // A required registered build needs both an app ID and at least one approved build ID.
        if (profile.RequireRegisteredSteamBuild &&
            (profile.SteamAppId.Length == 0 || profile.ApprovedSteamBuildIds.Length == 0))
        {
            return false;
        }

        // Each build ID must be 1–20 ASCII digits. An empty array passes when no registered build
        // is required.
        if (!profile.ApprovedSteamBuildIds.All(build => build is { Length: > 0 and <= 20 } && build.All(char.IsAsciiDigit)))
            return false;

        try
        {
            // Bad Base64 throws a FormatException, which the catch turns into false.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(PatchCompatibilitySigningPayload.Create(profile)),
                Convert.FromBase64String(profile.Signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// A hash must be 64 hex digits, in either case, which is a SHA-256 digest in hex. A null value
    /// gives false through the null-conditional.
    /// </summary>
    private static bool IsHash(string value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
}
