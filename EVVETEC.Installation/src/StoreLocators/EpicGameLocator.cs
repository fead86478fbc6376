/*
 * Finds Epic Games Launcher installs of a configured game by reading the `.item` manifest files in
 * the launcher's ProgramData manifests folder. Each file is deserialized through
 * EpicManifestContext, and manifests are kept when their catalog item ID, app name or artifact ID
 * matches the store definition. Each kept manifest whose install folder exists goes to the
 * injected folder validator. The validation status and the chosen version are folded into one
 * StoreLocatorResult per install. Whenever LocateAsync returns normally, the list has at least one
 * entry: NotConfigured, NotFound, or the found installs.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.StoreLocators;

/// <summary>
/// Reads Epic Games Launcher manifest files (.item) from the system
///
/// Epic stores manifests as JSON files in %ProgramData%\Epic\EpicGamesLauncher\Data\Manifests\.
/// Each manifest contains install location, app name, catalog item ID, and more.
/// We match against the catalog item ID, app name or artifact ID specified in the store definition.
/// </summary>
public sealed class EpicGameLocator : IGameStoreLocator
{
    private readonly IGameFolderValidator _validator;

    public StoreProvider Provider => StoreProvider.Epic;

    public EpicGameLocator(IGameFolderValidator validator)
    {
        _validator = validator;
    }

    public async Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default)
    {
        if (!definition.IsEnabled)
            return [StoreLocatorResult.NotConfigured(Provider)];

        // A definition with only an artifact ID stops here as NotConfigured, even though
        // IsMatchingGame would compare artifact IDs.
        if (string.IsNullOrWhiteSpace(definition.EpicCatalogItemId) &&
            string.IsNullOrWhiteSpace(definition.EpicAppName))
        {
            return [StoreLocatorResult.NotConfigured(Provider)];
        }

        var manifestsDir = GetEpicManifestsDirectory();
        // A machine without the launcher's manifests folder gets a single NotFound result.
        if (manifestsDir is null || !Directory.Exists(manifestsDir))
            return [StoreLocatorResult.NotFound(Provider)];

        var results = new List<StoreLocatorResult>();
        // Only top-level `.item` files are read, and a failure from GetFiles itself is outside the
        // per-manifest catch, so it propagates.
        var manifestFiles = Directory.GetFiles(manifestsDir, "*.item");

        foreach (var manifestFile in manifestFiles)
        {
            // ReadEpicManifestAsync turns a cancellation during deserialization into null, so this
            // check is where cancellation surfaces, before the next manifest is read.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Null covers unreadable or malformed files, because ReadEpicManifestAsync
                // swallows every exception; the catch below therefore mostly handles failures from
                // the later steps, such as the validator call.
                var manifest = await ReadEpicManifestAsync(manifestFile, ct);
                if (manifest is null)
                    continue;

                if (!IsMatchingGame(manifest, definition))
                    continue;

                var installPath = manifest.InstallLocation;
                if (string.IsNullOrWhiteSpace(installPath))
                    continue;

                // A manifest whose recorded folder no longer exists is skipped, not reported.
                if (!Directory.Exists(installPath))
                    continue;

                var validationResult = _validator.Validate(installPath, definition, detectionDefinition);

                // Warning and any unlisted status both map to FoundUnsupportedVersion, so only
                // Valid yields FoundValid.
                var statusResult = validationResult.Status switch
                {
                    FolderValidationStatus.Valid => StoreLocatorStatus.FoundValid,
                    FolderValidationStatus.Warning => StoreLocatorStatus.FoundUnsupportedVersion,
                    FolderValidationStatus.Invalid => StoreLocatorStatus.FoundInvalid,
                    _ => StoreLocatorStatus.FoundUnsupportedVersion
                };

                // The validator's version wins only when it is non-blank and its confidence is
                // exactly "HIGH" (ordinal, case-sensitive). For example, confidence "high" or
                // "MEDIUM" falls back to the manifest's AppVersion. Both expressions test the same
                // condition, so the version and its source stay paired.
                var detectedVersion = !string.IsNullOrWhiteSpace(validationResult.DetectedGameVersion) &&
                                      string.Equals(validationResult.DetectionConfidence, "HIGH", StringComparison.Ordinal)
                                          ? validationResult.DetectedGameVersion
                                          : manifest.AppVersion;
                var detectedVersionSource = !string.IsNullOrWhiteSpace(validationResult.DetectedGameVersion) &&
                                            string.Equals(validationResult.DetectionConfidence, "HIGH", StringComparison.Ordinal)
                                                ? validationResult.DetectedGameVersionSource
                                                : "EPIC_MANIFEST";

                // DetectionConfidence is "HIGH" here whichever version source was chosen.
                results.Add(new StoreLocatorResult
                {
                    Provider = Provider,
                    Status = statusResult,
                    InstallPath = installPath,
                    ValidationResult = validationResult,
                    DetectedGameVersion = detectedVersion,
                    DetectedGameVersionSource = detectedVersionSource,
                    DetectionConfidence = "HIGH"
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or JsonException or ArgumentException)
            {
                // Only the exception type name is traced, not the path or message; the manifest is
                // skipped and the scan goes on.
                Trace.TraceWarning($"Epic manifest read failed: {ex.GetType().FullName}");
                continue;
            }
        }

        if (results.Count == 0)
            results.Add(StoreLocatorResult.NotFound(Provider));

        return results;
    }

    /// <summary>
    /// Tries catalog item ID, then app name, then artifact ID, each compared ordinally and
    /// case-insensitively. A comparison is skipped when the definition side is blank or the
    /// manifest side is null. The first match returns true.
    /// </summary>
    private static bool IsMatchingGame(EpicManifest manifest, StoreDefinition definition)
    {
        // Primary: match by catalog item ID
        if (!string.IsNullOrWhiteSpace(definition.EpicCatalogItemId) &&
            manifest.CatalogItemId is not null &&
            string.Equals(manifest.CatalogItemId, definition.EpicCatalogItemId,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fallback: match by app name
        if (!string.IsNullOrWhiteSpace(definition.EpicAppName) &&
            manifest.AppName is not null &&
            string.Equals(manifest.AppName, definition.EpicAppName,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fallback: match by artifact ID
        if (!string.IsNullOrWhiteSpace(definition.EpicArtifactId) &&
            manifest.ArtifactId is not null &&
            string.Equals(manifest.ArtifactId, definition.EpicArtifactId,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Produces CommonApplicationData\Epic\EpicGamesLauncher\Data\Manifests; the caller checks
    /// whether it exists.
    /// </summary>
    private static string? GetEpicManifestsDirectory()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var parts = new[] { programData, "Epic", "EpicGamesLauncher", "Data", "Manifests" };
        return Path.Combine(parts);
    }

    /// <summary>
    /// Every exception, including I/O, JSON and cancellation errors, becomes null, and a file
    /// holding JSON null also yields null.
    /// </summary>
    private static async Task<EpicManifest?> ReadEpicManifestAsync(string path, CancellationToken ct)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync(
                stream,
                EpicManifestContext.Default.EpicManifest,
                ct);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Holds only the five manifest fields the locator reads, with the JSON names pinned by
/// JsonPropertyName.
/// </summary>
internal sealed class EpicManifest
{
    [JsonPropertyName("CatalogItemId")]
    public string? CatalogItemId { get; set; }

    [JsonPropertyName("AppName")]
    public string? AppName { get; set; }

    [JsonPropertyName("InstallLocation")]
    public string? InstallLocation { get; set; }

    [JsonPropertyName("AppVersion")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("ArtifactId")]
    public string? ArtifactId { get; set; }
}
