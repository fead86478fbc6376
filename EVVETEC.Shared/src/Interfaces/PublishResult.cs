using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

/// <summary>
/// Ok never sets PublishedCatalogUrl; a publisher that returns one must set it afterwards.
/// </summary>
public sealed class PublishResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Public launcher feed URL returned by the publisher after upload.
    /// </summary>
    public string? PublishedCatalogUrl { get; set; }

    public static PublishResult Ok() => new() { Success = true };
    public static PublishResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}
