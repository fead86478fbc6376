/*
 * Reads HTTP response bodies under a byte limit and parses them as JSON, rejecting any object that
 * repeats a property name at any depth.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace EVVETEC.Infrastructure.Http;

/// <summary>Safe native HTTP response helpers.</summary>
public static class NativeHttp {
    /// <summary>
    /// The parsed element is cloned because it must outlive the disposed JsonDocument. JSON nesting
    /// deeper than 64 levels fails to parse.
    /// </summary>
    public static async Task<JsonElement> ReadAsync(HttpResponseMessage response, int maximum, CancellationToken ct) {
        byte[] bytes = await BytesAsync(response, maximum, ct).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        Unique(document.RootElement);
        return document.RootElement.Clone();
    }

    public static async Task<byte[]> BytesAsync(HttpResponseMessage response, int maximum, CancellationToken ct) {
        // A declared length over the limit fails before any read. The loop check below also
        // catches bodies with no declared length or a wrong one.
        if (response.Content.Headers.ContentLength is { } length && length > maximum) {
            throw new InvalidDataException("Native yanıt boyutu aşıldı.");
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        for (;;) {
            int count = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (count == 0) {
                break;
            }
            // The body is rejected as soon as one more chunk would pass the limit. For example,
            // with a limit of 10000, a second 8192-byte chunk gives 16384 and throws.
            if (output.Length + count > maximum) {
                throw new InvalidDataException("Native yanıt boyutu aşıldı.");
            }
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Recurses through objects and arrays, comparing names with ordinal, case-sensitive equality,
    /// so "id" and "Id" are both allowed.
    /// </summary>
    private static void Unique(JsonElement item) {
        if (item.ValueKind == JsonValueKind.Object) {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in item.EnumerateObject()) {
                if (!names.Add(property.Name)) {
                    throw new InvalidDataException("Tekrarlı native alan.");
                }
                Unique(property.Value);
            }
        }
        else if (item.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement child in item.EnumerateArray()) {
                Unique(child);
            }
        }
    }
}
