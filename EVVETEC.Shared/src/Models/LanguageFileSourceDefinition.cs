/*
 * Two JSON-mapped classes describe language files: a base entry whose optional values stay null or
 * false when absent, and a sealed subclass that inherits every base field.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// A language file as a signed patch manifest lists it; LanguageFileSourceDefinition adds the
/// editorial fields.
/// </summary>
public class LanguageFileManifestEntry
{
    /// <summary>
    /// When the JSON omits languageCode, deserialization leaves the "tr-TR" initializer in place.
    /// </summary>
    [JsonPropertyName("languageCode")]
    public string LanguageCode { get; set; } = "tr-TR";

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("sourceType")]
    public LanguageFileSourceType SourceType { get; set; }

    [JsonPropertyName("resourceId")]
    public string? ResourceId { get; set; }

    [JsonPropertyName("size")]
    public long? Size { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("optional")]
    public bool Optional { get; set; }

    [JsonPropertyName("requiresAuthorization")]
    public bool RequiresAuthorization { get; set; }
}

/// <summary>
/// Because it derives from the manifest entry, one flat JSON object carries both the inherited and
/// the added property names, with no nesting.
/// </summary>
public sealed class LanguageFileSourceDefinition : LanguageFileManifestEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}
