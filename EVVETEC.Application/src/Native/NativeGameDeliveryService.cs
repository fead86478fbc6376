/*
 * Resolves a game's install plan through the installation client and remembers it in a weak table
 * keyed by the exact manifest object it returns. Later, the match checks look up that same object
 * and confirm that its signature and signing payload are unchanged. They also confirm that the
 * server still serves the same release before content is handed to the encrypted delivery client.
 * GetManifestAsync must run first for a given manifest instance, or matching returns false and
 * downloading throws.
 */
namespace EVVETEC.Application.Native;

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

public sealed class NativeGameDeliveryService(NativeInstallationClient client, NativeEncryptedDeliveryClient? encrypted = null) : IGameDeliveryService, INativeManifestBinding, INativeContentDelivery
{
    internal static readonly TimeSpan RecentSelection = TimeSpan.FromSeconds(90);
    /// <summary>
    /// ConditionalWeakTable keys by reference, so an equal but separately created manifest has no
    /// entry, and an entry lives only as long as its manifest object.
    /// </summary>
    private readonly ConditionalWeakTable<PatchManifest, Selection> selections = new();
    /// <summary>
    /// SelectedAt holds a Stopwatch timestamp, so age is measured with a monotonic clock through
    /// Stopwatch.GetElapsedTime rather than wall time.
    /// </summary>
    private sealed record Selection(string GameId, string ReleaseBinding, string ManifestPayload, string Signature, NativeInstallationMetadata Plan, long SelectedAt);
    /// <summary>
    /// A missing encrypted client yields false, because the null-conditional result is compared
    /// with true.
    /// </summary>
    public bool IsConfigured => encrypted?.IsConfigured == true;
    public async Task<PatchManifest> GetManifestAsync(GameDefinition game, CancellationToken ct = default)
    {
        var plan = await client.ForGameAsync(game.GameId, ct, null, game.SelectedReleaseId).ConfigureAwait(false);
        // Rejects the plan when the slug or patch version differs from the game definition the
        // caller holds.
        if (plan is null || plan.Game.Slug != game.Slug || plan.Game.PatchVersion != game.PatchVersion) throw new InvalidDataException("Native oyun veya paket sürümü artık geçerli değil.");
        var manifest = plan.Manifest;
        // Snapshots the signing payload now, so later checks can detect a manifest object altered
        // in place; a repeat call for the same instance replaces the earlier selection.
        selections.AddOrUpdate(manifest, new Selection(game.GameId, plan.ReleaseBindingSha256, ManifestSigningPayload.ForPatchManifest(manifest), manifest.Signature, plan, Stopwatch.GetTimestamp()));
        return manifest;
    }
    /// <summary>
    /// Never takes the recent shortcut. When configured, it also runs an acquisition against the
    /// encrypted client and disposes the second tuple item at once; exceptions from that call
    /// propagate to the caller.
    /// </summary>
    public async Task<bool> MatchesAsync(GameDefinition game, PatchManifest manifest, CancellationToken ct = default) { var plan = await CurrentMatchAsync(game, manifest, false, ct).ConfigureAwait(false); if (plan is not null && IsConfigured){ var acquired=await encrypted!.AcquireAsync(plan,ct).ConfigureAwait(false); acquired.Item2.Dispose(); } return plan is not null; }
    public async Task<bool> MatchesSelectionAsync(GameDefinition game, PatchManifest manifest, CancellationToken ct = default) => await CurrentMatchAsync(game, manifest, true, ct).ConfigureAwait(false) is not null;
    private async Task<NativeInstallationMetadata?> CurrentMatchAsync(GameDefinition game, PatchManifest manifest, bool allowRecent, CancellationToken ct)
    {
        // Returns null without network access when this service never selected the manifest, the
        // game id differs, or the signature or payload changed since selection.
        if (!selections.TryGetValue(manifest, out var selected) || selected.GameId != game.GameId || selected.Signature != manifest.Signature || selected.ManifestPayload != ManifestSigningPayload.ForPatchManifest(manifest)) return null;
        // Reuses the cached plan for 90 seconds. For example, a check 60 s after selection returns
        // it directly, while one at 120 s falls through to a fresh fetch.
        if (allowRecent && Stopwatch.GetElapsedTime(selected.SelectedAt) < RecentSelection && selected.Plan.Game.Slug == game.Slug && selected.Plan.Game.PatchVersion == game.PatchVersion) return selected.Plan;
        // The fetch is pinned to the release id chosen at selection, so catalog variant rules
        // cannot switch releases.
        var current = await client.ForGameAsync(game.GameId, ct, null, selected.Plan.ReleaseId).ConfigureAwait(false);
        // Every binding must still agree with the fresh plan, including the release binding hash
        // and a recomputed payload of the server's manifest.
        return current is not null && current.ReleaseBindingSha256 == selected.ReleaseBinding && current.Game.Slug == game.Slug && current.Game.PatchVersion == game.PatchVersion && current.Manifest.Signature == manifest.Signature && ManifestSigningPayload.ForPatchManifest(current.Manifest) == selected.ManifestPayload ? current : null;
    }
    public async Task<string> DownloadContentAsync(GameDefinition game, PatchManifest manifest, string cacheDirectory, IProgress<InstallationProgress>? progress, CancellationToken ct = default)
    {
        // Checked before any network work, so an unconfigured service fails without fetching
        // metadata.
        if (!IsConfigured) throw new InvalidDataException("Native paket seçimi veya anahtar hizmeti geçersiz.");
        var plan = await CurrentMatchAsync(game, manifest, true, ct).ConfigureAwait(false) ?? throw new InvalidDataException("Native paket seçimi veya anahtar hizmeti geçersiz.");
        // The delegate lets the encrypted client fetch freshly verified metadata for the same
        // release id.
        return await encrypted!.DownloadAsync(plan, cacheDirectory, token => client.GetAsync(plan.ReleaseId, token), ct, progress).ConfigureAwait(false);
    }
    public Task<DownloadAuthorization> AuthorizeDownloadAsync(GameDefinition game, PatchManifest manifest, CancellationToken ct = default) => throw new InvalidOperationException("Normal paket anahtarı ve alıcıya bağlı güvenli teslim hizmeti henüz etkin değil.");
}
