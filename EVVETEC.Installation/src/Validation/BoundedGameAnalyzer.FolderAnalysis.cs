using System.Security.Cryptography;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

public sealed partial class BoundedGameAnalyzer
{
    /// <summary>
    /// Finds the engine from bounded, read-only structure probes of the folder's top level. With an
    /// approved identity rule the game is proven only when the executable and every required file
    /// hash exactly as the rule says; without one the identity stays unknown. A missing or linked
    /// folder is Unavailable and an unreadable one Incomplete.
    /// </summary>
    public async Task<GameAnalysisResult> AnalyzeAsync(string folder, ApprovedGameIdentityRule? approvedIdentity, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) || IsLink(folder))
            return new(1, GameAnalysisStatus.Unavailable, null, GameIdentityStatus.Unknown, GameEngineKind.Unknown, null, [], "GAME_FOLDER_UNAVAILABLE");
        var root = Path.GetFullPath(folder);
        var probe = new ReadOnlyFileProbe(root, ct);
        var evidence = new List<GameAnalysisEvidence>();
        try
        {
            var engine = await DetectEngineAsync(root, probe, evidence).ConfigureAwait(false);
            if (approvedIdentity is null)
                return new(1, GameAnalysisStatus.Complete, null, GameIdentityStatus.Unknown, engine, null, evidence,
                    engine == GameEngineKind.Unknown ? "ENGINE_UNKNOWN" : "ENGINE_STRUCTURE_VERIFIED");
            // Every identity file must match; the first mismatch ends the check.
            var identityFiles = new[] { (Path: approvedIdentity.ExecutableRelativePath, Hash: approvedIdentity.ExecutableSha256) }
                .Concat(approvedIdentity.RequiredFileSha256.Select(pair => (Path: pair.Key, Hash: pair.Value)));
            foreach (var (path, hash) in identityFiles)
            {
                if (!await probe.HashAsync(path, hash).ConfigureAwait(false))
                    return new(1, GameAnalysisStatus.Complete, null, GameIdentityStatus.Unknown, engine, null, evidence, "IDENTITY_FINGERPRINT_MISMATCH");
                evidence.Add(new(GameAnalysisEvidenceKind.ApprovedIdentityFingerprint, path, hash.ToLowerInvariant()));
            }
            return new(1, GameAnalysisStatus.Complete, approvedIdentity.GameId, GameIdentityStatus.FingerprintVerified, engine,
                approvedIdentity.ExecutableRelativePath, evidence, "IDENTITY_FINGERPRINT_VERIFIED");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(1, GameAnalysisStatus.Incomplete, null, GameIdentityStatus.Unknown, GameEngineKind.Unknown, null, evidence, "ANALYZER_INPUT_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Unity is a UnityPlayer.dll or a *_Data folder with its global managers; Unreal a top-level
    /// folder with Content/Paks; Godot a top-level .pck starting with GDPC or one of the first eight
    /// executables carrying an appended pack. At most MaximumDirectoryEntries folders are looked at.
    /// </summary>
    private static async Task<GameEngineKind> DetectEngineAsync(string root, ReadOnlyFileProbe probe, List<GameAnalysisEvidence> evidence)
    {
        var directories = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly)
            .Take(MaximumDirectoryEntries).Where(d => !IsLink(d)).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        var unityMarker = probe.File("UnityPlayer.dll") ? "UnityPlayer.dll" : directories
            .Where(d => Path.GetFileName(d).EndsWith("_Data", StringComparison.OrdinalIgnoreCase))
            .SelectMany(d => new[] { "globalgamemanagers", "data.unity3d", "mainData" }.Select(f => Path.GetFileName(d) + "/" + f))
            .FirstOrDefault(probe.File);
        if (unityMarker is not null)
            return Found(GameEngineKind.Unity, unityMarker);
        var unrealDirectory = directories.FirstOrDefault(probe.HasUnrealPaks);
        if (unrealDirectory is not null)
            return Found(GameEngineKind.Unreal, Path.GetFileName(unrealDirectory) + "/Content/Paks");
        foreach (var pack in Directory.EnumerateFiles(root, "*.pck", SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase).Take(8))
        {
            if (!IsLink(pack) && await probe.StartsAsync(Path.GetFileName(pack), "GDPC"u8.ToArray()).ConfigureAwait(false))
                return Found(GameEngineKind.Godot, Path.GetFileName(pack));
        }
        foreach (var executable in Directory.EnumerateFiles(root, "*.exe", SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase).Take(8))
        {
            if (!IsLink(executable) && HasEmbeddedGodotPack(root, Path.GetFileName(executable)))
                return Found(GameEngineKind.Godot, Path.GetFileName(executable));
        }
        return GameEngineKind.Unknown;

        GameEngineKind Found(GameEngineKind engine, string marker)
        {
            evidence.Add(new(GameAnalysisEvidenceKind.EngineStructure, marker, engine.ToString()));
            return engine;
        }
    }

    /// <summary>
    /// Fingerprints one file of the folder once: the local map is keyed by the relative path with
    /// an uppercase hash, the observation list gets the symbolic id with a lowercase hash. A hash
    /// from the provider is used when one is given for this game; otherwise the file is read, up to
    /// MaximumIdentityFileBytes. Missing, linked, unsafe or oversized files are skipped.
    /// </summary>
    private static void Remember(
        string root,
        string symbolicId,
        string role,
        string relativePath,
        ITargetFileHashProvider? hashProvider,
        string? gameId,
        Dictionary<string, string> localFingerprints,
        List<GameIntelligenceFingerprint> observationFingerprints,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var relative = relativePath.Replace('\\', '/');
        if (localFingerprints.ContainsKey(relative) || !ReadOnlyGamePathPolicy.TryResolve(root, relative, out var path) || !File.Exists(path))
            return;
        string hash;
        try
        {
            if (hashProvider is not null && !string.IsNullOrWhiteSpace(gameId) &&
                hashProvider.TryGetSha256(gameId, root, relative, ct, out var evidence) && !string.IsNullOrWhiteSpace(evidence.Sha256))
            {
                hash = evidence.Sha256;
            }
            else
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
                if (stream.Length > MaximumIdentityFileBytes)
                    return;
                hash = Convert.ToHexString(SHA256.HashData(stream));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        localFingerprints[relative] = hash.ToUpperInvariant();
        observationFingerprints.Add(new GameIntelligenceFingerprint(symbolicId, role, hash.ToLowerInvariant()));
    }
}
