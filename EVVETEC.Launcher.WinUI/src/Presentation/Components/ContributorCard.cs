/*
 * A contributor card control shows a supporter's name, role badge and forum avatar, with colors
 * set by the supporter's accent and the card's position. The constructor fills in text,
 * accessibility names and brushes once, and it enables the profile link only when the URL passes
 * the branding allow-list. Loading the card starts an avatar fetch whose task is exposed through
 * AvatarReady, and unloading cancels that fetch. Pointer enter and exit fade a hover glow, or set
 * it at once when effects or system animations are off.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using EVVETEC.Shared.Branding;
using EVVETEC.Shared.Models;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class ContributorCard : UserControl
{
    readonly Action<string>? _open; readonly string? _profile; readonly string? _avatarUrl;
    CancellationTokenSource? _avatarLoad;
    /// <summary>
    /// Starts as a completed task, so awaiting AvatarReady before Loaded fires returns at once.
    /// </summary>
    Task _avatarReady = Task.CompletedTask;
    internal Task AvatarReady => _avatarReady;
    /// <summary>
    /// True only while an image is assigned; it becomes false again when the image fails, times out
    /// or the fetch throws.
    /// </summary>
    internal bool HasForumAvatar => Avatar.ProfilePicture is not null;
    internal ContributorCard(SupporterDefinition person, Action<string> open, int ordinal = 0)
    {
        InitializeComponent(); _open = open;
        _avatarUrl = EVVETEC.Application.ForumAvatarUrl.FromSupporter(person);
        // Each Loaded event starts a new fetch and replaces the stored task, while Unloaded only
        // cancels it.
        Loaded += (_, _) => _avatarReady = LoadAvatarAsync();
        Unloaded += (_, _) => _avatarLoad?.Cancel();
        ContributorName.Text = person.DisplayName; Avatar.DisplayName = person.DisplayName; ContributorRole.Text = person.RoleOrTier ?? "";
        bool hasRole = !string.IsNullOrWhiteSpace(person.RoleOrTier); RoleBadge.Visibility = hasRole ? Visibility.Visible : Visibility.Collapsed; MissingRole.Visibility = hasRole ? Visibility.Collapsed : Visibility.Visible;
        // A URL rejected by the allow-list becomes null, which disables the link and turns
        // Profile_Click into a no-op.
        _profile = EvvetecBranding.IsAllowedUrl(person.ForumProfileUrl) ? person.ForumProfileUrl : null; NameLink.IsEnabled = _profile is not null;
        AutomationProperties.SetName(NameLink, person.DisplayName); AutomationProperties.SetHelpText(NameLink, _profile is null ? "Profil bağlantısı paylaşılmadı" : "Forum profilini aç");

        Windows.UI.Color accent = person.Accent switch { SupporterAccent.Emerald or SupporterAccent.LegacyGreen => Colors.MediumSpringGreen, SupporterAccent.Violet or SupporterAccent.LegacyPurple => ColorHelper.FromArgb(255, 164, 119, 255), SupporterAccent.Amber or SupporterAccent.LegacyGold => ColorHelper.FromArgb(255, 255, 190, 62), SupporterAccent.Rose or SupporterAccent.LegacyRose => ColorHelper.FromArgb(255, 255, 128, 175), _ => ColorHelper.FromArgb(255, 0, 191, 255) };
        // Violet accents and odd ordinals get a purple ring, the rest blue; an Emerald card at
        // ordinal 3 is purple and at ordinal 2 is blue, so neighbouring cards alternate.
        Windows.UI.Color ring = person.Accent is SupporterAccent.Violet or SupporterAccent.LegacyPurple || ordinal % 2 == 1 ? ColorHelper.FromArgb(255, 159, 77, 255) : ColorHelper.FromArgb(255, 0, 194, 255);
        // The outer ring scales green to 65%: a purple ring (159,77,255) gives green 50.
        var frame = new SolidColorBrush(ring); CardFace.BorderBrush = HoverGlow.BorderBrush = RingInner.Stroke = frame; RingOuter.Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, ring.R, (byte)(ring.G * .65), ring.B));
        CardFace.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 3, 16, 32)); RoleBadge.BorderBrush = ContributorRole.Foreground = new SolidColorBrush(accent); RoleBadge.Background = new SolidColorBrush(ColorHelper.FromArgb(40, accent.R, accent.G, accent.B));
        var shade = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        shade.GradientStops.Add(new() { Color = ColorHelper.FromArgb(248, 2, 15, 31) });
        // The middle stop takes a tint from the ring: a blue ring (0,194,255) gives red 0 and blue
        // 42.
        shade.GradientStops.Add(new() { Color = ColorHelper.FromArgb(140, (byte)(ring.R / 8), 10, (byte)(ring.B / 6)), Offset = .62 });
        shade.GradientStops.Add(new() { Color = ColorHelper.FromArgb(245, 2, 12, 28), Offset = 1 });
        CardShade.Background = shade; AutomationProperties.SetName(this, person.DisplayName + (hasRole ? " · " + person.RoleOrTier : ""));
    }

    private async Task LoadAvatarAsync()
    {
        // Cancel any stale request, time out at five seconds, and clear the
        // image whenever loading fails.
        _avatarLoad?.Cancel(); _avatarLoad?.Dispose(); _avatarLoad = new CancellationTokenSource();
        CancellationToken token = _avatarLoad.Token;
        // With no URL or no services the picture is left as it is and the task completes at once.
        if (_avatarUrl is null || App.Services is null) return;
        try
        {
            // The third argument carries the current UTC day, so it differs from one day to the
            // next.
            string? path = await App.Services.Images.GetAsync(_avatarUrl, null, "forum-avatar-" + DateTime.UtcNow.ToString("yyyyMMdd"), token);
            // Rechecked after the await, so a cancelled or unloaded card never gets a late
            // picture.
            if (path is null || token.IsCancellationRequested || !IsLoaded) return;
            // Continuations run asynchronously so the await below does not resume inside the image
            // event handler.
            var image = new BitmapImage { DecodePixelWidth = 96 }; var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            image.ImageOpened += (_, _) => loaded.TrySetResult(true); image.ImageFailed += (_, _) => loaded.TrySetResult(false); image.UriSource = new Uri(path);
            // A failed open clears the picture, and after five seconds WaitAsync throws a
            // TimeoutException, which the handler below catches.
            Avatar.ProfilePicture = image; if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(5), token) && !token.IsCancellationRequested) Avatar.ProfilePicture = null;
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or IOException or System.Net.Http.HttpRequestException or UnauthorizedAccessException) { if (!token.IsCancellationRequested) Avatar.ProfilePicture = null; }
    }
    private void Card_PointerEntered(object sender, PointerRoutedEventArgs args) => AnimateGlow(.75f);
    private void Card_PointerExited(object sender, PointerRoutedEventArgs args) => AnimateGlow(.2f);
    private void AnimateGlow(float opacity)
    {
        Visual visual = ElementCompositionPreview.GetElementVisual(HoverGlow);
        // Reduced when the app setting turns visual effects off or Windows has animations
        // disabled.
        bool reduced = App.Services?.Settings.Value.VisualEffects == false || !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        if (reduced) { visual.Opacity = opacity; return; }
        // With only a final keyframe, the glow fades over 190 ms from its current opacity to the
        // target.
        var animation = visual.Compositor.CreateScalarKeyFrameAnimation(); animation.Duration = TimeSpan.FromMilliseconds(190); animation.InsertKeyFrame(1, opacity); visual.StartAnimation("Opacity", animation);
    }
    private void Profile_Click(object sender, RoutedEventArgs args) { if (_profile is not null) _open?.Invoke(_profile); }
}
