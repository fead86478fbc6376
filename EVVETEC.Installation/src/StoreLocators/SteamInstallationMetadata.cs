namespace EVVETEC.Installation.StoreLocators;

/// <summary>
/// App-only metadata read from Steam libraryfolders.vdf and one appmanifest_&lt;appId&gt;.acf.
/// Neither file verifies current local game files or provides independent store-provenance proof.
/// </summary>
public sealed record SteamInstallationMetadata(
    string AppId,
    string RegisteredBuildId,
    string InstallPath)
{
    /// <summary>
    /// Both members are constant, so any consumer can see that this metadata is manifest-only and
    /// does not vouch for the files on disk.
    /// </summary>
    public string Source => "STEAM_APPMANIFEST";

    public bool VerifiesCurrentGameFiles => false;
}
