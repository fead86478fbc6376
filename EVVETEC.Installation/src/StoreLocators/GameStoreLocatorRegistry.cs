/*
 * Runs the configured store locators for a game and collects their results, and separately checks
 * one folder picked by the user or tied to a known store. DetectAllAsync goes through the game's
 * store definitions in order and calls the locator mapped to each provider. It turns thrown
 * exceptions and unmapped providers into result entries, so every enabled store yields at least
 * one result. It then reduces the results to usable install folders, removing duplicates. Both
 * path-validation entry points build a merged store definition and delegate to the manual locator.
 * When a Steam AppID is known, they then cross-check the folder against Steam metadata, either to
 * flag a foreign AppID or to raise version evidence through a build-id mapping.
 */
using System.IO;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
namespace EVVETEC.Installation.StoreLocators;

public sealed class GameStoreLocatorRegistry
{
    /// <summary>
    /// Built once in the constructor with five providers; any other provider value reaching
    /// DetectAllAsync gets a NotImplemented result.
    /// </summary>
    private readonly IReadOnlyDictionary<StoreProvider, IGameStoreLocator> _locators;
    /// <summary>
    /// Held apart from the map because ValidatePathCore needs its GetEffectiveSteamRoot for the
    /// Steam folder inspection.
    /// </summary>
    private readonly SteamGameLocator _steamLocator;
    /// <summary>
    /// ValidatePathCore sends every path check through this locator, whatever provider the caller
    /// names.
    /// </summary>
    private readonly ManualGameLocator _manualLocator;

    public GameStoreLocatorRegistry(
        SteamGameLocator steamLocator,
        EpicGameLocator epicLocator,
        GogGameLocator gogLocator,
        MicrosoftGameLocator microsoftLocator,
        ManualGameLocator manualLocator)
    {
        _steamLocator = steamLocator;
        _manualLocator = manualLocator;

        _locators = new Dictionary<StoreProvider, IGameStoreLocator>
        {
            [StoreProvider.Steam] = steamLocator,
            [StoreProvider.Epic] = epicLocator,
            [StoreProvider.GOG] = gogLocator,
            [StoreProvider.Microsoft] = microsoftLocator,
            [StoreProvider.Manual] = manualLocator
        };
    }

    public async Task<DetectionSessionResult> DetectAllAsync(
        GameDefinition game,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // allResults is the flat list used for candidate selection, and storeReports keeps the
        // same results grouped per store.
        var allResults = new List<StoreLocatorResult>();
        var storeReports = new List<StoreDetectionReport>();

        foreach (var storeDef in game.StoreDefinitions)
        {
            ct.ThrowIfCancellationRequested();

            // Disabled stores add nothing to either list, not even a NotConfigured entry.
            if (!storeDef.IsEnabled)
                continue;

            progress?.Report($"{storeDef.Provider} aranıyor...");

            IReadOnlyList<StoreLocatorResult> results;
            if (_locators.TryGetValue(storeDef.Provider, out var locator))
            {
                try
                {
                    results = await locator.LocateAsync(storeDef, game.DetectionDefinition, ct);
                }
                catch (Exception ex)
                {
                    results = [StoreLocatorResult.Errored(storeDef.Provider, ex.Message)];
                }
            }
            else
            {
                results = [StoreLocatorResult.NotImplemented(storeDef.Provider)];
            }

            allResults.AddRange(results);
            storeReports.Add(new StoreDetectionReport
            {
                Provider = storeDef.Provider,
                Results = results.ToList()
            });

            // Only the first result's status is reported for the store; when the list is empty the
            // fallback text is shown instead.
            var firstResult = results.FirstOrDefault();
            var statusText = firstResult?.StatusDisplayText ?? "BILINMIYOR";
            progress?.Report($"  {storeDef.Provider}: {statusText}");
        }

        // Candidates are compared by full path with any trailing separator removed and case
        // ignored, and the first one in store order is kept; for example "C:\Games\X\" from Steam
        // and "c:\games\x" from Manual leave only the Steam entry.
        var usableCandidates = allResults
            .Where(r => r.IsUsable && !string.IsNullOrWhiteSpace(r.InstallPath))
            .DistinctBy(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r.InstallPath!)), StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new DetectionSessionResult
        {
            AllResults = allResults,
            StoreReports = storeReports,
            UsableCandidates = usableCandidates,
            HasAnyUsableCandidate = usableCandidates.Count > 0
        };
    }

    /// <summary>
    /// Same as ValidateKnownPath with the provider fixed to Manual.
    /// </summary>
    public StoreLocatorResult ValidateManualPath(string folderPath, GameDefinition game, ITargetFileHashProvider? hashProvider = null, CancellationToken cancellationToken = default)
        => ValidatePathCore(folderPath, StoreProvider.Manual, game, hashProvider, cancellationToken);

    public StoreLocatorResult ValidateKnownPath(string folderPath, StoreProvider provider, GameDefinition game, ITargetFileHashProvider? hashProvider = null, CancellationToken cancellationToken = default)
        => ValidatePathCore(folderPath, provider, game, hashProvider, cancellationToken);

    /// <summary>
    /// Merges the requested store's rules with a fallback store, validates through the manual
    /// locator, and then, for Steam, checks the folder's AppID and build against Steam metadata.
    /// The two async Steam helpers are waited on synchronously because this method is synchronous.
    /// </summary>
    private StoreLocatorResult ValidatePathCore(string folderPath, StoreProvider provider, GameDefinition game, ITargetFileHashProvider? hashProvider, CancellationToken cancellationToken)
    {
        // The fallback source is the first enabled store, or the first store of any state; it is
        // null when the game defines no stores.
        var sourceStore = game.StoreDefinitions.FirstOrDefault(s => s.IsEnabled) ?? game.StoreDefinitions.FirstOrDefault();
        // Takes the first Steam definition with a well-formed AppID, whether or not that store is
        // enabled.
        var steamAppId = game.StoreDefinitions
            .FirstOrDefault(s => s.Provider == StoreProvider.Steam && SteamInstallationMetadataReader.IsAppId(s.SteamAppId))?.SteamAppId;
        // Inferring from the folder is tried only when no configured AppID exists, a Steam store
        // is enabled, and a path was given.
        if (steamAppId == null
            && game.StoreDefinitions.Any(s => s.Provider == StoreProvider.Steam && s.IsEnabled)
            && !string.IsNullOrWhiteSpace(folderPath))
        {
            steamAppId = SteamInstallationMetadataReader.InferAppIdForFolderAsync(folderPath, cancellationToken).GetAwaiter().GetResult();
        }
        // Rules come from the requested provider's store, then the Manual store, then the fallback
        // source.
        var targetStore = game.GetStore(provider) ?? game.GetStore(StoreProvider.Manual) ?? sourceStore;
        // Each rule uses the target store's value unless it is empty, and the fallback otherwise.
        // For example, a target with 0 RequiredMarkers and a source with 2 gets the source's 2.
        // The lists are copied, so later edits do not reach the game's definitions.
        var store = new StoreDefinition
        {
            Provider = provider,
            IsEnabled = true,
            SteamAppId = steamAppId,
            ExpectedExecutable = string.IsNullOrWhiteSpace(targetStore?.ExpectedExecutable)
                ? sourceStore?.ExpectedExecutable
                : targetStore!.ExpectedExecutable,
            RequiredMarkers = targetStore?.RequiredMarkers.Count > 0
                ? targetStore.RequiredMarkers.ToList()
                : sourceStore?.RequiredMarkers.ToList() ?? [],
            RequiredDirectories = targetStore?.RequiredDirectories.Count > 0
                ? targetStore.RequiredDirectories.ToList()
                : sourceStore?.RequiredDirectories.ToList() ?? []
        };
        var result = _manualLocator.ValidateManualPath(
            folderPath,
            store,
            game.DetectionDefinition,
            hashProvider,
            game.GameId,
            cancellationToken);
        // The manual locator's result is relabelled with the requested provider and the resolved
        // AppID.
        result.Provider = provider;
        result.SteamAppId = steamAppId;
        if (result.ValidationResult is not null)
            result.ValidationResult.SteamAppId = steamAppId;
        // The Steam cross-check needs an AppID and a folder that exists on disk.
        if (!string.IsNullOrWhiteSpace(steamAppId) && !string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
        {
            var inspection = SteamInstallationMetadataReader.InspectFolderAsync(
                _steamLocator.GetEffectiveSteamRoot(),
                folderPath,
                steamAppId,
                cancellationToken).GetAwaiter().GetResult();
            // A conflicting AppID means the folder belongs to another Steam game. Build id and
            // verification flags are cleared and the result is marked invalid on both the result
            // and its validation result.
            if (!string.IsNullOrWhiteSpace(inspection.ConflictingAppId))
            {
                result.ConflictingSteamAppId = inspection.ConflictingAppId;
                result.DetectedSteamBuildId = null;
                result.IsIdentityVerified = false;
                result.IsPatchCompatibilityVerified = false;
                result.CompatibilityWarningReason = "STEAM_APPID_MISMATCH";
                result.Status = StoreLocatorStatus.FoundInvalid;
                if (result.ValidationResult is not null)
                {
                    result.ValidationResult.ConflictingSteamAppId = inspection.ConflictingAppId;
                    result.ValidationResult.DetectedSteamBuildId = null;
                    result.ValidationResult.IsIdentityVerified = false;
                    result.ValidationResult.IsPatchCompatibilityVerified = false;
                    result.ValidationResult.CompatibilityWarningReason = "STEAM_APPID_MISMATCH";
                    result.ValidationResult.Status = FolderValidationStatus.Mismatched;
                    result.ValidationResult.Errors.Add($"Seçilen klasör farklı bir Steam oyununa (AppID: {inspection.ConflictingAppId}) ait görünüyor; beklenen Steam AppID: {steamAppId}.");
                }
            }
            else
            {
                var metadata = inspection.MatchedMetadata;
                // Build evidence is applied only when Steam metadata matched, the result is not
                // already invalid, and validation found no errors.
                if (metadata is not null
                    && result.Status != StoreLocatorStatus.FoundInvalid
                    && result.ValidationResult is { Errors.Count: 0 } validation)
                {
                    result.VerifiedStoreProvider = StoreProvider.Steam;
                    var buildId = metadata.RegisteredBuildId;
                    result.DetectedSteamBuildId = buildId;
                    validation.DetectedSteamBuildId = buildId;
                    // The build-to-version mapping is used only when the build id is in the game's
                    // table and confidence is not already HIGH.
                    if (!string.IsNullOrWhiteSpace(buildId)
                        && game.DetectionDefinition.SteamBuildIdGameVersions.TryGetValue(buildId, out var resolvedVersion)
                        && !string.IsNullOrWhiteSpace(resolvedVersion)
                        && !string.Equals(validation.DetectionConfidence, "HIGH", StringComparison.Ordinal))
                    {
                        validation.DetectedGameVersion = resolvedVersion.Trim();
                        validation.DetectedGameVersionSource = "STEAM_BUILD_MAPPING";
                        validation.DetectionConfidence = "HIGH";
                        validation.EvidenceSource = "STEAM_BUILD_MAPPING";
                        validation.ConfidenceLevel = "HIGH";
                        // An empty marker list counts every version as supported.
                        var supported = game.DetectionDefinition.SupportedGameVersionMarkers.Count == 0
                            || Validation.GameVersionComparer.IsSupported(validation.DetectedGameVersion, game.DetectionDefinition.SupportedGameVersionMarkers);
                        // The earlier flag is combined with AND, so the mapping can mark a version
                        // unsupported but never make an unsupported one supported.
                        validation.IsVersionSupported = validation.IsVersionSupported && supported;
                        validation.Status = validation.IsVersionSupported ? FolderValidationStatus.Valid : FolderValidationStatus.Mismatched;
                        validation.IsPatchCompatibilityVerified = validation.Status == FolderValidationStatus.Valid;
                        result.Status = validation.Status == FolderValidationStatus.Valid ? StoreLocatorStatus.FoundValid : StoreLocatorStatus.FoundUnsupportedVersion;
                        result.DetectedGameVersion = validation.DetectedGameVersion;
                        result.DetectedGameVersionSource = validation.DetectedGameVersionSource;
                        result.DetectionConfidence = validation.DetectionConfidence;
                        result.ConfidenceLevel = validation.ConfidenceLevel;
                        result.IsPatchCompatibilityVerified = validation.IsPatchCompatibilityVerified;
                    }
                    // This runs even when the mapping branch above did not, whenever a build id
                    // exists and the result's evidence source still reads UNKNOWN.
                    if (!string.IsNullOrWhiteSpace(buildId) && string.Equals(result.EvidenceSource, "UNKNOWN", StringComparison.Ordinal))
                    {
                        result.EvidenceSource = "STEAM_APPMANIFEST";
                        validation.EvidenceSource = "STEAM_APPMANIFEST";
                    }
                }
            }
        }

        return result;
    }
}
/// <summary>
/// Returned by DetectAllAsync; the lists default to empty arrays rather than null.
/// </summary>
public sealed class DetectionSessionResult
{
    public IReadOnlyList<StoreLocatorResult> AllResults { get; set; } = Array.Empty<StoreLocatorResult>();
    public IReadOnlyList<StoreDetectionReport> StoreReports { get; set; } = Array.Empty<StoreDetectionReport>();
    public IReadOnlyList<StoreLocatorResult> UsableCandidates { get; set; } = Array.Empty<StoreLocatorResult>();
    /// <summary>
    /// Set from UsableCandidates.Count in DetectAllAsync, not computed from the list.
    /// </summary>
    public bool HasAnyUsableCandidate { get; set; }
}

/// <summary>
/// One entry per enabled store processed by DetectAllAsync, holding that store's results.
/// </summary>
public sealed class StoreDetectionReport
{
    public StoreProvider Provider { get; set; }
    public IReadOnlyList<StoreLocatorResult> Results { get; set; } = Array.Empty<StoreLocatorResult>();
}
