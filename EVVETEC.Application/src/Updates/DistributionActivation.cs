using System.Text.Json;
using EVVETEC.Infrastructure.Config;

namespace EVVETEC.Application.Updates;

/// <summary>
/// Activates a verified distribution: moves it to LauncherUpdates/versions/&lt;name&gt;, keeps the
/// previously active release in previous.json and points active.json at the new one. The running
/// launcher is never touched; the new version starts from its own folder.
/// </summary>
public sealed class DistributionActivation(DistributionUpdateService service)
{
    private sealed record ActiveRecord(string Path, string Version, string EntryPoint);

    /// <summary>
    /// The versions folder name comes from the signed manifest only: the launcher version and the
    /// first 12 hex characters of the package hash, for example "1.0.0.46-0a1b2c3d4e5f".
    /// </summary>
    public static string DirectoryName(PreparedDistribution prepared) =>
        $"{prepared.Manifest.LauncherVersion}-{prepared.Manifest.Sha256[..12].ToLowerInvariant()}";

    public async Task<PreparedDistribution> PromoteAsync(string directory, string currentVersion, CancellationToken ct = default)
    {
        PreparedDistribution prepared = await service.VerifyPreparedAsync(directory, ct).ConfigureAwait(false);
        string name = DirectoryName(prepared);
        string target = Path.Combine(service.Root, "versions", name);
        service.Owned(target);
        // A package restored from the versions folder is already in place and is only activated.
        if (!string.Equals(Path.GetFullPath(directory), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            // A leftover folder for the same release is ours and unverified, so it is replaced, never
            // followed through a link.
            if (Directory.Exists(target))
            {
                DistributionUpdateService.RejectReparseTree(target);
                Directory.Delete(target, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(directory, target);
            // The moved files are verified again in their final place before anything points at
            // them.
            prepared = await service.VerifyPreparedAsync(target, ct).ConfigureAwait(false);
        }
        string active = Path.Combine(service.Root, "active.json");
        string previous = Path.Combine(service.Root, "previous.json");
        service.Owned(active);
        service.Owned(previous);
        string next = JsonSerializer.Serialize(
            new ActiveRecord("versions/" + name, prepared.Manifest.LauncherVersion, prepared.Manifest.EntryPoint),
            DistributionUpdateService.Json);
        string? current = File.Exists(active) && new FileInfo(active).Length <= 4096
            ? await File.ReadAllTextAsync(active, ct).ConfigureAwait(false) : null;
        // The release that was active becomes the one to return to; without one, the installed
        // launcher of the running version is recorded. Activating the release that is already
        // active keeps the recorded previous release.
        if (current != next)
            await AtomicStateFile.WriteTextAsync(previous, current ?? JsonSerializer.Serialize(
                new ActiveRecord("", currentVersion, Path.GetFileName(Environment.ProcessPath ?? "")),
                DistributionUpdateService.Json), ct).ConfigureAwait(false);
        await AtomicStateFile.WriteTextAsync(active, next, ct).ConfigureAwait(false);
        // prepared.json follows the package to its versions path, so a restart restores it there.
        await service.RememberPreparedAsync(prepared, ct).ConfigureAwait(false);
        return prepared;
    }
}
