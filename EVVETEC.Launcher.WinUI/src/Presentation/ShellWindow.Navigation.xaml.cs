/*
 * Drives the shell window's navigation and lifecycle. The constructor sets up the title bar,
 * initial size, theme reactions and three dispatcher timers. ModelChanged sends each view-model
 * property change into State, which turns the model's phase and update flags into the visibility
 * of the landing, gate, update-gate and workspace areas, starts or stops the timers, and tears
 * down cached pages when the phase leaves Ready. Navigate builds pages lazily through CreatePage
 * and caches them in _pages. Async work goes through Run, which tracks it in _pending and reports
 * failures. Notification and announcement clicks try to open a game card first and fall back to
 * OpenUrl, which only opens URLs that pass the allowed-URL check.
 */
namespace EVVETEC.Launcher.WinUI.Presentation;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using EVVETEC.Application;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using EVVETEC.Shared.Models;
using EVVETEC.Installation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

public sealed partial class ShellWindow:Window
{
    /// <summary>
    /// Key of the page shown in PageHost. "detail" highlights the catalog navigation button, and
    /// the key resets to "catalog" whenever the phase leaves Ready.
    /// </summary>
    internal string CurrentPage { get; private set; } = "catalog";
    private readonly HashSet<LauncherOperation> _observedOperations = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Tasks started through Run that have not finished yet; Observe removes each one in its
    /// finally block.
    /// </summary>
    private readonly HashSet<Task> _pending = new();
    /// <summary>
    /// Page cache keyed by navigation key, so each page is built once per Ready session; State
    /// disposes and clears it when the phase leaves Ready.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    /// <summary>
    /// Starts true. While it stays true and no forced update gate applies, State hides everything
    /// but the gate and shows the preparing text.
    /// </summary>
    private bool _initialUpdateCheckPending = true;
    public ShellWindow()
    {
        InitializeComponent();
        Title = "EVVETEC · Launcher " + LauncherServices.Version;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);
        // The failure panel's primary action retries the catalog load; the secondary opens the
        // site URL, which still has to pass OpenUrl's allowed-URL check.
        GateFailure.PrimaryRequested += Refresh;
        GateFailure.SecondaryRequested += () => OpenUrl(Shared.Branding.EvvetecBranding.SiteUrl);
        _sizePolicy = new(WindowNative.GetWindowHandle(this));
        AppWindow.Resize(new SizeInt32(1536, 1024));
        DisplayPlacement.ApplyRequestedDisplay(this);
        // A theme change redraws the caption and the toggle; appearance is reapplied only once a
        // model exists.
        Root.ActualThemeChanged += (_, _) =>
        {
            Caption();
            UpdateThemeToggleVisual();
            if (Model is not null) ApplyAppearance();
        };
        Caption();
        UpdateThemeToggleVisual();
        AppWindow.Closing += Closing;
        Closed += (_, _) => _sizePolicy.Dispose();
        // Runs every five minutes, but only while the window is open, signed in and Ready. Each
        // background job checks its own setting on every tick, so a settings change takes effect
        // without restarting the timer. State starts and stops this timer.
        _heartbeat = DispatcherQueue.CreateTimer();
        _heartbeat.Interval = TimeSpan.FromMinutes(5);
        _heartbeat.Tick += (_, _) =>
        {
            if (!_closing && Model is { SignedIn: true, Phase: ExperiencePhase.Ready })
            {
                if (Model.Services.Settings.Value.BackgroundCatalogRefresh)
                    Run(Model.HeartbeatAsync(Lifetime));
                if (Model.Services.Settings.Value.BackgroundUpdateCheck)
                    Run(RefreshUpdatesAsync(false));
            }
        };

        // Runs once a second. When TickMaintenanceCountdown reports true, a catalog refresh starts
        // unless the model is already busy, so a refresh that is already running is not doubled.
        _clockTimer = DispatcherQueue.CreateTimer();
        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick += (_, _) =>
        {
            if (_closing || Model is not { SignedIn: true, Phase: ExperiencePhase.Ready }) return;
            Model.RefreshTimedContent();
            if (Model.TickMaintenanceCountdown() && !Model.IsBusy)
                Run(Model.RefreshCatalogAsync(Lifetime));
            UpdateNotificationEmptyState();
        };
        // Ticks every 25 ms, about 40 marquee steps per second; State stops it whenever the
        // workspace is not active.
        _marqueeTimer = DispatcherQueue.CreateTimer();
        _marqueeTimer.Interval = TimeSpan.FromMilliseconds(25);
        _marqueeTimer.Tick += (_, _) => AdvanceMarqueeTick();
    }

    /// <summary>
    /// Every property change reruns State in full. The s == Model checks ignore events raised by
    /// other sources. When IsBusy falls to false, an automatic update attempt starts, and an avatar
    /// change reloads the picture only in Ready.
    /// </summary>
    private void ModelChanged(object? s, PropertyChangedEventArgs e)
    {
        if (_closing) return;
        State();
        if (s == Model && e.PropertyName == nameof(LauncherViewModel.AvatarUrl) && Model.Phase == ExperiencePhase.Ready)
            Run(UpdateAvatarAsync());
        if (s == Model && e.PropertyName == nameof(LauncherViewModel.IsBusy) && !Model.IsBusy)
            Run(TryAutomaticUpdateAsync());
    }

    /// <summary>
    /// Recomputes all shell visibility from the current model, so calling it repeatedly is
    /// harmless. Later steps override earlier ones: the pending-check gate overrides the
    /// phase-based choice, and the forced update gate overrides both.
    /// </summary>
    private void State()
    {
        if (Model is null) return;
        var p = Model.Phase;
        var work = p == ExperiencePhase.Ready;
        TitleRow.Height = new GridLength(work ? 44 : 56);
        Landing.Visibility = ExperiencePresentation.ShowsLogin(p) ? Visibility.Visible : Visibility.Collapsed;
        Gate.Visibility = ExperiencePresentation.ShowsGate(p) ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceArea.Visibility = AccountHeader.Visibility = work ? Visibility.Visible : Visibility.Collapsed;
        Footer.Visibility = work ? Visibility.Collapsed : Visibility.Visible;
        // The update gate is forced by a mandatory distribution, a mandatory update or an explicit
        // public request for updates.
        var forceUpdateGate = Model.Distribution.Mandatory || Model.MandatoryUpdate || _publicUpdatesRequested;
        if (_initialUpdateCheckPending && !forceUpdateGate)
        {
            Landing.Visibility = WorkspaceArea.Visibility = AccountHeader.Visibility = Footer.Visibility = Visibility.Collapsed;
            Gate.Visibility = Visibility.Visible;
        }
        _sizePolicy.UpdateGateShown = forceUpdateGate;
        UpdateGate.Visibility = forceUpdateGate ? Visibility.Visible : Visibility.Collapsed;
        // The forced gate collapses Gate too, so it wins even while the initial check is pending.
        // _publicUpdates is created once and reused.
        if (forceUpdateGate)
        {
            _publicUpdates ??= new Views.UpdatesView(this, Model, null);
            PublicUpdateContent.Content = _publicUpdates;
            Landing.Visibility = Gate.Visibility = WorkspaceArea.Visibility = AccountHeader.Visibility =
                Footer.Visibility = Visibility.Collapsed;
            // The back button is hidden when updates block the workspace, so the user cannot
            // return past a blocking update.
            UpdateGateBack.Visibility = UpdateBlocksWorkspace
                ? Visibility.Collapsed : Visibility.Visible;
        }
        BusyLine.Visibility = Model.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        BusyLine.IsIndeterminate = Model.IsBusy;
        // In terminal phases nothing is loading, so the progress bar gives way to the action
        // buttons.
        var terminal = p is ExperiencePhase.AccessDenied or ExperiencePhase.CatalogError;
        // The title is chosen in order of precedence. For example, a pending initial check
        // combined with CatalogError still shows the preparing title.
        GateTitle.Text = _initialUpdateCheckPending ? "Launcher hazırlanıyor"
            : p == ExperiencePhase.CatalogError ? "Katalog yüklenemedi"
            : p == ExperiencePhase.AccessDenied ? "Hesap erişimini denetle"
            : "Kütüphanen hazırlanıyor";
        GateStatus.Text = _initialUpdateCheckPending ? "Güncel sürüm güvenli biçimde denetleniyor…" : Model.Status;
        GateProgress.Visibility = terminal ? Visibility.Collapsed : Visibility.Visible;
        GateActions.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
        // The bar animates only when the gate is actually visible and not terminal, so a hidden
        // gate never keeps an indeterminate animation running.
        GateProgress.IsIndeterminate = Gate.Visibility == Visibility.Visible && !terminal;
        var failure = p == ExperiencePhase.CatalogError;
        GateMessage.Visibility = failure ? Visibility.Collapsed : Visibility.Visible;
        GateFailure.Visibility = failure ? Visibility.Visible : Visibility.Collapsed;
        if (failure)
        {
            // A Network failure gets its own heading; every other failure kind shares the generic
            // catalog heading.
            GateFailure.Heading = Model.LastFailure == LauncherFailureKind.Network
                ? "Sunucuya ulaşılamadı" : "Katalog Yüklenemedi";
            GateFailure.Description = Model.Status;
            GateFailure.SecondaryText = "EVVETEC Forumu";
        }
        Landing.Update();
        // Read after all the overrides above, so the notice's placement follows the final landing
        // visibility, not the phase alone.
        var login = Landing.Visibility == Visibility.Visible;
        Notice.VerticalAlignment = login ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        Notice.Margin = login ? new(20, 20, 20, 24) : new(20);
        // The timers run only when signed in and Ready; otherwise all three stop, including the
        // marquee.
        if (work && Model.SignedIn)
        {
            if (!_heartbeat!.IsRunning) _heartbeat.Start();
            if (!_clockTimer!.IsRunning) _clockTimer.Start();
            TopAnnouncementStrip.Visibility = Model.HasTopAnnouncement ? Visibility.Visible : Visibility.Collapsed;
            SyncMarqueeState();
            UpdateNotificationEmptyState();
        }
        else
        {
            _heartbeat!.Stop();
            _clockTimer!.Stop();
            _marqueeTimer!.Stop();
        }
        // Entering Ready is detected by comparing with _lastPhase. The workspace then opens on the
        // catalog and loads the avatar.
        if (work && _lastPhase != ExperiencePhase.Ready)
        {
            Navigate("catalog");
            Run(UpdateAvatarAsync());
        }
        // Leaving Ready stops media, empties the host and disposes every cached page that is
        // IDisposable. The next session then rebuilds fresh pages.
        if (!work && _lastPhase == ExperiencePhase.Ready)
        {
            StopMedia();
            PageHost.Content = null;
            SetPageFooter(null);
            foreach (var page in _pages.Values.OfType<IDisposable>()) page.Dispose();
            _pages.Clear();
            CurrentPage = "catalog";
        }
        // Updated only after both transition checks, so those checks compare against the previous
        // phase.
        _lastPhase = p;
        UpdateTitleBarRegions();
        // Clearing the flag once the error is gone lets the next error show a notice again.
        if (!Model.HasError) _modelErrorShown = false;
        // _modelErrorQueued keeps repeated State calls from queuing more than one notice while one
        // is still waiting on the dispatcher.
        if (work && Model.HasError && !Model.IsBusy && !_modelErrorShown && !_modelErrorQueued)
        {
            _modelErrorQueued = true;
            // If TryEnqueue fails, the queued flag is cleared again so that a later State call can
            // retry.
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                _modelErrorQueued = false;
                // Conditions are checked again inside the callback, because the model may have
                // changed before the dispatcher ran it.
                if (_closing || Model.Phase != ExperiencePhase.Ready ||
                    !Model.HasError || Model.IsBusy || _modelErrorShown)
                    return;
                _modelErrorShown = true;
                // The notice is skipped when the detail page for the same game already shows this
                // status as forum feedback for an InvalidData failure.
                var alreadyShownInDetail = CurrentPage == "detail"
                    && DetailView?.DisplayedGameId == Model.Detail?.GameId
                    && Model.ForumFeedbackVisible
                    && Model.ForumInfo == Model.Status
                    && Model.LastFailure == LauncherFailureKind.InvalidData;
                if (!alreadyShownInDetail)
                {
                    Notice.Severity = InfoBarSeverity.Error;
                    Notice.Title = "İşlem tamamlanamadı";
                    Notice.Message = Model.Status;
                    Notice.IsOpen = true;
                }
            }))
                _modelErrorQueued = false;
        }
    }

    internal void Login() => Run(Model.LoginAsync(Lifetime));
    internal void Refresh() => Run(Model.RefreshCatalogAsync(Lifetime));
    /// <summary>
    /// Starts tracking a task without awaiting it. Failures are handled in Observe, so callers
    /// never see the exception.
    /// </summary>
    internal void Run(Task task)
    {
        _pending.Add(task);
        _ = Observe(task);
    }
    /// <summary>
    /// Cancellation is swallowed silently. Any other exception is logged when a model exists and
    /// shown as a message unless the window is closing. The task leaves _pending in every case.
    /// </summary>
    private async Task Observe(Task task)
    {
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Model?.Services.Logger.Error("Yeni sunum işlemi tamamlanamadı", error);
            if (!_closing) await MessageAsync("İşlem tamamlanamadı", error.Message, InfoBarSeverity.Error);
        }
        finally { _pending.Remove(task); }
    }

    /// <summary>
    /// Does nothing unless the model is Ready and no update blocks the workspace. Leaving detail
    /// while it is still opening abandons that open: the request counter moves on and the model's
    /// work is cancelled. Media stops in either case.
    /// </summary>
    internal void Navigate(string key)
    {
        if (Model is not { Phase: ExperiencePhase.Ready } || UpdateBlocksWorkspace) return;
        NotificationFlyout?.Hide();
        if (CurrentPage == "detail" && key != "detail")
        {
            if (_openingDetail)
            {
                _detailRequest++;
                _openingDetail = false;
                Model.Cancel();
            }
            StopMedia();
        }
        if (!_pages.TryGetValue(key, out var page))
        {
            page = CreatePage(key);
            // An unknown key yields no page, so navigation is ignored and CurrentPage stays as it
            // was.
            if (page is null) return;
            _pages.Add(key, page);
        }
        CurrentPage = key;
        PageHost.Content = page;
        // Buttons are matched by their Tag text. For example, key "detail" checks the button
        // tagged "catalog" and unchecks all the others.
        foreach (var button in NavigationItems.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag?.ToString() == (key == "detail" ? "catalog" : key);
        Notice.IsOpen = false;
        OnPageShown(key, page);
    }

    /// <summary>
    /// Catalog and account are built here; every other key goes to CreateReferencePage, which
    /// returns null for unknown keys.
    /// </summary>
    private FrameworkElement? CreatePage(string key) => key switch
    {
        "catalog" => new Views.CatalogView(this, Model!),
        "account" => CreateAccount(),
        _ => CreateReferencePage(key)
    };

    /// <summary>
    /// Cached pages are reused, so each one refreshes its data every time it is shown, not only
    /// when it is first built.
    /// </summary>
    private void OnPageShown(string key, FrameworkElement page)
    {
        SetPageFooter(null);
        if (page is Views.LibraryView library) library.RefreshRows();
        if (page is Views.DownloadsView downloads) downloads.RefreshRows();
        if (page is Views.CommunityView community) community.RefreshTopics();
        if (page is Views.SettingsView settings) settings.UpdateAccountAvatar(CurrentAvatarImage);
    }

    private FrameworkElement? CreateReferencePage(string key) => key switch
    {
        "detail" => new Views.GameDetailView(this, Model!),
        "library" => new Views.LibraryView(this, Model!),
        "downloads" => new Views.DownloadsView(this, Model!),
        "community" => new Views.CommunityView(this, Model!),
        "settings" => new Views.SettingsView(this, Model!),
        "updates" => new Views.UpdatesView(this, Model!, null),
        _ => null
    };

    /// <summary>
    /// Built in code instead of a view class. The picture copies the header avatar's ProfilePicture
    /// as it is when the page is created.
    /// </summary>
    private FrameworkElement CreateAccount()
    {
        var p = new StackPanel
        {
            Margin = new(24),
            Spacing = 22,
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        p.Children.Add(new TextBlock { Text = "EVVETEC hesabın", FontSize = 30, FontWeight = FontWeights.Bold });
        p.Children.Add(new PersonPicture
        {
            DisplayName = Model!.Username,
            Width = 76,
            Height = 76,
            HorizontalAlignment = HorizontalAlignment.Left,
            ProfilePicture = Avatar.ProfilePicture
        });
        p.Children.Add(new TextBlock { Text = Model.Username, FontSize = 26 });
        p.Children.Add(new TextBlock
        {
            Text = "Hesap erişimi doğrulandı. İşlem izinleri EVVETEC sunucusundan alınır.",
            TextWrapping = TextWrapping.Wrap
        });
        var refresh = new Button { Content = "Erişimi yeniden denetle" };
        refresh.Click += Refresh_Click;
        p.Children.Add(refresh);
        var logout = new Button
        {
            Content = "Çıkış Yap",
            Style = (Style)Application.Current.Resources["GpDangerButton"],
        };
        AutomationProperties.SetAutomationId(logout, "LogoutButton");
        logout.Click += Logout_Click;
        p.Children.Add(logout);
        return new ScrollViewer { Content = p };
    }

    /// <summary>
    /// The allowed-URL check comes first. Under the isolated UI test runtime the launch is only
    /// recorded. In the topic-link diagnostic mode the URL goes to a file. Only otherwise does the
    /// shell open it.
    /// </summary>
    internal void OpenUrl(string url)
    {
        if (!Shared.Branding.EvvetecBranding.IsAllowedUrl(url)) return;
        if (IsolatedUiTestRuntime.Current is not null)
        {
            IsolatedUiTestRuntime.TryRecordExternalLaunch("open_url", url);
            return;
        }
        if (NativeDiagnosticsEnabled && Environment.GetEnvironmentVariable(
            "EVVETEC_TEST_TOPIC_LINK") == "1")
        {
            // An out-of-scope URL in this mode throws InvalidDataException, which is outside the
            // try below and so reaches the caller.
            var uri = new Uri(url);
            // In the topic-link diagnostic mode only https evvetec.com links under /konular/
            // without a query are accepted. They are written to a QA file instead of being opened.
            if (uri.Scheme != "https" || uri.Host != "evvetec.com" ||
                !uri.AbsolutePath.StartsWith("/konular/", StringComparison.Ordinal) ||
                uri.Query.Length != 0) throw new InvalidDataException(
                    "Forum bağlantısı test kapsamının dışında.");
            File.WriteAllText(Path.Combine(QaOutput.Root, "native-topic-link.json"),
                System.Text.Json.JsonSerializer.Serialize(new { url = uri.AbsoluteUri }));
            return;
        }
        // UseShellExecute hands the URL to the system's default handler. A failure becomes an
        // error message instead of an exception.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception error) { Run(MessageAsync("Bağlantı açılamadı", error.Message, InfoBarSeverity.Error)); }
    }
    internal void OpenTopic(GameCard card) => Run(OpenTopicAsync(card));
    /// <summary>
    /// The forum link opens only if the detail loaded without error and belongs to the requested
    /// card, so a different game's detail is never followed.
    /// </summary>
    private async Task OpenTopicAsync(GameCard card)
    {
        if (!Model!.CanAct) return;
        await Model.OpenDetailAsync(card.Id, Lifetime);
        if (!Model.HasError && Model.Detail?.GameId == card.Id)
            OpenUrl(Model.Detail.ForumUrl);
    }

    /// <summary>
    /// Repeat calls with an unchanged URL are ignored. The old pictures are cleared before the
    /// download, so a stale avatar never stays visible. After the await, the result is dropped if
    /// _avatar has moved on. For example, if A is requested and then B, A's late file fails the url
    /// != _avatar check.
    /// </summary>
    private async Task UpdateAvatarAsync()
    {
        var url = Model!.AvatarUrl;
        if (url == _avatar) return;
        _avatar = url;
        Avatar.ProfilePicture = null;
        if (_pages.TryGetValue("settings", out var page) && page is Views.SettingsView settings)
            settings.UpdateAccountAvatar(null);
        if (url is null) return;
        // The image fetch runs on the thread pool under the window's lifetime token.
        var file = await Task.Run(() => Model.Services.Images.GetAsync(url, null, null, Lifetime), Lifetime);
        if (_closing || url != _avatar || file is null) return;
        // Decoding at 96 px wide keeps the bitmap small, whatever the size of the source image.
        var image = new BitmapImage { UriSource = new(file), DecodePixelWidth = 96 };
        Avatar.ProfilePicture = image;
        if (_pages.TryGetValue("settings", out var currentPage) && currentPage is Views.SettingsView currentSettings)
            currentSettings.UpdateAccountAvatar(image);
    }

    /// <summary>
    /// The theme counts as dark when it is set explicitly to Dark, or when it is Default and the
    /// actual theme is dark. The method returns early before the toggle parts exist.
    /// </summary>
    internal void UpdateThemeToggleVisual()
    {
        if (TopThemeToggleLabel is null || TopThemeToggleIcon is null) return;
        var dark = Root.RequestedTheme == ElementTheme.Dark
            || (Root.RequestedTheme == ElementTheme.Default
            && Root.ActualTheme == ElementTheme.Dark);
        TopThemeToggleIcon.Glyph = dark ? "\uE708" : "\uE706";
        TopThemeToggleLabel.Text = dark ? "Gece" : "Gündüz";
        ToolTipService.SetToolTip(TopThemeToggleButton, dark ? "Gündüz temasına geç" : "Gece temasına geç");
    }

    private void UpdateNotificationEmptyState()
    {
        if (NotificationEmptyText is null || Model is null) return;
        NotificationEmptyText.Visibility = Model.Notifications.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opening the flyout marks all notifications as seen.
    /// </summary>
    private void NotificationFlyout_Opened(object sender, object e)
    {
        UpdateNotificationEmptyState();
        if (Model is not null) Run(Model.MarkNotificationsSeenAsync());
    }

    private void CloseNotificationFlyout_Click(object sender, RoutedEventArgs e) => NotificationFlyout?.Hide();

    private void DismissNotificationItem_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the announcement id to dismiss.
        if ((sender as FrameworkElement)?.Tag is string id && Model is not null)
            Run(Model.DismissAnnouncementAsync(id));
    }

    /// <summary>
    /// The flyout is hidden first. An active operation is then focused; failing that, the target
    /// game opens; failing that, the action URL opens.
    /// </summary>
    private void NotificationItemAction_Click(object sender, RoutedEventArgs e)
    {
        NotificationFlyout!.Hide();
        if ((sender as FrameworkElement)?.Tag is not LauncherNotificationItem item || Model is null) return;
        // A running operation is shown on the downloads page, since no detail opens while it runs.
        if (item.Operation is { Active: true } && Model.FocusActiveInstallation(item.TargetGameId!)) return;
        if (!string.IsNullOrWhiteSpace(item.TargetGameId))
        {
            // A target id that is missing from AllGames falls through to the action URL.
            var card = Model.AllGames.FirstOrDefault(g => g.Id == item.TargetGameId);
            if (card is not null)
            {
                Run(OpenGameAsync(card));
                return;
            }
        }
        if (!string.IsNullOrWhiteSpace(item.ActionUrl))
            OpenUrl(item.ActionUrl);
    }

    /// <summary>
    /// Resolves the same way as notification items, without the active-operation step: a known
    /// target game comes first, then the target URL.
    /// </summary>
    private void TopAnnouncementAction_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.TopAnnouncement is not { } ann) return;
        if (!string.IsNullOrWhiteSpace(ann.TargetGameId))
        {
            var card = Model.AllGames.FirstOrDefault(g => g.Id == ann.TargetGameId);
            if (card is not null)
            {
                Run(OpenGameAsync(card));
                return;
            }
        }
        if (!string.IsNullOrWhiteSpace(ann.TargetUrl))
            OpenUrl(ann.TargetUrl);
    }
}
