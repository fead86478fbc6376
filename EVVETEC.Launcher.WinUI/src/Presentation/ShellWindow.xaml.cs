/*
 * Drives window screenshot captures for QA runs. Each flow resizes the window on the second
 * display, sets a theme and calls ShotAsync. ShotAsync waits for covers to settle, runs a Python
 * script against this window's handle to write a PNG under QaOutput.Root, then records the
 * capture. CaptureLoginAsync covers the signed-out state plus optional component scenes chosen by
 * command-line switches; CaptureAuthenticatedAsync signs in when needed and captures one target
 * page. Both flows write a JSON result file in finally, set _forceExit and call Close, so the
 * window closes even after a failed step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Text;
using EVVETEC.Application;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Launcher.WinUI.Presentation.Components;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using EVVETEC.Installation;
using EVVETEC.Shared;

namespace EVVETEC.Launcher.WinUI.Presentation;

public sealed partial class ShellWindow : Window
{
    /// <summary>
    /// When non-null, ShotAsync hides the account header for each shot and restores its earlier
    /// visibility afterwards.
    /// </summary>
    private string? _scenarioLabel;
    private LauncherOperation _installationToReturn;
    private EscapeKeyScope _escape;
    private int _detailRequest;
    private bool _openingDetail;
    private bool _videoFullScreen;
    private Windows.Graphics.RectInt32 _restoreBounds;
    private bool _restoreMaximized;
    private TrayController _tray;
    /// <summary>
    /// Both capture flows set this to true just before they call Close.
    /// </summary>
    private bool _forceExit;
    private bool _closePrompt;
    private readonly DispatcherQueueTimer _heartbeat;
    private readonly DispatcherQueueTimer _clockTimer;
    private readonly DispatcherQueueTimer _marqueeTimer;
    private bool _marqueeHoverPaused;
    private long _lastMarqueeTickTimestamp;
    private readonly WindowSizePolicy _sizePolicy;
    private bool _closing;
    private bool _automaticCheckCompleted;
    private Task? _workspaceInitialization;
    private bool _automaticUpdateRunning;
    private string? _automaticAttempt;
    private bool _explicitUpdateRetry;
    private bool _publicUpdatesRequested;
    private UpdatesView? _publicUpdates;
    private ExperiencePhase _lastPhase;
    private bool _modelErrorShown;
    private bool _modelErrorQueued;
    private string? _avatar;
    #region Debug capture not a product branch
    private string? _captureCommit;
    private string? _captureExeHash, _captureAssemblyHash;
    /// <summary>
    /// Win32 ClientToScreen converts a point from the window's client coordinates to screen
    /// coordinates, in place through the ref argument.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool QaClientToScreen(nint hwnd, ref QaPoint point);
    /// <summary>
    /// Only the exact strings "Light" and "Default" select those themes; any other value, such as
    /// "Dark" or "System", yields Dark. ApplyAppearance then applies the change.
    /// </summary>
    private void ApplyCaptureTheme(string theme)
    {
        Root.RequestedTheme = theme == "Light" ? ElementTheme.Light :
            theme == "Default" ? ElementTheme.Default : ElementTheme.Dark;
        ApplyAppearance();
    }
    /// <summary>
    /// Captures the real window into QaOutput.Root/&lt;name&gt;.png; a failed capture throws to the
    /// calling flow.
    /// </summary>
    private async Task ShotAsync(string name)
    {
        var accountVisibility = AccountHeader.Visibility;
        if (_scenarioLabel is not null) AccountHeader.Visibility = Visibility.Collapsed;
        DisplayPlacement.VerifyScreen2(this);
        // A fixed 500 ms pause lets layout and theme changes render; Lifetime cancels it if the
        // window is shutting down.
        await Task.Delay(500, Lifetime);
        // Waits up to two seconds for visible covers that are still decoding, so the capture does
        // not show empty cover frames.
        for (var attempt = 0; attempt < 20 && CountPendingCovers(Root) > 0; attempt++)
            await Task.Delay(100, Lifetime);
        // The interpreter is found by name on PATH; no shell is used and no console window is
        // opened.
        var startInfo = new System.Diagnostics.ProcessStartInfo("python")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        startInfo.ArgumentList.Add(Path.Combine(DevelopmentPaths.ModuleRoot, "tools", "capture_screen2.py"));
        // The script receives the native window handle as a decimal Int64 string, followed by the
        // output PNG path.
        startInfo.ArgumentList.Add(WinRT.Interop.WindowNative.GetWindowHandle(this).ToInt64().ToString());
        startInfo.ArgumentList.Add(Path.Combine(QaOutput.Root, name + ".png"));
        using var process = System.Diagnostics.Process.Start(startInfo)!;
        // Reading stderr starts before the wait, so a child that fills the pipe cannot stall while
        // this method waits for it to exit.
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(Lifetime);
        // On a non-zero exit the script's stderr is saved to capture-hata.txt, and the exception
        // reaches the caller's catch, which records the flow as failed.
        if (process.ExitCode != 0)
        {
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "capture-hata.txt"), await error);
            throw new InvalidOperationException("Ekran2 gerçek pencere yakalaması başarısız.");
        }
        await RecordCaptureAsync(name);
        AccountHeader.Visibility = accountVisibility;
    }
    /// <summary>
    /// Captures the signed-out screen in several sizes and themes, then runs the optional component
    /// scenes.
    /// </summary>
    private async Task CaptureLoginAsync()
    {
        var result = new Dictionary<string, object> { ["ekran"] = 2, ["yeni_sunum"] = true };
        try
        {
            // Precondition: the run must start signed out with an empty game list, otherwise the
            // whole flow is marked failed.
            if (Model.SignedIn || Model.Games.Count != 0)
                throw new InvalidOperationException("Oturumsuz başlangıç yanlış.");
            DisplayPlacement.ResizeOnScreen2(this, 1672, 941);
            ApplyCaptureTheme("Dark");
            await ShotAsync("01-giris-koyu");
            // Sequence: dark at 1672x941, then compact 980x740 in dark, then light at that same
            // compact size, since nothing resizes before the third shot.
            DisplayPlacement.ResizeOnScreen2(this, 980, 740);
            await ShotAsync("01-giris-kompakt");
            ApplyCaptureTheme("Light");
            await ShotAsync("01-giris-acik");
            // With --empty-smoke, one shot is taken per CinematicStateKind value, in
            // Enum.GetValues order, on an opaque overlay in Root's row 1.
            if (Environment.GetCommandLineArgs().Contains("--empty-smoke"))
            {
                ApplyCaptureTheme("Dark");
                DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
                var state = new CinematicState
                {
                    Width = 980,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var overlay = new Grid
                {
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 12, 30))
                };
                overlay.Children.Add(state);
                Grid.SetRow(overlay, 1);
                Root.Children.Add(overlay);
                foreach (CinematicStateKind kind in Enum.GetValues<CinematicStateKind>())
                {
                    // Setting Kind on the same control reuses one overlay for every state instead
                    // of rebuilding it.
                    state.Kind = kind;
                    await ShotAsync("11-bilesen-" + kind);
                }
                Root.Children.Remove(overlay);
                result["bos_durumlar"] = "6 native bileşenin yalnız görünüm denetimi; gerçek sunucu durumu değiştirilmedi";
                result["ozgun_maskot"] = "Yeni maskot üretilmedi; altı bağımsız maskotsuz nesne sahnesi, özgün maskot eşdeğerliği değildir";
            }
            // With --fields-smoke, a text box, a combo box and a toggle are each shown alone in a
            // 420-wide black border and captured one at a time.
            if (Environment.GetCommandLineArgs().Contains("--fields-smoke"))
            {
                var text = new TextBox { PlaceholderText = "Bileşen ölçüm denetimi" };
                var combo = new ComboBox();
                combo.Items.Add("Bir");
                combo.Items.Add("İki");
                combo.SelectedIndex = 0;
                var toggle = new ToggleSwitch { Header = "Bileşen denetimi", IsOn = true };
                foreach (var pair in new[] { ("text", (FrameworkElement)text), ("combo", combo), ("toggle", toggle) })
                {
                    // The control's name is written before its shot, so after a failure
                    // son-bilesen.txt names the last control attempted.
                    await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "son-bilesen.txt"), pair.Item1);
                    var host = new Border { Child = pair.Item2, Background = new SolidColorBrush(Microsoft.UI.Colors.Black), Padding = new Thickness(25), Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetRow(host, 1);
                    Root.Children.Add(host);
                    // The 400 ms pause gives the newly added host time to lay out before
                    // ShotAsync's own 500 ms wait.
                    await Task.Delay(400, Lifetime);
                    await ShotAsync("09-tek-" + pair.Item1);
                    Root.Children.Remove(host);
                }
            }
            if (Environment.GetCommandLineArgs().Contains("--presentation-smoke"))
            {
                ApplyCaptureTheme("Dark");
                DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
                var label = new TextBlock { Text = "KONTROLLÜ NATIVE BİLEŞEN DENETİMİ · GERÇEK İŞLEM DEĞİLDİR", FontSize = 11, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Orange), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 150, 0) };
                // The label is passed to both helpers, and they run in this order.
                await CaptureCommonControlsAsync(label);
                await CaptureDialogFamiliesAsync(label);
                result["ortak_kontrol_ve_diyaloglar"] = "Kontrollü native görünüm; gerçek OAuth veya işlem sonucu değildir";
            }
            // The passed status is reached only when every selected step finished without
            // throwing.
            result["durum"] = "GEÇTİ";
        }
        catch (Exception ex)
        {
            result["durum"] = "BAŞARISIZ";
            result["hata"] = ex.Message;
        }
        finally
        {
            // The result is written on success and on failure, then the window is closed with
            // _forceExit already set.
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "ui-smoke.json"),
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            _forceExit = true;
            Close();
        }
    }
    /// <summary>
    /// Reuses an existing session when there is one; otherwise it signs in, requires an allowed
    /// account in the Ready phase, and captures the page named by EVVETEC_CAPTURE_PAGE, which
    /// defaults to "02".
    /// </summary>
    private async Task CaptureAuthenticatedAsync()
    {
        var result = new Dictionary<string, object> { ["ekran"] = 2, ["yeni_sunum"] = true, ["surum"] = LauncherServices.Version, ["uydurma_veri"] = false };
        // The user's theme is saved here because ApplyCaptureTheme changes the live appearance;
        // finally puts it back.
        var originalTheme = Model.Services.Settings.Value.Theme;
        try
        {
            var reused = Model.SignedIn;
            result["mevcut_oturum_yeniden_kullanildi"] = reused;
            // With target "all" and no session, the signed-out screen is captured before login.
            if (Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE") == "all" && !Model.SignedIn)
            {
                DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
                await ShotAsync("01-giris");
            }
            if (!Model.SignedIn)
                await Model.LoginAsync(Lifetime);
            // Login alone is not enough: the account must also be allowed and the model must have
            // reached Ready.
            if (!Model.SignedIn || !Model.Allowed || Model.Phase != ExperiencePhase.Ready)
                throw new InvalidOperationException("Gerçek OAuth/hesap izni tamamlanmadı.");
            result["oauth_hesap_katalog"] = "GEÇTİ";
            result["oyun_sayisi"] = Model.TotalCount;
            DisplayPlacement.ResizeOnScreen2(this, 1536, 1024);
            ApplyCaptureTheme("Dark");
            // Example: with the variable unset, target is "02"; with "03-team", the scenario
            // branch below also runs.
            var target = Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE") ?? "02";
            if (target is "all" or "03-tabs" or "03-review" or "03-team")
                {
                // For these targets the result drops the uydurma_veri=false claim and instead
                // flags controlled presentation scenarios and no real game operation.
                result.Remove("uydurma_veri");
                result["kontrollu_sunum_senaryolari"] = true;
                result["gercek_oyun_islemi"] = false;
            }
            await CaptureTargetAsync(target);
            result["hedef_gorsel"] = target;
                // The status states that only the target image was captured, not a full acceptance
                // run.
                result["durum"] = "HEDEF GÖRSEL ALINDI; tam kabul testi çalıştırılmadı";
            }
        catch (Exception ex)
        {
            result["durum"] = "TAMAMLANAMADI";
            // The exception message passes through RedactText before it is saved to the result
            // file.
            result["hata"] = LauncherDiagnostics.RedactText(ex.Message, true);
        }
        finally
        {
            // The theme is restored before the result is written and before the window closes,
            // including after a failure.
            ApplyCaptureTheme(originalTheme);
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "kabul-sonucu.json"),
                JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            _forceExit = true;
            Close();
        }
    }
    #endregion
}
