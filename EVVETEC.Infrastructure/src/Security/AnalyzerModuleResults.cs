/*
 * Carries what an analyzer run reads and returns: a source id with its relative path, and the
 * outcome as a success flag, a reason code and an optional worker response.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public sealed record AnalyzerInputSource(string Id, string RelativePath);
public sealed record AnalyzerExecutionResult(bool Success, string ReasonCode, AnalyzerWorkerResponse? Observation = null);
