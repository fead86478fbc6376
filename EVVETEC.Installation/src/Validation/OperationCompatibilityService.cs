using EVVETEC.Infrastructure.Security;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

/// <summary>Record-equality value comparison for the complete compatibility decision.</summary>
public sealed record OperationCompatibilityDecision(
    bool ApprovedForValidatedPayload,
    string ReasonCode,
    ObservedPatchOperation Operation,
    string? RegisteredSteamBuildId,
    IReadOnlyDictionary<string, PatchCompatibilityFileRule>? ApprovedFileRules = null);

/// <summary>
/// Combines signed package trust, offline game proof, Steam-record evidence, and destination
/// inspection into one authorization.
/// </summary>
public sealed class OperationAwareCompatibilityService
{
    private readonly PatchCompatibilityProfileVerifier _profileVerifier;
    private readonly IPackageSignatureVerifier _manifestVerifier;
    private readonly string? _steamRootOverride;

    public OperationAwareCompatibilityService(
        PatchCompatibilityProfileVerifier profileVerifier,
        IPackageSignatureVerifier manifestVerifier,
        string? steamRootOverride = null)
    {
        _profileVerifier = profileVerifier;
        _manifestVerifier = manifestVerifier;
        _steamRootOverride = steamRootOverride;
    }

    /// <summary>
    /// Authorizes only one validated strategy/game/profile/destination-state combination. Any
    /// ambiguity, missing metadata, illegal source, identity drift, or Steam record mismatch
    /// fails closed. <paramref name="installAnyway"/> is a separately reported emergency bypass
    /// requested by a human; it is never implied by ordinary validation.
    /// </summary>
    public async Task<OperationCompatibilityDecision> EvaluateAsync(
        string folder,
        PatchManifest manifest,
        PatchCompatibilityProfile? profile,
        CancellationToken ct = default,
        bool installAnyway = false)
    {
        ct.ThrowIfCancellationRequested();
        if (profile is null)
            return Reject("COMPATIBILITY_PROFILE_REQUIRED");
        if (!_profileVerifier.Verify(profile))
            return Reject("COMPATIBILITY_PROFILE_UNTRUSTED");
        // Profile and manifest must name the same game, patch version and package hash; the hash
        // ignores case.
        if (profile.GameId != manifest.GameId ||
            profile.PatchVersion != manifest.PatchVersion ||
            !string.Equals(profile.PackageSha256, manifest.PackageSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            return Reject("COMPATIBILITY_PACKAGE_BINDING_MISMATCH");
        }
        if (manifest.InstallStrategy is not (
                InstallStrategyKind.FileOverlay or
                InstallStrategyKind.ArchiveExtract or
                InstallStrategyKind.BatchMove or
                InstallStrategyKind.SteamDepotCopy))
        {
            return Reject("COMPATIBILITY_STRATEGY_UNAVAILABLE");
        }

        // The package signature is checked only after the cheaper profile and strategy checks
        // pass.
        var signature = await _manifestVerifier.VerifyAsync(manifest, ct);
        if (!signature.IsConfigured || !signature.IsVerified)
            return Reject("COMPATIBILITY_PACKAGE_SIGNATURE_INVALID");

        var analysis = await new BoundedGameAnalyzer().AnalyzeAsync(folder, profile.Identity, ct);
        // The folder must prove itself to be the manifest's game, using the profile's identity
        // rules.
        if (analysis.Identity != GameIdentityStatus.FingerprintVerified || analysis.GameId != manifest.GameId)
            return Reject("COMPATIBILITY_IDENTITY_UNVERIFIED");
        // An Unknown required engine means the profile places no engine constraint.
        if (profile.RequiredEngine != GameEngineKind.Unknown &&
            analysis.Engine != profile.RequiredEngine)
        {
            return Reject("COMPATIBILITY_RUNTIME_UNVERIFIED");
        }

        SteamInstallationMetadata? metadata = null;
        var steamRoot = _steamRootOverride ?? SteamGameLocator.FindSteamRoot();
        // Steam metadata is read only when a Steam root exists and the profile carries a valid app
        // id; otherwise it stays null.
        if (steamRoot is not null && SteamInstallationMetadataReader.IsAppId(profile.SteamAppId))
        {
            metadata = await SteamInstallationMetadataReader.FindForFolderAsync(
                steamRoot, folder, profile.SteamAppId!, ct);
        }
        // Registry presence and process checks are never proof. A strict profile needs the
        // platform's complete manifest record and its exact build in the signed allow list.
        if (!installAnyway && profile.RequireRegisteredSteamBuild)
        {
            // Without a metadata record the build is null and a strict profile rejects;
            // installAnyway skips this check entirely.
            var build = metadata?.RegisteredBuildId;
            if (build is null || !profile.ApprovedSteamBuildIds.Contains(build, StringComparer.Ordinal))
                return Reject("COMPATIBILITY_STEAM_RECORD_REQUIRED");
        }

        var inspection = await PatchOperationInspector.ForValidatedInstallation(manifest)
            .InspectAsync(folder, manifest, ct);
        // Only inspection results marked complete can continue; any other result reports the
        // inspector's own reason code.
        if (!inspection.Complete)
            return Reject(inspection.ReasonCode);
        var policies = new Dictionary<string, PatchCompatibilityFileRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, rule) in profile.FileRules)
        {
            // Backslashes become forward slashes before the case-insensitive match, so "a\\b" and
            // "A/b" collide and are rejected as ambiguous.
            if (!policies.TryAdd(path.Replace('\\', '/'), rule))
                return Reject("COMPATIBILITY_POLICY_AMBIGUOUS");
        }
        // Each destination needs exactly one rule; a count mismatch catches rules for files the
        // manifest does not contain.
        if (policies.Count != inspection.Destinations.Count)
            return Reject("COMPATIBILITY_POLICY_INCOMPLETE");
        foreach (var destination in inspection.Destinations)
        {
            if (!policies.TryGetValue(destination.RelativePath, out var rule))
                return Reject("COMPATIBILITY_POLICY_INCOMPLETE");
            // A BinaryDelta rule always rejects; its reason code only says whether the file still
            // held an approved source hash.
            if (rule.Operation == PatchFileOperationKind.BinaryDelta)
            {
                return destination.State == PatchDestinationState.ExistingDifferent &&
                    destination.ExistingSha256 is not null && rule.ApprovedSourceSha256.Contains(
                        destination.ExistingSha256, StringComparer.OrdinalIgnoreCase)
                    ? Reject("COMPATIBILITY_DELTA_STRATEGY_UNAVAILABLE")
                    : Reject("COMPATIBILITY_SOURCE_UNVERIFIED");
            }
            // A destination already at its target hash is accepted whatever the rule operation.
            if (destination.State == PatchDestinationState.MatchesPayload)
                continue;
            // An Add rule allows only a missing destination; any existing file counts as a
            // collision.
            if (rule.Operation == PatchFileOperationKind.AddOnly)
            {
                if (destination.State == PatchDestinationState.Missing)
                    continue;
                return Reject("COMPATIBILITY_ADD_ONLY_COLLISION");
            }
            // Replacing the entry in the returned map narrows that file's approved sources to the
            // single hash observed now.
            if (installAnyway && rule.Operation == PatchFileOperationKind.ReplaceExisting &&
                destination.State == PatchDestinationState.ExistingDifferent &&
                destination.ExistingSha256 is not null)
            {
                // The human-only bypass narrows this exact replacement to its currently
                // observed old hash.
                policies[destination.RelativePath] = rule with
                {
                    ApprovedSourceSha256 = [destination.ExistingSha256]
                };
                continue;
            }
            // Apart from the bypass, a replacement needs a hash-matched destination whose current
            // hash is in the rule's approved source list.
            if (destination.State != PatchDestinationState.ExistingDifferent ||
                destination.ExistingSha256 is null ||
                !rule.ApprovedSourceSha256.Contains(
                    destination.ExistingSha256, StringComparer.OrdinalIgnoreCase))
            {
                return Reject("COMPATIBILITY_SOURCE_UNVERIFIED");
            }
        }
        // The returned rules include any bypass narrowing, and the build id is reported even when
        // no check required it.
        return new OperationCompatibilityDecision(
            true,
            "COMPATIBILITY_APPROVED_POLICY",
            inspection.Operation,
            metadata?.RegisteredBuildId,
            policies);
    }

    /// <summary>
    /// Rejections carry no build id and no rules, and AddOnly only fills the operation slot.
    /// </summary>
    internal static OperationCompatibilityDecision Reject(string reason) =>
        new(false, reason, ObservedPatchOperation.AddOnly, null);
}
