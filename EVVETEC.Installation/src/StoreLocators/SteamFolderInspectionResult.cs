namespace EVVETEC.Installation.StoreLocators;

/// <summary>
/// Read-only mapping between one selected folder and app-only
/// Steam metadata. It does not verify current game files or store provenance.
/// </summary>
public sealed record SteamFolderInspectionResult(
    SteamInstallationMetadata? MatchedMetadata,
    string? ConflictingAppId,
    string? ReasonCode);
