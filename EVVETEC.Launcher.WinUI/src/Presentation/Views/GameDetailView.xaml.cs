/*
 * Shows one game's detail page: title, cover and banner, overview, release-notes, team and video
 * tabs, and the install, verify, repair, remove and launch actions. Prepare resets the view for a
 * card, and the model's PropertyChanged then drives Update on the UI thread while the shell shows
 * the detail page. The async paths (banner, video, notes, backup lookup) compare the saved game
 * id, a generation counter or a key against current state before writing, so results for a
 * previously shown game are dropped. The *ForCapture members inspect the live visual tree and
 * throw InvalidOperationException when layout or content differs from what they expect.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EVVETEC.Application;
using EVVETEC.Installation.Validation;
using EVVETEC.Launcher.WinUI.Presentation.Components;
using EVVETEC.Shared.Branding;
using EVVETEC.Shared.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class GameDetailView :
    UserControl,
    System.IDisposable
{
    private readonly ShellWindow _shell;
    private readonly LauncherViewModel _model;
    /// <summary>
    /// Non-repeating 10-second timer created from this view's DispatcherQueue, so its Tick runs on
    /// the UI thread. It is started only by ShowPatchNotice for Success notices and is stopped by
    /// every close path and on Unloaded.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _patchNoticeTimer;
    /// <summary>
    /// Snapshot of ForumNoticeKey taken when the user closes the forum notice. Update keeps the
    /// notice hidden while the current key still equals it, so the notice returns once the game,
    /// the checking flag or the forum info text changes. Prepare and ForumCheck_Click reset it to
    /// null.
    /// </summary>
    private string? _dismissedForumKey;
    /// <summary>
    /// Card passed to the last Prepare call. It is used to retry OpenGameAsync from the failure
    /// panel and as the source of the short header description.
    /// </summary>
    private GameCard? _prepared;
    /// <summary>
    /// GameDefinition instance that Update last fully rendered. Update compares it by reference to
    /// skip rebuilding cards, so setting it to null forces the next matching Update to rebuild
    /// everything, even for the same object.
    /// </summary>
    private GameDefinition? _rendered;
    private string? _gameId;
    /// <summary>
    /// Incremented by StopVideo and by each StartVideoAsync. A player's callbacks and the check
    /// after its InitializeAsync compare their captured value with this counter, so output from a
    /// superseded player is ignored.
    /// </summary>
    private int _mediaGeneration;
    private VideoPlaybackState _mediaState;
    /// <summary>
    /// True only while Update sets VariantSelectorCombo.SelectedItem itself. Variant_Changed then
    /// returns early instead of starting a variant switch the user did not ask for.
    /// </summary>
    private bool _suppressVariantSelection;
    private string _mediaMessage = "Bu oyun için oynanabilir video paylaşılmadı.";
    /// <summary>
    /// The four value TextBlocks are created by BuildInstallationCards and set to null by Prepare.
    /// RefreshInstallationCards returns at once while they are null, so it never writes into cards
    /// that Prepare has already cleared.
    /// </summary>
    private TextBlock? _detectedValue;
    private TextBlock? _folderValue;
    private TextBlock? _validationValue;
    private TextBlock? _backupValue;
    /// <summary>
    /// Joins game id, folder, installed text and patch-current flag with newlines. A backup lookup
    /// starts only when this key changes, and a finished lookup writes its text only if the key it
    /// was started with is still current.
    /// </summary>
    private string? _backupKey;
    /// <summary>
    /// The most recent backup lookup task. WaitForInstallationInfoForCapture returns it so a caller
    /// can wait until the backup line has settled.
    /// </summary>
    private Task _backupReady = Task.CompletedTask;
    /// <summary>
    /// Definition that the release notes are built from. After RefreshNotesAsync this may be a
    /// newer instance than _model.Detail, and RenderReleaseNotes reads from this field rather than
    /// from the model.
    /// </summary>
    private GameDefinition? _notesGame;
    /// <summary>
    /// Bumped by Prepare and by each RefreshNotesAsync call. A refresh that finishes after either
    /// of these has happened again leaves the notes UI untouched.
    /// </summary>
    private int _notesGeneration;
    private int _notesRefreshCount;
    private string? _notesMarkdown;
    private ContributorModule? _contributors;
    /// <summary>
    /// Column count and visible tab set from the last ArrangeDetailTabs pass. When both are
    /// unchanged, the grid definitions are not rebuilt on each size change.
    /// </summary>
    private int _tabColumns;
    private FrameworkElement[] _tabLayout = [];

    internal VideoPlayerView? Player { get; private set; }

    internal string? DisplayedGameId => _gameId;

    /// <summary>
    /// Newline-joined identity of the forum notice state. For example, game "g1" with checking
    /// false and info "x" gives "g1\nFalse\nx". Any change to one of the three parts re-enables a
    /// dismissed notice.
    /// </summary>
    private string ForumNoticeKey => _gameId + "\n" + _model.ForumChecking + "\n" + _model.ForumInfo;

    internal GameDetailView(ShellWindow shell, LauncherViewModel model)
    {
        InitializeComponent();
        _shell = shell; _model = model; DataContext = model;
        // Candidates and variants are bound once to the model's collections, so later changes to
        // those collections reach the controls without rebinding.
        Candidates.ItemsSource = model.Candidates;
        VariantSelectorCombo.ItemsSource = model.Variants;
        _patchNoticeTimer = DispatcherQueue.CreateTimer();
        _patchNoticeTimer.Interval = System.TimeSpan.FromSeconds(10);
        _patchNoticeTimer.IsRepeating = false;
        _patchNoticeTimer.Tick += (_, _) =>
        {
            // Only a notice that is still Success is auto-closed. If a later ShowPatchNotice
            // replaced it with a warning or error, that notice stays open.
            if (PatchOperationNotice.Severity == InfoBarSeverity.Success) ClosePatchNotice();
        };
        // The user can close the InfoBar directly. Stopping the timer here keeps a pending Tick
        // from acting on a notice that is already gone, and collapsing the bar removes its space
        // from the layout.
        PatchOperationNotice.Closed += (_, _) =>
        {
            _patchNoticeTimer.Stop();
            PatchOperationNotice.Visibility = Visibility.Collapsed;
        };
        Unloaded += (_, _) => _patchNoticeTimer.Stop();
        // The model subscription lasts for the life of this view. Dispose is the only place that
        // removes it.
        model.PropertyChanged += ModelChanged;
        // When the last failure was a missing game, the primary button returns to the catalog.
        // Otherwise it retries opening the prepared card, and it does nothing if no card was
        // prepared.
        DetailFailure.PrimaryRequested += () =>
        {
            if (_model.LastFailure == LauncherFailureKind.GameNotFound) _shell.Navigate("catalog");
            else if (_prepared is not null) _shell.Run(_shell.OpenGameAsync(_prepared));
        };
        DetailFailure.SecondaryRequested += () => _shell.OpenUrl(EvvetecBranding.SiteUrl);
        NoPatch.PrimaryRequested += () => _shell.OpenUrl(_model.Detail?.ForumUrl);
    }

    /// <summary>
    /// Resets the page for a new card before its full definition arrives. Bumping _notesGeneration
    /// drops any in-flight notes refresh for the previous game. The forum, feedback and video
    /// affordances stay disabled or hidden until Update sees the new game's data.
    /// </summary>
    internal void Prepare(GameCard card)
    {
        _notesGeneration++;
        ClosePatchNotice();
        _dismissedForumKey = null;
        ForumNotice.IsOpen = false;
        ForumNotice.Visibility = Visibility.Collapsed;
        ForumButton.IsEnabled = FeedbackButton.IsEnabled = false;
        TeamTabButton.Visibility = Visibility.Collapsed;
        SetVideoTabAvailability(false);
        // The model is told about the card before _prepared changes, so the failure retry handler
        // always has a card that matches the model's pending request.
        _model.PrepareDetail(card); _prepared = card;
        DetailFailure.Visibility = Visibility.Collapsed; DetailScroll.Visibility = Visibility.Visible; StopVideo();
        // Clearing _rendered ensures the first Update whose detail matches _gameId performs a full
        // render, even when the model returns the same definition object as before.
        _gameId = card.Id; _rendered = null; DetailLoading.IsActive = true;
        OverviewContent.Children.Clear(); InstallFacts.Children.Clear();
        // The fact TextBlocks belonged to the cards that were just cleared. Dropping them makes
        // RefreshInstallationCards a no-op until BuildInstallationCards creates new ones.
        _detectedValue = _folderValue = _validationValue = _backupValue = null;
        Cover.Url = card.Entry.CoverImageUrl;
        Cover.Hash = card.Entry.CoverImageSha256;
        Cover.Revision = card.Entry.CoverImageRevision;
        GameTitle.Text = card.Title;
        // Bundled placeholder panorama. LoadBannerAsync replaces it once the game's own art is
        // known.
        Banner.Source = new BitmapImage(new System.Uri("ms-appx:///Assets/Branding/panorama-dark.png"));
    }

    /// <summary>
    /// PropertyChanged can be raised from a background thread, so the handler marshals to the UI
    /// thread. The page check is repeated inside the queued callback because the shell may have
    /// left the detail page before it runs.
    /// </summary>
    private void ModelChanged(
        object? s,
        PropertyChangedEventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_shell.CurrentPage == "detail") Update();
            });
            return;
        }
        if (_shell.CurrentPage == "detail") Update();
    }

    /// <summary>
    /// Runs in two phases. The first part sets button state and the forum notice on every call.
    /// Everything after the early returns runs only when the model's detail belongs to this view's
    /// game, and the full content rebuild runs only when that definition is a new instance.
    /// </summary>
    internal void Update()
    {
        // "selected" means the model currently holds detail for the game this view was prepared
        // for, compared case-insensitively. While loading, Detail is null or still the previous
        // game, so most actions stay disabled.
        bool selected = string.Equals(
            _model.Detail?.GameId,
            _gameId,
            System.StringComparison.OrdinalIgnoreCase);
        SelectFolderButton.IsEnabled = selected && !_model.IsBusy;
        InstallButton.Content = _model.PrimaryActionButtonLabel;
        // The install button stays visible while the detail has not arrived yet (not selected), so
        // the action area keeps its shape during loading.
        InstallButton.Visibility = !selected || _model.ShowPrimaryInstallButton
            ? Visibility.Visible
            : Visibility.Collapsed;
        UninstallPatchButton.Visibility = selected && _model.ShowUninstallButton
            ? Visibility.Visible
            : Visibility.Collapsed;
        RepairPatchButton.Visibility = selected && _model.ShowPostInstallActions
            ? Visibility.Visible
            : Visibility.Collapsed;
        // An active installation for this game enables the button even while busy or before detail
        // loads. In that case Install_Click only focuses that installation. Maintenance disables
        // the button in every case.
        InstallButton.IsEnabled =
            !_model.IsPatchInMaintenance &&
            (_model.ActiveInstallation(_gameId!) is not null ||
             (selected && _model.CanPrimaryAction && !_model.IsBusy));
        OpenFolderButton.IsEnabled = selected && _model.CanOpenFolder;
        LaunchGameButton.IsEnabled = selected && _model.CanLaunch;
        RepairPatchButton.IsEnabled = selected && _model.CanRepairPatch;
        UninstallPatchButton.IsEnabled = selected && _model.CanRemoveAction;
        VerifyButton.IsEnabled = selected && _model.CanVerify;
        CheckForumButton.Visibility =
            selected && _model.RequiresForumReply
            ? Visibility.Visible
            : Visibility.Collapsed;
        CheckForumButton.IsEnabled = selected && _model.CanCheckForum;
        FeedbackButton.IsEnabled = selected && !_model.IsBusy &&
            _model.Detail is not null;
        // The forum notice needs all of these: this game's detail, a required forum reply, model
        // permission to show feedback, and either a running check or an unconfirmed reply. It also
        // must not have been dismissed for the same ForumNoticeKey.
        bool showForum = selected && _model.RequiresForumReply &&
            _model.ForumFeedbackVisible &&
            (_model.ForumChecking || !_model.ForumConfirmed) &&
            _dismissedForumKey != ForumNoticeKey;
        ForumNotice.IsOpen = showForum;
        ForumNotice.Visibility = showForum
            ? Visibility.Visible : Visibility.Collapsed;
        // One chained assignment shows or hides both the progress ring and the cancel button while
        // a forum check runs.
        ForumCheckProgress.Visibility =
            ForumNoticeCancel.Visibility =
            _model.ForumChecking ? Visibility.Visible : Visibility.Collapsed;
        ForumNoticeRetry.IsEnabled = _model.CanCheckForum;
        ForumNoticeLink.IsEnabled = selected &&
            EvvetecBranding.IsAllowedUrl(_model.Detail?.ForumUrl);
        ForumNotice.Severity = _model.ForumChecking
            ? InfoBarSeverity.Informational
            : _model.ForumConfirmed ? InfoBarSeverity.Success
            : InfoBarSeverity.Warning;
        // The title depends on whether the entitlement reports that no forum thread is configured
        // for this game.
        ForumNotice.Title = _model.Detail?.ForumEntitlement?.Status ==
ForumReplyEntitlementStatus.ThreadNotConfigured
? "Çeviri ekibine destek olun"
: "Forum yorum denetimi";
        PublishForumQa();
        // Style choice in order: drift or reinstall selects the repair style; otherwise a label
        // containing "Güncelle" (ordinal match) selects the update style; otherwise the primary
        // style. The icon below follows the same drift-or-reinstall test.
        InstallButton.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[
            _model.IsSteamDriftDetected || _model.PrimaryButtonReinstalls
                 ? "GpRepairButton"
                 : _model.PrimaryActionButtonLabel.Contains("Güncelle", System.StringComparison.Ordinal)
                     ? "GpUpdateButton"
                     : "GpPrimaryButton"];
        GamingAction.SetIcon(
            InstallButton,
            _model.IsSteamDriftDetected || _model.PrimaryButtonReinstalls
                ? "\uE90F"
                : "\uE896");
        ArrangeDetailActionButtons();
        FolderFound.Visibility = _model.FolderIdentityVerified
            ? Visibility.Visible
            : Visibility.Collapsed;
        Candidates.Visibility = _model.Candidates.Count > 1
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The combo is synced only when its selection differs by reference from the model's
        // variant. The flag is reset in finally, so an exception from the setter cannot leave
        // Variant_Changed permanently suppressed.
        if (selected && _model.HasMultipleVariants &&
            !ReferenceEquals(
                VariantSelectorCombo.SelectedItem,
                _model.SelectedVariant))
        {
            _suppressVariantSelection = true;
            try
            {
                VariantSelectorCombo.SelectedItem = _model.SelectedVariant;
            }
            finally { _suppressVariantSelection = false; }
        }
        VariantSelectorCombo.IsEnabled = selected && !_model.IsBusy;
        Activity.Visibility = _model.IsBusy &&
            _model.Detail?.GameId == _gameId
            ? Visibility.Visible
            : Visibility.Collapsed;
        // When work ends while the video section is visible, the action area may have changed
        // height. The refit is queued so it runs after layout.
        if (VideoInfo.Visibility == Visibility.Visible && !_model.IsBusy)
            DispatcherQueue.TryEnqueue(FitVideoToViewport);
        GameDefinition? game = _model.Detail;
        // The code below needs this game's definition. Until it arrives, DetailLoading keeps
        // spinning and only the button state above is updated.
        if (game is null || game.GameId != _gameId) return;
        DetailLoading.IsActive = false;
        GameTitle.Text = game.DisplayName;
        RefreshInstallationCards();
        // The installation cards above were refreshed on every matching Update. The code below
        // this check rebuilds content and runs only once per new definition instance.
        if (ReferenceEquals(_rendered, game)) return;
        _rendered = game;
        SetVideoTabAvailability(HasPlayableVideo(game));
        Cover.Url = game.CoverImageUrl;
        Cover.Hash = game.CoverImageSha256;
        Cover.Revision = game.CoverImageRevision;
        // The initial media state is Loading when the URL yields a video id and Unavailable
        // otherwise. The player itself is created later by StartVideoAsync.
        SetMediaPresentation(
            YouTubeVideo.GetId(game.GameplayVideoUrl) is null
                ? VideoPlaybackState.Unavailable
                : VideoPlaybackState.Loading);
        ForumButton.IsEnabled = EvvetecBranding.IsAllowedUrl(game.ForumUrl);
        FeedbackButton.IsEnabled = !_model.IsBusy;
        FeedbackButton.Content = "Hata Bildir";
        UpdateNotesSelection(game);
        // The header shows the card's short description with whitespace collapsed. If that is
        // blank or equals the collapsed full description, the full text is used instead. For
        // example, card "A  b" and full "A\nb" both collapse to "A b", so the full version is
        // shown. CheckSixTabsForCapture requires the header text to differ from the model's
        // DetailDescription.
        string fullDescription = game.Description.Trim();
        string shownDescription = Regex.Replace(
            _prepared?.Description ?? "",
            @"\s+", " ").Trim();
        if (string.IsNullOrWhiteSpace(shownDescription) ||
            shownDescription == Regex.Replace(fullDescription, @"\s+", " "))
            shownDescription = Regex.Replace(fullDescription, @"\s+", " ");
        GameSummary.Text = shownDescription;
        GameSummary.Visibility = string.IsNullOrWhiteSpace(shownDescription)
            ? Visibility.Collapsed : Visibility.Visible;
        RenderPremiumContent();
        // The no-patch panel appears only when none of these apply: maintenance, coming soon, an
        // available download, or detail test mode.
        NoPatch.Visibility = _model.IsPatchInMaintenance
            || game.PublishStatus == GamePublishStatus.ComingSoon
            || game.DownloadAvailable
            || _model.IsDetailTestMode
            ? Visibility.Collapsed : Visibility.Visible;
        // Every newly rendered definition opens on the overview tab.
        SwitchTab("overview");
        _shell.Run(LoadBannerAsync(game));
    }

    /// <summary>
    /// Replaces the scrolling content with the failure panel and stops any player. The heading and
    /// description are set only for the connection case, where the description is the model's
    /// status text. In the not-found case both are left as they are.
    /// </summary>
    internal void ShowFailure()
    {
        StopVideo();
        DetailLoading.IsActive = false;
        DetailScroll.Visibility = Visibility.Collapsed;
        var notFound = _model.LastFailure == LauncherFailureKind.GameNotFound;
        DetailFailure.Kind = notFound
            ? CinematicStateKind.GameMissing
            : CinematicStateKind.ConnectionFailure;
        if (!notFound) { DetailFailure.Heading = "Oyun bilgisi alınamadı"; DetailFailure.Description = _model.Status; }
        DetailFailure.PrimaryText = notFound ? "Oyunlara Dön" : "Tekrar Dene";
        DetailFailure.SecondaryText = "EVVETEC Forumu";
        DetailFailure.Visibility = Visibility.Visible;
    }

    private async Task LoadBannerAsync(
        GameDefinition game)
    {
        // A blank slug falls back to the game id. Only the three listed slugs have bundled hero
        // images.
        string slug = string.IsNullOrWhiteSpace(game.Slug) ? game.GameId : game.Slug;
        bool curatedHero = new[] {
            "castlevania-belmonts-curse", "heros-adventure-road-to-passion",
            "stardust-wish-of-witch" }.Contains(slug);
        if (curatedHero)
            Banner.Source = new BitmapImage(
                new System.Uri("ms-appx:///Assets/Branding/hero-" + slug + ".png"));
        // A curated game with no banner URL keeps its bundled hero and fetches nothing. Otherwise
        // the banner is fetched, or the cover when there is no banner URL, together with the hash
        // and revision that belong to whichever image was chosen.
        if (game.BannerImageUrl == null && curatedHero) return;
        // The image service call runs on the thread pool under the shell's lifetime token. The
        // result is a local path or null.
        string? cached = await Task.Run(
            () => _model.Services.Images.GetAsync(
 game.BannerImageUrl ?? game.CoverImageUrl,
 game.BannerImageUrl == null ? game.CoverImageSha256 : game.BannerImageSha256,
 game.BannerImageUrl == null ? game.CoverImageRevision : game.BannerImageRevision,
 _shell.Lifetime),
 _shell.Lifetime);
        // The banner is applied only when the view still shows the same game and a cached file
        // exists. Decoding at 1600 pixels wide limits the memory the bitmap uses.
        if (_gameId == game.GameId && cached is not null)
            Banner.Source = new BitmapImage(
 new System.Uri(cached))
            { DecodePixelWidth = 1600 };
    }

    /// <summary>
    /// Builds a fresh player for the current game's video. The player's events and the code after
    /// its initialization compare the player reference and the generation captured here. If another
    /// start or a StopVideo happened while it was initializing, or the page changed, the new player
    /// is shut down instead of probed.
    /// </summary>
    internal async Task StartVideoAsync(
        bool autoplay = true)
    {
        GameDefinition? game = _model.Detail;
        // Nothing happens when the model's detail is missing or belongs to another game.
        if (game is null || game.GameId != _gameId) return;
        string? id = YouTubeVideo.GetId(game.GameplayVideoUrl);
        if (id is null)
        {
            StopVideo();
            SetMediaPresentation(VideoPlaybackState.Unavailable);
            return;
        }
        // The tab switch comes before StopVideo. SwitchTab("video") does not stop the player, and
        // StopVideo then bumps the generation before the new one is taken below.
        SwitchTab("video");
        StopVideo();
        int generation = ++_mediaGeneration;
        var player = new VideoPlayerView(game.DisplayName) { RequestedTheme = ElementTheme.Dark };
        AutomationProperties.SetAutomationId(player, "DetailVideoPlayer");
        Player = player;
        player.SetInlineMode(true);
        // A player that has been replaced by a newer one can no longer toggle the shell's
        // full-screen state.
        player.FullScreenChanged += full =>
        {
            if (ReferenceEquals(Player, player)) _shell.SetVideoFullScreen(full);
        };
        player.CloseRequested += StopVideo;
        player.PlaybackChanged += (state, message) =>
        {
            if (ReferenceEquals(Player, player) && generation == _mediaGeneration)
                SetMediaPresentation(state, message);
        };
        MediaHost.Content = player;
        SetMediaPresentation(VideoPlaybackState.Loading);
        await player.InitializeAsync(
            id, _model.Services.Configuration.CacheRoot, autoplay);
        if (generation != _mediaGeneration || _shell.CurrentPage != "detail")
        {
            player.Shutdown();
            return;
        }
        // The probe runs only for a player that survived initialization as the current player.
        _shell.Run(_shell.ProbeVideoForQaAsync(player));
    }

    /// <summary>
    /// Bumping the generation first means a StartVideoAsync still awaiting initialization will shut
    /// down its own player. The resulting state is Unavailable when the game has no video id and
    /// Stopped otherwise, which shows the start button.
    /// </summary>
    internal void StopVideo()
    { _mediaGeneration++; Player?.Shutdown(); Player = null; MediaHost.Content = null; SetMediaPresentation(YouTubeVideo.GetId(_model.Detail?.GameplayVideoUrl) is null ? VideoPlaybackState.Unavailable : VideoPlaybackState.Stopped); }

    /// <summary>
    /// Removes the player from the inline host without shutting it down. Player keeps the instance,
    /// and AttachPlayer restores it in inline mode.
    /// </summary>
    internal void DetachPlayer()
    {
        MediaHost.Content = null;
    }

    internal void AttachPlayer()
    {
        if (Player is not null) { MediaHost.Content = Player; Player.SetInlineMode(true); }
    }

private void Back_Click(object s,RoutedEventArgs e)=>_shell.Navigate("catalog");
private void Video_Click(object s,RoutedEventArgs e)=>_shell.Run(StartVideoAsync());
/// <summary>
/// Full screen is requested only when a player instance exists.
/// </summary>
private void FullScreen_Click(object s,RoutedEventArgs e){if(Player is not null)_shell.SetVideoFullScreen(true);}

/// <summary>
/// The tag decides the tab. Video starts only when no player exists yet, and autoplays when the settings ask; the notes
/// tab refreshes from the catalog each time it is opened.
/// </summary>
private void Tab_Click(object s,RoutedEventArgs e){string key=((FrameworkElement)s).Tag.ToString()!;SwitchTab(key);if(key=="video"&&VideoTabButton.Visibility==Visibility.Visible&&Player is null)_shell.Run(StartVideoAsync(_model.Services.Settings.Value.DetailVideoAutoplay));if(key=="notes")_shell.Run(RefreshNotesAsync());}
/// <summary>
/// Team and video keys fall back to the overview when their tab buttons are hidden. Toggle state
/// follows each button's Tag, so a button without a tag is never checked. Leaving the video tab
/// shuts the player down, and entering it queues a height fit for after layout.
/// </summary>
internal void SwitchTab(string key){if(key=="team"&&TeamTabButton.Visibility!=Visibility.Visible)key="overview";if(key=="video"&&VideoTabButton.Visibility!=Visibility.Visible)key="overview";foreach(ToggleButton b in Tabs.Children.OfType<ToggleButton>())b.IsChecked=b.Tag?.ToString()==key;Overview.Visibility=key=="overview"?Visibility.Visible:Visibility.Collapsed;Notes.Visibility=key=="notes"?Visibility.Visible:Visibility.Collapsed;Team.Visibility=key=="team"?Visibility.Visible:Visibility.Collapsed;if(key!="video"&&Player is not null)StopVideo();VideoInfo.Visibility=key=="video"?Visibility.Visible:Visibility.Collapsed;if(key=="video")DispatcherQueue.TryEnqueue(FitVideoToViewport);}
/// <summary>
/// Refits only while the video section is visible. The null check also covers the handler firing
/// before the named field is available.
/// </summary>
private void VideoViewport_SizeChanged(object sender,SizeChangedEventArgs args){if(VideoInfo is not null&&VideoInfo.Visibility==Visibility.Visible)DispatcherQueue.TryEnqueue(FitVideoToViewport);}
/// <summary>
/// FitVideoToViewport sets the frame height to max(240, viewportHeight − top − 2); for example,
/// viewport 800 and top 120 give 678, and changes of 1 or less are ignored. In
/// SetMediaPresentation, Loading with a player counts as playing, so the host and the loading
/// fallback show together while the full-screen button stays hidden. The capture checks in this
/// line assert the fallback and player-size rules, that the team sample is refused without touching
/// model supporters, and that a temporarily removed video URL hides the video tab; finally restores
/// the URL and re-renders.
/// </summary>
private void FitVideoToViewport(){if(VideoInfo.Visibility!=Visibility.Visible||!IsLoaded||DetailScroll.ViewportHeight<=0)return;UpdateLayout();var top=VideoInfo.TransformToVisual(DetailScroll).TransformPoint(new Windows.Foundation.Point(0,0)).Y;double height=Math.Max(240,DetailScroll.ViewportHeight-Math.Max(0,top)-2);if(Math.Abs(MediaFrame.Height-height)>1)MediaFrame.Height=height;var bring=new BringIntoViewOptions{AnimationDesired=false};VideoInfo.StartBringIntoView(bring);}private void SetMediaPresentation(VideoPlaybackState state,string? message=null){_mediaState=state;_mediaMessage=message??(state switch{VideoPlaybackState.Loading=>"Video yükleniyor…",VideoPlaybackState.Unavailable=>"Bu oyun için oynanabilir video paylaşılmadı.",VideoPlaybackState.Stopped=>"Videoyu oynat düğmesiyle başlatabilirsin.",VideoPlaybackState.Failed=>"Video şu anda açılamıyor. Bağlantını kontrol edip yeniden deneyebilirsin.",_=>"Oynatıcının kontrollerini kullanabilirsin."});AutomationProperties.SetHelpText(MediaFrame,_mediaMessage);bool loading=state==VideoPlaybackState.Loading,failed=state==VideoPlaybackState.Failed,unavailable=state==VideoPlaybackState.Unavailable;bool playing=Player is not null&&!failed&&!unavailable&&state!=VideoPlaybackState.Stopped;MediaHost.Visibility=playing?Visibility.Visible:Visibility.Collapsed;VideoShade.Visibility=playing?Visibility.Collapsed:Visibility.Visible;MediaFallback.Visibility=loading||failed||unavailable?Visibility.Visible:Visibility.Collapsed;MediaFallbackTitle.Text=loading?"Video hazırlanıyor":failed?"Video açılamadı":"Video paylaşılmadı";MediaFallbackMessage.Text=_mediaMessage;MediaLoadingRing.IsActive=loading;MediaLoadingRing.Visibility=loading?Visibility.Visible:Visibility.Collapsed;RetryVideoButton.Visibility=failed?Visibility.Visible:Visibility.Collapsed;StartVideoButton.Visibility=state==VideoPlaybackState.Stopped?Visibility.Visible:Visibility.Collapsed;FullScreenButton.Visibility=playing&&!loading?Visibility.Visible:Visibility.Collapsed;}internal object CheckMediaForCapture(){if(VideoInfo.Visibility!=Visibility.Visible||VideoInfo.Children.Count==0||string.IsNullOrWhiteSpace(_mediaMessage))throw new System.InvalidOperationException("Video sekmesinde anlamlı içerik yok.");bool unavailableState=_mediaState==VideoPlaybackState.Unavailable||_mediaState==VideoPlaybackState.Failed;if(unavailableState&&(MediaFallback.Visibility!=Visibility.Visible||MediaHost.Visibility==Visibility.Visible||FullScreenButton.Visibility==Visibility.Visible))throw new System.InvalidOperationException("Oynatılamayan medya geri dönüşü hatalı.");if(_mediaState==VideoPlaybackState.Playing){if(Player is null||MediaHost.Visibility!=Visibility.Visible||MediaHost.ActualWidth<500||MediaHost.ActualHeight<250)throw new System.InvalidOperationException("Gerçek oynatıcı alanı eksik veya daralmış.");}return new{Mode=_mediaState.ToString(),Message=_mediaMessage,FeatureCount=VideoInfo.Children.Count,PlayerList=Player is not null,MediaSize=new{Width=MediaHost.ActualWidth,Height=MediaHost.ActualHeight},UnavailableState=unavailableState,FullScreenVisible=FullScreenButton.Visibility==Visibility.Visible};}internal object CheckContributorBoundaryForCapture(){GameDefinition? game=_model.Detail;var original=game?.Supporters.ToArray();bool blocked=false;try{ShowControlledDetailSample("team");}catch(System.InvalidOperationException){blocked=true;}if(!blocked||!ReferenceEquals(game,_model.Detail)||!(original??System.Array.Empty<SupporterDefinition>()).SequenceEqual(game?.Supporters??new System.Collections.Generic.List<SupporterDefinition>()))throw new System.InvalidOperationException("Örnek ekip verisi sınırı korunmadı.");return new{SampleBlocked=blocked,UnchangedModel=true,RealSourceRule="PublicSupporters: Enabled && DisplayPublicly; DisplayOrder",OperatorBoundaryActive=true};}internal void ScrollVideoInfoForCapture(){var options=new BringIntoViewOptions{AnimationDesired=false,VerticalAlignmentRatio=0};VideoInfo.StartBringIntoView(options);}internal object CheckMissingVideoLinkForCapture(){if(!System.Environment.GetCommandLineArgs().Contains("--capture-premium")||System.Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE")!="03-team"||!_model.SignedIn)throw new System.InvalidOperationException("Bağlantısız video görünümü yalnız açık native kabulde denetlenir.");var game=_model.Detail??throw new System.InvalidOperationException("Gerçek oyun modeli yok.");var original=game.GameplayVideoUrl;try{game.GameplayVideoUrl=null;_rendered=null;Update();UpdateLayout();bool overviewSelected=Tabs.Children.OfType<ToggleButton>().Any(tab=>tab.Tag?.ToString()=="overview"&&tab.IsChecked==true);if(VideoTabButton.Visibility!=Visibility.Collapsed||Player is not null||!overviewSelected)throw new System.InvalidOperationException("Bağlantısız videoda Video düğmesi gizlenmedi veya Açıklama seçilmedi.");int visibleTabs=Tabs.Children.OfType<FrameworkElement>().Count(tab=>tab.Visibility==Visibility.Visible);if(visibleTabs!=5||(Tabs.ActualWidth>=720&&Tabs.ColumnDefinitions.Count!=5))throw new System.InvalidOperationException("Video gizliyken kalan düğmeler boşluksuz dizilmedi.");CheckDetailTabBoundsForCapture();return new{VideoFieldAbsent=true,FirstTabSelected=overviewSelected,VideoPlayerAbsent=true,RemainingTabInstanceVisible=true,VisibleTabCount=visibleTabs,ConditionalColumnsUsed=true};}finally{game.GameplayVideoUrl=original;_rendered=null;Update();}}internal object CheckRealContributorsForCapture(){var text=new System.Collections.Generic.List<string>();void Walk(DependencyObject node){if(node is TextBlock block)text.Add(block.Text);for(int i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)Walk(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i));}UpdateLayout();Walk(Team);foreach(var person in _model.PublicSupporters)if(!text.Contains(person.DisplayName)||(!string.IsNullOrWhiteSpace(person.RoleOrTier)&&!text.Contains(person.RoleOrTier)))throw new System.InvalidOperationException("Gerçek ekip kaydı kartta gösterilmedi.");if(_model.PublicSupporters.Count==0&&!text.Contains("Ekip bilgisi paylaşılmadı"))throw new System.InvalidOperationException("Gerçek boş ekip durumu korunmadı.");return new{GameId=_model.Detail?.GameId,RealCount=_model.PublicSupporters.Count,Displayed=true,EmptyStateVisible=_model.PublicSupporters.Count==0};}
/// <summary>
/// Permitted only with the command-line flag, a page value of "03-review" or "all", and a signed-in
/// model. The fallback message is prefixed so the sample state is visibly marked.
/// </summary>
internal void ShowUnavailableMediaForCapture(bool missing){bool allowed=System.Environment.GetCommandLineArgs().Contains("--capture-premium")&&System.Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE") is "03-review" or "all"&&_model.SignedIn;if(!allowed)throw new System.InvalidOperationException("Medya örneği yalnız odaklı görsel testte kullanılabilir.");StopVideo();SetMediaPresentation(missing?VideoPlaybackState.Unavailable:VideoPlaybackState.Failed);MediaFallbackMessage.Text="KONTROLLÜ GÖRSEL ÖRNEK · "+_mediaMessage;}
internal int NotesCountForCapture=>NotesVersions.Items.Count;
internal async Task RefreshNotesForCapture()=>await RefreshNotesAsync();
/// <summary>
/// Forces layout so that checks made right after the selection see the rendered notes.
/// </summary>
internal void SelectNotesForCapture(int index)
{
    NotesVersions.SelectedIndex=index;
UpdateLayout();
}
/// <summary>
/// CheckNotesForCapture rebuilds the expected lines from the raw markdown: trailing spaces trimmed,
/// leading '#' and spaces removed, "- " or "* " replaced by a bullet, and **bold** unwrapped. For
/// example, "## **Yeni**" becomes "Yeni". These lines must equal the TextBlocks in the card's third
/// stacked child. CheckTabLayoutForCapture requires exactly one visible section matching the key,
/// its checked toggle with an automation name, and every visible Border in it within 0.5 px of
/// DetailScroll's width.
/// </summary>
internal object CheckNotesForCapture(){static string InlineText(Inline inline)=>inline switch{Run run=>run.Text,Span span=>string.Concat(span.Inlines.Select(InlineText)),LineBreak=>"\n",_=>""};static string Hash(string? text)=>System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text??"")));UpdateLayout();var selected=NotesVersions.SelectedItem as ReleaseNotesEdition??throw new System.InvalidOperationException("Gerçek yayın seçimi yok.");if(string.IsNullOrWhiteSpace(selected.Markdown)){if(NotesBody.Children.Count!=0||NotesMetadata.Visibility!=Visibility.Collapsed)throw new System.InvalidOperationException("Notu olmayan yayın boş bırakılmadı.");return new{GameId=_gameId,Count=NotesVersions.Items.Count,Label=selected.Label,Version=selected.Version,Identity=selected.Identity,SourcePath=selected.SourcePath,selected.IsCurrent,NotesLabel="Sürüm Notları",LineCount=0,RefreshCount=_notesRefreshCount,AllMatched=new[]{new{selected.Label,selected.Version,selected.Identity,selected.SourcePath,HashMatched=true}}};}if(NotesBody.Children.Count!=1||NotesVersions.Visibility!=Visibility.Visible)throw new System.InvalidOperationException("Tek kart ve seçici korunmadı.");var card=(Border)NotesBody.Children[0];if(AutomationProperties.GetAutomationId(card)!="ReleaseNotesContentCard")throw new System.InvalidOperationException("Tek içerik kartı yok.");var rendered=((StackPanel)((StackPanel)card.Child).Children[2]).Children.OfType<TextBlock>().Select(block=>block.Inlines.Count>0?string.Concat(block.Inlines.Select(InlineText)):block.Text).ToArray();string Normalize(string line){var output=line.TrimEnd();if(output.StartsWith('#'))output=output.TrimStart('#',' ');if(output.StartsWith("- ")||output.StartsWith("* "))output="•  "+output[2..];return Regex.Replace(output,@"\*\*(.+?)\*\*","$1");}var expected=string.IsNullOrWhiteSpace(selected.Markdown)?new[]{"Bu yayın için sürüm notu paylaşılmadı."}:selected.Markdown.Replace("\r\n","\n").Replace('\r','\n').Split('\n').Select(Normalize).ToArray();if(!rendered.SequenceEqual(expected))throw new System.InvalidOperationException("Ham not metni/başlık/madde/satır sonu yerel çizimle eşleşmiyor.");if(selected.IsCurrent&&selected.Markdown!=_notesGame!.ReleaseNotesMarkdown)throw new System.InvalidOperationException("Güncel panel alanı yerine eski not gösterildi.");var all=NotesVersions.Items.Cast<ReleaseNotesEdition>().ToArray();if(all.Select(x=>x.Label).Distinct().Count()!=all.Length)throw new System.InvalidOperationException("Aynı isimli tekrar seçenek var.");if(card.ActualWidth>DetailScroll.ViewportWidth+1)throw new System.InvalidOperationException("Not kartı yatay taşıyor.");return new{GameId=_gameId,Count=all.Length,selected.Label,selected.Version,selected.Identity,selected.SourcePath,selected.IsCurrent,NotesLabel="Sürüm Notları",Sha256=Hash(selected.Markdown),HashMatched=true,CardMatched=true,LineCount=expected.Length,Metadata=NotesMetadata.Text,LoadStatusVisible=NotesLoadStatus.Visibility==Visibility.Visible,RefreshCount=_notesRefreshCount,AllMatched=all.Select(x=>new{x.Label,x.Version,x.Identity,x.SourcePath,Sha256=Hash(x.Markdown)})};}internal object CheckTabLayoutForCapture(string key){var sections=new System.Collections.Generic.Dictionary<string,FrameworkElement>{["overview"]=Overview,["notes"]=Notes,["team"]=Team,["video"]=VideoInfo};var visible=sections.Where(p=>p.Value.Visibility==Visibility.Visible).Select(p=>p.Key).ToArray();if(visible.Length!=1||visible[0]!=key)throw new System.InvalidOperationException("Seçilen sekmenin içerik kapsamı hatalı: "+key);var button=Tabs.Children.OfType<ToggleButton>().SingleOrDefault(t=>t.Tag?.ToString()==key&&t.IsChecked==true)??throw new System.InvalidOperationException("Sekme seçimi eşleşmiyor: "+key);if(string.IsNullOrWhiteSpace(FrameworkElementAutomationPeer.CreatePeerForElement(button)?.GetName()))throw new System.InvalidOperationException("Sekmenin erişilebilir adı yok: "+key);if(NotesVersions.Visibility==Visibility.Visible&&NotesVersions.SelectedItem is null)throw new System.InvalidOperationException("Yayın seçici boş görünüyor.");int cards=0;void Walk(DependencyObject node){if(node is Border surface&&surface.ActualWidth>0&&surface.Visibility==Visibility.Visible){cards++;var point=surface.TransformToVisual(DetailScroll).TransformPoint(new Windows.Foundation.Point());if(point.X<-0.5||point.X+surface.ActualWidth>DetailScroll.ActualWidth+0.5)throw new System.InvalidOperationException("Sekme kartı yatay taşıyor: "+key);}for(int i=0;i<Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);i++)Walk(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node,i));}Walk(sections[key]);return new{Key=key,Width=ActualWidth,CardSurfaces=cards,VisibleMatched=true,MissingAutomationName=false,HorizontalOverflow=false};}
/// <summary>
/// Does nothing without a sponsor. Otherwise it records the click asynchronously and opens the
/// target URL without waiting for that record to complete.
/// </summary>
private void DetailSponsor_Click(object s,RoutedEventArgs e){var sponsor=_model.DetailSponsor;if(sponsor is null)return;_shell.Run(_model.ClickSponsorAsync(sponsor,_shell.Lifetime));_shell.OpenUrl(sponsor.TargetUrl);}
/// <summary>
/// Without post-install actions, Verify spans both columns from column 0; with them, it takes
/// column 1 alone. Uninstall sits large in DetailActions unless maintenance is on with an installed
/// record and uninstall is not the primary action; in that case it moves compact into
/// StatusActions. Each move removes the button from the other panel first, because a UIElement can
/// have only one parent.
/// </summary>
private void ArrangeDetailActionButtons()
{
 bool showPostInstall=
_model?.ShowPostInstallActions==true;
 bool uninstallPrimary=
_model?.ShowUninstallPrimaryButton==true;
 bool restoreUtility=
_model?.IsPatchInMaintenance==true
 && _model?.HasInstalledRecord==true;
 Grid.SetColumn(
VerifyButton,
showPostInstall?1:0);
 Grid.SetColumnSpan(
VerifyButton,
showPostInstall?1:2);
 VerifyButton.Content=
showPostInstall?"Doğrula":"Onar / Doğrula";
 if(uninstallPrimary||!restoreUtility)
 {
  if(!DetailActions.Children.Contains(
   UninstallPatchButton))
  {
      StatusActions.Children.Remove(
       UninstallPatchButton);
      DetailActions.Children.Add(
       UninstallPatchButton);
  }
  Grid.SetColumn(
   UninstallPatchButton,0);
  Grid.SetRow(
   UninstallPatchButton,0);
  UninstallPatchButton.Height=43;
  UninstallPatchButton.MinHeight=43;
  UninstallPatchButton.MaxHeight=43;
  UninstallPatchButton.FontSize=13.5;
  UninstallPatchButton.Padding=
new Thickness(10,7,10,7);
 }
 else
 {
  if(!StatusActions.Children.Contains(
   UninstallPatchButton))
  {
      DetailActions.Children.Remove(
       UninstallPatchButton);
      StatusActions.Children.Add(
       UninstallPatchButton);
  }
  UninstallPatchButton.Height=36;
  UninstallPatchButton.MinHeight=36;
  UninstallPatchButton.MaxHeight=36;
  UninstallPatchButton.FontSize=12;
  UninstallPatchButton.Padding=
new Thickness(8,6,8,6);
 }
}
private void DetailTabs_SizeChanged(object sender,SizeChangedEventArgs args)
{ArrangeDetailTabs();}
/// <summary>
/// Column rule: width 720 or more gives one column per visible tab; 390 or more gives 3; smaller
/// gives 2. Rows are ceil(n / columns). For example, 5 tabs at width 500 use 3 columns and 2 rows,
/// and the fourth tab lands at row 1, column 0. Nothing is rebuilt when neither the column count
/// nor the visible set has changed.
/// </summary>
private void ArrangeDetailTabs(){
var visible=Tabs.Children.OfType<FrameworkElement>().Where(tab=>tab.Visibility==Visibility.Visible).ToArray();
int columns=Tabs.ActualWidth>=720?System.Math.Max(1,visible.Length):Tabs.ActualWidth>=390?3:2;
if(columns==_tabColumns&&visible.AsSpan().SequenceEqual(_tabLayout))return;
_tabColumns=columns;_tabLayout=visible;
Tabs.ColumnDefinitions.Clear();Tabs.RowDefinitions.Clear();
for(int i=0;i<columns;i++)Tabs.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
for(int i=0;i<(visible.Length+columns-1)/columns;i++)Tabs.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
for(int i=0;i<visible.Length;i++){Grid.SetColumn(visible[i],i%columns);Grid.SetRow(visible[i],i/columns);visible[i].HorizontalAlignment=HorizontalAlignment.Stretch;}}
/// <summary>
/// Skips rendering while _model is still unassigned. Otherwise any selection change, including one
/// made by UpdateNotesSelection, redraws the notes.
/// </summary>
private void Notes_Changed(object s,SelectionChangedEventArgs e){if(_model is not null)RenderReleaseNotes();}
/// <summary>
/// The video tab is excluded from scrolling because entering it already queues FitVideoToViewport,
/// which brings the video section into view.
/// </summary>
internal void ScrollTabForCapture(string key)
{
    SwitchTab(key);
    UpdateLayout();
    if(key!="video")
        TabsScroll.StartBringIntoView(new BringIntoViewOptions{AnimationDesired=false,VerticalAlignmentRatio=0});
}
/// <summary>
/// Ignored while busy or before detail loads. A desktop WinUI picker must be initialized with the
/// window handle before it can open. The chosen path is validated as a manual selection, and any
/// exception is reported in a message instead of escaping the async void handler.
/// </summary>
private async void Folder_Click(object s,RoutedEventArgs e){if(_model.IsBusy||_model.Detail is null)return;try{var picker=new FolderPicker{FileTypeFilter={"*"}};InitializeWithWindow.Initialize(picker,WindowNative.GetWindowHandle(_shell));var folder=await picker.PickSingleFolderAsync();if(folder is not null)await _model.ValidateFolderAsync(folder.Path,StoreProvider.Manual,_shell.Lifetime);}catch(System.Exception exception){await _shell.MessageAsync("Klasör seçilemedi",exception.Message,InfoBarSeverity.Error);}}
/// <summary>
/// Only candidates with an install path start validation, and only when the model is not busy.
/// </summary>
private void Candidate_Changed(object s,SelectionChangedEventArgs e){if(_model?.IsBusy==false&&Candidates.SelectedItem is StoreLocatorResult result&&result.InstallPath is not null)_shell.Run(_model.ValidateCandidateAsync(result,_shell.Lifetime));}
private void Variant_Changed(
    object s,
    SelectionChangedEventArgs e)
{
    // IsBusy != false also covers a null model. Programmatic selections made by Update return here
    // through the suppression flag.
    if (_suppressVariantSelection || _model?.IsBusy != false) return;
    // A switch starts only when the chosen variant's key differs, case-insensitively, from the
    // model's current variant.
    if (VariantSelectorCombo.SelectedItem is GameReleaseVariantDefinition variant
        && !string.Equals(
            variant.VariantKey,
            _model.SelectedVariant?.VariantKey,
            System.StringComparison.OrdinalIgnoreCase))
    {
        _shell.Run(_model.SelectVariantAsync(variant, _shell.Lifetime));
    }
}
/// <summary>
/// Checks run in order: focus an existing installation for this game; warn about maintenance; route
/// reinstall to Repair_Click; do nothing when the patch is current and no drift is seen; explain
/// why install is unavailable (missing folder versus the validation text) unless busy; otherwise
/// start. The try only catches exceptions thrown synchronously while starting the install task.
/// </summary>
private async void Install_Click(object s,RoutedEventArgs e){if(_model.FocusActiveInstallation(_gameId!))return;if(_model.IsPatchInMaintenance){ShowPatchNotice(_model.MaintenanceBadgeText,InfoBarSeverity.Warning,_model.MaintenanceReasonText);return;}if(_model.PrimaryButtonReinstalls){Repair_Click(s,e);return;}if(_model.PatchIsCurrent&&!_model.IsSteamDriftDetected)return;if(!_model.CanInstall){if(!_model.IsBusy)await _shell.MessageAsync("Uyumluluk denetlenmeli",string.IsNullOrWhiteSpace(_model.Folder)||!Directory.Exists(_model.Folder)?"Önce oyun klasörünü seçip doğrulayın.":_model.Validation,InfoBarSeverity.Warning);return;}try{_shell.Run(_shell.StartSelectedInstallationAsync());}catch(System.Exception exception){await _shell.MessageAsync("Yama işlemi başlatılamadı",exception.Message,InfoBarSeverity.Error);}}
private async void Repair_Click(object s,RoutedEventArgs e)
{
if(!_model.CanRepairPatch)return;
ShowPatchNotice("Türkçe yama onarılıyor",InfoBarSeverity.Informational,"Yama dosyaları yeniden doğrulanıp uygulanıyor…");
// The result notice is skipped if the view was unloaded or the shell left the detail page while
// the repair ran.
await _model.RepairPatchAsync(_shell.Lifetime);
if(!IsLoaded||_shell.CurrentPage!="detail")return;
// Error severity follows the model's HasError flag, and the message is the model's final status
// text.
ShowPatchNotice(_model.HasError?"Onarım tamamlanamadı":"Türkçe yama onarıldı",_model.HasError?InfoBarSeverity.Error:InfoBarSeverity.Success,_model.Status);
}
private void Uninstall_Click(
object s,
RoutedEventArgs e)
{
// Removal starts only when the model allows it. The feedback is handled in
// RemoveWithFeedbackAsync.
if(_model.CanRemoveAction)
_shell.Run(
RemoveWithFeedbackAsync());
}
private void ClosePatchNotice()
{
_patchNoticeTimer.Stop();
PatchOperationNotice.IsOpen=false;
PatchOperationNotice.Visibility=Visibility.Collapsed;
}
/// <summary>
/// A null message falls back to the model status, while callers pass "" for an empty body. The
/// timer is restarted only for Success, so informational progress notices stay open until they are
/// replaced. Scrolling the notice into view is queued and rechecks the page first.
/// </summary>
private void ShowPatchNotice(string title,InfoBarSeverity severity,string? message=null)
{
_patchNoticeTimer.Stop();
PatchOperationNotice.Title=title;
PatchOperationNotice.Message=message??_model.Status;
PatchOperationNotice.Severity=severity;
PatchOperationNotice.Visibility=Visibility.Visible;
PatchOperationNotice.IsOpen=true;
if(severity==InfoBarSeverity.Success)_patchNoticeTimer.Start();
DispatcherQueue.TryEnqueue(()=>
 {
  if(IsLoaded&&_shell.CurrentPage=="detail")
   PatchOperationNotice.StartBringIntoView(
    new BringIntoViewOptions
    {
     AnimationDesired=false
    });
 });
}
private void Verify_Click(object s,RoutedEventArgs e){if(_model.CanVerify)_shell.Run(VerifyWithFeedbackAsync());}
private async Task VerifyWithFeedbackAsync()
{
ShowPatchNotice("Yama doğrulanıyor",InfoBarSeverity.Informational,"");
await _model.VerifyAsync(_shell.Lifetime);
if(!IsLoaded||_shell.CurrentPage!="detail")return;
// Verification counts as successful only when the last check reports the Turkish-patched state and
// no error was recorded. Severity ranks error first, then success, then warning.
bool verified=_model.LastPatchVerification==GameTargetFileState.VerifiedTurkishPatched
 &&!_model.HasError;
ShowPatchNotice(
 verified?"Yama dosyaları doğrulandı":"Yama doğrulanamadı",
 _model.HasError?InfoBarSeverity.Error
 :verified?InfoBarSeverity.Success:InfoBarSeverity.Warning);
}

private async Task RemoveWithFeedbackAsync()
{
ShowPatchNotice("Yama kaldırılıyor",InfoBarSeverity.Informational,"");
await _model.RemoveAsync(_shell.Lifetime);
if(!IsLoaded||_shell.CurrentPage!="detail")return;
// Removal counts as successful only when there is no error and the model no longer offers removal.
// That case gets the restored-from-backup message; every other case shows the model status.
bool removed=!_model.HasError&&!_model.CanRemove;
ShowPatchNotice(removed?"Yama kaldırıldı":"Yama kaldırılamadı",_model.HasError?InfoBarSeverity.Error:removed?InfoBarSeverity.Success:InfoBarSeverity.Warning,removed?"Özgün dosyalar yedekten geri yüklendi.":_model.Status);
}private void ForumNotice_CloseButtonClick(InfoBar sender,object args){_dismissedForumKey=ForumNoticeKey;ForumNotice.Visibility=Visibility.Collapsed;}
/// <summary>
/// Clearing the key set by the notice's close handler lets Update reopen the forum notice for the
/// new check, even when the key would otherwise match.
/// </summary>
private void ForumCheck_Click(object s,RoutedEventArgs e){_dismissedForumKey=null;_shell.Run(_model.CheckForumAsync(_shell.Lifetime));}
private void Forum_Click(object s,RoutedEventArgs e)=>_shell.OpenUrl(_model.Detail?.ForumUrl);
/// <summary>
/// Skipped while busy or before detail loads. The thank-you notice appears only when the dialog
/// reports a submission and the user is still on this page.
/// </summary>
private async void Feedback_Click(object s,RoutedEventArgs e){if(_model.IsBusy||_model.Detail is null)return;bool submitted=await Dialogs.ShowFeedbackDialogAsync(this,_model,_shell,_shell.Lifetime);if(submitted&&IsLoaded&&_shell.CurrentPage=="detail")ShowPatchNotice("Geri bildirim iletildi",InfoBarSeverity.Success,"Bildiriminiz EVVETEC ekibine ulaştı. Teşekkür ederiz.");}
private void Cancel_Click(object s,RoutedEventArgs e)=>_model.Cancel();
/// <summary>
/// The folder is passed to ProtectedPaths.Reject and must exist before anything opens. Under an
/// isolated UI runtime the launch is recorded instead of starting Explorer. The folder is given
/// through ArgumentList, and any failure is shown as a message.
/// </summary>
private async void OpenFolder_Click(object s,RoutedEventArgs e){if(!_model.CanOpenFolder)return;try{ProtectedPaths.Reject(_model.Folder);if(!Directory.Exists(_model.Folder))throw new DirectoryNotFoundException("Oyun klasörü bulunamadı.");if(IsolatedUiTestRuntime.Current is not null)IsolatedUiTestRuntime.TryRecordExternalLaunch("open_folder",_model.Folder!);else Process.Start(new ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={_model.Folder!}});}catch(System.Exception ex){await _shell.MessageAsync("Klasör açılamadı",ex.Message,InfoBarSeverity.Error);}}
/// <summary>
/// Routes through the click handler, so programmatic launches pass the same CanLaunch and target
/// checks.
/// </summary>
internal void LaunchSelected()=>Launch_Click(this,new RoutedEventArgs());
/// <summary>
/// A store target opens by shell execute. An executable target goes through ProtectedPaths.Reject,
/// must exist, and falls back to the folder as its working directory. The recent list is then
/// updated even in the isolated runtime. For example, a list of 20 with this game at index 5
/// becomes this game first, with the rest following and capped at 20.
/// </summary>
private async void Launch_Click(object s,RoutedEventArgs e){if(!_model.CanLaunch)return;(bool UsesSteam,string? Target,string? WorkingDirectory) target=_model.GetLaunchTarget();if(string.IsNullOrWhiteSpace(target.Target))return;try{if(IsolatedUiTestRuntime.Current is not null)IsolatedUiTestRuntime.TryRecordExternalLaunch(target.UsesSteam?"steam_launch":"exe_launch",target.Target);else if(target.UsesSteam)Process.Start(new ProcessStartInfo(target.Target){UseShellExecute=true});else{ProtectedPaths.Reject(target.Target);if(!File.Exists(target.Target))throw new FileNotFoundException("Doğrulanmış oyun uygulaması bulunamadı.");Process.Start(new ProcessStartInfo(target.Target){UseShellExecute=true,WorkingDirectory=target.WorkingDirectory??_model.Folder});}GameDefinition? game=_model.Detail;if(game is not null){var settingsStore=_model.Services.Settings;settingsStore.Value.RecentLaunches.RemoveAll(x=>x.GameId==game.GameId);settingsStore.Value.RecentLaunches.Insert(0,new GameLaunchEntry(game.GameId,System.DateTimeOffset.UtcNow));settingsStore.Value.RecentLaunches=settingsStore.Value.RecentLaunches.Take(20).ToList();await settingsStore.SaveAsync();}}catch(System.Exception ex){await _shell.MessageAsync("Oyun başlatılamadı",ex.Message,InfoBarSeverity.Error);}}

    private static bool HasPlayableVideo(GameDefinition? game) =>
        YouTubeVideo.GetId(game?.GameplayVideoUrl) is not null;

    /// <summary>
    /// Hiding the tab while it is checked or its section is visible moves to the overview, which
    /// also shuts down any player. The tab grid is then re-laid out for the changed visible set.
    /// </summary>
    private void SetVideoTabAvailability(bool available)
    {
        VideoTabButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available && (VideoTabButton.IsChecked == true || VideoInfo.Visibility == Visibility.Visible))
            SwitchTab("overview");
        ArrangeDetailTabs();
    }

    private static Microsoft.UI.Xaml.Style DetailStyle(string key) =>
        (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static Brush DetailBrush(string key) =>
        (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Every text built in code wraps and is selectable. The style is looked up from application
    /// resources by key.
    /// </summary>
    private static TextBlock Copy(string text, string style = "GpBody") =>
        new() { Text = text, Style = DetailStyle(style), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    private static StackPanel Stack(params UIElement[] items)
    {
        var stack = new StackPanel { Spacing = 9 };
        foreach (UIElement item in items) stack.Children.Add(item);
        return stack;
    }

    private static StackPanel Fact(string label, UIElement value)
    {
        var fact = new StackPanel { Spacing = 3 };
        fact.Children.Add(Copy(label, "GpCaption"));
        fact.Children.Add(value);
        return fact;
    }

    /// <summary>
    /// Maps the shared styles to detail styles by comparing style instances from the resources, so
    /// text whose style was changed after Copy is left alone. The Install tone inserts "Install"
    /// into the key, so "GdBody" becomes "GdInstallBody". Recursion goes through Panel children and
    /// Border content only.
    /// </summary>
    private static void StyleCardText(UIElement element, string tone)
    {
        if (element is TextBlock text)
        {
            foreach (var (shared, detail) in new[] { ("GpBody", "GdBody"), ("GpMuted", "GdMuted"), ("GpCaption", "GdCaption") })
            {
                if (ReferenceEquals(text.Style, DetailStyle(shared)))
                {
                    text.Style = DetailStyle(tone == "Install" ? detail.Replace("Gd", "GdInstall") : detail);
                    break;
                }
            }
        }
        if (element is Panel panel)
        {
            foreach (UIElement child in panel.Children) StyleCardText(child, tone);
        }
        else if (element is Border { Child: { } inner })
        {
            StyleCardText(inner, tone);
        }
    }

    /// <summary>
    /// Decorative layer that ignores hit testing. The art key combines tone and theme. Width is
    /// min(310 for Community or 280, 48% of the layer) and is pinned to the right edge; for
    /// example, Community at width 500 gives min(310, 240) = 240 at left 260. Place reruns on load,
    /// theme change and resize.
    /// </summary>
    private static Grid CardArtwork(string tone)
    {
        var layer = new Grid { IsHitTestVisible = false, CornerRadius = new CornerRadius(8) };
        var art = new ReferenceArtwork
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            CropToFill = true,
            Feather = new Thickness(74, 0, 0, tone == "Community" ? 16 : 10)
        };
        var canvas = new Canvas();
        canvas.Children.Add(art);
        layer.Children.Add(canvas);
        void Place()
        {
            art.Art = "detail-" + tone + "-" + (layer.ActualTheme == ElementTheme.Light ? "Light" : "Dark");
            art.Width = Math.Min(tone == "Community" ? 310 : 280, layer.ActualWidth * 0.48);
            art.Height = tone == "Community" ? 82 : layer.ActualHeight;
            Canvas.SetLeft(art, Math.Max(0, layer.ActualWidth - art.Width));
        }
        layer.Loaded += (_, _) => Place();
        layer.ActualThemeChanged += (_, _) => Place();
        layer.SizeChanged += (_, _) => Place();
        return layer;
    }

    /// <summary>
    /// Tone styling is applied to the content before assembly, so Copy's default styles become tone
    /// styles. The artwork sits beneath the body in one grid. ThemeShadow depth comes from the Z
    /// translation, so Community cards (6) look higher than the others (3). The title also becomes
    /// the card's automation name.
    /// </summary>
    private static Border InformationCard(string title, string eyebrow, string glyph, string tone, UIElement content, string? subtitle = null)
    {
        StyleCardText(content, tone);
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new FontIcon { Glyph = glyph, FontSize = 20, Style = DetailStyle("Gd" + tone + "Icon") };
        header.Children.Add(new Border { Style = DetailStyle("Gd" + tone + "Plate"), Child = icon });
        var heading = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, tone == "Community" ? 38 : 0, 0)
        };
        heading.Children.Add(Copy(eyebrow, "Gd" + tone + "Eyebrow"));
        heading.Children.Add(Copy(title, "GdTitle"));
        if (subtitle is not null) heading.Children.Add(Copy(subtitle, "GdCaption"));
        Grid.SetColumn(heading, 1);
        header.Children.Add(heading);
        var body = new StackPanel { Spacing = 6, Padding = new Thickness(15, 10, 15, 10) };
        body.Children.Add(header);
        if (tone != "Community")
            body.Children.Add(new Border { Height = 1, Margin = new Thickness(54, -2, 0, 0), Style = DetailStyle("Gd" + tone + "Rule") });
        body.Children.Add(content);
        var surface = new Grid { CornerRadius = new CornerRadius(8) };
        surface.Children.Add(CardArtwork(tone));
        surface.Children.Add(body);
        var card = new Border { Style = DetailStyle("Gd" + tone + "Card"), Child = surface };
        card.Shadow = new ThemeShadow();
        card.Translation = new System.Numerics.Vector3(0, 0, tone == "Community" ? 6 : 3);
        AutomationProperties.SetName(card, title);
        return card;
    }

    /// <summary>
    /// One-way binding to a model property named by string, so the text follows that property's
    /// change notifications without any code in this view.
    /// </summary>
    private TextBlock CommunityText(string property, string style, string id)
    {
        var text = Copy("", style);
        text.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding
        {
            Source = _model,
            Path = new PropertyPath(property),
            Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay
        });
        AutomationProperties.SetAutomationId(text, id);
        return text;
    }

    /// <summary>
    /// The "Katılım" tile wraps its value and uses 13.5 pt for text longer than 14 characters, or
    /// 17 otherwise. This is applied on load and on every text change. The nullable compact flag
    /// makes the first SizeChanged always apply a layout. Below the width threshold, the numbers
    /// move under the smaller icon and span both columns.
    /// </summary>
    private Border CommunityTile(string title, string glyph, string tone, string valueProperty, string hintProperty, string id)
    {
        var value = CommunityText(valueProperty, title == "Katılım" ? "GdParticipationValue" : "GdMetricValue", id);
        if (title == "Katılım")
        {
            value.TextWrapping = TextWrapping.Wrap;
            value.RegisterPropertyChangedCallback(TextBlock.TextProperty, (s, _) =>
            {
                if (s is TextBlock block) block.FontSize = (block.Text?.Length ?? 0) > 14 ? 13.5 : 17;
            });
            value.Loaded += (_, _) => value.FontSize = (value.Text?.Length ?? 0) > 14 ? 13.5 : 17;
        }
        AutomationProperties.SetLiveSetting(value, AutomationLiveSetting.Polite);
        var hint = CommunityText(hintProperty, "GdMetricCaption", id + "Hint");
        var caption = Copy(title, "GdMetricCaption");
        var icon = new FontIcon { Glyph = glyph, FontSize = 24, Style = DetailStyle("Gd" + tone + "MetricIcon") };
        var plate = new Border { Style = DetailStyle("Gd" + tone + "MetricPlate"), Child = icon, VerticalAlignment = VerticalAlignment.Top };
        var body = new Grid { ColumnSpacing = 10, RowSpacing = 3 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(plate);
        Grid.SetRowSpan(plate, 2);
        Grid.SetColumn(caption, 1);
        body.Children.Add(caption);
        var numbers = new StackPanel { Spacing = 2 };
        numbers.Children.Add(value);
        numbers.Children.Add(hint);
        Grid.SetColumn(numbers, 1);
        Grid.SetRow(numbers, 1);
        body.Children.Add(numbers);
        var tile = new Border { Style = DetailStyle("Gd" + tone + "Tile"), Child = body };
        bool? compact = null;
        tile.SizeChanged += (_, e) =>
        {
            bool narrow = e.NewSize.Width < (title == "Katılım" ? 240 : 155);
            if (compact == narrow) return;
            compact = narrow;
            plate.Width = narrow ? 32 : 46;
            plate.Height = narrow ? 32 : 46;
            icon.FontSize = narrow ? 20 : 24;
            Grid.SetRowSpan(plate, narrow ? 1 : 2);
            Grid.SetColumn(numbers, narrow ? 0 : 1);
            Grid.SetColumnSpan(numbers, narrow ? 2 : 1);
            body.ColumnSpacing = narrow ? 7 : 10;
        };
        // Only the "Katılım" tile gets a tooltip, bound to the model's ForumInfo text.
        if (title == "Katılım")
            ToolTipService.SetToolTip(tile, CommunityText("ForumInfo", "GpBody", id + "Status"));
        return tile;
    }

    private Border CommunityCard()
    {
        // Three equal star columns, with one tile in each column in the order declared below.
        var metrics = new Grid { ColumnSpacing = 8 };
        for (int i = 0; i < 3; i++)
            metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Border[] tiles =
        [
            CommunityTile("Kurulum", "\uE896", "Mint", "CommunityInstalls", "CommunityInstallLabel", "CommunityInstalls"),
            CommunityTile("Forum", "\uE890", "Patch", "CommunityViews", "CommunityViewsLabel", "CommunityViews"),
            CommunityTile("Katılım", "\uE8F2", "Community", "CommunityParticipation", "CommunityParticipationLabel", "CommunityParticipation")
        ];
        for (int i = 0; i < tiles.Length; i++)
        {
            Grid.SetColumn(tiles[i], i);
            metrics.Children.Add(tiles[i]);
        }
        var card = InformationCard("Topluluk Bilgileri", "TOPLULUK", "\uE716", "Community", metrics, "Forum hareketi, katılım durumu ve topluluk popülerliği");
        AutomationProperties.SetAutomationId(card, "DetailCommunityCard");
        return card;
    }

    /// <summary>
    /// Columns = clamp(floor((width + 12) / 380), 1, min(2, n)). For example, width 760 gives 772 /
    /// 380 = 2.03, so 2 columns; width 700 gives 1. The first call runs before layout at width 0,
    /// so it yields one column. After that, definitions are rebuilt only when the column count
    /// changes.
    /// </summary>
    private static Grid CardGrid(params UIElement[] cards)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        foreach (UIElement card in cards) grid.Children.Add(card);
        void Arrange()
        {
            int columns = Math.Max(1, Math.Min(Math.Min(2, cards.Length), (int)((grid.ActualWidth + 12) / 380)));
            if (grid.ColumnDefinitions.Count == columns && grid.RowDefinitions.Count != 0) return;
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int i = 0; i < columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < (cards.Length + columns - 1) / columns; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cards.Length; i++)
            {
                Grid.SetColumn((FrameworkElement)cards[i], i % columns);
                Grid.SetRow((FrameworkElement)cards[i], i / columns);
            }
        }
        grid.SizeChanged += (_, _) => Arrange();
        Arrange();
        return grid;
    }

    /// <summary>
    /// Rebuilds every content section from the model's current detail: the overview cards, the
    /// installation and community cards, the release notes and the team tab.
    /// </summary>
    private void RenderPremiumContent()
    {
        GameDefinition? game = _model.Detail;
        if (game is null) return;
        OverviewContent.Children.Clear();
        var description = Copy(_model.DetailDescription, "GpMuted");
        AutomationProperties.SetAutomationId(description, "DetailFullDescription");
        var about = Stack(description);
        if (game.Tags.Count > 0)
            about.Children.Add(Copy(string.Join(" · ", game.Tags), "GpCaption"));
        OverviewContent.Children.Add(CardGrid(
            InformationCard("Oyun Hakkında", "AÇIKLAMA", "\uE8BD", "About", about),
            InformationCard("Türkçe Yama Bilgileri", "YAYIN BİLGİSİ", "\uE9D9", "Patch", ReleaseFacts(game))));
        BuildInstallationCards();
        RenderReleaseNotes();
        RenderTeam(_model.PublicSupporters);
    }

    /// <summary>
    /// A new row is added at each even index, so three facts give two rows with the third at row 1,
    /// column 0. The publish date is converted to local time and formatted with Turkish month
    /// names.
    /// </summary>
    private Grid ReleaseFacts(GameDefinition game)
    {
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var facts = new List<(string Label, string Value)>
        {
            ("Yama sürümü", "v" + game.PatchVersion),
            ("Desteklenen oyun sürümleri", _model.SupportedVersions),
            ("Yayın tarihi", game.LastPublishedAt is { } published
                ? published.ToLocalTime().ToString("dd MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
                : "Paylaşılmadı")
        };
        for (int i = 0; i < facts.Count; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var value = Copy(facts[i].Value, "GpBody");
            if (i == 0) AutomationProperties.SetAutomationId(value, "DetailVersionBadge");
            var fact = Fact(facts[i].Label, value);
            Grid.SetColumn(fact, i % 2);
            Grid.SetRow(fact, i / 2);
            grid.Children.Add(fact);
        }
        return grid;
    }

    /// <summary>
    /// Makes the given definition the source for the notes and selects its first edition. The
    /// selector is always shown once a definition is rendered.
    /// </summary>
    private void UpdateNotesSelection(GameDefinition game)
    {
        _notesGame = game;
        var editions = ReleaseNotesPresentation.Create(game);
        NotesVersions.ItemsSource = editions;
        NotesVersions.Visibility = Visibility.Visible;
        NotesVersions.SelectedItem = editions[0];
    }

    /// <summary>
    /// Checks account access and then reloads the definition from the catalog. The result is used
    /// only if no newer refresh or Prepare happened and the view still shows the same game.
    /// Cancellation only hides the status, and the listed I/O, HTTP, JSON and access failures leave
    /// a retry hint, in both cases only for the current generation.
    /// </summary>
    private async Task RefreshNotesAsync()
    {
        string? id = _gameId;
        if (id is null) return;
        int generation = ++_notesGeneration;
        NotesLoadStatus.Text = "Notlar güncelleniyor…";
        NotesLoadStatus.Visibility = Visibility.Visible;
        try
        {
            await _model.Services.RequireAccessAsync(AccountAccessOperation.GameDetail, _shell.Lifetime, id, true);
            GameDefinition? game = await _model.Services.Catalog.GetGameDefinitionAsync(id, _shell.Lifetime);
            if (generation != _notesGeneration || id != _gameId) return;
            if (game?.GameId != id) throw new InvalidDataException("Oyun notu yanıtı eşleşmedi.");
            _notesRefreshCount++;
            UpdateNotesSelection(game!);
            RenderReleaseNotes();
            NotesLoadStatus.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            if (generation == _notesGeneration) NotesLoadStatus.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception) when (exception is IOException or System.Net.Http.HttpRequestException or JsonException or AccountAccessException)
        {
            if (generation == _notesGeneration)
            {
                NotesLoadStatus.Text = "Notlar yenilenemedi. Yeniden denemek için Notlar sekmesini açın.";
                NotesLoadStatus.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Versions are shown only when the edition lists its own versions that differ from the game's,
    /// compared in ordinal order regardless of sequence. For example, ["1.1", "1.0"] against
    /// ["1.0", "1.1"] counts as the same and stays hidden. Blank markdown clears the body and hides
    /// the metadata.
    /// </summary>
    private void RenderReleaseNotes()
    {
        GameDefinition? game = _notesGame;
        if (game is null) return;
        var edition = NotesVersions.SelectedItem as ReleaseNotesEdition;
        _notesMarkdown = edition?.Markdown;
        bool ownVersions = edition?.SupportedVersions is { Count: > 0 } versions
            && !versions.Order(StringComparer.Ordinal).SequenceEqual(game.SupportedGameVersions.Order(StringComparer.Ordinal));
        NotesMetadata.Text = ownVersions
            ? "Bu yayının desteklediği oyun sürümleri: " + string.Join(", ", edition!.SupportedVersions)
            : "";
        NotesMetadata.Visibility = ownVersions ? Visibility.Visible : Visibility.Collapsed;
        NotesBody.Children.Clear();
        if (string.IsNullOrWhiteSpace(_notesMarkdown))
        {
            NotesMetadata.Visibility = Visibility.Collapsed;
            return;
        }
        var body = new StackPanel { Spacing = 2 };
        MarkdownPresenter.Render(body, _notesMarkdown, null, true);
        var content = Stack(
            Copy("Sürüm Notları", "GpSection"),
            new Border { Height = 1, Background = DetailBrush("GpStrokeBrush") },
            body);
        var card = new Border { Style = DetailStyle("GpPanelStyle"), Padding = new Thickness(20), Child = content };
        AutomationProperties.SetAutomationId(card, "ReleaseNotesContentCard");
        NotesBody.Children.Add(card);
    }

    /// <summary>
    /// Creates new value TextBlocks for the rebuilt cards and clears _backupKey, so the
    /// RefreshInstallationCards call at the end always starts a backup lookup for them.
    /// </summary>
    private void BuildInstallationCards()
    {
        _detectedValue = Copy("", "GpBody");
        AutomationProperties.SetAutomationId(_detectedValue, "DetectedGameVersion");
        _folderValue = Copy("", "GpBody");
        _folderValue.TextWrapping = TextWrapping.NoWrap;
        _folderValue.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(_folderValue, "FolderLabel");
        _validationValue = Copy("", "GpMuted");
        _backupValue = Copy("", "GpBody");
        _backupKey = null;
        AutomationProperties.SetAutomationId(_backupValue, "DetailBackupInfo");
        InstallFacts.Children.Clear();
        var facts = new Grid { ColumnSpacing = 16, RowSpacing = 10 };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var detected = Fact("Algılanan oyun sürümü", _detectedValue);
        facts.Children.Add(detected);
        var folder = Fact("Gerçek kurulum yolu", _folderValue);
        Grid.SetColumn(folder, 1);
        facts.Children.Add(folder);
        var backup = Fact("Yedek bilgisi", _backupValue);
        Grid.SetRow(backup, 1);
        Grid.SetColumnSpan(backup, 2);
        facts.Children.Add(backup);
        ToolTipService.SetToolTip(backup, "Özgün dosyalar kurulumdan önce yedeklenir. Geri yükleme, Launcher kurulum kaydı ve doğrulanan yedek üzerinden yapılır; kurulum kaydı yoksa sunulmaz.");
        InstallFacts.Children.Add(CardGrid(
            InformationCard("Kurulum Bilgileri", "KURULUM BİLGİLERİ", "\uE8B7", "Install", Stack(facts, _validationValue)),
            CommunityCard()));
        RefreshInstallationCards();
    }

    /// <summary>
    /// Runs on every matching Update and only rewrites texts. Without a validation message and
    /// outside maintenance, a folder-selection hint is shown; otherwise the line collapses. A new
    /// backup lookup starts only when the composite key changes.
    /// </summary>
    private void RefreshInstallationCards()
    {
        if (_detectedValue is null) return;
        _detectedValue.Text = _model.DetectedVersion;
        bool hasFolder = !string.IsNullOrWhiteSpace(_model.Folder);
        _folderValue!.Text = hasFolder ? _model.Folder : "Henüz oyun klasörü seçilmedi";
        ToolTipService.SetToolTip(_folderValue, hasFolder ? _model.Folder : null);
        string validation = !string.IsNullOrWhiteSpace(_model.Validation)
            ? _model.Validation
            : !_model.IsPatchInMaintenance && !hasFolder
                ? "Oyun klasörü seçildiğinde Türkçe yamayı tek tıkla kurabilirsiniz."
                : "";
        _validationValue!.Text = validation;
        _validationValue.Visibility = string.IsNullOrWhiteSpace(validation) ? Visibility.Collapsed : Visibility.Visible;
        string key = _gameId + "\n" + _model.Folder + "\n" + _model.InstalledText + "\n" + _model.PatchIsCurrent;
        if (key != _backupKey)
        {
            _backupKey = key;
            _backupReady = LoadBackupInfoAsync(key, _gameId, _model.Folder, _backupValue!);
            _shell.Run(_backupReady);
        }
    }

    /// <summary>
    /// Without a record, the message depends on whether the patch is current and whether it only
    /// adds files. With a record, it reports whether the record holds an original backup. The
    /// result or the read error is written only if the key is still current and the target is still
    /// the live TextBlock.
    /// </summary>
    private async Task LoadBackupInfoAsync(string key, string? gameId, string? folder, TextBlock target)
    {
        target.Text = "Yedek kaydı inceleniyor…";
        if (string.IsNullOrWhiteSpace(folder) || gameId is null)
        {
            target.Text = "Oyun klasörü seçilmedi; yedek kaydı denetlenmedi.";
            return;
        }
        try
        {
            InstalledPatchRecord? record = await _model.Services.ReadInstallationAsync(gameId, folder, _shell.Lifetime, _model.Detail?.Slug);
            if (key != _backupKey || !ReferenceEquals(target, _backupValue)) return;
            target.Text = record is null
                ? _model.PatchIsCurrent
                    ? GameFolderPatchInspector.IsAddOnlyPatch(_model.Detail)
                        ? "Ek dosya (ADD) yaması kurulu; özgün oyun dosyaları değiştirilmediğinden doğrudan kaldırılabilir."
                        : "Özgün dosya yedeği kaydı yok; Yamayı Yeniden Kur / Onar ile Türkçe yamayı yenileyebilirsiniz."
                    : "Bu kurulum yolu için Launcher yedek kaydı yok."
                : record.HasOriginalBackup
                    ? "Kurulum kaydında özgün dosya yedeği var."
                    : "Kurulum kaydında özgün dosya yedeği bulunmuyor.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            if (key == _backupKey && ReferenceEquals(target, _backupValue))
                target.Text = "Yedek kaydı şu anda okunamadı.";
        }
    }

    /// <summary>
    /// The team tab appears only when at least one supporter is both enabled and public. When it
    /// hides, the module is dropped and a visible team section falls back to the overview. The tabs
    /// are re-laid out in both cases.
    /// </summary>
    private void RenderTeam(IReadOnlyList<SupporterDefinition> supporters)
    {
        Team.Children.Clear();
        bool anyPublic = supporters.Any(person => person.Enabled && person.DisplayPublicly);
        TeamTabButton.Visibility = anyPublic ? Visibility.Visible : Visibility.Collapsed;
        if (TeamTabButton.Visibility != Visibility.Visible)
        {
            _contributors = null;
            if (Team.Visibility == Visibility.Visible) SwitchTab("overview");
            ArrangeDetailTabs();
            return;
        }
        _contributors = new ContributorModule(supporters, _shell.OpenUrl);
        Team.Children.Add(_contributors);
        ArrangeDetailTabs();
    }

    /// <summary>
    /// Refused unless the flag is present, the page is "03-tabs" or "03-team", and the model is
    /// signed in. Supporters are read from a JSON fixture under the module root and cut to the
    /// requested count.
    /// </summary>
    private SupporterDefinition[] LoadContributorCaptureData(int count)
    {
        string? page = Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE");
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || page is not ("03-tabs" or "03-team") || !_model.SignedIn)
            throw new InvalidOperationException("Örnek katkıcılar yalnız açık görsel test kipinde kullanılabilir.");
        string path = Path.Combine(DevelopmentPaths.ModuleRoot, "tools", "fixtures", "contributor-visual-cases.json");
        return (JsonSerializer.Deserialize<SupporterDefinition[]>(File.ReadAllText(path)) ?? []).Take(count).ToArray();
    }

    /// <summary>
    /// Requires page "03-team". Only the first child of the team panel is kept before the module is
    /// marked as a controlled sample.
    /// </summary>
    internal void ShowContributorCaptureState(int count)
    {
        if (Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE") != "03-team")
            throw new InvalidOperationException("Yanlış katkıcı test kapsamı.");
        RenderTeam(LoadContributorCaptureData(count));
        while (Team.Children.Count > 1) Team.Children.RemoveAt(1);
        _contributors!.MarkControlledSample();
    }

    internal object CheckContributorLayoutForCapture() => _contributors!.CheckLayoutForCapture();

    internal Task WaitForContributorAvatarsForCapture() => _contributors!.WaitForAvatarsForCapture(_shell.Lifetime);

    internal int ShownContributorCount => _contributors?.DisplayedCount ?? 0;

    internal void InvokeMoreContributorsForCapture() => _contributors!.InvokeMoreForCapture();

    /// <summary>
    /// Allowed only for page "03-tabs". CheckContributorBoundaryForCapture counts on this throwing
    /// in other sessions and checks that the model's supporters stay unchanged.
    /// </summary>
    internal void ShowControlledDetailSample(string key)
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-premium") || Environment.GetEnvironmentVariable("EVVETEC_CAPTURE_PAGE") != "03-tabs" || !_model.SignedIn)
            throw new InvalidOperationException("Örnek görünüm yalnız açık görsel yakalama oturumunda kullanılabilir.");
        if (key == "team")
        {
            RenderTeam(LoadContributorCaptureData(6));
            while (Team.Children.Count > 1) Team.Children.RemoveAt(1);
            _contributors!.MarkControlledSample();
        }
    }

    /// <summary>
    /// Each visible tab must lie inside the tab grid within 0.5 px, be at least 100 px wide, and
    /// not overlap any tab placed before it by more than 0.5 px on both axes.
    /// </summary>
    internal void CheckDetailTabBoundsForCapture()
    {
        var placed = new List<Windows.Foundation.Rect>();
        foreach (FrameworkElement tab in Tabs.Children)
        {
            if (tab.Visibility != Visibility.Visible) continue;
            var origin = tab.TransformToVisual(Tabs).TransformPoint(default);
            var bounds = new Windows.Foundation.Rect(origin.X, origin.Y, tab.ActualWidth, tab.ActualHeight);
            if (bounds.X < 0 || bounds.Right > Tabs.ActualWidth + 0.5 || bounds.Width < 100)
                throw new InvalidOperationException("Ayrıntı sekmesi kırpılıyor.");
            foreach (var other in placed)
            {
                if (bounds.Left < other.Right - 0.5 && bounds.Right > other.Left + 0.5 &&
                    bounds.Top < other.Bottom - 0.5 && bounds.Bottom > other.Top + 0.5)
                    throw new InvalidOperationException("Ayrıntı sekmeleri örtüşüyor.");
            }
            placed.Add(bounds);
        }
    }

    /// <summary>
    /// Publishing needs both the shell's native diagnostics and the environment variable set to
    /// "1".
    /// </summary>
    private bool ForumQa =>
        _shell.NativeDiagnosticsEnabled && Environment.GetEnvironmentVariable("EVVETEC_TEST_FORUM") == "1";

    /// <summary>
    /// Runs from every Update while enabled and overwrites the same file, so it always holds the
    /// latest forum state together with the scroll extent and viewport widths.
    /// </summary>
    private void PublishForumQa()
    {
        if (!ForumQa || _model.Detail is not { } game) return;
        File.WriteAllText(Path.Combine(QaOutput.Root, "forum-state.json"), JsonSerializer.Serialize(new
        {
            game.GameId,
            game.ForumThreadId,
            game.ForumUrl,
            _model.ForumInfo,
            _model.ForumChecking,
            _model.ForumConfirmed,
            _model.ForumFeedbackVisible,
            _model.CanCheckForum,
            _model.SignedIn,
            _model.Allowed,
            _model.IsBusy,
            _model.HasError,
            Phase = _model.Phase.ToString(),
            game.ForumEntitlement,
            DiagnosticReasonCode = game.ForumEntitlement?.DiagnosticReasonCode,
            HttpStatus = game.ForumEntitlement?.HttpStatus,
            ExtentWidth = DetailScroll.ExtentWidth,
            ViewportWidth = DetailScroll.ViewportWidth
        }));
    }

    internal Task WaitForInstallationInfoForCapture() => _backupReady;

    internal void ScrollDetailTopForCapture() => DetailScroll.ChangeView(null, 0, null, true);

    internal void ScrollInstallationInfoForCapture() =>
        InstallFacts.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 0 });

    /// <summary>
    /// Depth-first walk of the visual tree that collects the text of every TextBlock. Text held in
    /// Inlines is read through the Text property.
    /// </summary>
    private static List<string> CaptureTexts(DependencyObject root)
    {
        var result = new List<string>();
        void Walk(DependencyObject node)
        {
            if (node is TextBlock block) result.Add(block.Text);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Walk(VisualTreeHelper.GetChild(node, i));
        }
        Walk(root);
        return result;
    }

    /// <summary>
    /// Expects the visible buttons in the listed order, with Video removed when there is no
    /// playable video. The VideoTabButton is matched by reference instead of by Content. All but
    /// the last two must be toggles, and the last two must not be. Automation ids fall back to
    /// element names. From a width of 1000, every button must share the first one's row within 1
    /// px.
    /// </summary>
    internal object CheckSixTabsForCapture()
    {
        UpdateLayout();
        CheckDetailTabBoundsForCapture();
        bool hasVideo = HasPlayableVideo(_model.Detail);
        string[] expected = new[] { "Açıklama", "Notlar", "Video", "Ekip", "Forum ↗", "Hata Bildir" }
            .Where(name => hasVideo || name != "Video").ToArray();
        ButtonBase[] buttons = Tabs.Children.OfType<ButtonBase>().Where(b => b.Visibility == Visibility.Visible).ToArray();
        if (!buttons.Select(b => ReferenceEquals(b, VideoTabButton) ? "Video" : b.Content?.ToString() ?? "").SequenceEqual(expected))
            throw new InvalidOperationException("Sekme düğmelerinin sırası/adı/görünürlüğü hatalı.");
        if (buttons.Take(expected.Length - 2).Any(b => b is not ToggleButton) || buttons.TakeLast(2).Any(b => b is ToggleButton))
            throw new InvalidOperationException("Sekme/dış eylem ayrımı bozuldu.");
        GameDefinition game = _model.Detail!;
        if (ForumButton.IsEnabled != EvvetecBranding.IsAllowedUrl(game.ForumUrl) || !FeedbackButton.IsEnabled)
            throw new InvalidOperationException("Oyun özel dış bağlantı bağları değişti.");
        List<string> overview = CaptureTexts(OverviewContent);
        if (overview.Count(text => text == _model.DetailDescription) != 1 || GameSummary.Text == _model.DetailDescription)
            throw new InvalidOperationException("Tam açıklama kayboldu veya başlıkta yinelendi.");
        if (_detectedValue!.Text != _model.DetectedVersion ||
            _folderValue!.Text != (string.IsNullOrWhiteSpace(_model.Folder) ? "Henüz oyun klasörü seçilmedi" : _model.Folder))
            throw new InvalidOperationException("Algılanan sürüm/gerçek yol bağı kayboldu.");
        if (!overview.Contains(_model.SupportedVersions) || !CaptureTexts(InstallFacts).Contains("Kurulum Bilgileri"))
            throw new InvalidOperationException("Açıklama kurulum/yama bilgileri eksik.");
        var ids = new List<string>();
        void Collect(DependencyObject node)
        {
            string name = AutomationProperties.GetAutomationId(node);
            if (string.IsNullOrEmpty(name) && node is FrameworkElement element) name = element.Name;
            if (!string.IsNullOrEmpty(name)) ids.Add(name);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                Collect(VisualTreeHelper.GetChild(node, i));
        }
        Collect(this);
        foreach (string id in new[] { "DetailOverviewTab", "DetailVideoTab", "DetailForumLink", "DetailFeedbackLink", "DetailVersionBadge", "DetectedGameVersion", "FolderLabel", "InstallButton", "OpenFolderButton", "LaunchGameButton", "FolderButton", "VerifyButton", "CheckForumButton" })
        {
            if (!ids.Contains(id)) throw new InvalidOperationException("Mevcut AutomationId kayboldu: " + id);
        }
        Windows.Foundation.Rect[] rects = buttons
            .Select(b => b.TransformToVisual(Tabs).TransformBounds(new Windows.Foundation.Rect(0, 0, b.ActualWidth, b.ActualHeight)))
            .ToArray();
        if (ActualWidth >= 1000 && rects.Any(r => Math.Abs(r.Y - rects[0].Y) > 1))
            throw new InvalidOperationException("Normal pencerede altı düğme tek sırada değil.");
        return new
        {
            TabNames = expected,
            TabCount = expected.Length - 2,
            ExternalActions = 2,
            Columns = _tabColumns,
            Rows = Tabs.RowDefinitions.Count,
            Width = ActualWidth,
            Overlap = false,
            DescriptionOnce = true,
            InstallationBound = true,
            DetectedVersion = _detectedValue.Text,
            Folder = _folderValue.Text,
            Backup = _backupValue!.Text,
            game.ForumUrl,
            game.FeedbackUrl,
            AutomationIdsKept = true
        };
    }

    /// <summary>
    /// Renders each edition in turn and requires one card whose markdown matches the edition, then
    /// restores the previous selection. A synthetic 350-line list rendered at 640 px must still
    /// contain its last line.
    /// </summary>
    internal object CheckAllNotesForCapture()
    {
        object? previous = NotesVersions.SelectedItem;
        ReleaseNotesEdition[] editions = NotesVersions.Items.Cast<ReleaseNotesEdition>().ToArray();
        foreach (var edition in editions)
        {
            NotesVersions.SelectedItem = edition;
            RenderReleaseNotes();
            if (NotesBody.Children.Count != 1 || _notesMarkdown != edition.Markdown)
                throw new InvalidOperationException("Tek kart veya gerçek not bağı bozuldu.");
        }
        NotesVersions.SelectedItem = previous;
        RenderReleaseNotes();
        var sample = new StackPanel();
        MarkdownPresenter.Render(sample, string.Join('\n', Enumerable.Range(1, 350).Select(i => "- Satır " + i)), null, true);
        sample.Measure(new Windows.Foundation.Size(640, double.PositiveInfinity));
        sample.Arrange(new Windows.Foundation.Rect(0, 0, 640, sample.DesiredSize.Height));
        if (!CaptureTexts(sample).Any(text => text.Contains("Satır 350")))
            throw new InvalidOperationException("Not metni kırpıldı.");
        return new
        {
            Count = editions.Length,
            Source = "releaseNotesMarkdown",
            FullTextRendered = true,
            Editions = editions.Select(e => new { e.Version, e.Identity, e.SourcePath })
        };
    }

    /// <summary>
    /// Stops the timer and the player before unsubscribing, so neither can call back into the view
    /// once the model link is gone.
    /// </summary>
    public void Dispose()
    {
        _patchNoticeTimer.Stop();
        StopVideo();
        _model.PropertyChanged -= ModelChanged;
    }

    /// <summary>
    /// Exposes the view to UI Automation as a pane with a fixed class name and a fixed accessible
    /// name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new DetailPeer(this);

    private sealed class DetailPeer : FrameworkElementAutomationPeer
    {
        public DetailPeer(GameDetailView owner) : base(owner)
        {
        }

        protected override string GetClassNameCore() => "GameDetailView";

        protected override string GetNameCore() => "Oyun ayrıntıları";

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
    }
}
