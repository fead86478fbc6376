/*
 * Plays a video in a WebView2 control that loads a local player page from a virtual host, and
 * talks to that page through web messages and injected scripts. InitializeAsync sets up a
 * private-mode browser, restricts its permissions, downloads, new windows and navigation, maps the
 * local asset folder, then navigates and starts a 25-second startup watchdog. Messages from the
 * page update PlaybackState through SetPlayback, and the Ready task completes with the first
 * outcome: a "ready" message, Fail or Shutdown. Shutdown can run while InitializeAsync is still
 * awaiting, so every step after an await rechecks _closed.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using EVVETEC.Application;
using EVVETEC.Launcher.WinUI.Presentation;

namespace EVVETEC.Launcher.WinUI;

/// <summary>
/// Launcher'da oyun tanıtım videosunu WebView2 içindeki yerel oynatıcı sayfası
/// üzerinden www.youtube-nocookie.com/embed adresiyle oynatır.
/// </summary>
public sealed partial class VideoPlayerView : UserControl
{
    /// <summary>
    /// Null until InitializeAsync creates the control, and null again after Shutdown. The script
    /// helpers treat null as nothing to do.
    /// </summary>
    private WebView2? _web;
    /// <summary>
    /// Only Shutdown cancels this, which aborts the Loaded wait and the watchdog delay.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Completes once: true on "ready", false on Fail or Shutdown. Later TrySetResult calls are
    /// ignored, so a failure after "ready" leaves the result true.
    /// </summary>
    private readonly TaskCompletionSource<bool> _readySource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _closed;
    /// <summary>
    /// Set only by the page's "ready" message. It gates every script call and stops the watchdog
    /// from failing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Captured by InitializeAsync and read later by the permission handler and the "ready"
    /// message.
    /// </summary>
    private bool _autoplay;

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new PlayerPeer(this);

    public event Action? CloseRequested;
    public event Action<bool>? FullScreenChanged;
    internal Task<bool> Ready => _readySource.Task;
    internal event Action<VideoPlaybackState, string>? PlaybackChanged;
    internal VideoPlaybackState PlaybackState { get; private set; } = VideoPlaybackState.Loading;
    internal string PlaybackMessage { get; private set; } = "Video yükleniyor…";

    /// <summary>
    /// Both properties are assigned before the event is raised, so handlers that read the
    /// properties see the new values.
    /// </summary>
    private void SetPlayback(VideoPlaybackState state, string message)
    {
        PlaybackState = state;
        PlaybackMessage = message;
        PlaybackChanged?.Invoke(state, message);
    }

    /// <summary>
    /// Presents the control to UI Automation as a pane with a fixed class name and display name.
    /// </summary>
    private sealed class PlayerPeer(VideoPlayerView owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => nameof(VideoPlayerView);
        protected override string GetNameCore() => "Video oynatıcı";
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Pane;
    }

    public VideoPlayerView(string title)
    {
        InitializeComponent();
        GameTitle.Text = title;
    }

    /// <summary>
    /// In embedded mode the header and size caps are removed. Border thickness stays 1 in both
    /// modes, unlike SetFullScreenChrome.
    /// </summary>
    internal void SetInlineMode(bool embedded)
    {
        VideoHeader.Visibility = embedded ? Visibility.Collapsed : Visibility.Visible;
        Card.MaxWidth = embedded ? double.PositiveInfinity : 1200;
        Card.MaxHeight = embedded ? double.PositiveInfinity : 790;
        Card.CornerRadius = new CornerRadius(embedded ? 9 : 20);
        Card.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Never throws to the caller. Any exception becomes a Fail call, unless the view was already
    /// closed.
    /// </summary>
    internal async Task InitializeAsync(string videoId, string cacheRoot, bool autoplay = true)
    {
        _autoplay = autoplay;
        try
        {
            // The user data folder sits under cacheRoot, which keeps this player's browser data
            // separate.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                null,
                Path.Combine(cacheRoot, "VideoWebView"),
                new CoreWebView2EnvironmentOptions { Language = "tr-TR" });
            if (_closed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            // Runs in private mode under its own named profile, so browsing data is not persisted.
            options.IsInPrivateModeEnabled = true;
            options.ProfileName = "EvvetecVideo";
            _web = new WebView2
            {
                DefaultBackgroundColor = Colors.Black,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            PlayerHost.Children.Add(_web);
            var web = _web;
            // The CoreWebView2 is created only after the control is loaded. Shutdown cancels this
            // wait, and the resulting OperationCanceledException reaches the outer catch, which
            // returns quietly because _closed is already set.
            if (!web.IsLoaded)
            {
                var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void Loaded(object sender, RoutedEventArgs e) => loaded.TrySetResult();
                web.Loaded += Loaded;
                try
                {
                    await loaded.Task.WaitAsync(_shutdown.Token);
                }
                finally
                {
                    // Runs on success and on cancellation, so the local handler never outlives the
                    // wait.
                    web.Loaded -= Loaded;
                }
            }
            if (_closed) return;
            await web.EnsureCoreWebView2Async(environment, options);
            if (_closed) return;
            var core = web.CoreWebView2;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Allows only autoplay, and only when autoplay is on and the requesting origin passes
            // IsTrustedPlayerOrigin. Every other request is denied and not saved. For example,
            // with autoplay off, an autoplay request is denied and logged as disabled.
            core.PermissionRequested += (_, e) =>
            {
                var allow = _autoplay
                    && e.PermissionKind == CoreWebView2PermissionKind.Autoplay
                    && YouTubeVideo.IsTrustedPlayerOrigin(e.Uri);
                e.SavesInProfile = false;
                e.State = allow
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                if (e.PermissionKind
                    == CoreWebView2PermissionKind.Autoplay)
                    App.Services?.Logger.Info(allow
                        ? "Video otomatik oynatma izni verildi."
                        : "Video otomatik oynatma izni kapalı.");
            };
            // Sets profile-wide autoplay for the three origins: Allow when autoplay is on, Default
            // otherwise. Runtimes that lack this throw NotImplementedException or COMException,
            // which is logged, and setup continues.
            try
            {
                foreach (var origin in new[]
                {
                    "https://evvetec.launcher.new",
                    "https://www.youtube-nocookie.com",
                    "https://www.youtube.com"
                })
                {
                    await core.Profile.SetPermissionStateAsync(
                        CoreWebView2PermissionKind.Autoplay,
                        origin,
                        _autoplay
                            ? CoreWebView2PermissionState.Allow
                            : CoreWebView2PermissionState.Default);
                }
            }
            catch (Exception exception)
                when (exception is NotImplementedException or COMException)
            {
                App.Services?.Logger.Warning(
                    "Video profili medya izni desteklenmedi; resmî oynatıcı " +
                    "politikası uygulanacak.");
            }
            if (_closed) return;
            // Downloads are cancelled, and marking new windows as handled keeps popups from
            // opening.
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            // Cancels any navigation that is not https to the virtual host, so the page cannot
            // navigate away from the player.
            core.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                    || uri.Scheme != "https" || uri.Host != "evvetec.launcher.new")
                    e.Cancel = true;
            };
            core.WebMessageReceived += Core_Message;
            core.ContainsFullScreenElementChanged += (_, _) =>
                FullScreenChanged?.Invoke(core.ContainsFullScreenElement);
            // Any browser process failure moves the view to Failed.
            core.ProcessFailed += (_, _) =>
                Fail("Video oynatıcısı durdu. Kapatıp yeniden açabilirsiniz.");
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess && !_closed)
                    Fail("Video sayfası yüklenemedi. Bağlantınızı kontrol edip yeniden deneyin.");
            };
            // Serves Assets/VideoPlayer under the application folder as the virtual host. DenyCors
            // blocks cross-origin access to those files.
            core.SetVirtualHostNameToFolderMapping(
                "evvetec.launcher.new",
                Path.Combine(AppContext.BaseDirectory, "Assets", "VideoPlayer"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Requests to the embed URLs get a Referer of the virtual host's root, so the embed
            // sees the local page as their referrer.
            core.AddWebResourceRequestedFilter(
                "https://www.youtube-nocookie.com/embed/*",
                CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
                e.Request.Headers.SetHeader(
                    "Referer",
                    "https://evvetec.launcher.new/");
            // The video id is escaped into the query string, and autoplay becomes "1" or "0".
            core.Navigate(
                "https://evvetec.launcher.new/player.html?v="
                + Uri.EscapeDataString(videoId)
                + "&autoplay=" + (_autoplay ? "1" : "0"));
            _ = WatchStartupAsync();
        }
        catch (Exception exception)
        {
            if (_closed) return;
            App.Services?.Logger.Warning("Video oynatıcısı başlatılamadı: " + exception.GetType().Name);
            Fail("Video oynatıcısı başlatılamadı. WebView2 çalışma ortamını ve bağlantınızı kontrol edin.");
        }
    }

    /// <summary>
    /// Ignores messages after close and messages whose source does not start with the virtual host
    /// (ordinal comparison). Unknown types are ignored, and malformed JSON is swallowed.
    /// </summary>
    private void Core_Message(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (_closed || !args.Source.StartsWith(
            "https://evvetec.launcher.new/",
            StringComparison.Ordinal)) return;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "ready":
                    _ready = true;
                    SetPlayback(
                        VideoPlaybackState.Ready,
                        _autoplay
                            ? "Video hazır; oynatma başlatılıyor."
                            : "Video hazır. Başlatmak için videodaki oynat düğmesine basın.");
                    _readySource.TrySetResult(true);
                    break;
                case "error":
                    var code = root.GetProperty("code").GetInt32();
                    // Codes 101 and 150 give the embedding-forbidden message and 100 the removed
                    // message. Any other code, such as 5, gives the generic message.
                    var embeddingForbidden = code is 101 or 150;
                    Fail(embeddingForbidden
                        ? "Bu videonun sahibi Launcher içinde oynatmaya izin vermiyor."
                        : code == 100
                            ? "Video kaldırılmış veya erişime kapatılmış."
                            : "Video şu anda oynatılamıyor. Bağlantınızı kontrol edip yeniden deneyin.");
                    break;
                // A blocked autoplay shows the info bar but is not a failure, so Ready is left as
                // it was.
                case "blocked":
                    ErrorInfo.Message = "Otomatik oynatma engellendi. Başlatmak için videodaki oynat simgesine dokunun.";
                    SetPlayback(VideoPlaybackState.Blocked, ErrorInfo.Message);
                    ErrorInfo.IsOpen = true;
                    break;
                // State 1 also closes the info bar, which clears an earlier "blocked" notice.
                // Values other than 0–3 leave the state unchanged.
                case "state":
                    var state = root.GetProperty("state").GetInt32();
                    if (state == 1)
                    {
                        ErrorInfo.IsOpen = false;
                        SetPlayback(VideoPlaybackState.Playing, "Video oynatılıyor.");
                    }
                    else if (state == 2)
                        SetPlayback(VideoPlaybackState.Paused, "Video duraklatıldı. Oynatıcının kontrolleriyle devam edebilirsin.");
                    else if (state == 3)
                        SetPlayback(VideoPlaybackState.Buffering, "Video arabelleğe alınıyor…");
                    else if (state == 0)
                        SetPlayback(VideoPlaybackState.Ended, "Video sona erdi. Oynatıcıdan yeniden izleyebilirsin.");
                    break;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Shows the error, sets Failed and completes Ready with false if it is still pending. Does
    /// nothing after Shutdown.
    /// </summary>
    private void Fail(string message)
    {
        if (_closed) return;
        ErrorInfo.Message = message;
        ErrorInfo.IsOpen = true;
        SetPlayback(VideoPlaybackState.Failed, message);
        _readySource.TrySetResult(false);
    }

    /// <summary>
    /// Fails the view if no "ready" message arrives within 25 seconds of navigation. Cancellation
    /// by Shutdown is swallowed.
    /// </summary>
    private async Task WatchStartupAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(25), _shutdown.Token);
            if (!_ready && !_closed)
                Fail("Video yüklenemedi. Bağlantınızı kontrol edip yeniden deneyin.");
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Does nothing before "ready" or after close. The script result is discarded, and
    /// InvalidOperationException or COMException from a closing browser is swallowed.
    /// </summary>
    private async Task ScriptAsync(string script)
    {
        if (!_ready || _closed) return;
        var core = _web?.CoreWebView2;
        if (core is null) return;
        try { await core.ExecuteScriptAsync(script); }
        catch (Exception exception) when (exception is InvalidOperationException or COMException) { }
    }

    /// <summary>
    /// Leaving full screen restores the standalone layout (corner radius 20, 1200×790 caps), even
    /// if SetInlineMode had made the view embedded.
    /// </summary>
    internal void SetFullScreenChrome(bool fullScreen)
    {
        VideoHeader.Visibility = fullScreen ? Visibility.Collapsed : Visibility.Visible;
        Card.CornerRadius = new CornerRadius(fullScreen ? 0 : 20);
        Card.BorderThickness = new Thickness(fullScreen ? 0 : 1);
        Card.MaxWidth = fullScreen ? double.PositiveInfinity : 1200;
        Card.MaxHeight = fullScreen ? double.PositiveInfinity : 790;
    }

    private void Close_Click(object sender, RoutedEventArgs args) => CloseRequested?.Invoke();

    /// <summary>
    /// Returns the script result as a raw JSON string, or null before "ready" or after close.
    /// </summary>
    internal async Task<string?> GetStatusAsync()
    {
        if (!_ready || _closed) return null;
        var core = _web?.CoreWebView2;
        if (core is null) return null;
        return await core.ExecuteScriptAsync("window.evvetec.status()");
    }

    /// <summary>
    /// Oynatıcı API'sini WebView2 içinde çalıştırır: ses düzeyini ayarlayıp sesi
    /// kapatır ve oynatma başlayana kadar oynatıcı durumunu okur.
    /// </summary>
    internal async Task<string?> ExerciseControlsAsync()
    {
        await ScriptAsync("window.evvetec.volume(35);window.evvetec.mute(true);");
        string? status = null;
        // Polls up to 30 times at 500 ms (about 15 seconds) and stops early once the status
        // reports state 1. The last status, possibly null, is returned.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            await Task.Delay(500);
            status = await GetStatusAsync();
            if (status is not null)
            {
                using var document = JsonDocument.Parse(status);
                if (document.RootElement.TryGetProperty("state", out var state)
                    && state.GetInt32() == 1)
                    break;
            }
        }
        return status;
    }

    /// <summary>
    /// Leaves document full screen only if an element is currently full screen.
    /// </summary>
    internal Task ExitFullScreenDocumentAsync()
        => ScriptAsync("if(document.fullscreenElement)document.exitFullscreen();");

    internal Task PauseAsync() => ScriptAsync("window.evvetec.pause();");
    /// <summary>
    /// Undoes the volume of 35 and the mute set by ExerciseControlsAsync, setting volume 70 and
    /// unmuting.
    /// </summary>
    internal Task RestoreAudioAsync()
        => ScriptAsync("window.evvetec.volume(70);window.evvetec.mute(false);");

    /// <summary>
    /// Can be called more than once. _closed is set first so that pending initialization steps and
    /// event handlers return early, then Ready completes with false, waits are cancelled, and the
    /// control is closed and removed.
    /// </summary>
    internal void Shutdown()
    {
        if (_closed) return;
        _closed = true;
        _readySource.TrySetResult(false);
        _shutdown.Cancel();
        _web?.Close();
        _web = null;
        PlayerHost.Children.Clear();
    }
}
