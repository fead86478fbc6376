/*
 * Runs the launcher's forum-reply gate, its launcher update check, the periodic session heartbeat
 * and the shared operation runner for this view model. User actions such as CheckForumAsync and
 * CheckUpdatesAsync go through RunAsync, which runs one operation at a time and holds
 * Services.MutationGate around it. RunAsync maps failures to Phase, Status and LastFailure, and
 * sends any AccountAccessException to ApplyAccessDenialAsync. Manual and automatic forum checks
 * both end in SetForumResult, which checks each result against the open Detail, caches verified
 * results per game and refreshes the forum properties. Background work captures _sessionEpoch and
 * checks it again after awaits, so results that arrive after a session ends or a detail closes are
 * dropped.
 */
using System.Collections.Generic;
using EVVETEC.Application.Updates;
using EVVETEC.Infrastructure.Catalog;
using EVVETEC.Installation.Engine;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using Timer = System.Threading.Timer;

namespace EVVETEC.Application;

public sealed partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Forces a server-side forum re-check for the open game inside RunAsync. The stored
    /// entitlement is cleared and ForumConfirmed is raised first, so the page stops showing a
    /// confirmation while the check runs.
    /// </summary>
    public Task CheckForumAsync(CancellationToken ct) => RunAsync(async token =>
    {
        // With no open detail there is no game id, so nothing is reset or shown.
        if (Detail is null) return;
        _forumCheckFailed = false;
        ForumChecking = true;
        ForumFeedbackVisible = true;
        Detail.ForumEntitlement = null;
        Raise(nameof(ForumConfirmed));
        Status = ForumInfo = "Forum yorumunuz sunucudan yeniden denetleniyor…";
        // The linked source gives the access call and the forum call one shared 30-second budget,
        // and still honours the operation's own cancellation.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // Download authorization must pass before the forum query. An AccountAccessException
            // thrown here propagates to RunAsync, which hands it to ApplyAccessDenialAsync.
            await Services.RequireAccessAsync(
                AccountAccessOperation.DownloadAuthorization, deadline.Token, Detail.GameId);
            var result = await Services.Forum.CheckAsync(Detail.GameId, true, deadline.Token);
            SetForumResult(result);
            TrackForumResult(result);
            // Status copies the ForumInfo text that SetForumResult has just chosen.
            Status = ForumInfo;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // This filter matches only when the 30-second deadline fired and the caller's token is
            // not cancelled. The timeout is therefore reported as an unavailable backend, not as a
            // user cancellation.
            _forumCheckFailed = true;
            throw new AccountAccessException(
                AccountAccessStatus.BackendUnavailable, "BACKEND_TIMEOUT", gameId: Detail.GameId);
        }
        catch (OperationCanceledException)
        {
            // This is a real cancellation by the caller. Rethrowing it lets RunAsync adjust Phase
            // and show its cancel message.
            ForumInfo = "Yorum denetimi iptal edildi. İndirme başlatılmadı.";
            throw;
        }
        catch
        {
            // Any other failure marks the check as failed and is left to RunAsync's general error
            // handling.
            _forumCheckFailed = true;
            throw;
        }
        finally { ForumChecking = false; }
    }, ct);

    /// <summary>
    /// Sends one analytics event per result. ReplyVerified is tracked as verified with Success.
    /// ReplyRequired is tracked as required with Failed. Every other status, such as Rejected, is
    /// tracked as a failed check.
    /// </summary>
    private void TrackForumResult(ForumReplyEntitlementResult result)
    {
        Services.Reporting.Track(
            result.Status == ForumReplyEntitlementStatus.ReplyVerified
                ? AnalyticsEventType.ForumReplyVerified
                : result.Status == ForumReplyEntitlementStatus.ReplyRequired
                    ? AnalyticsEventType.ForumReplyRequired
                    : AnalyticsEventType.ForumReplyCheckFailed,
            Detail, result.Status == ForumReplyEntitlementStatus.ReplyVerified
                ? AnalyticsResultKind.Success : AnalyticsResultKind.Failed);
    }

    /// <summary>
    /// Posts the action to the captured UI context when called from another thread. On the UI
    /// thread, or when no context was captured, the action runs inline. A posted action runs later,
    /// so code after a posted call can run before it.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (_uiContext is not null && SynchronizationContext.Current != _uiContext)
        {
            _uiContext.Post(_ => action(), null);
        }
        else
        {
            action();
        }
    }

    /// <summary>
    /// Background forum check that runs when a detail page opens. It uses forceRefresh false and
    /// its own 15-second deadline, outside RunAsync. Every UI change is posted, and the epoch and
    /// game-id guards discard stale work. For example, if game B is opened while A's check is
    /// running, A's result is not applied.
    /// </summary>
    private async Task AutoCheckForumOnDetailOpenAsync(string gameId, int epoch)
    {
        try
        {
            PostToUi(() =>
            {
                if (epoch == _sessionEpoch && Detail?.GameId == gameId)
                {
                    ForumChecking = true;
                }
            });

            ForumReplyEntitlementResult result;
            using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                // Task.Run with ConfigureAwait(false) keeps the network call and its continuation
                // off the UI thread. That is why the result is applied through PostToUi.
                result = await Task.Run(() => Services.Forum.CheckAsync(
                    gameId,
                    forceRefresh: false,
                    deadline.Token)).ConfigureAwait(false);
                var forumResult = result;

                PostToUi(() =>
                {
                    if (epoch != _sessionEpoch || Detail?.GameId != gameId)
                    {
                        return;
                    }
                    SetForumResult(forumResult);
                    TrackForumResult(forumResult);
                });
            }
        }
        catch
        {
            // Sessiz sessiz hataları yok say
        }
        finally
        {
            // The spinner is cleared only if the same game is still open; unlike the guards above,
            // this one does not compare the epoch.
            PostToUi(() =>
            {
                if (Detail?.GameId == gameId)
                {
                    ForumChecking = false;
                }
            });
        }
    }

    /// <summary>
    /// Applies a forum result to the open detail. Results for another game are ignored, using a
    /// case-insensitive id comparison, which is how a late result from a previously opened detail
    /// is dropped.
    /// </summary>
    private void SetForumResult(ForumReplyEntitlementResult result)
    {
        if (Detail is null || !string.Equals(
                Detail.GameId,
                result.GameId,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Yeni bir sonuç önceki denetim hatasını temizler.
        _forumCheckFailed = false;

        // Konu kimliği eşleşmeyen sonuç reddedilmiş sayılır.
        if (!result.Bypass &&
            result.Status is ForumReplyEntitlementStatus.ReplyRequired
                or ForumReplyEntitlementStatus.ReplyVerified &&
            result.ForumThreadId != Detail.ForumThreadId)
        {
            // A non-bypass result for a different thread is rejected. For example, with detail
            // thread 42, a ReplyVerified result for thread 17 becomes Rejected and unverified. It
            // is then neither cached below nor shown as confirmed.
            result.Status = ForumReplyEntitlementStatus.Rejected;
            result.Verified = false;
            result.DiagnosticReasonCode = "FORUM_THREAD_MISMATCH";
        }

        // Bypass override is only honoured while the server-verified entitlement is active.
        if (result.Bypass && result.Verified)
        {
            // Raises both properties that depend on the bypass flag.
            _hasForumReplyBypass = true;
            Raise(nameof(IsForumReplyBypassed));
            Raise(nameof(RequiresForumReply));
        }

        // Manuel yenilemede sunucunun gerçek yorum sayısına hizalan.
        // Başarısız denetimler bir önceki kesin sayıyı silmez.
        if (Detail is not null)
        {
            // The entitlement is stored on the detail even when it was rejected or the check
            // failed; only the per-game cache below is limited to verified results.
            Detail.ForumEntitlement = result;
            if (result.Verified && result.Status == ForumReplyEntitlementStatus.ReplyVerified &&
                (result.Bypass || result.ForumThreadId == Detail.ForumThreadId))
            {
                // The cache keeps only verified results for the matching thread, or bypass
                // results. Any other outcome removes the game's entry, so a later failed check
                // also drops an earlier verification.
                _verifiedForumByGame[Detail.GameId] = result;
            }
            else
            {
                _verifiedForumByGame.Remove(Detail.GameId);
            }
            // A null or negative count leaves the previous discovery value in place. A usable
            // reply count also marks forum activity as known.
            if (result.ForumViewCount is >= 0)
            {
                Detail.Discovery.ForumViewCount = result.ForumViewCount;
            }
            if (result.ForumReplyCount is { } replies and >= 0)
            {
                Detail.Discovery.ForumReplyCount = replies;
                Detail.Discovery.ForumActivityKnown = true;
            }
        }
        // These properties are raised after the cache and counts change, so they read the updated
        // values.
        Raise(nameof(CommunityViews));
        Raise(nameof(CommunityViewsLabel));
        Raise(nameof(CommunityParticipation));
        Raise(nameof(CommunityParticipationLabel));
        Raise(nameof(ForumConfirmed));
        Raise(nameof(CanCheckForum));

        // The arms are tried in order: bypass first, then a verified reply, then
        // thread-not-configured, then reply-required. Failures are told apart by HTTP 429 first
        // and then by diagnostic code, with a generic retry message last. A thread-mismatch
        // rejection gets the generic message unless its HTTP status is 429.
        ForumInfo = result switch
        {
            { Bypass: true, Verified: true } => "Muaf — Doğrudan Kurulum Açık.",
            { Verified: true, Status: ForumReplyEntitlementStatus.ReplyVerified } =>
                "Forum yorumunuz doğrulandı.",
            { Status: ForumReplyEntitlementStatus.ThreadNotConfigured } =>
                "Bu oyun için forum konusu panelde tanımlanmamış.",
            { Status: ForumReplyEntitlementStatus.ReplyRequired } =>
                AccessFailurePresentation.Message(AccountAccessStatus.ForumReplyRequired),
            _ when result.HttpStatus == 429 =>
                AccessFailurePresentation.Message(AccountAccessStatus.RateLimited),
            _ when result.DiagnosticReasonCode == "FORUM_TIMEOUT" =>
                AccessFailurePresentation.Message(AccountAccessStatus.BackendUnavailable, "FORUM_TIMEOUT"),
            _ when result.DiagnosticReasonCode == "FORUM_NETWORK_ERROR" =>
                AccessFailurePresentation.Message(AccountAccessStatus.BackendUnavailable, "FORUM_NETWORK_ERROR"),
            _ => "Sunucudan geçerli bir yorum denetimi sonucu alınamadı. Yeniden denetleyin."
        };
    }

    /// <summary>
    /// Turns a forum result into an access status and reason code, trying the arms top to bottom.
    /// For example, ReplyRequired with HTTP 429 maps to ForumReplyRequired. A 503 with
    /// FORUM_TIMEOUT keeps FORUM_TIMEOUT as its reason. An unmatched result becomes a configuration
    /// error carrying its own diagnostic code, which may be null.
    /// </summary>
    private static (AccountAccessStatus Status, string Reason) ForumReplyFailure(
        ForumReplyEntitlementResult result) => result switch
    {
        { Status: ForumReplyEntitlementStatus.ReplyRequired } =>
            (AccountAccessStatus.ForumReplyRequired, "FORUM_REPLY_REQUIRED"),
        { HttpStatus: 429 } => (AccountAccessStatus.RateLimited, "RATE_LIMITED"),
        { Status: ForumReplyEntitlementStatus.ThreadNotConfigured } =>
            (AccountAccessStatus.ForumConfigurationError, "FORUM_THREAD_NOT_CONFIGURED"),
        { DiagnosticReasonCode: "FORUM_TIMEOUT" or "FORUM_NETWORK_ERROR"
            or "FORUM_BACKEND_UNAVAILABLE" } =>
            (AccountAccessStatus.BackendUnavailable, result.DiagnosticReasonCode),
        { HttpStatus: >= 500 } => (AccountAccessStatus.BackendUnavailable, "BACKEND_UNAVAILABLE"),
        _ => (AccountAccessStatus.ForumConfigurationError, result.DiagnosticReasonCode)
    };

    /// <summary>
    /// Manual update check run through RunAsync, so it is dropped while another operation is
    /// running; Status then mirrors the UpdateInfo text the check leaves.
    /// </summary>
    public Task CheckUpdatesAsync(CancellationToken ct) => RunAsync(async token =>
    {
        await RefreshVersionMetadataAsync(token);
        Status = UpdateInfo;
    }, ct);

    /// <summary>
    /// Merges concurrent checks. While an earlier check task is still running, that task is
    /// returned and this call's token is not used. A finished task, whether it succeeded, faulted
    /// or was cancelled, is replaced by a new check.
    /// </summary>
    public Task RefreshVersionMetadataAsync(CancellationToken ct)
    {
        var check = _versionCheck;
        if (check is not null && !check.IsCompleted)
        {
            return _versionCheck!;
        }
        _versionCheck = check = CheckVersionCoreAsync(ct);
        return check;
    }

    /// <summary>
    /// Checks the launcher version and distribution and decides whether package operations are
    /// allowed. Package operations stay disabled until the check succeeds.
    /// </summary>
    private async Task CheckVersionCoreAsync(CancellationToken ct)
    {
        // Native servislerde güncelleme sabitlemesi yoksa eski manifest denetimi atlanır.
        if (Services.UsesNativeServices && !Services.HasNativeUpdatePins)
        {
            // Native services without update pins make no network check here. Package operations
            // are enabled when native delivery is configured and no mandatory update is recorded
            // from earlier.
            LastUpdateCheck = DateTimeOffset.Now;
            Raise(nameof(LastUpdateCheck));
            Services.SetNativeUpdatePolicy(
                Services.IsNativeDeliveryConfigured && !MandatoryUpdate);
            Raise(nameof(CanAct));
            RaiseInstallation();
            UpdateInfo = $"Sürüm {LauncherServices.Version} · Güncel sürüm ve yama doğrulaması etkin.";
            return;
        }
        // Denetim sürerken paket işlemleri kapalı tutulur.
        Services.SetNativeUpdatePolicy(false);
        UpdateInfo = "Launcher sürümü güvenli biçimde denetleniyor…";
        // Both checks share one 15-second budget that is linked to the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var legacyCheck = Services.Updates.CheckAsync(
            LauncherServices.Version, timeout.Token);
        // The legacy manifest check and the distribution check run in parallel. If either throws,
        // including on timeout, the exception leaves this method and the policy stays disabled
        // from the earlier call.
        await Task.WhenAll(legacyCheck, Distribution.CheckAsync(timeout.Token));
        // legacyCheck has already finished here, so this await only reads its result.
        var result = await legacyCheck;
        // If the caller cancelled after both checks finished, nothing is applied and package
        // operations stay disabled.
        if (ct.IsCancellationRequested)
        {
            return;
        }
        var verified = result.Manifest is not null && string.IsNullOrWhiteSpace(result.ErrorMessage);
        // Success is also accepted for an unconfigured setup: the legacy service is not
        // configured, there is no error, and distribution is NotConfigured. In native mode this
        // also needs a signed-in user. For example, a non-native build with no update service
        // counts as up to date without any manifest.
        var updateCheckSuccess = verified || (
            !result.IsConfigured &&
            string.IsNullOrWhiteSpace(result.ErrorMessage) &&
            Distribution.Stage == DistributionStage.NotConfigured &&
            (!Services.UsesNativeServices || Services.Authentication.IsAuthenticated));
        Services.Reporting.Track(
            AnalyticsEventType.UpdateCheckCompleted, null,
            verified
                ? AnalyticsResultKind.Success
                : AnalyticsResultKind.Failed);
        // When this check is not verified, VerifiedLauncherUpdate and _executableMandatory keep
        // their earlier values, so a mandatory flag from an earlier verified check remains.
        if (verified) VerifiedLauncherUpdate = result.Manifest;
        LastUpdateCheck = DateTimeOffset.Now;
        Raise(nameof(VerifiedLauncherUpdate));
        Raise(nameof(LastUpdateCheck));
        if (verified) _executableMandatory = RequiresMandatoryUpdate(
            result, LauncherServices.Version);
        MandatoryUpdate = _executableMandatory || Distribution.Mandatory;
        // Operators bind as (verified or distribution policy verified or (native delivery
        // configured and success)) and not mandatory. A mandatory update therefore always keeps
        // package operations disabled.
        Services.SetNativeUpdatePolicy(
            (verified || Distribution.PolicyVerified ||
             Services.IsNativeDeliveryConfigured && updateCheckSuccess) && !MandatoryUpdate);
        Raise(nameof(CanAct));
        RaiseInstallation();
        // The text reports a verified manifest, an up-to-date unconfigured setup, or a failed
        // check, in that order.
        UpdateInfo = verified
            ? result.IsUpdateAvailable
                ? $"Yayındaki Launcher {result.Manifest!.LauncherVersion} · Güncelleme doğrulandı."
                : $"Güncel sürüm ({LauncherServices.Version}) · Sürüm doğrulandı."
            : updateCheckSuccess
                ? $"Sürüm {LauncherServices.Version} güncel · Henüz yeni güncelleme belgesi yayımlanmadı."
                : "Güncelleme hizmeti doğrulanamadı. Katalog görüntülenebilir; indirme ve kurulum güvenli sürüm denetimini bekliyor.";
        // The required version comes from the distribution manifest when distribution demands the
        // update, and otherwise from the verified launcher manifest. A signed-in user also loses
        // Allowed and is moved to AccessDenied.
        if (MandatoryUpdate)
        {
            UpdateInfo = Distribution.Mandatory
                ? $"{Distribution.Manifest!.LauncherVersion} sürümü gerekiyor. Güncelleme merkezinden doğrulanmış tam dağıtımı alabilirsiniz."
                : $"{VerifiedLauncherUpdate!.LauncherVersion} sürümü gerekiyor. Bu yeni ürün için otomatik indirme uygulanmaz; EVVETEC duyurularını kontrol edin.";
            if (SignedIn)
            {
                Allowed = false;
                Phase = ExperiencePhase.AccessDenied;
                Status = UpdateInfo;
            }
        }
        // Logs whether native mutations ended up allowed after the policy was set above.
        Services.Logger.Info(Services.NativeMutationsAllowed
            ? "Açılış güncelleme politikası doğrulandı."
            : "Güncelleme politikası doğrulanamadı; paket işlemleri kapalı, katalog imzası ayrıca zorunlu.");
    }

    /// <summary>
    /// Returns true only when an update is available with a manifest that is marked mandatory or
    /// has a minimum version above the current one. For example, minimum "2.3.0" with current
    /// "2.1.4" gives 2.1.4 &lt; 2.3.0, so true. If either string fails System.Version parsing, the
    /// version rule does not apply.
    /// </summary>
    public static bool RequiresMandatoryUpdate(
        LauncherUpdateCheckResult result,
        string currentVersion)
    {
        if (!result.IsUpdateAvailable || result.Manifest is not { } manifest) return false;
        return manifest.Mandatory ||
            (System.Version.TryParse(manifest.MinimumSupportedVersion, out var min) &&
             System.Version.TryParse(currentVersion, out var current) && current < min);
    }

    /// <summary>
    /// Periodic session check. It is skipped while an operation runs, when signed out or denied, or
    /// while an earlier heartbeat is still in flight. It does not go through RunAsync. After each
    /// await the epoch and busy state are checked again, so a sign-out or a new operation stops
    /// further catalog work.
    /// </summary>
    public async Task HeartbeatAsync(CancellationToken ct)
    {
        if (IsBusy || !SignedIn || !Allowed || _heartbeatInFlight)
        {
            return;
        }
        // The flag is set before the first await and cleared in finally, so overlapping timer
        // ticks return early.
        _heartbeatInFlight = true;
        var epoch = _sessionEpoch;
        try
        {
            // 401/403/423 ve device/session tükenmesi otomatik kurulumu, indirmeyi ve yaması anında durdurur.
            await Services.RequireAccessAsync(
                AccountAccessOperation.SessionHeartbeat, ct);
            if (epoch != _sessionEpoch || !SignedIn || IsBusy)
            {
                return;
            }
            // An HTTP catalog is fetched only if it changed. A native catalog first applies
            // platform status, then fetches the catalog.
            if (Services.Catalog is HttpCatalogService refreshable)
            {
                // Katalog değiştiyse önbelleği beklemeden uzlaştır.
                var catalog = await refreshable.GetCatalogIfChangedAsync(ct);
                if (catalog is not null && epoch == _sessionEpoch && !IsBusy)
                {
                    await ReconcileCatalogAsync(catalog, ct, epoch);
                }
            }
            // Native katalogda önce platform durumu yenilenir; genel bakım sürerken katalog çekilmez.
            else if (Services.Catalog is NativeCatalogService native)
            {
                // Platform status is applied before _isGlobalMaintenance is read below.
                ApplyPlatformStatus(await native.GetPlatformStatusAsync(ct));
                if (!_isGlobalMaintenance)
                {
                    var catalog = await native.GetCatalogAsync(ct);
                    if (catalog is not null && epoch == _sessionEpoch && !IsBusy)
                    {
                        await ReconcileCatalogAsync(catalog, ct, epoch);
                    }
                }
            }
        }
        catch (AccountAccessException access) when (access.Status is AccountAccessStatus.Unauthorized
            or AccountAccessStatus.Forbidden or AccountAccessStatus.AccountBanned
            or AccountAccessStatus.SessionCapacity)
        {
            // A denial that arrives for a session that has already ended is ignored.
            if (epoch != _sessionEpoch)
            {
                return;
            }
            // Cancels any running RunAsync operation, then waits for the gate that operation
            // holds. The denial is therefore applied only after the operation releases the gate,
            // and the epoch is checked again once the gate is acquired.
            _operation?.Cancel();
            await Services.MutationGate.WaitAsync(ct);
            try
            {
                if (epoch != _sessionEpoch) return;
                await ApplyAccessDenialAsync(access, ct);
            }
            finally { Services.MutationGate.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Other failures are only logged by exception type name, including non-session denials
            // such as rate limits; the session continues.
            Services.Logger.Warning("Arka plan erişim kontrolü tamamlanamadı: " + exception.GetType().Name);
        }
        finally
        {
            _heartbeatInFlight = false;
        }
    }

    /// <summary>
    /// Handles a denial in one of two ways. Non-session denials update the forum state and Phase
    /// but keep the user signed in. Unauthorized, Forbidden, AccountBanned and SessionCapacity sign
    /// the user out.
    /// </summary>
    private async Task ApplyAccessDenialAsync(AccountAccessException ex, CancellationToken lifetime)
    {
        // If the server already ended the session, the message it left is kept.
        if (SessionEndedByServer) return;
        HasError = true;
        Status = AccessFailurePresentation.Message(ex.Status, ex.ReasonCode);
        // Oturumu bitirmeyen red durumlarında yalnız forum durumu sıfırlanır ve kullanıcı bilgilendirilir.
        if (ex.Status is not (AccountAccessStatus.Unauthorized
            or AccountAccessStatus.Forbidden or AccountAccessStatus.AccountBanned
            or AccountAccessStatus.SessionCapacity))
        {
            // Forum state is reset only when the exception has no game id or names the open game.
            if (Detail is not null && (ex.GameId is null || ex.GameId == Detail.GameId))
            {
                Detail.ForumEntitlement = null;
                Raise(nameof(ForumConfirmed));
                ForumFeedbackVisible = true;
                ForumInfo = Status;
                if (ex.Status == AccountAccessStatus.ForumReplyRequired)
                {
                    // A synthetic ReplyRequired result for the detail's own thread makes
                    // SetForumResult remove any cached verification. It also replaces ForumInfo
                    // with the reply-required message.
                    SetForumResult(new ForumReplyEntitlementResult
                    {
                        GameId = Detail.GameId,
                        ForumThreadId = Detail.ForumThreadId,
                        Status = ForumReplyEntitlementStatus.ReplyRequired,
                        Verified = false
                    });
                }
            }
            // Oturum sürer; yalnız bekleyen aşamalar uygun ekrana döner.
            if (!Allowed)
            {
                Phase = ExperiencePhase.AccessDenied;
            }
            else if (Phase is ExperiencePhase.Authorizing or ExperiencePhase.LoadingCatalog)
            {
                // Pending phases return to Ready when cards are loaded, and to CatalogError
                // otherwise.
                Phase = _cards.Count > 0 ? ExperiencePhase.Ready : ExperiencePhase.CatalogError;
            }
            return;
        }

        // Analytics is deactivated first. Logout then runs on a background thread without
        // cancellation, and its errors are swallowed so a failed logout does not stop the local
        // sign-out.
        await Services.Reporting.DeactivateAsync();
        try
        {
            await Task.Run(() => Services.Authentication.LogoutAsync(CancellationToken.None));
        }
        catch
        {
        }
        ClearWorkspace();
        SignedIn = false;
        Username = "Misafir";
        AvatarUrl = null;
        Phase = ExperiencePhase.SignedOut;
        // With HasError set above, SignedIn false and Phase SignedOut, SessionEndedByServer
        // becomes true, so the outcome of an interrupted operation leaves this message in place.
        SessionEndedNotice = ex.Status == AccountAccessStatus.SessionCapacity;
        // Subscribers receive the user-facing status text. SessionCapacity skips the patch
        // rollback below; the other three statuses run it.
        SessionTerminatedExternally?.Invoke(Status);
        // Hesap kısıtlamasında yüklü yamalar geri alınır.
        if (ex.Status is AccountAccessStatus.Unauthorized
            or AccountAccessStatus.Forbidden or AccountAccessStatus.AccountBanned)
            await RemovePatchesAfterAccountRestrictionAsync(lifetime);
    }

    /// <summary>
    /// Rolls back every installed patch from its backup after an account restriction. The caller
    /// holds the mutation gate.
    /// </summary>
    private async Task RemovePatchesAfterAccountRestrictionAsync(CancellationToken lifetime)
    {
        try
        {
            // The remover is built from the configured state and temp roots, the backup service
            // and the configured game folders.
            var remover = new AccountRestrictionPatchRemovalService(
                Services.Configuration.StateRoot,
                Services.Configuration.TempRoot,
                Services.Backups,
                Services.Settings.Value.GameFolders);
            // Runs on a pool thread under the lifetime token. A partial failure or any exception,
            // including cancellation, appends advice to Status instead of replacing the denial
            // message.
            var removed = await Task.Run(() => remover.RemoveInstalledPatchesAsync(
                null, lifetime), lifetime);
            if (!removed.Success)
                Status += " Bazı yamalar geri alınamadı; özgün yedekleri koruyarak destek isteyin.";
        }
        catch (Exception cleanupFailure)
        {
            Services.Logger.Error("Hesap kısıtlamasında geri yükleme tamamlanamadı", cleanupFailure);
            Status += " Geri yükleme tamamlanamadı; özgün yedekleri koruyun.";
        }
    }

    /// <summary>
    /// The server ended the session while an operation ran: ExecuteExternalSessionTermination signed out and showed
    /// its error or notice, which the operation's own outcome then leaves in place.
    /// </summary>
    private bool SessionEndedByServer => !SignedIn && Phase == ExperiencePhase.SignedOut && (HasError || SessionEndedNotice);

    /// <summary>
    /// Runs one operation at a time. A request made while busy or while distribution is applying is
    /// dropped, not queued. With quiet set, the previous error state and the cancel message are
    /// left unchanged.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken lifetime, bool quiet = false)
    {
        if (IsBusy || Distribution.Stage == DistributionStage.Applying) return;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        // Cancel and the heartbeat cancel this source; finally clears it.
        _operation = operation;
        IsBusy = true;
        RaiseInstallation();
        if (!quiet)
        {
            HasError = false;
            LastFailure = LauncherFailureKind.None;
        }
        Indeterminate = true;
        Progress = 0;
        // Tracks whether the gate was acquired, so a cancellation during the wait never releases a
        // gate this call did not hold.
        var locked = false;
        try
        {
            await Services.MutationGate.WaitAsync(operation.Token);
            locked = true;
            await action(operation.Token);
        }
        catch (OperationCanceledException)
        {
            // Read before Phase changes below, because setting Phase to SignedOut could make the
            // property true after the fact.
            var ended = SessionEndedByServer;
            // On cancellation, startup and authentication phases return to SignedOut. Authorizing
            // and loading go to CatalogError if still signed in, and to SignedOut otherwise. Other
            // phases are kept.
            if (Phase is default(ExperiencePhase) or ExperiencePhase.Authenticating) Phase = ExperiencePhase.SignedOut;
            else if (Phase is ExperiencePhase.Authorizing or ExperiencePhase.LoadingCatalog)
                Phase = SignedIn ? ExperiencePhase.CatalogError : ExperiencePhase.SignedOut;
            if (!quiet && !ended) Status = "İşlem iptal edildi. Hazır olduğunuzda yeniden deneyebilirsiniz.";
        }
        catch (AccountAccessException ex)
        {
            // The lifetime token is passed, not the operation's, so the operation's cancellation
            // does not cut the denial handling short, including patch rollback.
            await ApplyAccessDenialAsync(ex, lifetime);
        }
        catch (Exception exception)
        {
            if (SessionEndedByServer) return;
            HasError = true;
            // Only these three exception types get a specific failure kind; every other exception
            // maps to Other.
            LastFailure = exception switch
            {
                GameNotFoundException => LauncherFailureKind.GameNotFound,
                HttpRequestException => LauncherFailureKind.Network,
                InvalidDataException => LauncherFailureKind.InvalidData,
                _ => LauncherFailureKind.Other
            };
            // A catalog failure, or any failure while loading, shows the catalog error. Failures
            // during authorizing become AccessDenied.
            if (exception is CatalogLoadException || Phase == ExperiencePhase.LoadingCatalog)
                Phase = ExperiencePhase.CatalogError;
            else if (Phase is default(ExperiencePhase) or ExperiencePhase.Authenticating) Phase = ExperiencePhase.SignedOut;
            else if (Phase == ExperiencePhase.Authorizing) Phase = ExperiencePhase.AccessDenied;
            Services.Logger.Error("İşlem tamamlanamadı", exception);
            Services.Reporting.Failure(exception, "launcher-operation", Detail);
            Status = LauncherUserMessages.FromException(exception);
        }
        finally
        {
            // Releases the gate only if it was acquired, then clears the busy state so new
            // operations can start.
            if (locked) Services.MutationGate.Release();
            _operation = null;
            IsBusy = false;
            RaiseInstallation();
        }
    }

    /// <summary>
    /// Only folders for games present in the current catalog are monitored; a missing provider
    /// entry is treated as Manual.
    /// </summary>
    private void UpdateMonitoringTargets()
    {
        // Rebuilds the whole target set from current settings, so it must run again when _cards or
        // the game folders change.
        Services.VersionMonitoring.UpdateTargets(
            Services.Settings.Value.GameFolders
                .Where(pair => _cards.ContainsKey(pair.Key))
                .Select(pair => new VersionMonitoringTarget(
                    pair.Key,
                    pair.Value,
                    Services.Settings.Value.GameFolderProviders.GetValueOrDefault(
                        pair.Key,
                        StoreProvider.Manual))));
    }

    /// <summary>
    /// Cancels the operation RunAsync is running and does nothing when idle. The cancellation
    /// reaches RunAsync as an OperationCanceledException.
    /// </summary>
    public void Cancel() => _operation?.Cancel();
}
