using System.Text.Json.Serialization;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

/// <summary>
/// Source-generated JSON for the analysis worker's stdin request and stdout reply. Names keep
/// their C# casing and enums travel as numbers, so 0 never names a defined status or fact.
/// </summary>
[JsonSerializable(typeof(AnalyzerWorkerRequest))]
[JsonSerializable(typeof(AnalyzerWorkerResponse))]
internal sealed partial class AnalyzerProtocolJsonContext : JsonSerializerContext;
