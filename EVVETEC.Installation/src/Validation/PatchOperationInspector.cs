/*
 * Hashes each manifest destination under a root and classifies it as missing, identical to the
 * payload or different, within a total budget of existing bytes to read. ForValidatedInstallation
 * derives that budget from the declared payload sizes. InspectAsync walks the entries in order and
 * stops with an incomplete result at the first bad path, oversized file or unreadable file;
 * otherwise it labels the whole set as add-only, already applied or mixed. The instance holds only
 * the budget, and each call keeps its own remainder.
 */
using EVVETEC.Shared.Models;
using System.Security.Cryptography;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Fail-closed destination inspection: validates portable manifest paths and opens without
/// following links or reparse points.
/// </summary>
public sealed class PatchOperationInspector
{
    /// <summary>
    /// The default budget is 3 GiB of existing destination bytes, and the constructor accepts
    /// anything from one byte up to the 12 GiB installation cap.
    /// </summary>
    public const long DefaultMaximumHashBytes = 3L * 1024 * 1024 * 1024;
    private const long InstallationMaximumHashBytes = 12L * 1024 * 1024 * 1024;
    private readonly long _maximumHashBytes;

    public PatchOperationInspector(long maximumHashBytes = DefaultMaximumHashBytes)
    {
        if (maximumHashBytes is < 1 or > InstallationMaximumHashBytes)
            throw new ArgumentOutOfRangeException(nameof(maximumHashBytes));
        _maximumHashBytes = maximumHashBytes;
    }

    public static PatchOperationInspector ForValidatedInstallation(PatchManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var declared = 0L;
        // Only a bounded number of entries is considered, so the computation below is bounded
        // independently of the manifest contents.
        foreach (var file in manifest.Files.Take(20001))
        {
            if (file is null || file.Size <= 0)
                continue;
            // Adding at most the remaining headroom keeps the sum at or below 12 GiB and avoids
            // overflow from huge declared sizes.
            declared += Math.Min(file.Size, InstallationMaximumHashBytes - declared);
            if (declared == InstallationMaximumHashBytes)
                break;
        }
        // Rounds up to a whole multiple of 3 GiB with a 3 GiB floor: a 5 GiB declaration gives 6
        // GiB, 0 gives 3 GiB, and the capped 12 GiB stays 12 GiB, so the constructor check passes.
        return new PatchOperationInspector(Math.Max(DefaultMaximumHashBytes,
            (declared + DefaultMaximumHashBytes - 1) / DefaultMaximumHashBytes * DefaultMaximumHashBytes));
    }

    public async Task<PatchOperationInspection> InspectAsync(
        string root,
        PatchManifest manifest,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var observations = new List<PatchDestinationObservation>(manifest.Files.Count);
        if (manifest.Files.Count > PatchManifestValidator.DefaultMaximumFiles)
            return Reject("PATCH_MANIFEST_TOO_MANY_FILES");
        var states = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long remaining = _maximumHashBytes;
        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            if (!PatchManifestValidator.IsValidPath(entry.RelativePath))
                return Reject("PATCH_ENTRY_PATH_INVALID");
            var absolute = NoFollowPath.TryResolveExistingParent(root, entry.RelativePath, out _);
            if (absolute is null)
                return Reject("PATCH_ANCHOR_CHANGED");
            if (File.Exists(absolute) || Directory.Exists(absolute))
            {
                var state = new FileInfo(absolute);
                // The attribute test comes first so that a directory is rejected before its Length
                // is read, since reading it would throw. A budget overrun shares this reason code.
                if ((state.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                    entry.Size < 0 || state.Length > remaining)
                {
                    return Reject("PATCH_DESTINATION_BOUND_EXCEEDED");
                }
                string? hash;
                try
                {
                    await using var stream = NoFollowPath.OpenRead(absolute);
                    // A length that differs from the earlier FileInfo reading catches a file that
                    // changed between that check and the open.
                    if (stream.Length != state.Length)
                        return Reject("PATCH_DESTINATION_SIZE_CONFLICT");
                    hash = Convert.ToHexString(await SHA256
                        .HashDataAsync(stream, ct))
                        .ToLowerInvariant();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    return Reject("PATCH_DESTINATION_UNREADABLE");
                }
                // Only files that were actually hashed consume budget, and missing destinations
                // cost nothing.
                remaining -= state.Length;
                observations.Add(new(entry.RelativePath,
                    string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase)
                        ? PatchDestinationState.MatchesPayload
                        : PatchDestinationState.ExistingDifferent,
                    hash));
            }
            else
            {
                observations.Add(new(entry.RelativePath, PatchDestinationState.Missing, null));
            }
        }

        // Every destination was observed, so the inspection is complete; each result still
        // carries a reason code naming the operation it saw. Only the rejections above are
        // incomplete.
        var raw = observations.ToArray();
        // An empty manifest also lands here, because All is true on no items, so it is reported as
        // an add-only operation.
        if (raw.All(item => item.State == PatchDestinationState.Missing))
            return new(true, ObservedPatchOperation.AddOnly, raw, "PATCH_NOVEL_ADDITION");
        if (raw.All(item => item.State == PatchDestinationState.MatchesPayload))
            return new(true, ObservedPatchOperation.NoChanges, raw,
                "PATCH_ALREADY_APPLIED_IDENTICAL");
        return new(true, ObservedPatchOperation.Mixed, raw,
            "PATCH_MIXED_OR_CONFLICTING_DESTINATIONS");

        // Rejections mark the inspection incomplete and use AddOnly only as a placeholder. They
        // return the observations gathered so far, which is an empty set for the file-count check.
        PatchOperationInspection Reject(string reason) =>
            new(false, ObservedPatchOperation.AddOnly, observations.ToArray(), reason);
    }
}
