namespace EVVETEC.Infrastructure.Analytics;

/// <summary>
/// Raised when reporting is asked to act for an account that has no valid identity context.
/// </summary>
public sealed class OpenRightTokenException(string message) : Exception(message);
