/*
 * JSON-mapped install settings: the chosen strategy, name-keyed rules and process names, with both
 * collections empty rather than null by default.
 */
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;
public sealed class InstallDefinition
{
    [JsonPropertyName("strategy")] public InstallStrategyKind Strategy { get; set; }
    [JsonPropertyName("targetRules")] public Dictionary<string, string> TargetRules { get; set; } = new();
    [JsonPropertyName("processNames")] public List<string> ProcessNames { get; set; } = new();
}
