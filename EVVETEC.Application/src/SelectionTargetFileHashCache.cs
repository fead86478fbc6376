using System.Security.Cryptography;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>
/// Hashes the target files of the selected game folder at most once per generation, so the checks
/// of one folder selection share the evidence. Only the game and folder named by the current
/// generation are served; any other lookup returns false and the caller hashes the file itself.
/// </summary>
public sealed class SelectionTargetFileHashCache : ITargetFileHashProvider
{
    private readonly object _gate = new();
    private readonly Dictionary<string, TargetFileHashEvidence> _hashes = new(StringComparer.OrdinalIgnoreCase);
    private string? _generationId;
    private string? _scope;

    /// <summary>
    /// Starts a new generation for one game folder. Evidence from the previous generation is
    /// dropped, so it is never reused for a new selection or scan.
    /// </summary>
    public void BeginGeneration(string generationId, string gameId, string gameFolderPath)
    {
        lock (_gate)
        {
            _hashes.Clear();
            _generationId = generationId;
            _scope = ScopeKey(gameId, gameFolderPath);
        }
    }

    public bool TryGetSha256(
        string gameId,
        string gameFolderPath,
        string relativePath,
        CancellationToken cancellationToken,
        out TargetFileHashEvidence evidence)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A miss returns an empty evidence object instead of null, as the snapshot provider does.
        evidence = new TargetFileHashEvidence();
        if (string.IsNullOrWhiteSpace(gameFolderPath)) return false;
        string scope = ScopeKey(gameId, gameFolderPath);
        string? generation;
        lock (_gate)
        {
            if (!string.Equals(_scope, scope, StringComparison.OrdinalIgnoreCase)) return false;
            generation = _generationId;
        }
        // The resolved file must stay under the folder; the prefix ends with a separator so that a
        // sibling such as "Game2" does not match "Game".
        string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameFolderPath));
        string relative = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(Path.Combine(folder, relative));
        if (!fullPath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            return false;
        var info = new FileInfo(fullPath);
        string key = scope + "|" + relative;
        lock (_gate)
        {
            // Cached evidence is used only while the file keeps the size and last-write time it was
            // hashed with.
            if (_hashes.TryGetValue(key, out var cached) && cached.Size == info.Length && cached.LastWriteTimeUtc == info.LastWriteTimeUtc)
            {
                evidence = cached;
                return true;
            }
        }
        string sha256;
        // A file that cannot be read gives no evidence; the caller then handles it as it does
        // without a provider.
        try
        {
            using var stream = File.OpenRead(fullPath);
            sha256 = Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        cancellationToken.ThrowIfCancellationRequested();
        evidence = new TargetFileHashEvidence
        {
            GameId = gameId.Trim(),
            NormalizedGamePath = folder,
            RelativePath = relative,
            Sha256 = sha256,
            Size = info.Length,
            LastWriteTimeUtc = info.LastWriteTimeUtc
        };
        lock (_gate)
        {
            // A generation started while the file was hashed must not receive the old evidence.
            if (string.Equals(_generationId, generation, StringComparison.Ordinal)) _hashes[key] = evidence;
        }
        return true;
    }

    public void InvalidateFolder(string gameId, string gameFolderPath, string reason)
    {
        if (string.IsNullOrWhiteSpace(gameFolderPath)) return;
        string prefix = ScopeKey(gameId, gameFolderPath) + "|";
        lock (_gate)
        {
            foreach (string key in _hashes.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
                _hashes.Remove(key);
        }
    }

    /// <summary>
    /// The key is gameId|full folder path, with the id trimmed and trailing separators removed from
    /// the folder, as in the installation engine's snapshot keys.
    /// </summary>
    private static string ScopeKey(string gameId, string gameFolderPath) =>
        gameId.Trim() + "|" + Path.GetFullPath(gameFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
