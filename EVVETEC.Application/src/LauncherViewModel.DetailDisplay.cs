using EVVETEC.Installation;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Validates a folder for the open detail from inside a running operation. Callers outside an
    /// operation go through ValidateFolderAsync or ValidateCandidateAsync, which take the gate.
    /// </summary>
    private Task ValidateFolderCoreAsync(string folder, StoreProvider provider, CancellationToken ct, StoreLocatorResult? candidate = null)
        => SelectExistingFolderAsync(folder, provider, candidate, ct);

    /// <summary>
    /// Shows a game definition as the open detail. A definition fetched from the catalog is stored
    /// in the detail cache; one taken from that cache is not stored again. Opening another game
    /// clears the previous game's folder verdicts, storefront and forum result, so
    /// ResolveDetailFolderAsync starts clean. For the game already shown, a fresh definition
    /// revalidates the chosen folder, while a cached one keeps the verdict it already has.
    /// </summary>
    private async Task DisplayGameAsync(GameDefinition game, CancellationToken ct, bool store = true, bool fromCache = false)
    {
        bool sameGame = string.Equals(Detail?.GameId, game.GameId, StringComparison.Ordinal);
        // A definition without a forum result reuses this session's verified one, but only when it
        // is for the same forum thread.
        game.ForumEntitlement ??= _verifiedForumByGame.TryGetValue(game.GameId, out ForumReplyEntitlementResult? verified)
            && verified.ForumThreadId == game.ForumThreadId ? verified : null;
        if (!sameGame)
        {
            Candidates.Clear();
            Folder = "";
            CanInstall = false;
            _canInstallAfterCompatibilityWarning = false;
            _installed = null;
            _installedOutputsVerified = false;
            _detectedPatch = null;
            _folderValidationSupported = false;
            _patchUpdateAvailable = false;
            _patchRepairRequired = false;
            _detectedSteamBuildId = null;
            _verifiedStoreProvider = null;
            _folderIdentityVerified = false;
            _validatedExecutable = null;
            _provider = StoreProvider.Manual;
            _compatibilityReason = "";
            _forumCheckFailed = false;
            ForumChecking = false;
            ForumFeedbackVisible = false;
            ForumInfo = "Konu katılımı henüz denetlenmedi.";
            _detectedVersion = "Henüz denetlenmedi";
            _compatibility = "Oyun klasörü seçilmedi";
            Validation = "Oyun klasörünü bulun veya kendiniz seçin.";
            LatestSupportDiagnostic = null;
            LastPatchVerification = null;
            // An explicit variant choice belongs to the game it was made for.
            _userExplicitlySelectedVariant = false;
        }
        UpdateDetailAvailability(game);
        Detail = game;
        // A forum result this session already has for the game is shown with its own message.
        if (!sameGame && game.ForumEntitlement is { } known) SetForumResult(known);
        if (store) _detailCache.Store(game, DateTimeOffset.UtcNow);
        SyncDetailVariants(game);
        if (sameGame && !fromCache && !string.IsNullOrWhiteSpace(Folder) && Directory.Exists(Folder))
            await ValidateFolderCoreAsync(Folder, _provider, ct);
        RaiseDetailPresentation();
        RaiseInstallation();
        RefreshTimedContent();
    }

    /// <summary>
    /// Loads what the open detail needs besides its definition, without the operation gate: the
    /// forum reply check, when the game requires a reply that is not yet confirmed.
    /// </summary>
    private async Task PreloadDetailRelatedAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested || Detail is not { } game || ForumConfirmed) return;
        await AutoCheckForumOnDetailOpenAsync(game.GameId, _sessionEpoch);
    }
}
