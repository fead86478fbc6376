/*
 * Finds Steam installs of a configured game, one candidate for each Steam library whose
 * appmanifest lists the app ID. The Steam root comes from the constructor override, or else from
 * the registry and a short list of default folders. SteamInstallationMetadataReader supplies the
 * library folders and the per-library metadata. Each install path is validated first, because the
 * validation outcome decides whether the manifest's build ID is trusted. A trusted build ID can
 * then supply a mapped game version before the validation and metadata are copied into a
 * StoreLocatorResult.
 */
using System.Diagnostics;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.StoreLocators;

public sealed class SteamGameLocator : IGameStoreLocator
{
    private readonly IGameFolderValidator _validator;
    private readonly string? _steamRootOverride;

    public StoreProvider Provider => StoreProvider.Steam;

    public SteamGameLocator(IGameFolderValidator validator, string? steamRootOverride = null)
    {
        _validator = validator;
        _steamRootOverride = steamRootOverride;
    }

    /// <summary>
    /// Resolves the root the same way LocateAsync does, with a non-null override winning even if
    /// that folder does not exist.
    /// </summary>
    internal string? GetEffectiveSteamRoot() => _steamRootOverride ?? FindSteamRoot();

    public async Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default)
    {
        // A malformed or missing app ID counts as unconfigured, so no registry or disk access
        // happens.
        if (!definition.IsEnabled || !SteamInstallationMetadataReader.IsAppId(definition.SteamAppId))
        {
            return [StoreLocatorResult.NotConfigured(Provider)];
        }

        var steamRoot = _steamRootOverride ?? FindSteamRoot();
        if (steamRoot is null)
        {
            return [StoreLocatorResult.NotFound(Provider)];
        }

        var libraries = await SteamInstallationMetadataReader.GetLibrariesAsync(steamRoot, ct);
        var results = new List<StoreLocatorResult>();

        foreach (var libraryPath in libraries)
        {
            ct.ThrowIfCancellationRequested();
            var metadata = await SteamInstallationMetadataReader.ReadAsync(libraryPath, definition.SteamAppId, ct);
            // A null result means this library has no manifest for the app, and the library is
            // skipped.
            if (metadata is null)
            {
                continue;
            }

            var installPath = metadata.InstallPath;
            var buildId = metadata.RegisteredBuildId;
            var validation = _validator.Validate(installPath, definition, detectionDefinition);
            // An Invalid validation marks the manifest as stale, and its build ID is then dropped,
            // so acceptedBuildId is null from here on.
            var appManifestIsStale = validation.Status == FolderValidationStatus.Invalid;
            var acceptedBuildId = appManifestIsStale ? null : buildId;
            // The mapping is used only when the build ID is accepted, maps to a non-blank version,
            // and the validator's confidence is not already exactly "HIGH". A version the
            // validator found with high confidence is never overwritten.
            if (!string.IsNullOrWhiteSpace(acceptedBuildId)
                && detectionDefinition.SteamBuildIdGameVersions.TryGetValue(acceptedBuildId, out var mappedVersion)
                && !string.IsNullOrWhiteSpace(mappedVersion)
                && !string.Equals(validation.DetectionConfidence, "HIGH", StringComparison.Ordinal))
            {
                validation.DetectedGameVersion = mappedVersion.Trim();
                validation.DetectedGameVersionSource = "STEAM_BUILD_MAPPING";
                validation.DetectionConfidence = "HIGH";
                validation.EvidenceSource = "STEAM_BUILD_MAPPING";
                validation.ConfidenceLevel = "HIGH";
                // The AND lets the flag stay or turn false but never turn true. Example: the flag
                // is true, the markers are non-empty and the mapped version is not among them, so
                // the flag becomes false and, with no errors, the status becomes
                // VersionUnsupported.
                validation.IsVersionSupported = validation.IsVersionSupported &
                    (detectionDefinition.SupportedGameVersionMarkers.Count == 0 ||
                     GameVersionComparer.IsSupported(validation.DetectedGameVersion, detectionDefinition.SupportedGameVersionMarkers));
                // When there are validation errors, the status and patch flag are left as the
                // validator set them.
                if (validation.Errors.Count == 0)
                {
                    validation.Status = validation.IsVersionSupported
                        ? FolderValidationStatus.Valid
                        : FolderValidationStatus.VersionUnsupported;
                    validation.IsPatchCompatibilityVerified = validation.Status == FolderValidationStatus.Valid;
                }
            }

            validation.SteamAppId = definition.SteamAppId;
            validation.DetectedSteamBuildId = acceptedBuildId;

            // A stale manifest clears both verification flags even if the validator had set them.
            if (appManifestIsStale)
            {
                validation.IsIdentityVerified = false;
                validation.IsPatchCompatibilityVerified = false;
                validation.CompatibilityWarningReason = "STALE_STEAM_APPMANIFEST";
            }
            else if (!string.IsNullOrWhiteSpace(acceptedBuildId)
                     && string.Equals(validation.EvidenceSource, "UNKNOWN", StringComparison.Ordinal))
            {
                validation.EvidenceSource = "STEAM_APPMANIFEST";
            }

            // Unlike the Microsoft locator, any unlisted validation status falls back to
            // FoundInvalid.
            var locatorStatus = validation.Status switch
            {
                FolderValidationStatus.Valid => StoreLocatorStatus.FoundValid,
                FolderValidationStatus.Ambiguous => StoreLocatorStatus.Ambiguous,
                FolderValidationStatus.VersionUnsupported => StoreLocatorStatus.FoundUnsupportedVersion,
                FolderValidationStatus.Invalid => StoreLocatorStatus.FoundInvalid,
                _ => StoreLocatorStatus.FoundInvalid,
            };

            results.Add(new StoreLocatorResult
            {
                Provider = Provider,
                Status = locatorStatus,
                InstallPath = installPath,
                ValidationResult = validation,
                SteamAppId = definition.SteamAppId,
                DetectedGameVersion = validation.DetectedGameVersion,
                DetectedSteamBuildId = acceptedBuildId,
                DetectedGameVersionSource = validation.DetectedGameVersionSource,
                DetectionConfidence = validation.DetectionConfidence,
                DetectedGameEngine = validation.DetectedGameEngine ?? "UNKNOWN",
                DetectedEngineVersion = validation.DetectedEngineVersion,
                EvidenceSource = validation.EvidenceSource
                    ?? (acceptedBuildId is not null ? "STEAM_APPMANIFEST" : "UNKNOWN"),
                ConfidenceLevel = validation.ConfidenceLevel ?? validation.DetectionConfidence ?? "UNKNOWN",
                IsIdentityVerified = !appManifestIsStale && validation.Errors.Count == 0,
                IsPatchCompatibilityVerified = locatorStatus == StoreLocatorStatus.FoundValid,
                LocalFileFingerprints = new Dictionary<string, string>(
                    validation.LocalFileFingerprints,
                    StringComparer.Ordinal),
                CompatibilityWarningReason = validation.CompatibilityWarningReason,
                AnalyzerStatus = validation.AnalyzerStatus,
                AnalyzerReasonCode = validation.AnalyzerReasonCode,
                AnalyzerFacts = validation.AnalyzerFacts.ToList(),
                AnalysisResult = validation.AnalysisResult,
                ObservationFingerprints = validation.ObservationFingerprints,
            });
        }

        // When no library holds the app, a single NotFound result stands in for the empty list.
        if (results.Count == 0)
        {
            results.Add(StoreLocatorResult.NotFound(Provider));
        }

        return results;
    }

    /// <summary>
    /// The registry SteamPath is used only if that folder exists. Otherwise the first existing
    /// folder among Program Files (x86)\Steam, Program Files\Steam and C:\Steam is returned, or
    /// null if none exists.
    /// </summary>
    internal static string? FindSteamRoot()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var path = key?.GetValue("SteamPath") as string;
            if (path is not null && Directory.Exists(path))
            {
                return path;
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The exception type is logged, and the lookup falls through to the default folders.
            Trace.TraceWarning("Steam registry lookup failed: " + exc.GetType().FullName);
        }

        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
            @"C:\Steam",
        }.FirstOrDefault(Directory.Exists);
    }
}
