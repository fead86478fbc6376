/*
 * Runs QA capture scenarios on the shell window. Each scenario drives the real detail view, video
 * player and cover controls through a fixed script, checks conditions with Ok, takes screenshots
 * with ShotAsync and writes a JSON report under QaOutput.Root. The detail-review scenario needs a
 * signed-in session and records its report even when a step throws, then rethrows. The dual-cover
 * scenario seeds cover cache files from local artifacts, builds its own cover controls over the
 * root grid, always writes its report and then closes the window. The final-tabs scenario walks
 * the detail tabs at several window sizes and then samples process CPU and memory use.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WinRT.Interop;
using Microsoft.UI.Composition;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using EVVETEC.Application;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using EVVETEC.Shared.Models;

namespace EVVETEC.Launcher.WinUI.Presentation;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Walks one catalog game through its video tab: the shared player, volume and mute controls,
    /// fullscreen exit by a real Escape key, real team and no-media entries from the authorized
    /// backend, forced unavailable-media states and a retry. Each result goes into report under a
    /// fixed key.
    /// </summary>
    private async Task CaptureDetailReviewAsync()
    {
        // The guard sits outside the try block, so when the flag or the session is missing, no
        // report file is written.
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") ||
            !Model.SignedIn)
            throw new InvalidOperationException(
                "Odaklı inceleme açık test kipi ve gerçek oturum gerektirir.");
        var report = new Dictionary<string, object?>
        {
            ["ekran"] = 2, ["genel_regresyon"] = false
        };
        try
        {
            Navigate("catalog");
            var card = Model.AllGames.First(c =>
                c.Id == "castlevania-belmonts-curse");
            await OpenGameAsync(card);
            var detail = DetailView;
            // The player is started only when the view has none, so a player already open is
            // reused rather than replaced.
            if (detail.Player is null) await detail.StartVideoAsync(true);
            var player = detail.Player ??
                throw new InvalidOperationException("Ortak oynatıcı açılmadı.");
            Ok(await player.Ready.WaitAsync(
                    TimeSpan.FromSeconds(30), Lifetime),
                "Oynatıcı hazır olmadı.");
            var initial = await WaitForVideoStatusAsync(player, true);
            report["ilk"] = initial;
            Ok(initial.GetProperty("volume").GetInt32() == 50,
                "İlk ses seviyesi %50 değil.");
            // The array holds one tab. After each switch, the player reference must still be the
            // same object, so switching tabs must not recreate the shared player.
            foreach (var tab in new[] { "video" })
            {
                detail.SwitchTab(tab); detail.UpdateLayout();
                Ok(player == detail.Player,
                    "Sekme değişimi ortak oynatıcıyı değiştirdi.");
                detail.CheckTabLayoutForCapture(tab);
            }
            await ShotAsync("03-video-oynatma");
            // Waiting 1.6 seconds gives playback time to advance, so the currentTime comparison
            // below can pass.
            await Task.Delay(1600, Lifetime);
            var after = await WaitForVideoStatusAsync(player, true);
            report["sonra"] = after;
            Ok(after.GetProperty("currentTime").GetDouble() >
                    initial.GetProperty("currentTime").GetDouble(),
                "Oynatma zamanı ilerlemedi.");
            report["medya_yerlesimi"] = detail.CheckMediaForCapture();
            report["siyah_kare_ayrimi"] =
                "Siyah piksel hata ölçütü değildir: gerçek oynatma durumu/zaman " +
                "ilerlemesi ve native alan ölçüleri kaydedildi. Kaynak videodaki " +
                "yükleme/geçiş kareleri korunur.";
            detail.ScrollVideoInfoForCapture();
            await Task.Delay(250, Lifetime);
            await ShotAsync("03-video-sekme-icerigi");
            report["ornek_ekip_siniri"] =
                detail.CheckContributorBoundaryForCapture();
            report["35_sessiz"] = Parse(
                await player.ExerciseControlsAsync());
            await player.RestoreAudioAsync();
            JsonElement restored = await WaitForVideoStatusAsync(player);
            // Polls up to 20 times, 200 ms apart, about 4 seconds plus status time, until the
            // restored state reports volume 70 and unmuted. If it never does, the loop ends and
            // the check below fails.
            for (var i = 0; i < 20 && (restored.GetProperty("volume").GetInt32() != 70 ||
                    restored.GetProperty("muted").GetBoolean()); i++)
            {
                await Task.Delay(200, Lifetime);
                restored = await WaitForVideoStatusAsync(player);
            }
            report["70_sesli"] = restored;
            var silent = (JsonElement)report["35_sessiz"]!;
            Ok(silent.GetProperty("volume").GetInt32() == 35 &&
                    silent.GetProperty("muted").GetBoolean() &&
                    restored.GetProperty("volume").GetInt32() == 70 &&
                    !restored.GetProperty("muted").GetBoolean(),
                "Özgün ses/sessiz/geri alma davranışı korunmadı.");
            detail.SwitchTab("video");
            await Task.Delay(250, Lifetime);
            // Window position and size are captured before fullscreen, so that after Escape the
            // window can be proven back at exactly the same bounds.
            var before = (X: AppWindow.Position.X, Y: AppWindow.Position.Y,
                Width: AppWindow.Size.Width, Height: AppWindow.Size.Height);
            SetVideoFullScreen(true);
            await ShotAsync("03-video-tam-ekran");
            // Escape is sent from outside the app by a script under the module's tools folder. The
            // script receives the native window handle as a decimal Int64 string, so the key
            // arrives as real input rather than a simulated call.
            var escape = new ProcessStartInfo("python")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            escape.ArgumentList.Add(Path.Combine(DevelopmentPaths.ModuleRoot,
                "tools", "send-escape-screen2.py"));
            escape.ArgumentList.Add(
                WindowNative.GetWindowHandle(this).ToInt64().ToString());
            using (var process = Process.Start(escape)!)
            {
                // A non-zero exit code from the script counts as failure to send the key.
                await process.WaitForExitAsync(Lifetime);
                Ok(process.ExitCode == 0, "Gerçek Escape gönderilemedi.");
            }
            // Gives the fullscreen handler up to 30 × 100 ms, about 3 seconds, to clear
            // _videoFullScreen after the key.
            for (var i = 0; i < 30 && _videoFullScreen; i++)
                await Task.Delay(100, Lifetime);
            Ok(!_videoFullScreen &&
                    AppWindow.Position.X == before.X &&
                    AppWindow.Position.Y == before.Y &&
                    AppWindow.Size.Width == before.Width &&
                    AppWindow.Size.Height == before.Height &&
                    player == detail.Player,
                "Escape aynı oynatıcıyla eski pencereye dönmedi.");
            await ShotAsync("03-video-escape");
            report["tam_ekran_escape_ayni_oynatici"] = true;

            var rows = new List<object?>();
            GameCard? withTeam = null, noMedia = null;
            // Scans accessible entries in catalog order, asking for download authorization before
            // each definition request. It keeps the first entry with publicly shown enabled
            // supporters and the first whose gameplay URL yields no video id. It stops as soon as
            // both are found, so rows lists only the entries scanned.
            foreach (var entry in Model.AllGames.Where(c => c.Entry.IsAccessible))
            {
                await Model.Services.RequireAccessAsync(
                    AccountAccessOperation.DownloadAuthorization, Lifetime, entry.Id);
                var d = await Model.Services.Catalog.GetGameDefinitionAsync(
                    entry.Id, Lifetime);
                // A missing definition, or one whose GameId differs from the requested id, aborts
                // the whole scenario.
                if (d is null || d.GameId != entry.Id)
                    throw new InvalidOperationException(
                        "Ekip inceleme yanıtı eşleşmedi.");
                var enabled = d.Supporters.Count(s =>
                    s.Enabled && s.DisplayPublicly);
                var hasMedia =
                    YouTubeVideo.GetId(d.GameplayVideoUrl) is not null;
                rows.Add(new { id = entry.Id,
                    enabled_ekip = enabled, medya = hasMedia });
                if (enabled > 0 && withTeam is null) withTeam = entry;
                if (!hasMedia && noMedia is null) noMedia = entry;
                if (withTeam is not null && noMedia is not null) break;
            }
            report["yetkili_backend_inceleme"] = rows;
            // With no entry that has a public team, the report records a message instead of card
            // checks and no team screenshot is taken.
            if (withTeam is not null)
            {
                await OpenGameAsync(withTeam);
                detail = DetailView;
                detail.ScrollTabForCapture("team");
                await Task.Delay(350, Lifetime);
                report["gercek_katkici_kartlari"] =
                    detail.CheckRealContributorsForCapture();
                detail.CheckTabLayoutForCapture("team");
                await ShotAsync("03-ekip-gercek-kartlar");
            }
            else
                report["gercek_katkici_kartlari"] =
                    "Yetkili katalogda herkese açık ekip kaydı bulunamadı; gerçek boş durum korundu.";
            if (noMedia is not null)
            {
                await OpenGameAsync(noMedia);
                detail = DetailView;
                detail.SwitchTab("video"); await Task.Delay(250, Lifetime);
                report["gercek_medyasiz"] = detail.CheckMediaForCapture();
                await ShotAsync("03-video-gercek-medyasiz");
            }
            // Goes back to the original game for the controlled failure views. _scenarioLabel is
            // set only for these, so their screenshots carry that label.
            await OpenGameAsync(card);
            detail = DetailView;
            detail.SwitchTab("video");
            _scenarioLabel =
                "Kontrollü oynatılamayan medya görünümü; gerçek ağ/katalog hatası değildir";
            // The first pass shows the empty-media state and the second shows the media-error
            // state, and the report key is chosen by the same flag.
            foreach (var empty in new[] { true, false })
            {
                detail.ShowUnavailableMediaForCapture(empty);
                detail.UpdateLayout();
                report[empty ? "ornek_medyasiz" : "ornek_medya_hatasi"] =
                    detail.CheckMediaForCapture();
                await ShotAsync(empty
                    ? "03-video-ornek-medyasiz"
                    : "03-video-ornek-hata");
            }
            // The label is cleared before the retry, so the retry screenshot state is not labelled
            // as controlled.
            _scenarioLabel = null;
            // Starting the video again after the forced failure acts as the retry. The new player
            // must become ready within 30 seconds and again start at volume 50.
            await detail.StartVideoAsync(true);
            var retried = detail.Player!;
            Ok(await retried.Ready.WaitAsync(
                    TimeSpan.FromSeconds(30), Lifetime),
                "Yeniden deneme açılamadı.");
            var retriedSnapshot = await WaitForVideoStatusAsync(retried, true);
            Ok(retriedSnapshot.GetProperty("volume").GetInt32() == 50,
                "Yeniden denemenin ilk sesi korunmadı.");
            report["yeniden_deneme"] = retriedSnapshot;
            report["durum"] = "GEÇTİ";
        }
        catch (Exception ex)
        {
            report["durum"] = "BAŞARISIZ";
            // Only the exception message is stored, after redaction. The exception is then
            // rethrown, so the caller still sees the failure.
            report["hata"] = LauncherDiagnostics.RedactText(ex.Message, true);
            throw;
        }
        finally
        {
            // The finally block clears the label even when a step threw, and writes the report on
            // both the pass and the fail path.
            _scenarioLabel = null;
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root,
                "detail-review-native.json"), System.Text.Json.JsonSerializer.Serialize(
                    report, new System.Text.Json.JsonSerializerOptions
                    { WriteIndented = true }), Lifetime);
        }
    }

    /// <summary>
    /// Checks the cover control's two images, the catalog cover and the poster, without signing in.
    /// Files from a local lab folder seed the cover cache. The scenario then swaps the bound card
    /// entry between new, final, old and deliberately broken data and checks which image and
    /// stretch mode each control ends up with.
    /// </summary>
    private async Task CaptureDualCoverComponentsAsync()
    {
        // checks lists each message passed to Check that returned, so a failed run shows how far
        // it got.
        var checks = new List<string>();
        void Check(bool condition, string message)
        {
            Ok(condition, message);
            checks.Add(message);
        }
        var result = new Dictionary<string, object?>
        {
            ["version"] = LauncherServices.Version,
            ["productionWrites"] = 0,
            ["authenticationTested"] = false,
            ["mode"] =
                "Yerel WCC/Gateway çıktılarıyla gerçek WinUI bileşen denetimi; üretim E2E değildir"
        };
        try
        {
            Check(!Model.SignedIn && Model.Games.Count == 0,
                "Oturum ve yetki durumu değiştirilmedi");
            var taskFolder = Path.Combine(DevelopmentPaths.ModuleRoot,
                "artifacts", "dual-cover-10013");
            var lab = Path.GetFullPath(File.ReadAllText(
                Path.Combine(taskFolder, "last-lab-encrypted.txt")).Trim());
            // The lab path is read from a file and resolved with GetFullPath, so any relative
            // parts are collapsed first. It must then lie strictly inside taskFolder. Adding the
            // separator makes a sibling such as …dual-cover-10013-other, or taskFolder itself,
            // fail the prefix test.
            if (!lab.StartsWith(taskFolder + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Görsel kaynak kökü reddedildi.");
            // Single throws when the catalog file holds zero entries, or more than one, with the
            // expected game id.
            static async Task<GameCatalogEntry> EntryAsync(string path)
            {
                var json = await File.ReadAllTextAsync(path);
                return System.Text.Json.JsonSerializer.Deserialize<LauncherCatalog>(
                        json)!.Games.Single(g =>
                        g.GameId == "castlevania-belmonts-curse");
            }
            var initial = await EntryAsync(Path.Combine(lab, "catalog-new.json"));
            var final = await EntryAsync(Path.Combine(lab, "catalog-final.json"));
            var old = await EntryAsync(Path.Combine(lab, "catalog-old.json"));
            // Copies a prepared image into the cache path computed from url, hash and revision.
            // The source file has the same file name as the cache path and sits under the lab
            // folder when gateway is true, otherwise under taskFolder. Only the initial poster
            // image comes from the lab folder.
            void Write(string url, string hash, string revision, bool gateway)
            {
                var path = CoverCachePath(url, hash, revision);
                File.WriteAllBytes(path, File.ReadAllBytes(Path.Combine(
                    gateway ? lab : taskFolder, "native-dual-cover-images",
                    Path.GetFileName(path))));
            }
            Write(initial.CatalogCoverUrl, initial.CatalogCoverSha256,
                initial.CatalogCoverRevision, false);
            Write(initial.CoverImageUrl, initial.CoverImageSha256,
                initial.CoverImageRevision, true);
            Write(final.CatalogCoverUrl, final.CatalogCoverSha256,
                final.CatalogCoverRevision, false);
            Write(final.CoverImageUrl, final.CoverImageSha256,
                final.CoverImageRevision, false);

            var card = new GameCard(initial);
            var catalog = new GameCover
            {
                CatalogMode = true, Width = 230, Height = 182, DataContext = card
            };
            foreach (var binding in new[]
            {
                (GameCover.UrlProperty, "Entry.CoverImageUrl"),
                (GameCover.HashProperty, "Entry.CoverImageSha256"),
                (GameCover.RevisionProperty, "Entry.CoverImageRevision"),
                (GameCover.CatalogUrlProperty, "Entry.CatalogCoverUrl"),
                (GameCover.CatalogHashProperty, "Entry.CatalogCoverSha256"),
                (GameCover.CatalogRevisionProperty, "Entry.CatalogCoverRevision")
            })
                catalog.SetBinding(binding.Item1, new Binding
                { Path = new PropertyPath(binding.Item2) });
            var poster = new GameCover
            {
                Url = final.CoverImageUrl,
                Hash = final.CoverImageSha256,
                Revision = final.CoverImageRevision,
                Width = 180,
                Height = 240
            };
            var legacy = new GameCover
            {
                CatalogMode = true,
                Url = old.CoverImageUrl,
                Hash = old.CoverImageSha256,
                Revision = old.CoverImageRevision,
                Width = 230,
                Height = 182
            };
            var content = new StackPanel { Spacing = 16, Padding = new Thickness(24), MaxWidth = 1050 };
            content.Children.Add(new TextBlock
            { Text = "YEREL BİLEŞEN DENETİMİ · WCC → Gateway → WinUI", FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            content.Children.Add(new TextBlock
            {
                Text =
                    "Gerçek üretim oturumu veya yayımlanmış yeni görsel değildir. Castlevania'nın eski posteri sağda korunur.",
                TextWrapping = TextWrapping.Wrap
            });
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22 };
            foreach (var (title, cover) in new[]
            {
                ("Yeni katalog · 230:182", catalog),
                ("Detay posteri · 3:4", poster),
                ("Eski kayıt · mevcut fallback", legacy)
            })
            {
                var column = new StackPanel { Spacing = 8 };
                column.Children.Add(new TextBlock { Text = title });
                column.Children.Add(cover);
                row.Children.Add(column);
            }
            content.Children.Add(row);
            var surface = new Border
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current
                    .Resources["GpSurfaceBrush"],
                Child = new ScrollViewer
                {
                    Content = content,
                    HorizontalScrollBarVisibility =
                        ScrollBarVisibility.Disabled
                }
            };
            // The surface spans rows 1 and 2 of the Root grid and is added last, so it is drawn
            // over the content already in those rows.
            Grid.SetRow(surface, 1);
            Grid.SetRowSpan(surface, 2);
            Root.Children.Add(surface);

            ApplyCaptureTheme("Dark");
            DisplayPlacement.ResizeOnScreen2(this, 1400, 950);
            await WaitImageAsync(catalog,
                CoverCachePath(initial.CatalogCoverUrl,
                    initial.CatalogCoverSha256, initial.CatalogCoverRevision));
            await WaitImageAsync(poster,
                CoverCachePath(final.CoverImageUrl,
                    final.CoverImageSha256, final.CoverImageRevision));
            await WaitImageAsync(legacy,
                CoverCachePath(old.CoverImageUrl,
                    old.CoverImageSha256, old.CoverImageRevision));
            // New catalog covers and the poster must use Uniform so they are not cropped. The
            // legacy control, which has only the old poster, must keep UniformToFill.
            Check(catalog.ImageStretch == Stretch.Uniform &&
                    poster.ImageStretch == Stretch.Uniform &&
                    legacy.ImageStretch == Stretch.UniformToFill,
                "Yeni kapak ve poster kırpılmaz; eski fallback değişmez");

            var posterPath = poster.DecodedPath;
            card.Update(final);
            await WaitImageAsync(catalog,
                CoverCachePath(final.CatalogCoverUrl,
                    final.CatalogCoverSha256, final.CatalogCoverRevision));
            Check(poster.DecodedPath == posterPath,
                "Katalog güncellemesi poster görüntüsünü değiştirmez");
            // Doubling the width must make the control decode again at the new pixel width: for
            // example, 460 wide at scale 1.5 must decode to ceil(690) = 690 pixels. The 400 ms
            // delays give layout and decoding time to settle.
            catalog.Width = 460;
            await Task.Delay(400, Lifetime);
            Check(catalog.DecodedWidth ==
                    (int)Math.Ceiling(catalog.ActualWidth *
                        Root.XamlRoot.RasterizationScale),
                "Görsel genişliği ve DPI için yeniden çözülür");
            catalog.Width = 230;
            await Task.Delay(400, Lifetime);
            await ShotAsync("dual-cover-dark");
            ApplyCaptureTheme("Light");
            await ShotAsync("dual-cover-light");

            // The old entry has no catalog cover, so the bound control must fall back to the old
            // poster path and switch to UniformToFill.
            card.Update(old);
            await WaitImageAsync(catalog,
                CoverCachePath(old.CoverImageUrl,
                    old.CoverImageSha256, old.CoverImageRevision));
            Check(catalog.ImageStretch == Stretch.UniformToFill,
                "Katalog kapağı kaldırılınca gerçek eski poster fallback'i yüklenir");

            // Bozuk yeni görsel çözülemezse hata sebebiyle eski poster devreye girer.
            var invalidBytes = Encoding.UTF8.GetBytes("gecersiz-resim");
            // The hash is computed from the same bytes that are written to the cache, so the
            // entry's hash matches the file. The bytes are not an image, so decoding must fail and
            // the control must fall back to the old poster.
            var invalidHash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(invalidBytes));
            var invalid = new GameCatalogEntry
            {
                GameId = old.GameId,
                CoverImageUrl = old.CoverImageUrl,
                CoverImageSha256 = old.CoverImageSha256,
                CoverImageRevision = old.CoverImageRevision,
                CatalogCoverUrl =
                    "https://content.example/assets/launcher/covers/qa-invalid.webp",
                CatalogCoverSha256 = invalidHash,
                CatalogCoverRevision = "qa-invalid"
            };
            File.WriteAllBytes(CoverCachePath(
                invalid.CatalogCoverUrl, invalidHash,
                invalid.CatalogCoverRevision), invalidBytes);
            card.Update(invalid);
            // Waits before polling so the failed decode of the broken file can happen before the
            // fallback image is awaited.
            await Task.Delay(600, Lifetime);
            await WaitImageAsync(catalog,
                CoverCachePath(old.CoverImageUrl,
                    old.CoverImageSha256, old.CoverImageRevision));
            Check(catalog.ImageStretch == Stretch.UniformToFill,
                "Bozuk yeni görsel çözülemezse eski poster yüklenir");
            Check(!Model.SignedIn && Model.Games.Count == 0,
                "Test boyunca kimlik doğrulaması ve katalog yetkisi açılmadı");
            result["sonuc"] = "GEÇTİ";
            result["checks"] = checks;
            // Converts the rasterization scale to DPI: a scale of 1.25 gives 120.
            result["dpi"] = Root.XamlRoot.RasterizationScale * 96;
        }
        catch (Exception exception)
        {
            result["sonuc"] = "BAŞARISIZ";
            result["error"] = exception.ToString();
            result["checks"] = checks;
        }
        finally
        {
            var reportPath = Path.Combine(QaOutput.Root, "dual-cover-native.json");
            var reportText =
                System.Text.Json.JsonSerializer.Serialize(result,
                    new System.Text.Json.JsonSerializerOptions
                    { WriteIndented = true });
            await File.WriteAllTextAsync(reportPath,
                reportText);
            // The flag is set before Close, together with the report write, on both success and
            // failure paths.
            _forceExit = true;
            Close();
        }
    }

    /// <summary>
    /// Opens one fixed game and screenshots its four detail tabs. It then checks the team tab
    /// layout at two narrow window sizes and restores the larger size. With media stopped, it
    /// writes the layout results and a short CPU and memory sample.
    /// </summary>
    private async Task CaptureFinalDetailTabsAsync()
    {
        var checks = new List<object?>();
        await OpenGameAsync(Model.AllGames.First(c =>
            c.Id == "heros-adventure-road-to-passion"));
        var detail = DetailView;
        // Waits for readiness only when the view already holds a VideoPlayerView. With no player,
        // the tab captures go ahead at once.
        if (detail.Player is VideoPlayerView player)
            await player.Ready.WaitAsync(TimeSpan.FromSeconds(30), Lifetime);
        foreach (var tab in new[] { "overview", "notes", "video", "team" })
        {
            detail.ScrollTabForCapture(tab);
            await Task.Delay(250, Lifetime);
            checks.Add(detail.CheckTabLayoutForCapture(tab));
            await ShotAsync("03-sekme-" + tab);
        }
        // Both sizes use a height of 740 and widths of 980 and 860, and each screenshot name ends
        // in its width.
        foreach (var size in new[] { (980, 740), (860, 740) })
        {
            DisplayPlacement.ResizeOnScreen2(this, size.Item1, size.Item2);
            detail.ScrollTabForCapture("team");
            await Task.Delay(300, Lifetime);
            checks.Add(detail.CheckContributorLayoutForCapture());
            detail.CheckDetailTabBoundsForCapture();
            await ShotAsync("03-son-dar-" + size.Item1);
        }
        DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
        // Media is stopped before the sample, so the 2-second measurement does not include video
        // playback.
        StopMedia();
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "final-detail-tabs.json"),
            System.Text.Json.JsonSerializer.Serialize(checks), Lifetime);
        var process = Process.GetCurrentProcess();
        // CPU time is read before and after a 2-second wait, and their difference is the CPU
        // milliseconds used in that window. Refresh updates the process object's cached figures,
        // so the working set and private memory reflect the end of the wait.
        var cpu = process.TotalProcessorTime;
        var watch = Stopwatch.StartNew();
        await Task.Delay(2000, Lifetime);
        process.Refresh();
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root,
            "performance-observation.json"), System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    basis =
                        "Medya kapalı 2 saniyelik kısa gözlem; uzun süre/GPU benchmark değildir",
                    pid = Environment.ProcessId,
                    elapsedMs = watch.ElapsedMilliseconds,
                    cpuMs = (process.TotalProcessorTime - cpu).TotalMilliseconds,
                    workingSet = process.WorkingSet64,
                    privateMemory = process.PrivateMemorySize64
                }), Lifetime);
    }
}
