/*
 * Runs a live sign-in and backend check through a LauncherViewModel and writes what it finds as
 * indented JSON to auth-verification.json beside the executable. The stages run in order: login,
 * account access check, a background heartbeat, the first downloadable game's detail and folder,
 * forum topic status, manifest fetch, signature verification and download authorization. Each
 * stage adds keys to one dictionary. When a gate fails the method returns early, so later keys are
 * simply absent. Exceptions from the stages become report keys instead of propagating, and the
 * finally block writes whatever was gathered.
 */
using EVVETEC.Application;
using EVVETEC.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EVVETEC.Launcher.WinUI;

internal static class AuthVerification
{
    internal static async Task RunAsync(
        LauncherViewModel model,
        CancellationToken ct)
    {
        // These fixed false flags declare that this test never saves sessions, downloads, installs
        // or touches server files.
        var report = new Dictionary<string, object?>
        {
            ["test"] = "GERÇEK_OAUTH_VE_BACKEND",
            ["oturum_kaydetme"] = false,
            ["paket_indirme"] = false,
            ["kurulum"] = false,
            ["sunucu_dosyasi_degisikligi"] = false
        };
        try
        {
            await model.LoginAsync(ct);
            // The status comes from Authentication.IsAuthenticated after LoginAsync, not from
            // anything LoginAsync returns.
            report["oauth"] = model.Services.Authentication.IsAuthenticated ? "DOĞRULANDI" : "BAŞARISIZ";
            report["katalog_yetkisi"] = model.Allowed;
            report["oyun_sayisi"] = model.Games.Count;
            report["hesap_katalog_hazir_ms"] = model.LastCatalogReadyMilliseconds;
            // Later checks need a signed-in, permitted account, so the report stops here
            // otherwise.
            if (!model.Services.Authentication.IsAuthenticated || !model.Allowed) return;

            var access = await model.Services.Access.CheckAccessAsync(
                AccountAccessOperation.SessionHeartbeat,
                ct: ct);
            report["hesap_durumu"] = access.Status.ToString();
            report["katalog_izni"] = access.CanViewCatalog;
            report["indirme_izni"] = access.CanDownload;
            report["kurulum_izni"] = access.CanInstall;
            // Counts the IsBusy change notifications raised during the heartbeat. A value of 0
            // means the background heartbeat never toggled the visible busy state.
            var busyChanges = 0;
            // Card instances are snapshotted so we can check that a background heartbeat updates
            // cards in place rather than replacing them.
            var beforeCards = model.Games.ToArray();
            void CountBusy(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName == nameof(LauncherViewModel.IsBusy))
                {
                    busyChanges++;
                }
            }
            model.PropertyChanged += CountBusy;
            try
            {
                await model.HeartbeatAsync(ct);
            }
            finally
            {
                // Unsubscribed in finally so the counter cannot keep the local function alive
                // after a failure.
                model.PropertyChanged -= CountBusy;
            }
            report["arka_plan_ui_mesgul_gecisi"] = busyChanges;
            // Zip pairs the cards by index, so this is true only when the count is unchanged and
            // every position still holds the same instance. For example, 5 cards before and 5
            // after with one replaced yields false.
            report["arka_plan_kart_kimlikleri_korundu"] =
                beforeCards.Length == model.Games.Count &&
                beforeCards.Zip(model.Games, (before, after) => (before, after))
                    .All(pair => ReferenceEquals(pair.before, pair.after));

            // Takes the first card in list order that offers a download. If none exists, the run
            // ends with an explanatory value under the authorization key.
            var card = model.Games.FirstOrDefault(g => g.Entry.DownloadAvailable);
            if (card is null)
            {
                report["indirme_yetkilendirme"] = "İndirilebilir oyun bulunamadı";
                return;
            }
            await model.OpenDetailAsync(card.Id, ct);
            var game = model.Detail;
            // Guards against model.Detail being null or describing a different game than the one
            // requested.
            if (game is null || game.GameId != card.Id)
            {
                report["oyun_ayrintisi"] = "BAŞARISIZ";
                return;
            }
            await model.ResolveDetailFolderAsync(ct);
            report["oyun_ayrintisi"] = "DOĞRULANDI";
            report["oyun_kimligi"] = game.GameId;
            report["oyun_klasoru_kaynagi"] = model.StoreSource;
            report["klasor_kimligi_dogrulandi"] = model.FolderIdentityVerified;
            // A missing metric mode is reported as "UNIQUE".
            report["topluluk_kurulum_olcutu"] =
                game.Discovery.CommunityMetricMode ?? "UNIQUE";
            // The first non-null of the three install counts is reported.
            report["toplam_kurulum_islemi"] = game.Discovery.TotalInstallCount ??
                game.Discovery.TotalSuccessfulInstallCount ??
                game.Discovery.TotalInstallOperations;
            // Prefers the successful-installer count and falls back to the unique-install count.
            // If both are null, JSON null is written.
            report["benzersiz_kuran_oyuncu"] = game.Discovery.UniqueSuccessfulInstallerCount ??
                game.Discovery.UniqueInstallCount;
            // The count computed by CommunityInstallMetric from the same Discovery data, so it can
            // be compared with the raw counts above.
            report["arayuz_kurulum_sayisi"] = CommunityInstallMetric.Count(game.Discovery);
            var topic = await model.Services.Forum.CheckAsync(game.GameId, ct: ct);
            report["konu_katilimi"] = topic.Status.ToString();
            // The delivery service is built here from the shared Http client and launcher version,
            // not taken from Services.
            var delivery = new EVVETEC.Infrastructure.Delivery.HttpGameDeliveryService(
                model.Services.Http, LauncherServices.Version);
            var manifest = await delivery.GetManifestAsync(game, ct);
            // A null manifest stops the run before signature verification.
            if (manifest is null)
            {
                report["paket_manifesti"] = "ALINAMADI";
                return;
            }
            // The verifier is built from an embedded public key and a key identifier.
            var packageVerifier = new EVVETEC.Infrastructure.Security.EcdsaPackageSignatureVerifier(
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==",
                "package-release-2026-01");
            // Download authorization is requested only after the manifest signature verifies.
            var signature = await packageVerifier.VerifyAsync(manifest, ct);
            report["paket_manifesti_imzasi"] = signature.IsVerified;
            // An unverified signature leaves paket_manifesti_imzasi false and no
            // indirme_yetkilendirme key.
            if (!signature.IsVerified)
            {
                return;
            }
            DownloadAuthorization? authorization = null;
            try
            {
                authorization = await delivery.AuthorizeDownloadAsync(game, manifest, ct);
                report["indirme_yetkilendirme"] = authorization is null ? "ALINAMADI" : "DOĞRULANDI";
                // Falls back to false when no authorization was returned.
                report["kalici_r2_sozlesmesi"] = authorization?.IsImmutableR2Zip ?? false;
            }
            finally
            {
                // The authorization reference is cleared as soon as its fields are reported.
                authorization = null;
            }
        }
        catch (AccountAccessException ex)
        {
            // This catch sits ahead of the general one, so an access rejection from any stage is
            // reported with the server's reason code rather than as a plain error type.
            report["indirme_yetkilendirme"] = "REDDEDİLDİ";
            report["gerekce_kodu"] = ex.ReasonCode;
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded. Its message and stack are left out of the
            // report.
            report["hata_turu"] = ex.GetType().Name;
        }
        finally
        {
            // CancellationToken.None ensures the report is written even when ct has been
            // cancelled.
            await File.WriteAllTextAsync(
                Path.Combine(AppContext.BaseDirectory, "auth-verification.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }),
                CancellationToken.None);
        }
    }
}
