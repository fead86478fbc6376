/*
 * Defines the JSON messages exchanged with an analyzer worker: a request carrying files to
 * analyze, and a response carrying a status, an engine, a list of typed facts and a reason code.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// Deserializing JSON that holds a property this record lacks throws, so extra or misspelled fields
/// are rejected instead of silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AnalyzerWorkerRequest(
    int ProtocolVersion,
    string RequestId,
    string AnalysisKind,
    IReadOnlyList<AnalyzerReadOnlyFile> Files);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AnalyzerWorkerFact(
    AnalyzerFactKind Kind,
    string Value);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AnalyzerWorkerResponse(
    int ProtocolVersion,
    string RequestId,
    AnalyzerResponseStatus Status,
    GameEngineKind Engine,
    IReadOnlyList<AnalyzerWorkerFact> Facts,
    string ReasonCode);
