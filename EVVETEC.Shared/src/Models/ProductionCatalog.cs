/*
 * Root of the production catalog JSON; Version defaults to "1" when missing from input.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public sealed class ProductionCatalog
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1";

    [JsonPropertyName("generatedAt")]
    public DateTimeOffset GeneratedAt { get; set; }

    [JsonPropertyName("games")]
    public List<GameDefinition> Games { get; set; } = [];
}
