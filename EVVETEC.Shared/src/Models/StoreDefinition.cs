/*
 * Per-store settings for a game, serialized under attribute-fixed JSON names. The identifier
 * fields are nullable, so a store entry can leave out the ones it does not use. The marker and
 * directory lists default to empty, so they are non-null after construction unless explicitly set
 * to null.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class StoreDefinition
{
    [JsonPropertyName("provider")]
    public StoreProvider Provider { get; set; }

    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("steamAppId")]
    public string? SteamAppId { get; set; }

    [JsonPropertyName("epicCatalogItemId")]
    public string? EpicCatalogItemId { get; set; }

    [JsonPropertyName("epicAppName")]
    public string? EpicAppName { get; set; }

    [JsonPropertyName("epicArtifactId")]
    public string? EpicArtifactId { get; set; }

    [JsonPropertyName("gogProductId")]
    public string? GogProductId { get; set; }

    [JsonPropertyName("microsoftProductId")]
    public string? MicrosoftProductId { get; set; }

    [JsonPropertyName("microsoftPackageFamilyName")]
    public string? MicrosoftPackageFamilyName { get; set; }

    [JsonPropertyName("microsoftGamingIdentifier")]
    public string? MicrosoftGamingIdentifier { get; set; }

    [JsonPropertyName("expectedExecutable")]
    public string? ExpectedExecutable { get; set; }

    [JsonPropertyName("requiredMarkers")]
    public List<string> RequiredMarkers { get; set; } = [];

    [JsonPropertyName("requiredDirectories")]
    public List<string> RequiredDirectories { get; set; } = [];
}
