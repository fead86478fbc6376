/*
 * Produces a compatibility reason code and message for a game. It assembles a release selection
 * and a store locator result from a few flags and passes them to GameCompatibilityEngine.
 * SupportsSteamBuild only forwards its arguments to GameVersionIdentity.
 */
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public static class GameCompatibilityReason
{
    public static bool SupportsSteamBuild(
        IReadOnlyCollection<string> supportedVersions,
        GameDetectionDefinition? detection,
        string? buildId) =>
        GameVersionIdentity.SupportsSteamBuild(supportedVersions, detection, buildId);

    public static (string ReasonCode, string Message) Explain(
        GameDefinition game,
        string? buildId,
        bool sourceMatched,
        bool targetHashMismatch,
        bool locatorUsable)
    {
        // The store is Steam when any enabled Steam store definition exists, and Manual otherwise.
        var store = game.StoreDefinitions.Any(s => s.IsEnabled && s.Provider == StoreProvider.Steam)
            ? StoreProvider.Steam
            : StoreProvider.Manual;
        // Only an active release that matches the game's current patch version and lists source
        // hashes can back a clean-source selection.
        var release = game.PatchReleases.FirstOrDefault(r => r.IsActive
            && r.PatchVersion == game.PatchVersion && r.SourceFileSha256.Count > 0);
        var releaseSelection = sourceMatched && release is not null
            ? new GamePatchReleaseSelection
            {
                Kind = GamePatchReleaseSelectionKind.CleanSource,
                TargetRelease = release
            }
            : GamePatchReleaseSelection.Unsupported();
        // A single empty mismatch entry is enough to signal a target hash mismatch. locatorUsable
        // chooses between FoundValid and NotFound.
        var locator = new StoreLocatorResult
        {
            Provider = store,
            DetectedSteamBuildId = buildId,
            Status = locatorUsable
                ? StoreLocatorStatus.FoundValid
                : StoreLocatorStatus.NotFound,
            ValidationResult = new FolderValidationResult { TargetFileHashMismatches = targetHashMismatch
                ? new List<TargetFileHashMismatch> { new() }
                : new List<TargetFileHashMismatch>() }
        };
        var decision = new GameCompatibilityEngine().Evaluate(
            game, releaseSelection, locator, store, false);
        return (decision.ReasonCode, decision.Message);
    }
}
