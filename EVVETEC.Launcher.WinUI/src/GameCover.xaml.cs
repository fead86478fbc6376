/*
 * Shows one game's cover image, picking between catalog and regular artwork, fetching a local file
 * path through the image service off the UI thread, and decoding it at the control's current pixel
 * width. Loading, a change to any of the seven dependency properties, or a width change of more
 * than one pixel restarts LoadCover, which cancels the previous attempt through the shared
 * _request source. Decoded bitmaps live in a static cache shared by every instance, bounded to 64
 * entries with least-recently-used eviction. Unloading cancels any pending load and clears the
 * image.
 */
namespace EVVETEC.Launcher.WinUI;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;

public sealed partial class GameCover : UserControl
{
    /// <summary>
    /// Keyed by "path|width" and shared by all controls; must stay in step with Recent, which
    /// decides eviction.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Decoded = new();
    /// <summary>
    /// Cache keys ordered from least to most recently used: a hit moves its key to the end, and
    /// growth past 64 drops the first.
    /// </summary>
    private static readonly LinkedList<string> Recent = new();
    /// <summary>
    /// The newest load's token source; a newer call cancels it, and finally clears it only if no
    /// newer call has replaced it.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Gates work: property changes before Loaded start nothing, and results that arrive after
    /// Unloaded are discarded.
    /// </summary>
    private bool _loaded;
    internal bool HasDecodedImage => Cover.Source is not null;
    internal string? DecodedPath { get; private set; }
    /// <summary>
    /// Zero when no bitmap is shown.
    /// </summary>
    internal int DecodedWidth => (Cover.Source as BitmapImage)?.DecodePixelWidth ?? 0;
    internal Stretch ImageStretch => Cover.Stretch;

    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(nameof(Url), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty HashProperty = DependencyProperty.Register(nameof(Hash), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty RevisionProperty = DependencyProperty.Register(nameof(Revision), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty CatalogUrlProperty = DependencyProperty.Register(nameof(CatalogUrl), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty CatalogHashProperty = DependencyProperty.Register(nameof(CatalogHash), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty CatalogRevisionProperty = DependencyProperty.Register(nameof(CatalogRevision), typeof(string), typeof(GameCover), new PropertyMetadata(null, Changed));
    public static readonly DependencyProperty CatalogModeProperty = DependencyProperty.Register(nameof(CatalogMode), typeof(bool), typeof(GameCover), new PropertyMetadata(false, Changed));
    public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public string Hash { get => (string)GetValue(HashProperty); set => SetValue(HashProperty, value); }
    public string Revision { get => (string)GetValue(RevisionProperty); set => SetValue(RevisionProperty, value); }
    public string CatalogUrl { get => (string)GetValue(CatalogUrlProperty); set => SetValue(CatalogUrlProperty, value); }
    public string CatalogHash { get => (string)GetValue(CatalogHashProperty); set => SetValue(CatalogHashProperty, value); }
    public string CatalogRevision { get => (string)GetValue(CatalogRevisionProperty); set => SetValue(CatalogRevisionProperty, value); }
    public bool CatalogMode { get => (bool)GetValue(CatalogModeProperty); set => SetValue(CatalogModeProperty, value); }

    public GameCover()
    {
        this.InitializeComponent();
        Loaded += (_, _) => { _loaded = true; LoadCover(); };
        Unloaded += (_, _) => { _loaded = false; _request?.Cancel(); Cover.Source = null; };
        // Only width matters because the decode width comes from it; the one-pixel threshold
        // avoids re-decoding on sub-pixel layout changes.
        SizeChanged += (_, e) => { if (_loaded && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1) LoadCover(); };
    }

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs a) { var control = (GameCover)sender; if (control._loaded) control.LoadCover(); }

    private async void LoadCover()
    {
        _request?.Cancel(); using var request = new CancellationTokenSource(); _request = request;
        Cover.Source = null; DecodedPath = null;
        try
        {
            var services = App.Services; if (services is null) return;
            var selected = EVVETEC.Application.CatalogArtworkSelection.Select(CatalogMode, CatalogUrl, CatalogHash, CatalogRevision, Url, Hash, Revision);
            // For landscape selections the plain Url/Hash/Revision is a second candidate, tried
            // when the first yields no path or fails to decode.
            var candidates = selected.IsLandscape ? new[] { selected, new EVVETEC.Application.CatalogArtworkSelection(Url, Hash, Revision, false) } : new[] { selected };
            foreach (var source in candidates)
            {
                // Yields a local file path, or null when the image is unavailable.
                var path = await Task.Run(() => services.Images.GetAsync(source.Url, source.Sha256, source.Revision, request.Token), request.Token);
                // Re-checked after every await so a stale or unloaded request never touches Cover.
                if (request.IsCancellationRequested || !_loaded) return;
                if (path is null) continue;
                // Example: ActualWidth 180 at scale 1.5 gives 270; a zero width clamps to 64 and
                // 3000 clamps to 2048.
                var width = (int)Math.Clamp(Math.Ceiling(ActualWidth * (XamlRoot?.RasterizationScale ?? 1)), 64, 2048);
                var key = $"{path}|{width}";
                if (!Decoded.TryGetValue(key, out var image))
                {
                    try
                    {
                        image = new BitmapImage { DecodePixelWidth = width };
                        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                        using var stream = await file.OpenReadAsync();
                        await image.SetSourceAsync(stream);
                    }
                    catch (Exception) when (!request.IsCancellationRequested)
                    {
                        // Non-cancellation decode errors fall through to the next candidate;
                        // cancellation exceptions reach the outer catch instead.
                        services.Logger.Warning("Kapak çözülemedi; varsa önceki kapak deneniyor.");
                        continue;
                    }
                    // Returns before caching, so a bitmap decoded for a cancelled request is never
                    // stored.
                    if (request.IsCancellationRequested || !_loaded) return;
                    Decoded[key] = image; Recent.AddLast(key);
                    // After this step the cache holds at most 64 entries.
                    if (Recent.Count > 64) { Decoded.Remove(Recent.First!.Value); Recent.RemoveFirst(); }
                }
                else { Recent.Remove(key); Recent.AddLast(key); }
                // Portrait catalog art fills and crops the box; everything else stays fully
                // visible.
                Cover.Stretch = CatalogMode && !source.IsLandscape ? Stretch.UniformToFill : Stretch.Uniform;
                Cover.Source = image;
                DecodedPath = path;
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Only the exception type name is logged.
            App.Services?.Logger.Warning("Kapak yüklenemedi: " + error.GetType().Name);
        }
        finally { if (ReferenceEquals(_request, request)) _request = null; }
    }
}
