using System.Text.Json;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Infrastructure.Config;

namespace EVVETEC.Infrastructure.Updates;

/// <summary>
/// Opens a native update document: an "update" envelope signed by a pinned update key, whose data
/// is the update manifest itself plus a "kind" naming which manifest it is.
/// </summary>
public static class NativeUpdateChannel
{
    /// <summary>
    /// Returns the verified manifest object. kind is "executable" for the single-file launcher
    /// manifest or "distribution" for the v2 distribution manifest; a document signed for one
    /// kind is refused as the other.
    /// </summary>
    public static JsonElement Verify(byte[] body, string kind, NativeClientOptions options, DateTimeOffset now)
    {
        options.RequireUpdateConfiguration();
        var data = NativeEnvelopeVerifier.Verify(body, "update", options.UpdatePins, now).GetProperty("data");
        if (!data.TryGetProperty("kind", out var signedKind) || signedKind.ValueKind != JsonValueKind.String
            || signedKind.GetString() != kind)
            throw new InvalidDataException("Güncelleme belgesi türü doğrulanamadı.");
        return data;
    }
}
