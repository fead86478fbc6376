/*
 * JSON for this enum goes through InstallStrategyKindJsonConverter rather than a built-in
 * converter. Members have implicit numbers, starting with FileOverlay at 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// Common override installation strategy identifiers.
/// </summary>
[JsonConverter(typeof(InstallStrategyKindJsonConverter))]
public enum InstallStrategyKind
{
    FileOverlay,
    PatchworkText,
    BepInExPlugin,
    ManifestDriven,
    UnityAssetInjection,
    FileSync,
    ArchiveExtract,
    BatchMove,
    SteamDepotCopy,
    LocalServerPassthroughProxy,
    AddressablesOriginalCacheProtection
}
