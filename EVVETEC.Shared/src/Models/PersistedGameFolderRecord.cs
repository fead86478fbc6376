using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// Son bilinen Oyun Klasörü konumunu kalıcı olarak saklar.
/// </summary>
public sealed class PersistedGameFolderRecord
{
    /// <summary>Oyun ID'si.</summary>
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    /// <summary>Oyun kurulum klasörünün tam yolu.</summary>
    [JsonPropertyName("folderPath")]
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>Klasörü nereden öğrendiğimiz (Steam, Epic, Manual).</summary>
    [JsonPropertyName("storeProvider")]
    public StoreProvider StoreProvider { get; set; } = StoreProvider.Manual;

    /// <summary>Son güncelleme zamanı.</summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
