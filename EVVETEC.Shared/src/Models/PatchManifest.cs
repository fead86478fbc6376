/*
 * JSON shape of a patch manifest, with every property name fixed by attribute rather than by the
 * serializer's naming policy. Collections default to empty, so a freshly built manifest has no
 * null lists or dictionaries. The signature fields are nullable, which lets a manifest exist
 * unsigned. An embedded compatibility profile is optional.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class PatchManifest
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("patchVersion")]
    public string PatchVersion { get; set; } = string.Empty;

    [JsonPropertyName("supportedGameVersions")]
    public List<string> SupportedGameVersions { get; set; } = [];

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = string.Empty;

    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("installStrategy")]
    public InstallStrategyKind InstallStrategy { get; set; }

    [JsonPropertyName("targetRules")]
    public Dictionary<string, string> TargetRules { get; set; } = [];

    [JsonPropertyName("files")]
    public List<PackageFileDefinition> Files { get; set; } = [];

    [JsonPropertyName("languageFiles")]
    public List<LanguageFileManifestEntry> LanguageFiles { get; set; } = [];

    /// <summary>
    /// When null, the property is omitted from written JSON rather than written as null.
    /// </summary>
    [JsonPropertyName("compatibilityProfile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PatchCompatibilityProfile? CompatibilityProfile { get; set; }

    [JsonPropertyName("signatureAlgorithm")]
    public string? SignatureAlgorithm { get; set; }

    [JsonPropertyName("signingKeyId")]
    public string? SigningKeyId { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }
}
