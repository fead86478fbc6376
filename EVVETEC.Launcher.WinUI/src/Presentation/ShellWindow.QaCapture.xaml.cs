/*
 * Drives QA capture runs on the shell window: it walks the real UI through pages, window sizes and
 * staged scenarios, calls ShotAsync for screenshots and writes JSON evidence files under
 * QaOutput.Root. CaptureRemediationAsync and CaptureAuthoritativeNotesAsync refuse to start unless
 * "--capture-premium" is on the command line and the model is signed in. The scroll and video
 * probes do nothing unless "--desktop-premium-test" is present. Staged scenarios add an orange
 * label to Root and set _scenarioLabel, which RecordCaptureAsync writes into each provenance line;
 * finally blocks remove both. OperationsChanged keeps PropertyChanged subscriptions in step with
 * Model.Operations.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using EVVETEC.Application;
using EVVETEC.Application.Updates;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using WinRT.Interop;
using System.Collections.Specialized;

namespace EVVETEC.Launcher.WinUI.Presentation;

public sealed partial class ShellWindow
{
    /// <summary>
    /// Appends one provenance line per capture. The hashes and commit are computed only on the
    /// first call, gated on _captureExeHash, and then reused from the fields.
    /// </summary>
    private async Task RecordCaptureAsync(string name)
    {
        if (_captureExeHash is null)
        {
            await using var exe = File.OpenRead(Environment.ProcessPath!);
            // Convert.ToHexString gives uppercase hex, so the SHA-256 digest becomes a
            // 64-character string.
            _captureExeHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(exe, Lifetime));
            await using var assembly = File.OpenRead(typeof(ShellWindow).Assembly.Location);
            _captureAssemblyHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(assembly, Lifetime));
            // When release-info.json is absent, _captureCommit stays null and is serialized as
            // null. Because _captureExeHash is already set by then, later calls never look for the
            // file again.
            var release = Path.Combine(AppContext.BaseDirectory, "release-info.json");
            if (File.Exists(release))
            {
                // GetProperty throws if "source_commit" is missing. That exception leaves the
                // method, but the hashes are already cached, so the lookup is not retried.
                using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(release, Lifetime));
                _captureCommit = document.RootElement.GetProperty("source_commit").GetString();
            }
        }

        // One JSON object per line (JSON Lines). dpi is the rasterization scale times 96, so a
        // scale of 1.5 records 144. scenario falls back to a fixed text when no staged scenario is
        // active.
        var provenance = System.Text.Json.JsonSerializer.Serialize(new
        {
            image = name + ".png",
            version = LauncherServices.Version,
            commit = _captureCommit,
            executable = Environment.ProcessPath,
            executable_sha256 = _captureExeHash,
            app_assembly_sha256 = _captureAssemblyHash,
            client_px = new { w = AppWindow.Size.Width, h = AppWindow.Size.Height },
            dpi = Root.XamlRoot.RasterizationScale * 96,
            scenario = _scenarioLabel ?? "Gerçek uygulama verisi",
            captured_at_utc = DateTimeOffset.Now
        }) + Environment.NewLine;
        // Appends rather than overwrites, so the file accumulates entries across runs.
        await File.AppendAllTextAsync(Path.Combine(QaOutput.Root, "capture-provenance.jsonl"), provenance, Lifetime);
    }

    private async Task CaptureRemediationAsync()
    {
        // Both conditions are required; failing either aborts the whole capture run before any
        // navigation happens.
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || !Model.SignedIn)
        {
            throw new InvalidOperationException("Görsel yakalama gerçek oturum ve açık test kipi gerektirir.");
        }

        Navigate("catalog");
        // The fixed delays give the page time to load and render before it is scrolled or shot;
        // the cast on the next line assumes catalog navigation put a CatalogView in PageHost.
        await Task.Delay(900, Lifetime);
        var catalog = (CatalogView)PageHost.Content;
        // Scroll fractions 0, 0.5 and 1 produce the shots "02-katalog", "02-katalog-orta" and
        // "02-katalog-son".
        foreach (var at in new[] { 0d, .5, 1d })
        {
            catalog.ScrollForCapture(at);
            await Task.Delay(600, Lifetime);
            await ShotAsync(at == 0 ? "02-katalog" : "02-katalog-" + (at == 1 ? "son" : "orta"));
        }
        // Scroll is reset to the top before the narrow 860x620 shot, so the narrow layout is
        // compared at the same position.
        catalog.ScrollForCapture(0);
        DisplayPlacement.ResizeOnScreen2(this, 860, 620);
        await ShotAsync("02-katalog-dar");
        // This query is expected to match nothing. The count is checked after a 250 ms delay, and
        // a nonzero count throws and ends the run.
        catalog.SetSearch("eslesmeyen-son-aday-20261025");
        await Task.Delay(250, Lifetime);
        if (Model.Games.Count is not 0) throw new InvalidOperationException("Gerçek arama sıfır sonuç vermedi.");
        await ShotAsync("02-gercek-arama-bos-dar");
        catalog.SetSearch("Castlevania");
        // This check runs without the delay used above and requires exactly one matching game.
        if (Model.Games.Count is not 1) throw new InvalidOperationException("Gerçek arama tek oyunu göstermedi.");
        // Clearing the search and restoring 1536x1024 returns the baseline that the later shots
        // assume.
        catalog.SetSearch("");
        DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
        // Görsel doğrulamayı geke binlerce oyun katalogundaki sabit ilk iki kayıtla değil
        // geçerli indirilmiş ve indirilmemiş birer gerçek oyunla yapıyoruz; metadata,
        // onay ve kurulum akışı değiştirilmez ve hiçbir işlem başlatılmaz.
        var captureGames = new[]
            {
                Model.AllGames.FirstOrDefault(c => Model.Services.Settings.Value.GameFolders.ContainsKey(c.Id)),
                Model.AllGames.FirstOrDefault(c => !Model.Services.Settings.Value.GameFolders.ContainsKey(c.Id))
            }
            .Where(c => c is not null)
            .Cast<GameCard>()
            .DistinctBy(c => c.Id)
            .ToArray();
        // captureGames holds the first game with a configured folder and the first without one,
        // with nulls dropped. It has zero, one or two cards; for example, with nothing installed
        // only one card remains.
        var detailEvidence = new List<object>();
        foreach (var card in captureGames)
        {
            await OpenGameAsync(card);
            var detailPlayer = DetailView?.Player;
            if (detailPlayer is not null)
            {
                // WaitAsync throws if Ready does not finish within 30 seconds, which aborts the
                // run. The bool result is not inspected here.
                await detailPlayer.Ready.WaitAsync(TimeSpan.FromSeconds(30), Lifetime);
            }
            // A further 3.5 s settle time before each detail shot.
            await Task.Delay(3500, Lifetime);
            await ShotAsync("03-ayrinti-" + card.Id);
            // video_api_ready only records whether a player existed, not what Ready returned.
            detailEvidence.Add(new
            {
                game = card.Id,
                install_folder_identity_verified = Model.FolderIdentityVerified,
                folder_discovery = Model.FolderDiscoveryLabel,
                video_api_ready = detailPlayer is not null
            });
            // Media is stopped before the next card opens, so playback does not carry over between
            // games.
            StopMedia();
        }
        // Overwrites detail-conditions.json with the array of per-game records.
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "detail-conditions.json"),
            System.Text.Json.JsonSerializer.Serialize(detailEvidence), Lifetime);
        await CaptureFinalDetailTabsAsync();
        await CaptureDetailReviewAsync();
        Navigate("library");
        await ShotAsync("04-kutuphane");
        DisplayPlacement.ResizeOnScreen2(this, 860, 620);
        await ShotAsync("04-kutuphane-dar");
        DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
        Navigate("downloads");
        await ShotAsync("05-bos");
        // The right margin of 146 keeps the label away from the right edge. The same TextBlock is
        // re-added to Root for the later staged sections.
        var label = new TextBlock { Text = "KONTROLLÜ GÖRSEL SENARYO · GERÇEK İŞLEM DEĞİLDİR", FontSize = 11, Foreground = new SolidColorBrush(Colors.Orange), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 146, 0) };
        Root.Children.Add(label);
        try
        {
            _scenarioLabel = "Kontrollü sunum senaryosu; gerçek paket indirme veya kurulum işlemi değil";
            // Checked inside the try so the finally still removes the label. Staged operations are
            // never mixed with real ones because the run stops if any exist.
            if (Model.Operations.Count is not 0) throw new InvalidOperationException("Gerçek işlem kayıtları varken görsel senaryo başlatılamaz.");
            // First throws when the catalog is empty.
            var card = Model.AllGames.First();
            foreach (var phase in new[] { "Idle", "Downloading", "Verifying", "Installing", "Completed", "Cancelled", "Failed" })
            {
                Model.Operations.Clear();
                var operation = new LauncherOperation("Görsel senaryo · " + card.Title, card.Entry.CoverImageUrl, card.Entry.CoverImageSha256, card.Entry.CoverImageRevision);
                Model.Operations.Add(operation);
                Navigate("downloads");
                // Downloading, Cancelled and Failed show 57% and 598 MiB (627,048,448 bytes).
                // Other non-idle phases show 100% and 1049 MiB, which equals the
                // 1,099,956,224-byte total. Speed is 12 MiB/s.
                var downloading = phase is "Downloading" or "Cancelled" or "Failed";
                if (phase is not "Idle") operation.Report(new EVVETEC.Shared.Interfaces.InstallationProgress
                {
                    State = EVVETEC.Shared.Models.InstallState.Downloading,
                    Message = "Kontrollü aktarım olayı; ağ aktarımı yapılmadı.",
                    DownloadProgress = downloading ? 57 : 100,
                    DownloadedBytes = (downloading ? 598L : 1049L) * 1024 * 1024,
                    TotalBytes = 1099956224,
                    SpeedBytesPerSecond = 12582912
                });
                // Completed and Failed end through Finish with true or false, and Cancelled
                // through Cancel. Downloading keeps only the progress report. Idle, Verifying and
                // Installing get a second report whose state Enum.Parse takes from the phase name,
                // so each of those names must be an InstallState member.
                if (phase is "Completed")
                    operation.Finish("Görsel tamamlanma senaryosu; gerçek kurulum sonucu değildir.", true);
                else if (phase is "Cancelled")
                    operation.Cancel("Görsel iptal senaryosu; oyun dosyası değiştirilmedi.");
                else if (phase is "Failed")
                    operation.Finish("Görsel hata senaryosu; yeterli alan bulunamadı.", false);
                else if (phase is not "Downloading")
                    operation.Report(new EVVETEC.Shared.Interfaces.InstallationProgress
                    {
                        State = Enum.Parse<EVVETEC.Shared.Models.InstallState>(phase),
                        Message = "Kontrollü sunum olayı; oyun dosyaları değiştirilmedi."
                    });
                // Adds up to three background rows from the second to fourth games: index 0 stays
                // Queued, index 1 is Verifying then finished successfully, and index 2 is
                // Verifying then cancelled. A smaller catalog yields fewer rows.
                foreach (var (item, index) in Model.AllGames.Skip(1).Take(3).Select((item, index) => (item, index)))
                {
                    var queued = new LauncherOperation("Görsel senaryo · " + item.Title, item.Entry.CoverImageUrl, item.Entry.CoverImageSha256, item.Entry.CoverImageRevision);
                    queued.Report(new EVVETEC.Shared.Interfaces.InstallationProgress
                    {
                        State = index is 0 ? EVVETEC.Shared.Models.InstallState.Queued : EVVETEC.Shared.Models.InstallState.Verifying,
                        Message = "Kontrollü kuyruk satırı; gerçek oyun işlemi değil."
                    });
                    if (index is 1) queued.Finish("Kontrollü tamamlanma görünümü.", true);
                    else if (index is 2) queued.Cancel("Kontrollü iptal görünümü.");
                    Model.Operations.Add(queued);
                }
                // The notice is closed before every shot so it cannot cover the list.
                Notice.IsOpen = false;
                await ShotAsync("05-senaryo-" + phase);
                // Only the Downloading phase also gets a 980x740 shot, after which the baseline
                // size is restored.
                if (phase is "Downloading")
                {
                    DisplayPlacement.ResizeOnScreen2(this, 980, 740);
                    await ShotAsync("05-senaryo-dar");
                    DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
                }
            }
            // Staged operations are cleared on success. The label and _scenarioLabel are reset in
            // finally even on failure.
            Model.Operations.Clear();
            SetPageFooter(null);
        }
        finally { Root.Children.Remove(label); _scenarioLabel = null; }
        Navigate("community");
        await CaptureExistingForumContractAsync();
        await ShotAsync("06-topluluk");
        Navigate("settings");
        await ShotAsync("07-ayarlar");
        DisplayPlacement.ResizeOnScreen2(this, 860, 620);
        await ShotAsync("07-ayarlar-dar");
        DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
        Navigate("updates");
        await ShotAsync("08-gercek-kaynak");
        Root.Children.Add(label);
        _scenarioLabel = "Kontrollü güncelleme sunumu; üretim manifesti veya güvenlik doğrulaması değil";
        // The sample manifest is passed to UpdatePresentation for display only.
        var sample = new EVVETEC.Shared.Models.LauncherDistributionManifest
        {
            LauncherVersion = "0.4.0.1",
            ReleaseNotes = "Kontrollü görsel senaryo. Bu metadata güven doğrulamasına veya uygulayıcıya verilmez."
        };
        try
        {
            foreach (var stage in new[]
            {
                DistributionStage.Checking, DistributionStage.UpToDate, DistributionStage.NotConfigured,
                DistributionStage.Available, DistributionStage.Downloading, DistributionStage.Ready,
                DistributionStage.Failed, DistributionStage.Applying, DistributionStage.RollbackAvailable,
                DistributionStage.RolledBack
            })
            {
                // Only Downloading carries a percentage. NotConfigured and UpToDate get no manifest, so
                // their views render without version details.
                var presentation = new UpdatePresentation(
                    stage, "Kontrollü güncelleme görünümü; gerçek dağıtım işlemi yapılmadı.",
                    stage is DistributionStage.Downloading ? 57 : null,
                    stage is DistributionStage.NotConfigured or DistributionStage.UpToDate ? null : sample,
                    false,
                    stage is DistributionStage.Checking or DistributionStage.Downloading or DistributionStage.Ready or DistributionStage.Applying,
                    stage is DistributionStage.Failed,
                    DateTimeOffset.Now,
                    stage is DistributionStage.RolledBack ? "Kontrollü kurtarma: önceki sürüm korundu." : null);
                // Each stage gets a fresh UpdatesView assigned directly to PageHost, bypassing
                // Navigate. The Navigate("updates") in finally restores a normally built page.
                using var view = new UpdatesView(this, Model, presentation);
                PageHost.Content = view;
                await ShotAsync("08-senaryo-" + stage);
            }
        }
        finally { Root.Children.Remove(label); _scenarioLabel = null; Navigate("updates"); }

        // The shared label is handed over so these helpers can show the same staged-scenario
        // marker.
        await CaptureCommonControlsAsync(label);
        await CaptureDialogFamiliesAsync(label);

        Navigate("catalog");
        Root.Children.Add(label);
        _scenarioLabel = "Altı boş durumun kontrollü native görünümü; gerçek sunucu sonucu değil";
        // The resource lookup throws if "GpPageBrush" is not defined. Placed in row 1 of Root, the
        // host covers the page area.
        var stateHost = new Grid { Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["GpPageBrush"] };
        Grid.SetRow(stateHost, 1);
        Root.Children.Add(stateHost);
        try
        {
            // Every CinematicStateKind value gets two shots: a 1040-wide state at 1536x1024 and a
            // 760-wide state at 860x620, named "11-" and "11-dar-" plus the kind.
            foreach (var kind in Enum.GetValues<Presentation.Components.CinematicStateKind>())
            {
                stateHost.Children.Clear();
                var state = new Presentation.Components.CinematicState { Kind = kind, Width = 1040, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                stateHost.Children.Add(state);
                await ShotAsync("11-" + kind);
                DisplayPlacement.ResizeOnScreen2(this, 860, 620);
                state.Width = 760;
                await ShotAsync("11-dar-" + kind);
                DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
            }
        }
        finally { Root.Children.Remove(stateHost); Root.Children.Remove(label); _scenarioLabel = null; }
    }

    /// <summary>
    /// Reads the command line on every access.
    /// </summary>
    private static bool NativeQa => Environment.GetCommandLineArgs().Contains("--desktop-premium-test");
    /// <summary>
    /// Turns false once the window starts closing.
    /// </summary>
    internal bool NativeDiagnosticsEnabled => NativeQa && !_closing;
    /// <summary>
    /// Synchronous. It rewrites the file on every call, so only the latest
    /// owner's thumbs remain.
    /// </summary>
    internal void PublishScrollBoundsForQa(FrameworkElement owner)
    {
        // Does nothing outside native QA or while closing.
        if (!NativeQa || _closing) return;
        var rows = new List<object>();
        // Depth-first walk from owner, including owner itself, that collects every Thumb named
        // "VerticalThumb".
        void Walk(DependencyObject node)
        {
            if (node is Microsoft.UI.Xaml.Controls.Primitives.Thumb thumb && thumb.Name == "VerticalThumb")
            {
                // The DIP offset from the window root is scaled and added to the screen origin
                // that QaClientToScreen writes into point. For example, an origin of (100, 200), a
                // thumb at (300, 50) and a scale of 1.25 give (475, 262.5).
                var transform = thumb.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
                var point = new QaPoint();
                QaClientToScreen(WindowNative.GetWindowHandle(this), ref point);
                var scale = thumb.XamlRoot.RasterizationScale;
                rows.Add(new
                {
                    x = point.X + transform.X * scale,
                    y = point.Y + transform.Y * scale,
                    width = thumb.ActualWidth * scale,
                    height = thumb.ActualHeight * scale,
                    visible = thumb.Visibility == Visibility.Visible,
                    dpi = 96d * scale
                });
            }
            for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node); index++)
                Walk(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, index));
        }
        Walk(owner);
        // With no matching thumbs the file still gets an empty array.
        File.WriteAllText(Path.Combine(QaOutput.Root, "native-kaydirma-olcu.json"), System.Text.Json.JsonSerializer.Serialize(rows));
    }
    /// <summary>
    /// Has two modes. Manual polling is selected by EVVETEC_TEST_MANUAL_VIDEO=1 and returns without
    /// writing the result file. The automatic probe always writes video-gercek-durumlar.json, even
    /// on failure.
    /// </summary>
    internal async Task ProbeVideoForQaAsync(VideoPlayerView player)
    {
        if (!NativeQa) return;
        var result = new Dictionary<string, object?>();
        try
        {
            // A false result is turned into an exception, so it follows the same failure path as a
            // timeout.
            if (!await player.Ready.WaitAsync(TimeSpan.FromSeconds(30), Lifetime))
                throw new InvalidOperationException("Resmî oynatıcı hazır olmadı.");
            // Sürekli gözlem istenirse opened buffer okumaları ayrı ayrı yazılır.
            if (Environment.GetEnvironmentVariable("EVVETEC_TEST_MANUAL_VIDEO") == "1")
            {
                // Polls up to 120 times at 500 ms, about a minute. It stops early when this player
                // is no longer the detail view's player or the window is closing.
                for (var index = 0; index < 120 && DetailView?.Player == player && !_closing; index++)
                {
                    var status = await player.GetStatusAsync();
                    if (status is not null)
                    {
                        // The state file holds only the latest status, while the .jsonl file keeps
                        // every sample.
                        File.WriteAllText(Path.Combine(QaOutput.Root, "manual-video-state.json"), status);
                        File.AppendAllText(Path.Combine(QaOutput.Root, "manual-video-samples.jsonl"), status + Environment.NewLine);
                    }
                    await Task.Delay(500, Lifetime);
                }
                return;
            }
            // The three keys record the status after settling, the status returned by
            // ExerciseControlsAsync, and the status after audio is restored. Each may be null when
            // the player returns no status.
            await Task.Delay(3500, Lifetime);
            result["ilk"] = Parse(await player.GetStatusAsync());
            result["35_sessiz"] = Parse(await player.ExerciseControlsAsync());
            await player.RestoreAudioAsync();
            await Task.Delay(700, Lifetime);
            result["70_sesli"] = Parse(await player.GetStatusAsync());
            result["durum"] = "GERÇEK OYNATICI DURUMLARI ALINDI; assertion native testte";
        }
        catch (Exception error)
        {
            // Only the exception type name is stored, not its message.
            result["durum"] = "TAMAMLANAMADI"; result["hata_turu"] = error.GetType().Name;
        }
        var path = Path.Combine(QaOutput.Root, "video-gercek-durumlar.json");
        var json = System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Written without the Lifetime token, so the report is saved even after a cancellation was
        // caught.
        await File.WriteAllTextAsync(path, json);
    }
    /// <summary>
    /// current shows whether the player was still the detail view's player when the snapshot was
    /// taken; the file is named "video-" plus stage plus ".json".
    /// </summary>
    private async Task SnapshotVideoForQaAsync(VideoPlayerView player, string stage)
    {
        if (!NativeQa) return;
        await Task.Delay(700, Lifetime);
        var value = new { current = DetailView?.Player == player, status = Parse(await player.GetStatusAsync()) };
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "video-" + stage + ".json"), System.Text.Json.JsonSerializer.Serialize(value));
    }
    /// <summary>
    /// Null input gives null. Text that is not valid JSON makes Deserialize throw.
    /// </summary>
    private static System.Text.Json.JsonElement? Parse(string? value) => value is null ? null : System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(value);
    private async Task CaptureAuthoritativeNotesAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || !Model.SignedIn)
            throw new InvalidOperationException("Gerçek oturumlu açık not kapsamı gerekir.");
        var checks = new List<object>();
        var report = new Dictionary<string, object?> { ["yalniz_gercek_veri"] = true, ["sunucuya_yazma"] = false, ["oyun_islemi"] = false };
        try
        {
            // First throws if any of these catalog ids is missing, which fails the run.
            foreach (var id in new[] { "age-of-mythology-extended-edition", "heros-adventure-road-to-passion", "sapiens" })
            {
                await OpenGameAsync(Model.AllGames.First(c => c.Id == id));
                var detail = DetailView!;
                detail.SwitchTab("notes");
                await detail.RefreshNotesForCapture();
                // Each note adds one check after selection and one per window size, so three per
                // note. One more follows the final refresh, so a game with two notes yields seven
                // checks.
                for (var i = 0; i < detail.NotesCountForCapture; i++)
                {
                    detail.SelectNotesForCapture(i);
                    checks.Add(detail.CheckNotesForCapture());
                    foreach (var size in new[] { (w: 1536, h: 1024), (w: 860, h: 620) })
                    {
                        DisplayPlacement.ResizeOnScreen2(this, size.w, size.h);
                        detail.ScrollTabForCapture("notes");
                        await Task.Delay(200, Lifetime);
                        checks.Add(detail.CheckNotesForCapture());
                        await ShotAsync($"03-notlar-{id}-{i}-{size.w}");
                    }
                }
                await detail.RefreshNotesForCapture();
                checks.Add(detail.CheckNotesForCapture());
            }
            report["denetimler"] = checks;
            report["durum"] = "GEÇTİ";
        }
        catch (Exception error)
        {
            // Records the message and rethrows. On failure the report has no "denetimler" entry.
            report["durum"] = "BAŞARISIZ";
            report["hata"] = error.Message;
            throw;
        }
        finally
        {
            // The finally writes the report in both outcomes, without a cancellation token.
            var path = Path.Combine(QaOutput.Root, "authoritative-notes-native.json");
            var json = System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(path, json);
        }
    }
    private void OperationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Unsubscribes any observed operation no longer in the collection. This also covers a
        // Clear, whose event carries no removed items.
        foreach (var removed in _observedOperations.Where(o => !Model.Operations.Contains(o)).ToArray())
        {
            removed.PropertyChanged -= OperationChanged;
            _observedOperations.Remove(removed);
        }
        if (e.NewItems is null) return;
        // Add returns false for an operation already observed, which prevents a second
        // PropertyChanged subscription.
        foreach (LauncherOperation added in e.NewItems)
            if (_observedOperations.Add(added)) added.PropertyChanged += OperationChanged;
    }
    /// <summary>
    /// Ignored while closing. Otherwise it stores the operation in _installationToReturn and
    /// focuses it only if navigation produced a DownloadsView.
    /// </summary>
    private void InstallationFocusRequested(LauncherOperation operation)
    {
        if (_closing) return;
        _installationToReturn = operation;
        Navigate("downloads");
        if (PageHost.Content is DownloadsView downloads) downloads.FocusOperation(operation);
    }
}
