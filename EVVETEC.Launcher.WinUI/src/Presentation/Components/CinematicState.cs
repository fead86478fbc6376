/*
 * Shows a full-panel status screen whose text, artwork, button style, icon and accent colour all
 * come from one CinematicStateKind value. Setting Kind reruns Configure, which resets every
 * visual, so custom heading or description text must be assigned after the kind. Layout scales
 * down below 800 pixels of width, and button clicks surface as the PrimaryRequested and
 * SecondaryRequested events.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class CinematicState : UserControl
{
    private CinematicStateKind _kind;

    public CinematicState()
    {
        // Configure reads named XAML elements, so the component tree must exist before it runs;
        // the resulting screen is the one for the enum's default value.
        InitializeComponent();
        Configure();
    }

    public event Action? PrimaryRequested;
    public event Action? SecondaryRequested;
    public CinematicStateKind Kind
    {
        get => _kind;
        // Equal values return early, so reassigning the current kind keeps any text set since the
        // last Configure.
        set { if (_kind == value) return; _kind = value; Configure(); }
    }
    public string Heading
    {
        get => HeadingText.Text;
        set => HeadingText.Text = value;
    }
    public string Description
    {
        get => DescriptionText.Text;
        set => DescriptionText.Text = value;
    }
    public string PrimaryText
    {
        get => PrimaryButton.Content?.ToString() ?? "";
        // A null or empty label collapses the button, which is how Configure hides the secondary
        // button.
        set { PrimaryButton.Content = value; PrimaryButton.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }
    public string SecondaryText
    {
        get => SecondaryButton.Content?.ToString() ?? "";
        set { SecondaryButton.Content = value; SecondaryButton.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
    }

    public void SetMaintenanceReason(string badgeLabel, string reason)
    {
        // Kind is set first because a kind change runs Configure, which would overwrite the
        // heading and description assigned below.
        Kind = CinematicStateKind.PatchUnavailable;
        // Blank or whitespace-only arguments fall back to built-in Turkish text.
        Heading = string.IsNullOrWhiteSpace(badgeLabel) ? "Bakımda" : badgeLabel;
        Description = string.IsNullOrWhiteSpace(reason)
            ? "Bu Türkçe yama şu anda güncelleniyor, kısa süre içinde tekrar açılacaktır."
            : reason;
    }

    private void Configure()
    {
        // Guards against running before the named elements are available.
        if (Scene is null) return;
        var content = _kind switch
        {
            CinematicStateKind.SearchNotFound => ("Arama Sonucu Bulunamadı", "Farklı anahtar kelimelerle tekrar deneyin.", "Tekrar Ara", "GpPrimaryButton", "\\uE721", "hero-stardust-wish-of-witch.png"),
            CinematicStateKind.GameMissing => ("Oyun Bulunamadı", "Bu oyun şu anda EVVETEC kataloğunda bulunmuyor.", "Oyunlara Dön", "GpFolderButton", "\\uE7FC", "hero-heros-adventure-road-to-passion.png"),
            CinematicStateKind.PatchUnavailable => ("Henüz Yama Yayınlanmadı", "Bu oyun için henüz Türkçe yama yayınlanmamış. Gelişmeleri forum konusunda izleyebilirsin.", "Forum Konusunu Aç", "GpPlayButton", "\\uEA8F", "hero-stardust-wish-of-witch.png"),
            CinematicStateKind.EmptyDownloads => ("İndirme Kuyruğu Boş", "Şu anda indirilecek bir yama yok. Oyunlardan yama seçerek indirmeye başlayabilirsin.", "Oyunlara Göz At", "GpPrimaryButton", "\\uE7FC", "panorama-dark.png"),
            CinematicStateKind.ConnectionFailure => ("Bağlantı Kurulamadı", "Sunucuya ulaşılamadı. Bağlantını kontrol edip tekrar deneyin.", "Tekrar Dene", "GpDangerButton", "\\uE72C", "hero-castlevania-belmonts-curse.png"),
            _ => ("Henüz oyun eklenmemiş", "Türkçe yama desteği bulunan oyunları keşfetmeye hazır mısın?", "Oyunlara Göz At", "GpPrimaryButton", "\\uE7FC", "panorama-dark.png")
        };
        // Clearing SecondaryText collapses the secondary button, so only the primary action
        // remains after any kind change.
        Heading = content.Item1; Description = content.Item2; PrimaryText = content.Item3; SecondaryText = "";
        // The fourth tuple item is a key into the application resources, cast to Style.
        PrimaryButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[content.Item4];
        // The icon strings are stored with a doubled backslash, so Unescape converts the
        // six-character escape text into the single character it encodes.
        GamingAction.SetIcon(PrimaryButton, System.Text.RegularExpressions.Regex.Unescape(content.Item5));
        var artwork = _kind switch { CinematicStateKind.SearchNotFound => "search-empty.png", CinematicStateKind.GameMissing => "game-missing.png", CinematicStateKind.PatchUnavailable => "patch-unavailable.png", CinematicStateKind.EmptyDownloads => "downloads-empty.png", CinematicStateKind.ConnectionFailure => "connection-failure.png", _ => "empty-catalog.png" };
        // Decoding at 640 pixels wide keeps the bitmap's memory small whatever the source size.
        Scene.Source = new BitmapImage(new Uri("ms-appx:///Assets/Recovery/" + artwork)) { DecodePixelWidth = 640 };
        // Only ConnectionFailure, GameMissing and PatchUnavailable get their own colour; every
        // other kind shares the RGB 0,150,255 accent.
        var accent = _kind == CinematicStateKind.ConnectionFailure ? Color.FromArgb(255, 255, 35, 75) : _kind == CinematicStateKind.GameMissing ? Color.FromArgb(255, 255, 174, 0) : _kind == CinematicStateKind.PatchUnavailable ? Color.FromArgb(255, 168, 55, 255) : Color.FromArgb(255, 0, 150, 255);
        Frame.BorderBrush = FarGlow.BorderBrush = new SolidColorBrush(accent);
        StateEyebrow.Foreground = new SolidColorBrush(accent);
    }

    private void State_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // For example, a width of 799 gives 22 and 14 point text, hides the eyebrow and narrows
        // the art column to 0.36 star, while 800 keeps 28, 16, the eyebrow and 0.46.
        var compact = args.NewSize.Width < 800;
        HeadingText.FontSize = compact ? 22 : 28;
        DescriptionText.FontSize = compact ? 14 : 16;
        StateEyebrow.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        ArtColumn.Width = new GridLength(compact ? .36 : .46, GridUnitType.Star);
    }
    /// <summary>
    /// Both handlers use a null-conditional invoke, so a click with no subscribers does nothing.
    /// </summary>
    private void Primary_Click(object s, RoutedEventArgs e) { PrimaryRequested?.Invoke(); }
    private void Secondary_Click(object s, RoutedEventArgs e) { SecondaryRequested?.Invoke(); }
}
