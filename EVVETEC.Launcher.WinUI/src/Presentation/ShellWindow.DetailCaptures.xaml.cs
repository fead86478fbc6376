/*
 * Drives live QA captures for the shell window and writes each result as JSON under QaOutput.Root.
 * One routine records the field names of the catalog and game detail API responses and the current
 * forum-related detail values. Another measures the title bar and navigation buttons on the UI
 * thread. Two more open a game's detail view, scroll it to tabs, resize the window and take
 * screenshots through ShotAsync. Those two set _scenarioLabel only while controlled sample content
 * is on screen and clear it in finally blocks, and every await passes the Lifetime token.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;
using System.Reflection;
using System.Text.Json.Serialization;
using WinRT.Interop;
using Windows.Graphics;
using Windowing = Microsoft.UI.Windowing;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;

namespace EVVETEC.Launcher.WinUI.Presentation;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// Records the API shape as it currently is: the catalog's top-level names, the first game's
    /// names, and the detail response's names and forum values. A non-success status throws at
    /// EnsureSuccessStatusCode, and First throws if the games array is empty.
    /// </summary>
    private async Task CaptureExistingForumContractAsync()
    {
        var rows = new Dictionary<string, object?>();
        using var catalogResponse = await Model.Services.Http.Client.GetAsync("games", Lifetime);
        catalogResponse.EnsureSuccessStatusCode();
        using var catalog = System.Text.Json.JsonDocument.Parse(await catalogResponse.Content.ReadAsStringAsync(Lifetime));
        rows["katalog_alanlari"] = catalog.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        rows["oyun_alanlari"] = catalog.RootElement.GetProperty("games").EnumerateArray().First().EnumerateObject().Select(p => p.Name).ToArray();
        // Picks the first card with HasForum, which throws if there is none, and passes the access
        // check for that id before its detail is requested.
        var discussed = Model.AllGames.First(c => c.HasForum); await Model.Services.RequireAccessAsync(AccountAccessOperation.DownloadAuthorization, Lifetime, discussed.Id, false);
        // Escaping keeps an id containing slashes or spaces inside a single path segment.
        using var detailResponse = await Model.Services.Http.Client.GetAsync("games/" + Uri.EscapeDataString(discussed.Id), Lifetime);
        detailResponse.EnsureSuccessStatusCode();
        using var detailDocument = System.Text.Json.JsonDocument.Parse(await detailResponse.Content.ReadAsStringAsync(Lifetime));
        rows["ayrinti_alanlari"] = detailDocument.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        // Only the four listed properties are kept, and absent ones are simply left out. Clone
        // makes the values independent of detailDocument, which is disposed when the method
        // returns.
        rows["mevcut_forum_verisi"] = detailDocument.RootElement.EnumerateObject().Where(p => p.Name is "forumUrl" or "forumThreadId" or "forumEntitlement" or "discovery").ToDictionary(p => p.Name, p => p.Value.Clone());
        var path = Path.Combine(QaOutput.Root, "mevcut-forum-api-sozlesmesi.json");
        await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Runs only when NativeQa is set and EVVETEC_TEST_SHELL_CHROME is exactly "1". The measuring
    /// is queued on the dispatcher so that XAML properties are read on the UI thread.
    /// </summary>
    private void PublishShellChromeForQa()
    {
        if (!NativeQa || Environment.GetEnvironmentVariable("EVVETEC_TEST_SHELL_CHROME") != "1") return;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The window may have started closing, or lost its model, before the queued callback
            // runs.
            if (_closing || Model is null) return;
            // Each toggle button reports its width and height in four forms: minimum, actual,
            // desired and render size. They are formatted with the invariant culture so the
            // decimal separator stays "." on every locale.
            var buttons = NavigationItems.Children.OfType<ToggleButton>().Select(button => new
            {
                ad = button.CommandParameter?.ToString(),
                etiket = button.Content?.ToString(),
                genislik = new[] { button.MinWidth, button.ActualWidth, button.DesiredSize.Width, button.RenderSize.Width }.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
                yukseklik = new[] { button.MinHeight, button.ActualHeight, button.DesiredSize.Height, button.RenderSize.Height }.Select(value => value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
            }).ToArray();
            var resources = Microsoft.UI.Xaml.Application.Current.Resources;
            var hostOrigin = default(QaPoint);
            // hostOrigin starts at (0,0) and is passed by ref with the window handle, so it holds
            // whatever point that call writes back. It is reported as the top bar's screen origin.
            QaClientToScreen(WindowNative.GetWindowHandle(this), ref hostOrigin);
            // RasterizationScale converts DIPs to physical pixels. For example, a scale of 1.5
            // gives dpi 144 and turns an 800-DIP drag region into 1200 pixels.
            double scale = Root.XamlRoot.RasterizationScale;
            var state = new
            {
                istenen_kip = Root.RequestedTheme.ToString(), uygulanan_kip = Root.ActualTheme.ToString(), tema_on_ayari = Model.Services.Settings.Value.ThemePreset,
                metin = Rgba((Brush)resources["GpTextBrush"]), zemin = Rgba((Brush)resources["GpPageBrush"]), düğmeler = buttons,
                genislik = DragRegion.ActualWidth, pencere_genislik = Root.ActualWidth, dpi = scale * 96d,
                üst_bar = new { ekran_x = hostOrigin.X, ekran_y = hostOrigin.Y, ekran_genislik = DragRegion.ActualWidth * scale, ekran_yukseklik = DragRegion.ActualHeight * scale },
            };
            // Writes synchronously on the UI thread and overwrites the previous state file.
            File.WriteAllText(Path.Combine(QaOutput.Root, "shell-chrome-state.json"), System.Text.Json.JsonSerializer.Serialize(state));
        });
    }

    /// <summary>
    /// Needs the --capture-premium argument and a signed-in session. It first checks three live
    /// games whose public supporter counts must be 0, 1 and 2. After that it either runs a
    /// real-data-only resize pass and returns, or shows 6 and 20 sample contributors and proves
    /// that the real model was left untouched.
    /// </summary>
    private async Task CaptureContributorsAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || !Model.SignedIn)
            throw new InvalidOperationException("Ekip kontrolü gerçek oturum ve açık görsel kip gerektirir.");
        // The report is created after the precondition check, so a failed precondition throws
        // without writing a file. Failures inside try do write a file from the finally block.
        var report = new Dictionary<string, object?> { ["ekran"] = 2, ["genel_regresyon"] = false };
        var checks = new List<object?>();
        try
        {
        (string Id, int Expected)[] scenarios =
        [
            ("castlevania-belmonts-curse", 0),
            ("sapiens", 1),
            ("heros-adventure-road-to-passion", 2)
        ];
        foreach (var scenario in scenarios)
        {
            // The card must exist and be accessible, otherwise First throws.
            var card = Model.AllGames.First(c => c.Id == scenario.Id && c.Entry.IsAccessible);
            await OpenGameAsync(card);
            var detail = DetailView;
            detail.ScrollTabForCapture("team");
            // The fixed pause lets layout settle after the scroll before the avatar wait and the
            // layout checks run.
            await Task.Delay(400, Lifetime);
            await detail.WaitForContributorAvatarsForCapture();
            // A live count that differs from the expected one aborts the whole run instead of
            // substituting data.
            if (Model.PublicSupporters.Count != scenario.Expected)
                throw new InvalidOperationException("Canlı ekip sayısı beklenen koşuldan değişti; sahte kayıt kullanılmadı.");
            var realChecks = detail.CheckRealContributorsForCapture();
            var layout = detail.CheckContributorLayoutForCapture();
            detail.CheckTabLayoutForCapture("team");
            checks.Add(new { gercek_veri = true, canli_kayitlar = realChecks, duzen = layout });
            await ShotAsync($"03-ekip-gercek-{scenario.Expected}");
        }
        // On this path three real-data sizes are captured, for example 1672×941 and then 860×740.
        // The report is finished and the method returns early, and finally still writes the file.
        // This path never sets gercek_model_korundu.
        if (Environment.GetCommandLineArgs().Contains("--real-contributors-only"))
        {
            var detail = DetailView;
            foreach (var size in new[] { (1672, 941), (1216, 813), (860, 740) })
            {
                DisplayPlacement.ResizeOnScreen2(this, size.Item1, size.Item2);
                detail.ScrollTabForCapture("team");
                await Task.Delay(400, Lifetime);
                checks.Add(new { gercek_veri = true, duzen = detail.CheckContributorLayoutForCapture() });
                detail.CheckTabLayoutForCapture("team");
                await ShotAsync($"03-ekip-gercek-duyarli-{size.Item1}");
            }
            report["video_baglantisi_yok_deneyi"] = detail.CheckMissingVideoLinkForCapture();
            report["yalniz_gercek_veri"] = true;
            report["denetimler"] = checks;
            report["durum"] = "GEÇTİ";
            return;
        }
        var view = DetailView;
        // The Detail reference and its serialized Supporters are captured before any sample state,
        // so they can be compared at the end.
        var model = Model.Detail!; var before = System.Text.Json.JsonSerializer.Serialize(model.Supporters);
        report["ornek_siniri"] = view.CheckContributorBoundaryForCapture();
        // The label stays set for all sample screenshots and is cleared only in finally.
        _scenarioLabel = "KONTROLLÜ GÖRSEL ÖRNEK; fixture dosyası dağıtımda yok; gerçek ekip değişmedi";
        foreach (int count in new[] { 6, 20 })
        {
            view.ShowContributorCaptureState(count);
            view.ScrollTabForCapture("team");
            await Task.Delay(300, Lifetime);
            checks.Add(new { gercek_veri = false, duzen = view.CheckContributorLayoutForCapture() });
            view.CheckTabLayoutForCapture("team");
            await ShotAsync($"03-ekip-ornek-{count}");
            // With 20 contributors, 10 must show at first. The first invoke must expand the list
            // to 20 and the second must collapse it back to 10, so the same action toggles the
            // list.
            if (count == 20)
            {
                if (view.ShownContributorCount != 10) throw new InvalidOperationException("Uzun ekip başlangıçta on kartla sınırlanmadı.");
                view.InvokeMoreContributorsForCapture();
                await Task.Delay(200, Lifetime);
                if (view.ShownContributorCount != 20) throw new InvalidOperationException("Tüm katkıcıları göster eylemi çalışmadı.");
                checks.Add(new { gercek_veri = false, duzen = view.CheckContributorLayoutForCapture() });
                view.InvokeMoreContributorsForCapture();
                await Task.Delay(200, Lifetime);
                if (view.ShownContributorCount != 10) throw new InvalidOperationException("Ekip listesi daraltılamadı.");
            }
        }
        // Returns to the 6-contributor sample before the narrow-width shots.
        view.ShowContributorCaptureState(6);
        foreach (var size in new[] { (980, 740), (860, 740) })
        {
            DisplayPlacement.ResizeOnScreen2(this, size.Item1, size.Item2);
            view.ScrollTabForCapture("team");
            await Task.Delay(350, Lifetime);
            checks.Add(new { gercek_veri = false, duzen = view.CheckContributorLayoutForCapture() });
            view.CheckTabLayoutForCapture("team");
            await ShotAsync($"03-ekip-ornek-dar-{size.Item1}");
        }
            // Fails if Detail was replaced or if its Supporters no longer serialize identically,
            // which catches any sample data that leaked into the live model.
            if (!ReferenceEquals(model, Model.Detail!) || before != System.Text.Json.JsonSerializer.Serialize(Model.Detail!.Supporters)) throw new InvalidOperationException("Örnek ekip gerçek modeli değiştirdi.");
            report["gercek_model_korundu"] = true;
            report["denetimler"] = checks;
            report["durum"] = "GEÇTİ";
        }
        catch (Exception exception)
        {
            report["durum"] = "BAŞARISIZ";
            // The message is passed through RedactText before it is stored, and the exception is
            // then rethrown.
            report["hata"] = EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.RedactText(exception.Message, true);
            throw;
        }
        finally
        {
            _scenarioLabel = null;
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "contributors-native.json"), System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Lifetime);
        }
    }

    /// <summary>
    /// Same preconditions as the contributor capture. It opens a fixed game if it exists, otherwise
    /// the first downloadable game in Model.Games, then shoots four tabs, a narrow team view and a
    /// labelled team sample.
    /// </summary>
    private async Task CaptureDetailTabsAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || !Model.SignedIn)
            throw new InvalidOperationException("Sekme yakalaması açık görsel test kipi ve gerçek oturum gerektirir.");
        Navigate("catalog"); const string Opened = "castlevania-belmonts-curse";
        var card = Model.AllGames.FirstOrDefault(c => c.Id == Opened) ?? Model.Games.First(c => c.Entry.DownloadAvailable);
        await OpenGameAsync(card);
        var detail = DetailView ?? throw new InvalidOperationException("Ayrıntı görünümü açılmadı.");
        // WaitAsync throws TimeoutException if the player is not ready within 30 seconds. The
        // following 2.2-second pause gives the view extra settling time.
        if (detail.Player is { } player) await player.Ready.WaitAsync(TimeSpan.FromSeconds(30), Lifetime);
        await Task.Delay(2200, Lifetime);
        var checks = new List<object?>();
        foreach (var key in new[] { "overview", "notes", "video", "team" })
        {
            detail.ScrollTabForCapture(key);
            await Task.Delay(250, Lifetime);
            // The video tab is polled up to 24 times, 500 ms apart, which is roughly 12 seconds.
            // Playback counts as running only when the status JSON has state equal to 1, and a
            // null status counts as not running.
            if (key == "video" && detail.Player is { } playing)
            {
                var running = false;
                for (var attempt = 0; attempt < 24; attempt++)
                {
                    var status = await playing.GetStatusAsync();
                    if (status is not null)
                    {
                        using var document = System.Text.Json.JsonDocument.Parse(status);
                        // GetInt32 throws if "state" is present but not an integer.
                        running = document.RootElement.TryGetProperty("state", out var state) && state.GetInt32() == 1;
                    }
                    if (running) break;
                    await Task.Delay(500, Lifetime);
                }
                if (!running) throw new InvalidOperationException("Görsel video kaydı için oynatma durumu doğrulanamadı.");
                // Extra time so the screenshot shows playback under way rather than the first
                // frame.
                await Task.Delay(2500, Lifetime);
            }
            checks.Add(detail.CheckTabLayoutForCapture(key));
            await ShotAsync($"03-{key}");
        }
        // Narrow 980×740 capture of the team tab, then the window is restored to 1536×1024 before
        // the sample section.
        DisplayPlacement.ResizeOnScreen2(this, 980, 740);
        detail.ScrollTabForCapture("team");
        await Task.Delay(300, Lifetime);
        checks.Add(detail.CheckTabLayoutForCapture("team"));
        await ShotAsync("03-team-dar");
        DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
        try
        {
            foreach (var key in new[] { "team" })
            {
                _scenarioLabel = $"Açıkça etiketlenmiş kontrollü {key} görünümü; gerçek ekip/yayın verisi değil";
                // Swaps controlled content into the view, so the label set just above marks these
                // shots as not real data.
                detail.ShowControlledDetailSample(key);
                detail.ScrollTabForCapture(key); await Task.Delay(300, Lifetime);
                checks.Add(detail.CheckTabLayoutForCapture(key));
                await ShotAsync($"03-{key}-ornek");
                if (key == "team")
                {
                    DisplayPlacement.ResizeOnScreen2(this, 980, 740);
                    detail.ScrollTabForCapture(key); await Task.Delay(300, Lifetime);
                    checks.Add(detail.CheckTabLayoutForCapture(key));
                    await ShotAsync("03-team-ornek-dar");
                    // Restores the standard size so later captures start from the same dimensions.
                    DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
                }
            }
        }
        finally { _scenarioLabel = null; }
        // Records the card actually opened, the public supporter count at the time of writing, and
        // every tab layout check collected above.
        var report = new { ekran = 2, sekme_deneyi = 6, gercek_veri = true, kart = card.Id, ekip = Model.PublicSupporters.Count, denetimler = checks };
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "detail-tabs-native.json"), System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), Lifetime);
    }
}
