using System.ComponentModel;
using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EVVETEC.Application;
using EVVETEC.Launcher.WinUI.Presentation.Components;
using EVVETEC.Launcher.WinUI.Presentation.Views;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace EVVETEC.Launcher.WinUI.Presentation;

public sealed partial class ShellWindow
{
    private OperationFooter? _pageFooter;

    internal LauncherViewModel Model { get; private set; } = null!;
    internal CancellationToken Lifetime => _lifetime.Token;
    internal GameDetailView? DetailView => _pages.GetValueOrDefault("detail") as GameDetailView;
    internal ImageSource? CurrentAvatarImage => Avatar.ProfilePicture;
    internal bool XamlWindowLoaded => Root.IsLoaded;
    /// <summary>
    /// Ready once the window is loaded, the model exists and the first update check has finished.
    /// </summary>
    internal bool StartupReady => XamlWindowLoaded && Model is not null && !_initialUpdateCheckPending;
    /// <summary>
    /// A mandatory update leaves nothing to return to, so the workspace stays closed behind it.
    /// </summary>
    private bool UpdateBlocksWorkspace => Model is not null && (Model.MandatoryUpdate || Model.Distribution.Mandatory);
    private bool IsMarqueePaused => _marqueeHoverPaused;

    /// <summary>
    /// Shows the detail page at once and loads the game into it. A newer request or leaving the
    /// page bumps _detailRequest, so a late result of this one changes nothing.
    /// </summary>
    internal async Task OpenGameAsync(GameCard card)
    {
        if (!Model.CanAct) return;
        Navigate("detail");
        if (DetailView is not { } detail || CurrentPage != "detail") return;
        var request = ++_detailRequest;
        _openingDetail = true;
        detail.Prepare(card);
        try { await Model.OpenDetailAsync(card.Id, Lifetime); }
        finally { if (request == _detailRequest) _openingDetail = false; }
        if (request != _detailRequest || CurrentPage != "detail") return;
        if (Model.Detail?.GameId != card.Id)
        {
            detail.ShowFailure();
            return;
        }
        detail.Update();
        // The saved or detected game folder is validated once the detail is shown.
        await Model.ResolveDetailFolderAsync(Lifetime);
    }

    internal void LaunchSelectedGame() => DetailView?.LaunchSelected();

    /// <summary>
    /// The install entry of the detail and library pages. An unsupported game build is installed
    /// only after the user accepts the warning; a full quota offers to swap the active patch.
    /// </summary>
    internal async Task StartSelectedInstallationAsync()
    {
        var installAnyway = false;
        if (Model.RequiresCompatibilityWarning)
        {
            if (!await Dialogs.ConfirmAsync(Root, "Uyumluluk uyarısı", Model.CompatibilityWarningText, "Yine de kur")) return;
            installAnyway = true;
        }
        var earlier = Model.Operations.FirstOrDefault();
        await Model.InstallAsync(Lifetime, installAnyway);
        if (Model.PendingQuotaSwap is { } swap)
        {
            if (!await Dialogs.ShowQuotaSwapDialogAsync(Root, swap.ActiveGameTitle, swap.TargetGameTitle, swap.MaxActive))
            {
                Model.ClearPendingQuotaSwap();
                return;
            }
            await Model.SwapQuotaAndInstallAsync(swap, Lifetime);
        }
        // "Kurulumdan sonra başlat" starts the game once the install succeeded.
        if (Model.Services.Settings.Value.LaunchAfterInstall && Model.Operations.FirstOrDefault() is { Successful: true } done && done != earlier) LaunchSelectedGame();
    }

    internal void Logout() => Logout_Click(this, new RoutedEventArgs());

    /// <summary>
    /// An explicit check also lifts the block that a rolled-back version put on automatic updates.
    /// A failed check keeps package operations closed but never stops the window from opening.
    /// </summary>
    internal async Task RefreshUpdatesAsync(bool explicitRequest)
    {
        try
        {
            if (explicitRequest)
            {
                _explicitUpdateRetry = true;
                Model.Distribution.AllowExplicitRetry();
                await Model.CheckUpdatesAsync(Lifetime);
            }
            else
                await Model.RefreshVersionMetadataAsync(Lifetime);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Model.Services.Logger.Warning("Güncelleme denetlenemedi: " + error.GetType().Name);
        }
        finally { _initialUpdateCheckPending = false; }
        if (_closing) return;
        State();
        Run(TryAutomaticUpdateAsync());
    }

    internal Task ResumeAutomaticUpdateAsync() => _automaticCheckCompleted ? Task.CompletedTask : TryAutomaticUpdateAsync();

    /// <summary>
    /// Downloads, verifies and applies an available release, once per version and only while no
    /// other operation runs. A version that was rolled back waits for an explicit check.
    /// </summary>
    private async Task TryAutomaticUpdateAsync()
    {
        var distribution = Model.Distribution;
        if (_closing || _automaticUpdateRunning || Model.IsBusy || distribution.Busy ||
            distribution.Stage is not (EVVETEC.Application.Updates.DistributionStage.Available or EVVETEC.Application.Updates.DistributionStage.Ready) ||
            distribution.Manifest is not { } manifest || _automaticAttempt == manifest.LauncherVersion ||
            distribution.AutomaticUpdateBlocked && !_explicitUpdateRetry)
            return;
        _automaticUpdateRunning = true;
        _automaticAttempt = manifest.LauncherVersion;
        _explicitUpdateRetry = false;
        try
        {
            if (!distribution.CanApply) await distribution.PrepareAsync(Lifetime);
            if (distribution.CanApply && !Model.IsBusy && !_closing) await ApplyDistributionAsync();
        }
        finally
        {
            _automaticUpdateRunning = false;
            _automaticCheckCompleted = true;
        }
    }

    /// <summary>
    /// Activates the prepared release and starts the launcher again with its arguments, which opens
    /// the activated version; this window then closes without the close prompt.
    /// </summary>
    internal async Task ApplyDistributionAsync()
    {
        if (await Model.Distribution.PromoteAsync(Lifetime) is null) return;
        try { DistributionUpdateRuntime.Start(Environment.ProcessPath!, [.. Environment.GetCommandLineArgs().Skip(1)]); }
        catch (Exception error)
        {
            Model.Distribution.ApplyFailed($"Güncellenen launcher başlatılamadı: {LauncherUserMessages.FromException(error)}");
            return;
        }
        _forceExit = true;
        Close();
    }

    public void ShowUpdateRecoveryIssue()
    {
        Notice.Severity = InfoBarSeverity.Warning;
        Notice.Title = "Güncelleme doğrulanamadı";
        Notice.Message = "Önceki güncelleme doğrulanamadı; güvenli sürüm açıldı.";
        Notice.IsOpen = true;
    }

    public void CloseForHealthProbe()
    {
        _forceExit = true;
        Close();
    }

    /// <summary>
    /// Returns true when the close is turned into hiding in the tray. "Sor" asks each time; declining
    /// the close keeps the launcher running in the tray, unless the window is already closing.
    /// </summary>
    private async Task<bool> KeepWindowOpenAsync()
    {
        if (_forceExit || Model is null) return false;
        var behavior = Model.Services.Settings.Value.CloseBehavior;
        if (behavior == "Sor")
            behavior = await Dialogs.ConfirmAsync(Root, "Launcher kapatılsın mı?",
                "EVVETEC Launcher sistem tepsisinde çalışmaya devam edebilir.", "Çık") || _closing ? "Çık" : "Tepsi";
        if (behavior != "Tepsi") return false;
        MinimizeToTray();
        return _tray is not null;
    }

    /// <summary>
    /// Hides the window behind a tray icon; if the icon cannot be shown the window stays as it is.
    /// </summary>
    internal void MinimizeToTray()
    {
        try
        {
            _tray ??= new TrayController(WindowNative.GetWindowHandle(this), RestoreFromTray, () => { _forceExit = true; Close(); });
            _tray.Show();
            AppWindow.Hide();
        }
        catch (Exception error)
        {
            _tray?.Dispose();
            _tray = null;
            Model?.Services.Logger.Warning("Sistem tepsisi kullanılamadı: " + error.GetType().Name);
        }
    }

    private void RestoreFromTray()
    {
        AppWindow.Show();
        _tray?.Hide();
        ForegroundWindowActivator.BringToFront(WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Accent colour and background image from the settings; the theme is applied by ApplyTheme.
    /// </summary>
    internal void ApplyAppearance()
    {
        if (Model is null) return;
        var settings = Model.Services.Settings.Value;
        var accent = settings.AccentColor;
        if (accent is { Length: 7 } && accent[0] == '#' &&
            uint.TryParse(accent[1..], System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            ((SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["GpAccentBrush"]).Color =
                Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        BackgroundImage.Source = settings.BackgroundImage is { } image && File.Exists(image)
            ? new BitmapImage(new Uri(image)) : null;
    }

    internal void ApplyDownloadPreferences() => Model.Services.ApplyDownloadPreferences();

    /// <summary>
    /// The footer follows a running operation on every page but the downloads page, which lists it
    /// itself; null removes it.
    /// </summary>
    internal void SetPageFooter(LauncherOperation? operation)
    {
        _pageFooter?.Dispose();
        _pageFooter = null;
        PageFooterHost.Content = null;
        if (operation is null) return;
        _pageFooter = new OperationFooter();
        _pageFooter.Bind(this, operation);
        PageFooterHost.Content = _pageFooter;
    }

    private void OperationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_closing || sender is not LauncherOperation operation) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closing) return;
            var shown = _pageFooter?.DataContext;
            if (operation.Active && CurrentPage != "downloads" && !ReferenceEquals(shown, operation))
                SetPageFooter(operation);
            else if (!operation.Active && ReferenceEquals(shown, operation))
                SetPageFooter(null);
        });
    }

    private void NotificationsChanged(LauncherServices services, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(UpdateNotificationEmptyState);

    private void SessionTerminated(LauncherServices services, string message)
    {
        services.Logger.Info("Oturum sunucu tarafından sonlandırıldı.");
        DispatcherQueue.TryEnqueue(StopMedia);
    }

    /// <summary>
    /// Windows is ending the session: the shutdown reason, pending reports and the log are written
    /// before the process is stopped.
    /// </summary>
    private void SessionEndConfirmed(LauncherServices services)
    {
        services.Reporting.BeginShutdown("WINDOWS_SESSION_END");
        services.Reporting.PersistPendingAsync().Wait(TimeSpan.FromSeconds(1));
        services.Logger.FlushAsync().Wait(TimeSpan.FromSeconds(1));
    }

    private async void WindowClosed(LauncherServices services, WindowsSessionObserver windowsSession)
    {
        windowsSession.Dispose();
        await TeardownAsync();
    }

    private void DiagnosticPointerPressed(LauncherServices services, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(Root).Position;
        File.AppendAllText(Path.Combine(QaOutput.Root, "native-pointer-events.jsonl"), JsonSerializer.Serialize(new
        {
            x = point.X, y = point.Y, kaynak = e.OriginalSource?.GetType().Name, sayfa = CurrentPage
        }) + Environment.NewLine);
    }

    internal void StopMedia()
    {
        if (_videoFullScreen) SetVideoFullScreen(false);
        DetailView?.StopVideo();
    }

    /// <summary>
    /// Moves the detail page's player into a full-screen host and back; Escape leaves full screen
    /// and the window returns to its earlier bounds with the same player.
    /// </summary>
    internal void SetVideoFullScreen(bool full)
    {
        if (full == _videoFullScreen) return;
        var detail = DetailView;
        if (full)
        {
            if (detail?.Player is not { } player) return;
            _restoreMaximized = AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Maximized };
            _restoreBounds = new RectInt32(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
            detail.DetachPlayer();
            player.SetFullScreenChrome(true);
            VideoFullScreenHost.Children.Add(player);
            VideoFullScreenHost.Visibility = Visibility.Visible;
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            _escape = new EscapeKeyScope(() => DispatcherQueue.TryEnqueue(() => SetVideoFullScreen(false)));
            _videoFullScreen = true;
            return;
        }
        _videoFullScreen = false;
        _escape?.Dispose();
        _escape = null!;
        VideoFullScreenHost.Children.Clear();
        VideoFullScreenHost.Visibility = Visibility.Collapsed;
        AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        if (_restoreMaximized && AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
        else AppWindow.MoveAndResize(_restoreBounds);
        if (detail?.Player is { } current)
        {
            detail.AttachPlayer();
            Run(current.ExitFullScreenDocumentAsync());
        }
    }

    /// <summary>
    /// DragRegion covers the whole title row; the controls in it are passed through so they take
    /// clicks while the rest of the row moves the window.
    /// </summary>
    private void UpdateTitleBarRegions()
    {
        if (Root.XamlRoot is not { } root) return;
        var scale = root.RasterizationScale;
        var rects = new FrameworkElement[] { NavigationItems, TopAnnouncementStrip, AccountActions, TopThemeToggleButton }
            .Where(element => element.Visibility == Visibility.Visible && AccountHeader.Visibility == Visibility.Visible || element == TopThemeToggleButton)
            .Where(element => element.ActualWidth > 0)
            .Select(element =>
            {
                var origin = element.TransformToVisual(null).TransformPoint(default);
                return new RectInt32((int)(origin.X * scale), (int)(origin.Y * scale),
                    (int)Math.Ceiling(element.ActualWidth * scale), (int)Math.Ceiling(element.ActualHeight * scale));
            }).ToArray();
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id).SetRegionRects(NonClientRegionKind.Passthrough, rects);
    }

    private void DragRegion_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateTitleBarRegions();

    /// <summary>
    /// Waits up to ten seconds for the cover to show the given cached file.
    /// </summary>
    private async Task WaitImageAsync(GameCover cover, string path)
    {
        for (var attempt = 0; attempt < 100 && cover.DecodedPath != path; attempt++)
            await Task.Delay(100, Lifetime);
        Ok(cover.DecodedPath == path, "Kapak görseli yüklenmedi: " + Path.GetFileName(path));
    }

    private async Task CaptureSixTabsAsync()
    {
        await OpenGameAsync(Model.Games.First(c => c.Entry.DownloadAvailable));
        var report = DetailView!.CheckSixTabsForCapture();
        await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "six-tabs-native.json"),
            JsonSerializer.Serialize(report), Lifetime);
    }
}
