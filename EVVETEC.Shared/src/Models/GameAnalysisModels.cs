using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>Closed typed evidence states. Unsupported stays Unknown and is not failed.</summary>
public enum AnalyzerFactKind
{
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches no defined fact kind.
    /// </summary>
    FormatVersion = 1, EngineVersion = 2, ContentVersionCandidate = 3,
    ContainerFormat = 4, ScriptBackend = 5, Architecture = 6, EntryCount = 7
}

/// <summary>
/// Also starts at 1, so 0 means "not set".
/// </summary>
public enum AnalyzerResponseStatus { Complete = 1, Unknown = 2, MalformedInput = 3, ResourceLimit = 4, Unavailable = 5 }
