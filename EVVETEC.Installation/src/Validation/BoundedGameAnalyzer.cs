/*
 * Inspects an installed game folder without writing to it. `InspectRuntimeAsync` takes the result
 * of `AnalyzeAsync`, records fingerprints through `Remember` for the expected executable, required
 * markers, Unity runtime files and signature targets, and then asks `InspectEngineMetadataAsync`
 * for engine facts. That method picks one metadata file per engine and hands it to
 * `ReadMetadataAsync`. `ReadMetadataAsync` uses `IsolatedWorkerExecutor` when one is set and
 * otherwise parses the file in-process with `BoundedEngineMetadata`. Relative paths go through
 * `ReadOnlyGamePathPolicy.TryResolve` against the root before this code opens them, and count and
 * size limits cap the work done.
 */
using System.Security.Cryptography;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public sealed partial class BoundedGameAnalyzer
{
    /// <summary>
    /// 134217728 bytes is 128 MiB; `HashAsync` returns false for any larger file instead of hashing
    /// it.
    /// </summary>
    private const long MaximumIdentityFileBytes = 134217728L;
    /// <summary>
    /// Caps how many top-level directories the Unreal scan visits and how many .pak files one Paks
    /// folder may hold.
    /// </summary>
    private const int MaximumDirectoryEntries = 128;

    /// <summary>
    /// When set, `ReadMetadataAsync` passes engine, root, kind and relative path to this delegate;
    /// a null response falls back to in-process parsing. Being static, it applies to every
    /// instance.
    /// </summary>
    public static Func<GameEngineKind, string, string, string, CancellationToken, Task<AnalyzerWorkerResponse>>? IsolatedWorkerExecutor { get; set; }


    /// <summary>
    /// Returns the base analysis together with fingerprints, engine facts, the detected engine
    /// version and a reason code; callers get empty collections rather than null when inspection
    /// stops early.
    /// </summary>
    public async Task<BoundedRuntimeInspection> InspectRuntimeAsync(
        string folder,
        StoreDefinition storeDefinition,
        GameDetectionDefinition? detectionDefinition = null,
        string? gameId = null,
        ApprovedGameIdentityRule? approvedIdentity = null,
        ITargetFileHashProvider? hashProvider = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var analysis = await AnalyzeAsync(folder, approvedIdentity, ct).ConfigureAwait(false);
        var localFingerprints = new Dictionary<string, string>(StringComparer.Ordinal);
        var observationFingerprints = new List<GameIntelligenceFingerprint>();
        var facts = new List<AnalyzerWorkerFact>();
        string? detectedEngineVersion = null;
        string reason = analysis.ReasonCode;
        // An incomplete analysis, a blank or missing folder, or a folder that is a reparse point
        // ends here with no fingerprints, a null version and the analysis reason code.
        if (analysis.Status != GameAnalysisStatus.Complete || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) || IsLink(folder))
            return new BoundedRuntimeInspection(analysis, null, facts, reason, localFingerprints, observationFingerprints);
        // `Remember` and `TryResolve` receive this absolute root, so relative entries resolve
        // against it rather than the current directory.
        var root = Path.GetFullPath(folder);
        if (!string.IsNullOrWhiteSpace(storeDefinition.ExpectedExecutable))
            Remember(root, "game-executable", "GAME_EXECUTABLE", storeDefinition.ExpectedExecutable, hashProvider, gameId, localFingerprints, observationFingerprints, ct);
        // `Take(8)` runs before the blank filter, so blank entries still use up slots: ten markers
        // with the second one blank yield seven remembered files.
        foreach (var marker in storeDefinition.RequiredMarkers.Take(8).Where(item => !string.IsNullOrWhiteSpace(item)))
            Remember(root, GameIntelligenceObservationFactory.SymbolicId("prerequisite", marker), "PREREQUISITE", marker, hashProvider, gameId, localFingerprints, observationFingerprints, ct);
        if (analysis.Engine == GameEngineKind.Unity)
        {
            foreach (var runtime in new[] { "UnityPlayer.dll", "GameAssembly.dll", "baselib.dll" })
                Remember(root, GameIntelligenceObservationFactory.SymbolicId("runtime", runtime), "RUNTIME", runtime, hashProvider, gameId, localFingerprints, observationFingerprints, ct);
            // Listing errors are swallowed so that the fingerprints already gathered are still
            // returned.
            try
            {
                // Takes the first non-link *_Data folder in enumeration order, without the sorting
                // that `InspectEngineMetadataAsync` applies.
                var dataDir = Directory.EnumerateDirectories(root, "*_Data", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(d => !IsLink(d));
                if (dataDir != null)
                {
                    var appInfo = Path.GetFileName(dataDir) + "/app.info";
                    Remember(root, GameIntelligenceObservationFactory.SymbolicId("prerequisite", appInfo), "PREREQUISITE", appInfo, hashProvider, gameId, localFingerprints, observationFingerprints, ct);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        var signatures = detectionDefinition?.SupportedFileSha256;
        if (signatures is not null && signatures.Count > 0)
        {
            // The signature dictionary keys are treated as relative file paths, and at most eight
            // are fingerprinted.
            foreach (var symbol in signatures.Keys.Take(8))
                Remember(root, GameIntelligenceObservationFactory.SymbolicId("target", symbol), "ORIGINAL_TARGET", symbol, hashProvider, gameId, localFingerprints, observationFingerprints, ct);
        }
        // The engine reason always replaces the analysis reason, but the version is kept only when
        // at least one fact came back.
        var (engineFacts, engineVersion, engineReason) = await InspectEngineMetadataAsync(root, analysis.Engine, ct).ConfigureAwait(false);
        if (engineFacts.Count > 0)
        {
            facts.AddRange(engineFacts);
            detectedEngineVersion = engineVersion;
        }
        reason = engineReason;
        return new BoundedRuntimeInspection(analysis, detectedEngineVersion, facts, reason, localFingerprints, observationFingerprints);
    }

    /// <summary>
    /// Maps each engine to one metadata file and returns its facts, version and reason. IO, access
    /// and argument errors become ANALYZER_INPUT_UNAVAILABLE, and an engine with no usable file
    /// ends with ENGINE_METADATA_UNKNOWN.
    /// </summary>
    private static async Task<(IReadOnlyList<AnalyzerWorkerFact> Facts, string? EngineVersion, string ReasonCode)> InspectEngineMetadataAsync(string root, GameEngineKind engine, CancellationToken ct)
    {
        var facts = new List<AnalyzerWorkerFact>();
        if (engine == GameEngineKind.Unknown)
            return (facts, null, "ENGINE_UNKNOWN");
        try
        {
            if (engine == GameEngineKind.Unity)
            {
                // Sorting with case-insensitive ordinal order makes the choice repeatable when
                // several *_Data folders exist.
                var dataDir = Directory.EnumerateDirectories(root, "*_Data", SearchOption.TopDirectoryOnly)
                    .Where(d => !IsLink(d))
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                string? globalManagers = null;
                if (dataDir != null)
                {
                    var dataName = Path.GetFileName(dataDir);
                    // The first candidate in this list that exists and is not a link wins, so
                    // data.unity3d is preferred over the globalgamemanagers files.
                    foreach (var candidate in new[] { "data.unity3d", "globalgamemanagers", "globalgamemanagers.assets", "mainData" })
                    {
                        var relative = dataName + "/" + candidate;
                        if (ReadOnlyGamePathPolicy.TryResolve(root, relative, out var path) && File.Exists(path) && !IsLink(path))
                        {
                            globalManagers = relative;
                            break;
                        }
                    }
                }

                string? unityVersion = null;
                // Remains the reason when no metadata file is found, meaning only the folder
                // layout was confirmed.
                var reason = "UNITY_STRUCTURE_VERIFIED";
                if (globalManagers != null)
                {
                    var (unityFacts, version, unityReason) = await ReadMetadataAsync(root, engine, "unity-header-v1", globalManagers, ct).ConfigureAwait(false);
                    facts.AddRange(unityFacts);
                    unityVersion = version;
                    reason = unityReason;
                }

                if (dataDir != null)
                {
                    var dataName = Path.GetFileName(dataDir);
                    // IL2CPP needs both GameAssembly.dll at the root and il2cpp_data under the
                    // data folder. Otherwise a Managed folder means Mono, and with neither no
                    // backend fact is added.
                    if (ReadOnlyGamePathPolicy.TryResolve(root, "GameAssembly.dll", out var il2cppPath) && File.Exists(il2cppPath)
                        && ReadOnlyGamePathPolicy.TryResolve(root, dataName + "/il2cpp_data", out var il2cppData) && Directory.Exists(il2cppData))
                        facts.Add(new(AnalyzerFactKind.ScriptBackend, "IL2CPP"));
                    else if (ReadOnlyGamePathPolicy.TryResolve(root, dataName + "/Managed", out var managed) && Directory.Exists(managed))
                        facts.Add(new(AnalyzerFactKind.ScriptBackend, "Mono"));
                }
                return (facts, unityVersion, reason);
            }
            if (engine == GameEngineKind.Godot)
            {
                // A standalone .pck at the root is preferred over a pack embedded in an
                // executable.
                var pckCandidate = Directory.EnumerateFiles(root, "*.pck", SearchOption.TopDirectoryOnly)
                    .Where(f => !IsLink(f))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (pckCandidate != null)
                {
                    var relativePck = Path.GetFileName(pckCandidate);
                    return await ReadMetadataAsync(root, engine, "godot-pck-v1", relativePck, ct).ConfigureAwait(false);
                }

                // Up to eight executables in sorted order are checked for an embedded pack. If
                // none has one, control falls through to the final ENGINE_METADATA_UNKNOWN.
                foreach (var candidate in Directory.EnumerateFiles(root, "*.exe", SearchOption.TopDirectoryOnly)
                             .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                             .Take(8))
                {
                    var relativePath = Path.GetFileName(candidate);
                    if (!HasEmbeddedGodotPack(root, relativePath))
                        continue;
                    return await ReadMetadataAsync(root, engine, "godot-pck-v1", relativePath, ct).ConfigureAwait(false);
                }
            }
            if (engine == GameEngineKind.Unreal)
            {
                // Looks for `<dir>/Content/Paks` under each of the first 128 top-level directories
                // and uses the first one that holds a non-link .pak.
                foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly).Take(MaximumDirectoryEntries))
                {
                    if (IsLink(dir))
                        continue;
                    var paksRelative = Path.GetFileName(dir) + "/Content/Paks";
                    if (!ReadOnlyGamePathPolicy.TryResolve(root, paksRelative, out var paks) || !Directory.Exists(paks))
                        continue;
                    // Taking one more than the cap detects overflow without listing everything:
                    // 200 pak files give 129 entries, which exceeds 128 and returns
                    // ANALYSIS_ENTRY_LIMIT.
                    var files = Directory.EnumerateFiles(paks, "*.pak", SearchOption.TopDirectoryOnly).Take(129).ToArray();
                    if (files.Length > MaximumDirectoryEntries)
                        return (facts, null, "ANALYSIS_ENTRY_LIMIT");
                    // If every .pak here is a link, the scan moves on to the next directory.
                    var candidate = files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault(f => !IsLink(f));
                    if (candidate == null)
                        continue;
                    var relativePath = paksRelative + "/" + Path.GetFileName(candidate);
                    return await ReadMetadataAsync(root, engine, "unreal-pak-v1", relativePath, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Cancellation and other exception types are not caught here and propagate to the
            // caller.
            return (facts, null, "ANALYZER_INPUT_UNAVAILABLE");
        }
        return (facts, null, "ENGINE_METADATA_UNKNOWN");
    }

    /// <summary>
    /// Returns empty facts with the response reason code when the status is not Complete or the
    /// reported engine differs from the expected one.
    /// </summary>
    private static async Task<(IReadOnlyList<AnalyzerWorkerFact> Facts, string? EngineVersion, string ReasonCode)> ReadMetadataAsync(string root, GameEngineKind engine, string kind, string relativePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        AnalyzerWorkerResponse? response = null;
        var executor = IsolatedWorkerExecutor;
        if (executor != null)
            response = await executor(engine, root, kind, relativePath, ct).ConfigureAwait(false);
        if (response is null)
        {
            if (!ReadOnlyGamePathPolicy.TryResolve(root, relativePath, out var path))
                return (Array.Empty<AnalyzerWorkerFact>(), null, "ANALYZER_INPUT_PATH_UNSAFE");
            // The `using` keeps the handle open only until this method returns, so `Analyze`,
            // which is called synchronously, reads through it while it is still valid.
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess, 0);
            var length = RandomAccess.GetLength(handle);
            // 2147483648 bytes is 2 GiB; anything larger is refused before parsing.
            if (length > 2147483648L)
                return (Array.Empty<AnalyzerWorkerFact>(), null, "ANALYZER_INPUT_LIMIT");
            // Builds a version-1 request with a fresh hex-only GUID and one file entry labelled
            // "metadata" that carries the raw handle value and file length.
            response = BoundedEngineMetadata.Analyze(new AnalyzerWorkerRequest(1, Guid.NewGuid().ToString("N"), kind,
                [new AnalyzerReadOnlyFile("metadata", handle.DangerousGetHandle().ToInt64(), length)]));
        }
        if (response.Status != AnalyzerResponseStatus.Complete)
            return (Array.Empty<AnalyzerWorkerFact>(), null, response.ReasonCode);
        if (response.Engine != engine)
            return (Array.Empty<AnalyzerWorkerFact>(), null, "ANALYZER_ENGINE_MISMATCH");
        // The version is the value of the first EngineVersion fact, or null if there is none.
        return (response.Facts, response.Facts.FirstOrDefault(f => f.Kind == AnalyzerFactKind.EngineVersion)?.Value, response.ReasonCode);
    }

    /// <summary>
    /// Bundles a root and a cancellation token so that path checks, prefix comparison and hashing
    /// share them.
    /// </summary>
    private sealed class ReadOnlyFileProbe
    {
        private readonly string _root;
        private readonly CancellationToken _ct;

        public ReadOnlyFileProbe(string root, CancellationToken ct)
        {
            _root = root;
            _ct = ct;
        }

        /// <summary>
        /// Only the final name of the given path is used, so the Paks folder is looked up directly
        /// under the root.
        /// </summary>
        public bool HasUnrealPaks(string path) => Directory(Path.GetFileName(path) + "/Content/Paks");
        /// <summary>
        /// `File` and `Directory` hide the System.IO types inside this class, which is why the
        /// calls use full names.
        /// </summary>
        public bool File(string relative) => TryResolve(relative, out var path) && System.IO.File.Exists(path);
        public bool Directory(string relative) => TryResolve(relative, out var path) && System.IO.Directory.Exists(path);
        public bool TryResolve(string relative, out string path) => ReadOnlyGamePathPolicy.TryResolve(_root, relative, out path);

        /// <summary>
        /// Compares the bytes at `offset` with `signature`. With offset 4 and an 8-byte signature,
        /// the file must be at least 12 bytes long or the result is false.
        /// </summary>
        public async Task<bool> StartsAsync(string relative, byte[] signature, long offset = 0)
        {
            _ct.ThrowIfCancellationRequested();
            if (!File(relative) || !TryResolve(relative, out var path))
                return false;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            if (stream.Length < offset + signature.Length)
                return false;
            stream.Position = offset;
            var bytes = new byte[signature.Length];
            await stream.ReadExactlyAsync(bytes, _ct).ConfigureAwait(false);
            return bytes.AsSpan().SequenceEqual(signature);
        }

        public async Task<bool> HashAsync(string relative, string expectedHash)
        {
            _ct.ThrowIfCancellationRequested();
            // The expected hash is validated before any file is opened.
            if (!BoundedGameAnalyzer.IsHash(expectedHash) || !File(relative) || !TryResolve(relative, out var path))
                return false;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            if (stream.Length > MaximumIdentityFileBytes)
                return false;
            var hash = await SHA256.HashDataAsync(stream, _ct).ConfigureAwait(false);
            // `ToHexString` produces uppercase text, so a case-insensitive comparison also accepts
            // lowercase expected hashes.
            return string.Equals(Convert.ToHexString(hash), expectedHash, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 64 hex characters is the length of a SHA-256 digest written in hex.
    /// </summary>
    private static bool IsHash(string? value) => value != null && value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Reports a Godot pack located inside the file; requiring an offset above zero excludes a pack
    /// that starts at byte 0, as a plain .pck would.
    /// </summary>
    private static bool HasEmbeddedGodotPack(string root, string relativePath)
    {
        if (!ReadOnlyGamePathPolicy.TryResolve(root, relativePath, out var path))
            return false;
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        return BoundedEngineMetadata.TryLocateGodotPack(handle, RandomAccess.GetLength(handle), out var offset, out var length) && offset > 0;
    }
    /// <summary>
    /// Any reparse point counts as a link; `GetAttributes` throws for a missing path, which callers
    /// either catch or avoid by checking existence first.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
