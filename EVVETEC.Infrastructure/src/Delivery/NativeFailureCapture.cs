/*
 * Holds one delivery failure's stage, reason codes, HTTP status, correlation id, and optional
 * retry and size figures.
 */
namespace EVVETEC.Infrastructure.Delivery;

/// <summary>
/// Retry and size values default to null, so callers only pass the ones that apply.
/// </summary>
public sealed record NativeFailureCapture(
    string Stage,
    string ReasonCode,
    int? HttpStatus,
    string? BackendReasonCode,
    string? CorrelationId,
    string? SafeExceptionType,
    int? RetryAttempt = null,
    int? RetryMax = null,
    double? RetryAfterSeconds = null,
    long? ExpectedSize = null,
    long? ObservedSize = null);
