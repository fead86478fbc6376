/*
 * Decides whether a game folder can take a patch and returns a decision record with the state, a
 * reason code, a message, the evaluated metadata, the chosen release, the store observation and a
 * SHA-256 fingerprint of the metadata. Inspect first validates the folder against the raw metadata
 * and resolves which patch release matches the files. It then applies that release to a deep copy,
 * revalidates the folder against the copy and hands both results to Evaluate, which returns the
 * first matching state in a fixed priority order. Compatible results with an installed-output
 * manifest must then pass a signature check and, unless the patch is already current, payload file
 * rules through ValidatePayloadAsync.
 */
using System.Text.Json;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Installation.Engine;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public sealed record GameCompatibilityDecision(GameCompatibilityState State, string ReasonCode, string Message, GameDefinition Game,
    GamePatchReleaseSelection Selection, StoreLocatorResult Observation, string SnapshotSha256)
{
    /// <summary>
    /// Four states count as compatible, and Inspect runs the manifest signature and payload checks
    /// only for these.
    /// </summary>
    public bool IsCompatible => State is GameCompatibilityState.Ready or GameCompatibilityState.InstalledCurrent or GameCompatibilityState.UpdateAvailable or GameCompatibilityState.RepairRequired;
}

public sealed class GameCompatibilityEngine
{
    public GameCompatibilityDecision Inspect(GameDefinition metadata, string folder, StoreProvider provider,
        GameStoreLocatorRegistry locators, ITargetFileHashProvider? hashes = null, bool hasInstallationRecord = false,
        CancellationToken ct = default)
    {
        // This first pass uses the unmodified metadata so that the verified store provider and the
        // detected Steam build ID are known before a release is chosen.
        var initial = locators.ValidateKnownPath(folder, provider, metadata, hashes, ct);
        // Build ranking applies only when the store is Manual, either as requested or as verified;
        // otherwise the resolver gets a null filter.
        var canRankTargets = provider == StoreProvider.Manual
            || initial.VerifiedStoreProvider == StoreProvider.Manual;
        // The filter keeps releases that declare no Steam build constraints or whose constraints
        // accept the detected build. It is passed only when ranking is allowed and a build ID was
        // found, so a Manual folder drops releases pinned to other builds.
        var selection = GamePatchReleaseResolver.ResolvePatchState(metadata, folder, hashes, ct,
            canRankTargets && !string.IsNullOrWhiteSpace(initial.DetectedSteamBuildId)
                ? release => !GameVersionIdentity.HasSteamBuildConstraints(release.SupportedGameVersions, release.DetectionDefinition)
                    || GameVersionIdentity.SupportsSteamBuild(release.SupportedGameVersions, release.DetectionDefinition, initial.DetectedSteamBuildId)
                : null);
        // If the build-scoped pass found neither a supported source nor a known installed patch,
        // an unfiltered pass is tried. Its result is adopted only when it is supported; otherwise
        // the scoped result stays, and Evaluate can still report UnsupportedBuild.
        if (!selection.IsSupported && !selection.IsKnownInstalledPatch)
        {
            var unscopedSelection = GamePatchReleaseResolver.ResolvePatchState(metadata, folder, hashes, ct);
            if (unscopedSelection.IsSupported)
            {
                selection = unscopedSelection;
            }
        }

        // Round-tripping through JSON yields a deep copy, so ApplyRelease and the marker removal
        // below leave the caller's metadata unchanged.
        var evaluatedGame = JsonSerializer.Deserialize<GameDefinition>(JsonSerializer.Serialize(metadata))!;
        if (selection.IsSupported)
        {
            GamePatchReleaseResolver.ApplyRelease(evaluatedGame, selection);
        }
        // Build IDs describe official updates, not a clean target whose executable
        // fingerprint is distinct but whose ProductVersion markers are absent.
        var versionMarkers = evaluatedGame.SupportedGameVersions.Where(v => v.Length > 0 && v.All(char.IsAsciiDigit))
            .ToHashSet(StringComparer.Ordinal);
        // Without a version file, purely numeric entries are removed from the detection markers.
        // For example, with supported versions "12345678" and "1.0.2", only "12345678" is removed,
        // and an empty string is never removed.
        if (string.IsNullOrWhiteSpace(evaluatedGame.DetectionDefinition.VersionFilePath))
        {
            evaluatedGame.DetectionDefinition.SupportedGameVersionMarkers.RemoveAll(versionMarkers.Contains);
        }
        // The second validation runs against the adjusted copy, so hash and marker checks reflect
        // the selected release rather than the raw metadata.
        var observation = locators.ValidateKnownPath(folder, provider, evaluatedGame, hashes, ct);
        var decision = Evaluate(evaluatedGame, selection, observation, provider, hasInstallationRecord);
        if (decision.IsCompatible)
        {
            var manifest = evaluatedGame.InstalledOutputManifest;
            if (manifest is not null)
            {
                // An unreadable set of signed output hashes turns any compatible result into
                // InvalidMetadata, including InstalledCurrent.
                if (!GameTargetFileClassifier.TryGetSignedOutputHashes(evaluatedGame, out _))
                    return decision with { State = GameCompatibilityState.InvalidMetadata, ReasonCode = "MANIFEST_SIGNATURE_INVALID", Message = "Yama paketi doğrulanamadı." };
                // InstalledCurrent skips the payload check because its selection already matched
                // the installed file hashes.
                if (decision.State != GameCompatibilityState.InstalledCurrent)
                {
                    // The async check is awaited synchronously. A non-null result means failure,
                    // and its reason code and message replace the decision's, with fixed fallbacks
                    // when either is null.
                    var validation = ValidatePayloadAsync(folder, evaluatedGame, manifest, ct).GetAwaiter().GetResult();
                    if (validation is not null)
                        return decision with
                        {
                            State = GameCompatibilityState.SourceMismatch,
                            ReasonCode = validation.FailureReasonCode ?? "COMPATIBILITY_SOURCE_UNVERIFIED",
                            Message = validation.ErrorMessage ?? "Paketin dosya uyumluluk kontrolü geçmedi."
                        };
                }
            }
        }
        return decision;
    }


    /// <summary>
    /// Checks run in priority order and the first hit decides. The order is store support, folder
    /// validity, release evidence, already installed, source hash mismatch, unsupported build,
    /// unmatched versioned release, unusable observation, update, repair and finally ready. Every
    /// result carries the fingerprint computed up front.
    /// </summary>
    public GameCompatibilityDecision Evaluate(GameDefinition game, GamePatchReleaseSelection selection,
        StoreLocatorResult observation, StoreProvider provider, bool hasInstallationRecord = false)
    {
        var snapshot = MetadataFingerprint(game);
        if (!game.StoreDefinitions.Any(s => s.IsEnabled && s.Provider == provider))
            return D(GameCompatibilityState.UnsupportedStore, "STORE_NOT_SUPPORTED", "Seçilen mağaza veya klasör yöntemi bu oyun için desteklenmiyor.");
        if (observation.ValidationResult?.Errors.Count > 0 || observation.Status is StoreLocatorStatus.NotFound or StoreLocatorStatus.FoundInvalid)
            return D(GameCompatibilityState.MissingFiles, "GAME_FOLDER_INVALID", "Gerekli oyun dosyaları veya mağaza kimliği doğrulanamadı.");

        // Exact releases are active ones that have both source and installed hashes and whose
        // patch version and package hash (compared case-insensitively) equal the game's current
        // values.
        var exactReleases = game.PatchReleases.Where(r =>
            r.IsActive && r.SourceFileSha256.Count > 0 && r.InstalledFileSha256.Count > 0
            && r.PatchVersion == game.PatchVersion && string.Equals(r.PackageSha256, game.PackageSha256, StringComparison.OrdinalIgnoreCase)).ToArray();
        bool expectsVersionedRelease = game.PatchReleases.Any(r => r.IsActive && r.SourceFileSha256.Count > 0);
        // When any active release has source hashes, exactly one exact release must exist, and
        // each of its hash lists must be non-empty and hold only 64-character hex strings. Zero
        // matches, two matches or one empty list all yield InvalidMetadata.
        if (expectsVersionedRelease && (exactReleases.Length != 1 || exactReleases[0].SourceFileSha256.Values.Concat(exactReleases[0].InstalledFileSha256.Values).Any(h => h.Count == 0 || h.Any(v => v.Length != 64 || !v.All(Uri.IsHexDigit)))))
            return D(GameCompatibilityState.InvalidMetadata, "CURRENT_RELEASE_EVIDENCE_MISSING", "Seçili yayının paket veya dosya bütünlük kayıtları geçersiz.");

        if (selection.Kind == GamePatchReleaseSelectionKind.InstalledCurrent)
            return D(GameCompatibilityState.InstalledCurrent, "COMPATIBLE", "Türkçe yama kurulu ve doğrulandı.");
        // A hash mismatch counts only when the files are not a known installed patch and the
        // classifier reports at least one mismatch it does not expect.
        if ((observation.ValidationResult?.HasTargetFileHashMismatch ?? false) && !selection.IsKnownInstalledPatch
            && GameTargetFileClassifier.UnexpectedMismatches(game, observation.ValidationResult).Count > 0)
            return D(GameCompatibilityState.SourceMismatch, "SOURCE_SHA256_MISMATCH", "Oyun dosyaları onaylı orijinal kaynaklarla eşleşmiyor.");

        var buildId = observation.DetectedSteamBuildId;
        bool storeUnverified = provider == StoreProvider.Manual || observation.VerifiedStoreProvider == StoreProvider.Manual;
        // For an unverified store with a build ID, the build must be supported whenever the game
        // declares build constraints or no release was selected.
        if (storeUnverified && !string.IsNullOrWhiteSpace(buildId) && (GameVersionIdentity.HasSteamBuildConstraints(game.SupportedGameVersions,
            game.DetectionDefinition) || !selection.IsSupported) &&
            !GameVersionIdentity.SupportsSteamBuild(game.SupportedGameVersions, game.DetectionDefinition, buildId!))
            return D(GameCompatibilityState.UnsupportedBuild, "UNSUPPORTED_BUILD", "Algılanan oyun sürümü için onaylı yama eşlemesi yok.");
        if (expectsVersionedRelease && !selection.IsSupported)
            return D(GameCompatibilityState.SourceMismatch, "SOURCE_SHA256_MISMATCH", "Kaynak dosyalar onaylı yama sürümlerinden biriyle eşleşmiyor.");
        if (!observation.IsUsable)
            return D(GameCompatibilityState.UnknownVersion, "GAME_VERSION_UNVERIFIED", "Oyun sürümü veya dosya uyumluluğu henüz doğrulanamadı.");
        if (selection.IsUpdateAvailable)
            return D(GameCompatibilityState.UpdateAvailable, "COMPATIBLE", "Doğrulanmış Türkçe yama güncellemesi mevcut.");
        // Clean source files combined with an existing installation record give RepairRequired
        // rather than Ready.
        if (hasInstallationRecord && selection.Kind == GamePatchReleaseSelectionKind.CleanSource)
            return D(GameCompatibilityState.RepairRequired, "COMPATIBLE", "Özgün dosyalar geri gelmiş; yama yeniden kurulabilir.");
        return D(GameCompatibilityState.Ready, "COMPATIBLE", "Oyun sürümü ve kaynak uyumluluğu doğrulandı; kurulum kontrolleri hazır.");

        // The local helper captures game, selection, observation and snapshot, so every branch
        // builds its record the same way.
        GameCompatibilityDecision D(GameCompatibilityState state, string code, string message) =>
            new(state, code, message, game, selection, observation, snapshot);
    }

    /// <summary>
    /// Serializes an anonymous object of the listed fields to UTF-8 JSON and returns its SHA-256 as
    /// 64 uppercase hex characters. Unlisted fields such as InstalledOutputManifest do not affect
    /// the value.
    /// </summary>
    public static string MetadataFingerprint(GameDefinition game)
    {
        // Snapshot identity is the game's canonical boundary: every field that affects
        // target identity, file policy, or detection evidence changes this value.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            game.GameId,
            game.PatchVersion,
            game.PackageSha256,
            game.SupportedGameVersions,
            game.DetectionDefinition,
            game.PatchReleases,
            game.StoreDefinitions,
            game.InstallDefinition
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns null on success and a failed InstallResult otherwise. A compatibility profile is
    /// checked by verifiers built from one embedded public key and key identifier; without a
    /// profile, legacy rules built from the manifest and detection definition are used.
    /// </summary>
    public static async Task<InstallResult?> ValidatePayloadAsync(string folder, GameDefinition game,
        PatchManifest manifest, CancellationToken ct = default)
    {
        if (manifest.CompatibilityProfile is { } profile)
        {
            var trust = new PatchCompatibilityProfileVerifier("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==", "package-release-2026-01");
            var service = new OperationAwareCompatibilityService(trust, new EcdsaPackageSignatureVerifier("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==", "package-release-2026-01"));
            var decision = await service.EvaluateAsync(folder, manifest, profile, ct).ConfigureAwait(false);
            return decision.ApprovedForValidatedPayload ? null : InstallResult.Fail("Dosya uyumluluk kuralları doğrulanamadı.",
                decision.ReasonCode, "GameFolderValidation");
        }
        // The legacy result is returned as is, and Inspect treats any non-null value from it as a
        // failure as well.
        var rules = InstallationEngine.BuildLegacyApprovedFileRules(manifest, game.DetectionDefinition);
        return await InstallationEngine.ValidateLegacyFileRulesAsync(folder, manifest, rules, ct).ConfigureAwait(false);
    }
}
