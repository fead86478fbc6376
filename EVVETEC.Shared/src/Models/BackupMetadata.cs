/*
 * Describes one patch installation's backup record as JSON. It holds the original files that were
 * copied aside, the files the patch added, and optional install details that are left out of the
 * JSON when null. InstalledStrategyFilesOrTrackedFiles picks which of these file lists names the
 * patched files.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// One backed-up file: its relative path, the hash of the original content, and the relative path
/// where the copy was stored.
/// </summary>
public sealed class BackupFileEntry
{
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = string.Empty;

    [JsonPropertyName("originalHash")]
    public string OriginalHash { get; set; } = string.Empty;

    [JsonPropertyName("backupRelativePath")]
    public string BackupRelativePath { get; set; } = string.Empty;
}

public sealed class BackupMetadata
{
    [JsonPropertyName("backupId")]
    public string BackupId { get; set; } = string.Empty;

    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("gamePath")]
    public string GamePath { get; set; } = string.Empty;

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("storeProvider")]
    public StoreProvider StoreProvider { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("files")]
    public List<BackupFileEntry> Files { get; set; } = new();

    [JsonPropertyName("newFiles")]
    public List<string> NewFiles { get; set; } = new();

    [JsonPropertyName("backupRoot")]
    public string BackupRoot { get; set; } = string.Empty;

    /// <summary>
    /// This and the nullable properties below are left out of the written JSON when null. A record
    /// read back without them gets null.
    /// </summary>
    [JsonPropertyName("manifestHash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManifestHash { get; set; }

    [JsonPropertyName("installedFileHashes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? InstalledFileHashes { get; set; }

    [JsonPropertyName("installStrategy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstallStrategyKind? InstallStrategy { get; set; }

    [JsonPropertyName("installedSteamBuildId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstalledSteamBuildId { get; set; }

    [JsonPropertyName("previousPatchVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousPatchVersion { get; set; }

    [JsonPropertyName("previousPatchBackupId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PreviousPatchBackupId { get; set; }

    /// <summary>
    /// For UnityAssetInjection with at least one recorded hash, the keys of InstalledFileHashes are
    /// returned. Otherwise the result is the Files paths followed by NewFiles, with duplicates
    /// removed ignoring case and the first spelling kept. For example, Files ["a.txt"] and NewFiles
    /// ["A.TXT", "b"] give ["a.txt", "b"].
    /// </summary>
    public List<string> InstalledStrategyFilesOrTrackedFiles()
    {
        if (InstallStrategy == InstallStrategyKind.UnityAssetInjection
            && InstalledFileHashes is { Count: > 0 })
        {
            return InstalledFileHashes.Keys.ToList();
        }

        return Files.Select(static f => f.RelativePath)
            .Concat(NewFiles)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
