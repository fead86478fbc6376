using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class InstalledPatchRecord
{
    public const string InstalledStatus  = "INSTALLED";
    public const string RemovedStatus    = "REMOVED";
    public const string RemovedDueToAccountRestrictionStatus = "REMOVED_DUE_TO_ACCOUNT_RESTRICTION";
    /// <summary>
    /// Stored in BackupId in place of a backup folder name, marking an add-only install that is
    /// undone by deleting its files.
    /// </summary>
    public const string AddOnlyDirectRemoveSentinel = "__evvetec_add_only_direct_remove__";

    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("gamePath")]
    public string GamePath { get; set; } = string.Empty;

    [JsonPropertyName("storeProvider")]
    public StoreProvider StoreProvider { get; set; }

    [JsonPropertyName("installedPatchVersion")]
    public string InstalledPatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("manifestHash")]
    public string ManifestHash { get; set; } = string.Empty;

    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = new();

    /// <summary>
    /// Kurulum sırasında orijinal dosyaların yedeklendiği backup dizininin adı
    /// (örn: "tiny-rebel-world-20260322-120000").
    /// </summary>
    [JsonPropertyName("backupId")]
    public string? BackupId { get; set; }

    /// <summary>Kurulan patch öncesi yüklü olan patch backup id'si (örn: "tiny-rebel-world-patch-20250101-120000")</summary>
    [JsonPropertyName("previousPatchBackupId")]
    public string? PreviousPatchBackupId { get; set; }

    /// <summary>Kurulan patch öncesi yüklü olan patch versiyonu (örn: "PATCH_v8.2")</summary>
    [JsonPropertyName("previousPatchVersion")]
    public string? PreviousPatchVersion { get; set; }

    /// <summary>
    /// Fingerprint dosyalarının ve mevcut dosyaların kurulum anındaki SHA256
    /// hash değerleri.
    /// </summary>
    [JsonPropertyName("installedFileHashes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? InstalledFileHashes { get; set; }

    /// <summary>
    /// Kurulum anında onaylanmış install stratejisi.
    /// </summary>
    [JsonPropertyName("installStrategy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstallStrategyKind? InstallStrategy { get; set; }

    /// <summary>
    /// Kurulum anında yakalanan Steam appmanifest buildid.
    /// </summary>
    [JsonPropertyName("installedSteamBuildId")]
    public string? InstalledSteamBuildId { get; set; }

    /// <summary>
    /// The sentinel value also makes this true, so check IsAddOnlyDirectRemove before assuming a
    /// real backup folder exists.
    /// </summary>
    [JsonIgnore]
    public bool HasOriginalBackup => !string.IsNullOrWhiteSpace(BackupId);

    [JsonIgnore]
    public bool IsAddOnlyDirectRemove =>
        string.Equals(BackupId, AddOnlyDirectRemoveSentinel, StringComparison.Ordinal);

    /// <summary>
    /// Only a non-blank previous backup id allows rolling back to the earlier patch.
    /// </summary>
    [JsonIgnore]
    public bool HasPreviousPatchRollback => !string.IsNullOrWhiteSpace(PreviousPatchBackupId);

    [JsonPropertyName("installedAt")]
    public DateTimeOffset InstalledAt { get; set; }

    [JsonPropertyName("removedAt")]
    public DateTimeOffset? RemovedAt { get; set; }

    /// <summary>
    /// Expected to be one of the status constants above; new records start as installed.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = InstalledStatus;
}
