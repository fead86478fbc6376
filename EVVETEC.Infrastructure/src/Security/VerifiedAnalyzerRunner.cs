/*
 * Runs an approved analyzer module against files from a chosen game folder and returns a checked
 * result. AnalyzeAsync validates the inputs, selects the module's approval from the registry,
 * validates its manifest against the core version and revocations, and fetches a verified cached
 * copy. It then opens each input read-only, sends the handle values in a JSON request on the
 * worker's stdin through WindowsAnalyzerSandbox, re-checks the approval, and passes the output to
 * DecodeResponse. DecodeResponse and its helpers enforce strict limits on the worker's JSON before
 * its fields are used.
 */
using Microsoft.Win32.SafeHandles;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Shared.Models;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EVVETEC.Infrastructure.Security;

public sealed class VerifiedAnalyzerRunner
{
    private readonly AnalyzerRegistryStore _registry;
    private readonly AnalyzerModuleCache _cache;
    private readonly AnalyzerModuleVerifier _moduleVerifier;

    public VerifiedAnalyzerRunner(AnalyzerRegistryStore registry, AnalyzerModuleCache cache, AnalyzerModuleVerifier moduleVerifier)
    { _registry = registry; _cache = cache; _moduleVerifier = moduleVerifier; }

    public async Task<AnalyzerExecutionResult> AnalyzeAsync(string moduleId, string moduleVersion, string coreVersion, string selectedGameFolder, string analysisKind, IReadOnlyList<AnalyzerInputSource> inputs, bool offline = false, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Up to 16 inputs are accepted, and the game folder must be an absolute path that exists;
        // an empty input list passes.
        if (!Identifier(analysisKind) || inputs is null || inputs.Count > 16 || !Path.IsPathFullyQualified(selectedGameFolder) || !Directory.Exists(selectedGameFolder))
            return new(false, "MODULE_INPUT_INVALID");
        // Copying to an array fixes the list, so later checks and the loop see the same items even
        // if the caller's list changes.
        inputs = inputs.ToArray();
        // Duplicate input ids are rejected here by comparing the distinct count with the total
        // count.
        if (inputs.Any(input => input is null || !Identifier(input.Id) || !AnalyzerImagePreparer.IsSafeRelativePath(input.RelativePath)) || inputs.Select(input => input.Id).Distinct(StringComparer.Ordinal).Count() != inputs.Count)
            return new(false, "MODULE_INPUT_INVALID");
        // Every opened handle is collected here so the finally block can dispose it, including
        // after an early return.
        var handles = new List<SafeFileHandle>();
        try
        {
            var (approval, selectReason) = await _registry.SelectAsync(moduleId, moduleVersion, ct);
            if (approval is null) return new(false, selectReason);
            var validation = _moduleVerifier.Validate(approval.Manifest, coreVersion, approval.Revocations);
            if (!validation.Success) return new(false, validation.ReasonCode);
            // The requested analysis kind must appear in the manifest, compared case-sensitively.
            if (!approval.Manifest.AnalysisKinds.Contains(analysisKind, StringComparer.Ordinal)) return new(false, "MODULE_ANALYSIS_NOT_DECLARED");
            var cached = await _cache.GetAsync(_registry, moduleId, moduleVersion, coreVersion, offline, ct);
            if (!cached.Success) return new(false, cached.ReasonCode);
            // Ids are compared exactly, but resolved paths ignore case, so "Data/a.bin" and
            // "data/A.BIN" count as the same file and the second is rejected.
            var files = new List<AnalyzerReadOnlyFile>(); var logical = new HashSet<string>(StringComparer.Ordinal); var canonicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var input in inputs)
            {
                ct.ThrowIfCancellationRequested();
                if (input is null || !Identifier(input.Id) || !logical.Add(input.Id) || !AnalyzerImagePreparer.IsSafeRelativePath(input.RelativePath)) return new(false, "MODULE_INPUT_INVALID");
                var path = Path.GetFullPath(Path.Combine(selectedGameFolder, input.RelativePath));
                // The resolved file and every directory above it must lack the reparse-point
                // attribute; a missing path makes GetAttributes throw, which the catch below maps
                // to MODULE_INPUT_UNAVAILABLE.
                if (!canonicalPaths.Add(path) || !NoReparseAncestors(path)) return new(false, "MODULE_INPUT_PATH_UNSAFE");
                var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
                handles.Add(handle);
                long length = RandomAccess.GetLength(handle);
                // Each file may be at most 2 GiB and all files together at most 4 GiB; with three
                // 1.5 GiB files the third brings the total to 4.5 GiB and fails. The total only
                // grows when the per-file check passes.
                if (length > 2147483648L || (total += length) > 4294967296L) return new(false, "MODULE_INPUT_LIMIT");
                // Only the raw handle value goes into the request; the handle stays open in the
                // list until the finally block runs after the sandbox returns.
                files.Add(new(input.Id, handle.DangerousGetHandle().ToInt64(), length));
            }
            var request = new AnalyzerWorkerRequest(1, Guid.NewGuid().ToString("N"), analysisKind, files);
            var stdin = JsonSerializer.SerializeToUtf8Bytes(request, AnalyzerProtocolJsonContext.Default.AnalyzerWorkerRequest);
            // The approval check is passed to the sandbox as a callback together with the open
            // handles.
            var execution = await new WindowsAnalyzerSandbox(null, 65536, true).RunAsync(cached.VerifiedPath!, "--of-gie-worker-v1", stdin, ct, approval.Manifest, VerifiedAsync, handles);
            if (!execution.Success) return new(false, execution.ReasonCode);
            // After the run, the approval is checked again, so output is discarded if the module
            // was revoked or changed in the meantime.
            if (!await VerifiedAsync(ct)) return new(false, "MODULE_REAUTHORIZATION_FAILED");
            return DecodeResponse(execution.Output ?? [], request.RequestId);

            // Passes only if the registry still selects the module, the selection is fresh, its
            // signing payload equals the original approval's, and its manifest still validates.
            async Task<bool> VerifiedAsync(CancellationToken token)
            {
                var current = await _registry.SelectAsync(moduleId, moduleVersion, token);
                return current.Selection is not null && _registry.IsFresh(current.Selection) && AnalyzerModuleSigningPayload.Create(current.Selection.Manifest) == AnalyzerModuleSigningPayload.Create(approval.Manifest) && _moduleVerifier.Validate(current.Selection.Manifest, coreVersion, current.Selection.Revocations).Success;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return new(false, "MODULE_INPUT_UNAVAILABLE"); }
        finally { foreach (var handle in handles) handle.Dispose(); }
    }

    internal static AnalyzerExecutionResult DecodeResponse(byte[] bytes, string requestId)
    {
        // Two bytes is the shortest possible JSON object, "{}"; longer than 65536 bytes is
        // rejected before parsing.
        if (bytes.Length is < 2 or > 65536) return new(false, "MODULE_PROTOCOL_INVALID");
        try
        {
            // Nesting deeper than 8 levels throws a JsonException, which is reported as
            // MODULE_PROTOCOL_INVALID.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            if (!UniqueProperties(document.RootElement)) return new(false, "MODULE_PROTOCOL_INVALID");
            var response = JsonSerializer.Deserialize<AnalyzerWorkerResponse>(bytes, AnalyzerProtocolJsonContext.Default.AnalyzerWorkerResponse);
            // The response must echo version 1 and this request's id, use defined enum values, and
            // give a reason code of 2 to 80 characters in capital letters, digits and underscores;
            // "OK" passes, "ok" fails. At most 16 facts, each with a distinct kind and a value of
            // 1 to 80 allowed characters.
            if (response is null || response.ProtocolVersion != 1 || response.RequestId != requestId || !Enum.IsDefined(response.Status) || !Enum.IsDefined(response.Engine) || response.Facts is null || response.Facts.Count > 16 || response.ReasonCode is not { Length: >= 2 and <= 80 } || !Regex.IsMatch(response.ReasonCode, "^[A-Z0-9_]+$", RegexOptions.CultureInvariant) || response.Facts.Any(fact => fact is null || !Enum.IsDefined(fact.Kind) || fact.Value is null || fact.Value.Length is < 1 or > 80 || !Regex.IsMatch(fact.Value, "^[a-zA-Z0-9][a-zA-Z0-9._+ -]*$", RegexOptions.CultureInvariant)) || response.Facts.Select(fact => fact.Kind).Distinct().Count() != response.Facts.Count)
                return new(false, "MODULE_PROTOCOL_INVALID");
            // Complete and Unknown count as success; any other status returns failure with
            // MODULE_ANALYSIS_REJECTED but still attaches the response.
            return new(response.Status is AnalyzerResponseStatus.Complete or AnalyzerResponseStatus.Unknown, response.Status == AnalyzerResponseStatus.Complete ? "MODULE_ANALYSIS_COMPLETE" : response.Status == AnalyzerResponseStatus.Unknown ? "MODULE_ANALYSIS_UNKNOWN" : "MODULE_ANALYSIS_REJECTED", response);
        }
        catch (JsonException) { return new(false, "MODULE_PROTOCOL_INVALID"); }
    }
    /// <summary>
    /// Walks every object and array and fails on any object that repeats a property name, so one
    /// field cannot arrive with two values.
    /// </summary>
    private static bool UniqueProperties(JsonElement element) { if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) if (!names.Add(property.Name) || !UniqueProperties(property.Value)) return false; } else if (element.ValueKind == JsonValueKind.Array) foreach (var child in element.EnumerateArray()) if (!UniqueProperties(child)) return false; return true; }
    /// <summary>
    /// Accepts 1 to 80 characters that start with a lowercase letter or digit and then use only
    /// those, dots, underscores and hyphens; "core.scan-1" passes, "Scan" fails.
    /// </summary>
    private static bool Identifier(string? value) => value is { Length: >= 1 and <= 80 } && Regex.IsMatch(value, "^[a-z0-9][a-z0-9._-]*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks the path itself, then each parent up to the root, stopping when GetDirectoryName
    /// returns null.
    /// </summary>
    private static bool NoReparseAncestors(string path) { for (string? directory = path; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory)) if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return false; return true; }
}
