/*
 * Defines analysis module manifests and the registry that lists them, and builds the text payloads
 * that are signed for each. Every payload is a type tag followed by one line per field, each line
 * holding the Base64 of the field's UTF-8 bytes. Lists are sorted and hex hashes uppercased, so
 * equal content gives equal text. The registry payload embeds each module's payload and signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>A signed executable-backed analysis module definition.</summary>
public sealed record AnalyzerModuleManifest(
    string ModuleId,
    string Version,
    int ApiVersion,
    string Runtime,
    string MinimumCoreVersion,
    string DownloadUrl,
    long PayloadBytes,
    string PayloadSha256,
    DateTimeOffset ValidUntil,
    bool Revoked,
    string SigningKeyId,
    string Signature)
{
    /// <summary>
    /// These defaults apply when the values are not set, and they are part of the signed payload,
    /// so changing a default changes the payload of every manifest that leaves it unset.
    /// </summary>
    public string PayloadFormat { get; init; } = "native-executable-v1";
    public string EntryPoint { get; init; } = "worker.exe";
    public string[] AnalysisKinds { get; init; } = [];
    public GameEngineKind[] SupportedEngines { get; init; } = [];
}

public static class AnalyzerModuleSigningPayload
{
    public const string ManifestType = "evvetec.analysis-module.v1";

    public static string Create(AnalyzerModuleManifest manifest)
    {
        // Signature is left out because it is computed over this text. ValidUntil is converted to
        // UTC in round-trip form, so the same instant written with different offsets gives the
        // same string.
        string[] fields =
        [
            manifest.ModuleId, manifest.Version,
            manifest.ApiVersion.ToString(CultureInfo.InvariantCulture),
            manifest.Runtime, manifest.MinimumCoreVersion, manifest.DownloadUrl,
            manifest.PayloadBytes.ToString(CultureInfo.InvariantCulture),
            manifest.PayloadSha256.ToUpperInvariant(),
            manifest.ValidUntil.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            manifest.Revoked ? "true" : "false",
            manifest.SigningKeyId,
            manifest.PayloadFormat, manifest.EntryPoint,
            string.Join(',', manifest.AnalysisKinds.Order(StringComparer.Ordinal)),
            string.Join(',', manifest.SupportedEngines.Order().Select(e => e.ToString()))
        ];
        StringBuilder builder = new();
        builder.Append(ManifestType);
        foreach (string field in fields)
        {
            builder.Append('\n');
            // Base64 text has no newline, so a field containing '\n' cannot move the field
            // boundaries. For example, "a\nb" becomes the single line "YQpi".
            builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(field)));
        }
        return builder.ToString();
    }
}

/// <summary>A signed module registry.</summary>
public sealed record AnalyzerModuleRegistry(
    long Revision,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    IReadOnlyList<AnalyzerModuleManifest> Modules,
    IReadOnlyList<string> RevokedPayloadHashes,
    string SigningKeyId,
    string Signature);

public static class AnalyzerRegistrySigningPayload
{
    public const string ManifestType = "evvetec.analysis-registry.v1";

    public static string Create(AnalyzerModuleRegistry registry)
    {
        List<string> fields =
        [
            registry.Revision.ToString(CultureInfo.InvariantCulture),
            registry.IssuedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            registry.ValidUntil.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            registry.SigningKeyId,
            registry.Modules.Count.ToString(CultureInfo.InvariantCulture)
        ];
        // Sorting by ModuleId and then Version, with ordinal comparison, means the stored list
        // order does not affect the payload. The module count added above separates the module
        // lines from the hash section.
        foreach (AnalyzerModuleManifest module in registry.Modules.OrderBy(module => module.ModuleId, StringComparer.Ordinal)
                                                            .ThenBy(module => module.Version, StringComparer.Ordinal))
        {
            fields.Add(AnalyzerModuleSigningPayload.Create(module));
            fields.Add(module.Signature);
        }
        fields.Add(registry.RevokedPayloadHashes.Count.ToString(CultureInfo.InvariantCulture));
        // Hashes are uppercased before sorting, so hex case changes neither the order nor the
        // text. Duplicate hashes are kept and counted.
        fields.AddRange(registry.RevokedPayloadHashes.Select(hash => hash.ToUpperInvariant()).Order(StringComparer.Ordinal));
        StringBuilder builder = new();
        builder.Append(ManifestType);
        foreach (string field in fields)
        {
            builder.Append('\n');
            builder.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(field)));
        }
        return builder.ToString();
    }
}

/// <summary>
/// System.Text.Json throws on any JSON property that does not map to Id, Handle or Length.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AnalyzerReadOnlyFile(string Id, long Handle, long Length);
