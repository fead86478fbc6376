/*
 * Shows one rectangular region cut from a bundled reference PNG, scaled to fit or fill the control
 * and centred in it. Setting Art makes Configure look up the file, its native pixel size and the
 * region, load it into an Image clipped to that region, and call ArrangeArt, which also reruns on
 * every size, Feather or CropToFill change. With no Feather and no text exclusion the plain Image
 * is shown. Otherwise the Image is hidden and a composition SpriteVisual draws the same region
 * through a chain of mask brushes: first a stencil that cuts out a rectangle, then edge fades. The
 * composition objects built per arrangement sit in _masks until the next arrangement or Unloaded
 * disposes them.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Numerics;
using Windows.Foundation;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;
public sealed class ReferenceArtwork : UserControl
{
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Sized in Configure to the source file's native pixel size, so with Stretch.Fill one image
    /// unit equals one source pixel and region coordinates apply directly.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    /// <summary>
    /// Region in source pixels. It stays empty until Configure runs, and its zero width makes
    /// ArrangeArt return early.
    /// </summary>
    private Rect _region;
    private string _art = "";
    private bool _cropToFill;
    private Thickness _feather;
    private SpriteVisual? _visual;
    private CompositionSurfaceBrush? _surfaceBrush;
    private LoadedImageSurface? _surface;
    private Uri? _source;
    /// <summary>
    /// Every composition object created by the current arrangement, kept so the whole chain can be
    /// disposed together once it is replaced or the control unloads.
    /// </summary>
    private readonly List<CompositionObject> _masks = [];
    /// <summary>
    /// Source-pixel rectangle made transparent in the art for two keys. Its presence alone forces
    /// the composition path even when Feather is zero.
    /// </summary>
    private Rect? TextExclusion => _art switch
    {
        "detail-Patch-Dark" => new(1238, 370, 89, 20),
        "detail-Patch-Light" => new(1238, 884, 89, 16),
        _ => null,
    };
    /// <summary>
    /// Fade widths are measured in rendered pixels of the scaled region, and each is capped at 45%
    /// of that side by Mask.
    /// </summary>
    public Thickness Feather
    {
        get => _feather;
        set
        {
            _feather = value;
            ArrangeArt();
        }
    }
    /// <summary>
    /// True takes the larger axis scale so the region covers the control and the overflow is
    /// clipped by the canvas clip; false takes the smaller so the whole region fits.
    /// </summary>
    public bool CropToFill
    {
        get => _cropToFill;
        set
        {
            _cropToFill = value;
            ArrangeArt();
        }
    }
    public string Art
    {
        get => _art;
        set
        {
            // Reassigning the same key returns here, so the bitmap is not reloaded and the loaded
            // surface is not dropped.
            if (_art == value) return;
            _art = value;
            Configure();
        }
    }
    public ReferenceArtwork()
    {
        IsHitTestVisible = false;
        Content = _canvas;
        _canvas.Children.Add(_image);
        // Decorative and non-interactive: hit testing is off and the control appears only in the
        // raw automation view.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        SizeChanged += (_, _) => ArrangeArt();
        Loaded += (_, _) =>
        {
            // Covers the case where the composition path is needed but no surface exists yet, for
            // example after Unloaded disposed everything, so the art is rebuilt on reload.
            if (_surface is null && (Feather != default || TextExclusion is not null)) ArrangeArt();
        };
        // Tears down all composition state and falls back to the plain Image, leaving Loaded or
        // the next arrangement to rebuild from scratch.
        Unloaded += (_, _) =>
        {
            ElementCompositionPreview.SetElementChildVisual(_canvas, null);
            _visual?.Dispose();
            _visual = null;
            foreach (var item in _masks) item.Dispose();
            _masks.Clear();
            _surfaceBrush?.Dispose();
            _surfaceBrush = null;
            _surface?.Dispose();
            _surface = null;
            _image.Visibility = Visibility.Visible;
        };
    }
    private void Configure()
    {
        // Each key gives the file, its native width and height, and the region to show. Any
        // unlisted key falls through to a default region of the empty-states sheet.
        var (file, width, height, region) = _art switch
        {
            "detail-About-Dark" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(676, 307, 172, 138)),
            "detail-About-Light" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(706, 844, 142, 85)),
            "detail-Patch-Dark" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(1240, 307, 259, 142)),
            "detail-Patch-Light" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(1240, 844, 259, 85)),
            "detail-Install-Dark" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(640, 459, 208, 162)),
            "detail-Install-Light" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(681, 940, 167, 77)),
            "detail-Community-Dark" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(1230, 463, 196, 48)),
            "detail-Community-Light" => ("game-detail-approved-10015.png", 1536, 1024, new Rect(1230, 942, 196, 31)),
            "search" => ("empty-states-approved.png", 954, 1649, new Rect(26, 590, 212, 287)),
            "missing" => ("empty-states-approved.png", 954, 1649, new Rect(500, 586, 170, 289)),
            "patch" => ("empty-states-approved.png", 954, 1649, new Rect(30, 973, 233, 274)),
            "downloads" => ("empty-states-approved.png", 954, 1649, new Rect(495, 977, 173, 269)),
            "offline" => ("empty-states-approved.png", 954, 1649, new Rect(30, 1320, 470, 255)),
            "sidebar-logo" => ("catalog-approved.png", 1536, 1024, new Rect(35, 73, 120, 123)),
            "title-logo" => ("login-approved.png", 1672, 941, new Rect(33, 10, 36, 37)),
            "catalog-sky" => ("catalog-approved.png", 1536, 1024, new Rect(186, 44, 1350, 132)),
            "catalog-castle" => ("catalog-approved.png", 1536, 1024, new Rect(985, 176, 551, 172)),
            "login-sky" => ("login-approved.png", 1672, 941, new Rect(0, 57, 1023, 110)),
            "login-castle" => ("login-approved.png", 1672, 941, new Rect(551, 167, 472, 280)),
            "login-cloak" => ("login-approved.png", 1672, 941, new Rect(0, 447, 1023, 438)),
            _ => ("empty-states-approved.png", 954, 1649, new Rect(38, 177, 477, 335)),
        };
        _region = region;
        _image.Width = width;
        _image.Height = height;
        _source = new Uri("ms-appx:///Assets/References/" + file);
        _image.Source = new BitmapImage(_source);
        // The old surface belongs to the previous file; nulling it makes ArrangeArt start a fresh
        // load from the new source.
        _surface?.Dispose();
        _surface = null;
        // The clip is in the image's own coordinates, applied before RenderTransform, so it keeps
        // only the region while the transform scales and moves it.
        _image.Clip = new RectangleGeometry { Rect = _region };
        // Hides the unmasked image at once so the excluded area is not drawn before the
        // composition path takes over.
        if (TextExclusion is not null) _image.Visibility = Visibility.Collapsed;
        ArrangeArt();
    }
    private void ArrangeArt()
    {
        // Waits for both a region and a real layout size, which also keeps the scale divisions
        // below away from zero.
        if (_region.Width <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Example: control 400×200 and region 200×50 give axis ratios 2 and 4, so fit uses 2 and
        // CropToFill uses 4.
        var scale = CropToFill
            ? Math.Max(ActualWidth / _region.Width, ActualHeight / _region.Height)
            : Math.Min(ActualWidth / _region.Width, ActualHeight / _region.Height);
        // Scales, then shifts so the region is centred. Example: control 400×200, region
        // (100,50,200,50), scale 2: dx = 0/2 − 200 = −200 and dy = 100/2 − 100 = −50, so the
        // region lands at (0,50)–(400,150).
        _image.RenderTransform = new MatrixTransform
        {
            Matrix = new Matrix(scale, 0, 0, scale,
                (ActualWidth - _region.Width * scale) / 2 - _region.X * scale,
                (ActualHeight - _region.Height * scale) / 2 - _region.Y * scale),
        };
        // Needed mostly under CropToFill, where the scaled region spills past the control bounds.
        _canvas.Clip = new RectangleGeometry { Rect = new(0, 0, ActualWidth, ActualHeight) };
        // Reads as (no Feather and no exclusion) or no source; in either case the visual is
        // detached and the Image draws the art.
        if (Feather == default && TextExclusion is null || _source is null)
        {
            ElementCompositionPreview.SetElementChildVisual(_canvas, null);
            _visual?.Dispose();
            _visual = null;
            _image.Visibility = Visibility.Visible;
            return;
        }
        // Loaded once per source; Configure nulls it when the art changes.
        _surface ??= LoadedImageSurface.StartLoadFromUri(_source);
        // The old chain stays alive until the new brush is assigned, so the visual never refers to
        // a disposed object; it is disposed near the end.
        var previousMasks = _masks.ToArray();
        _masks.Clear();
        var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        if (_visual is null)
        {
            _visual = compositor.CreateSpriteVisual();
            ElementCompositionPreview.SetElementChildVisual(_canvas, _visual);
        }
        _surfaceBrush ??= compositor.CreateSurfaceBrush();
        _surfaceBrush.Surface = _surface;
        _surfaceBrush.Stretch = CompositionStretch.None;
        _surfaceBrush.HorizontalAlignmentRatio = 0;
        _surfaceBrush.VerticalAlignmentRatio = 0;
        // Same scale and region shift as the XAML matrix but without centring, which the visual's
        // Offset supplies; Stretch None with zero alignment ratios keeps the surface at native
        // size from the top-left before this transform.
        _surfaceBrush.TransformMatrix = Matrix3x2.CreateScale((float)scale) * Matrix3x2.CreateTranslation((float)(-_region.X * scale), (float)(-_region.Y * scale));
        var width = (float)(_region.Width * scale);
        var height = (float)(_region.Height * scale);
        // The visual covers exactly the scaled region, centred the same way as the Image would be.
        _visual.Size = new(width, height);
        _visual.Offset = new((float)((ActualWidth - width) / 2), (float)((ActualHeight - height) / 2), 0);
        // Head of the brush chain; each stage wraps it in a new mask brush and takes its place.
        CompositionBrush brush = _surfaceBrush;
        // Wraps the current brush in a mask whose linear gradient along one axis fades from
        // transparent to opaque over the start fraction and back over the end fraction, skipping
        // the axis when both widths are zero.
        void Mask(bool horizontal, double start, double end, double length)
        {
            if (start <= 0 && end <= 0) return;
            var gradient = compositor.CreateLinearGradientBrush();
            gradient.StartPoint = Vector2.Zero;
            gradient.EndPoint = horizontal ? Vector2.UnitX : Vector2.UnitY;
            _masks.Add(gradient);
            // The 0.45 cap keeps the stops ordered. Example: width 200 with Left 30 gives 0.15,
            // while Left 120 would give 0.6 and is held at 0.45.
            var startRatio = (float)Math.Clamp(start / length, 0, 0.45);
            var endRatio = (float)Math.Clamp(end / length, 0, 0.45);
            // An edge with no fade starts fully opaque, so only the requested sides fade.
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(0, startRatio > 0 ? Colors.Transparent : Colors.White));
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(startRatio, Colors.White));
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(1 - endRatio, Colors.White));
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(1, endRatio > 0 ? Colors.Transparent : Colors.White));
            // When an earlier stage has already wrapped the surface brush, the chain so far is
            // drawn onto a sprite visual and captured as a visual surface, and that surface's
            // brush becomes the source of the new mask.
            if (!ReferenceEquals(brush, _surfaceBrush))
            {
                var maskSubject = compositor.CreateSpriteVisual();
                maskSubject.Size = new(width, height);
                maskSubject.Brush = brush;
                _masks.Add(maskSubject);
                var subjectSurface = compositor.CreateVisualSurface();
                subjectSurface.SourceVisual = maskSubject;
                subjectSurface.SourceSize = new(width, height);
                _masks.Add(subjectSurface);
                var subjectBrush = compositor.CreateSurfaceBrush(subjectSurface);
                subjectBrush.Stretch = CompositionStretch.Fill;
                _masks.Add(subjectBrush);
                brush = subjectBrush;
            }
            var mask = compositor.CreateMaskBrush();
            mask.Source = brush;
            mask.Mask = gradient;
            brush = mask;
            _masks.Add(mask);
        }
        // The exclusion is turned into visual pixels and clamped to the visual. Example with
        // detail-Patch-Dark at scale 1: region (1240,307,259,142), exclusion (1238,370,89,20) give
        // left 0, right 87, top 63 and bottom 83.
        if (TextExclusion is { } exclusion)
        {
            var left = (float)Math.Clamp((exclusion.Left - _region.Left) * scale, 0, width);
            var right = (float)Math.Clamp((exclusion.Right - _region.Left) * scale, 0, width);
            var top = (float)Math.Clamp((exclusion.Top - _region.Top) * scale, 0, height);
            var bottom = (float)Math.Clamp((exclusion.Bottom - _region.Top) * scale, 0, height);
            var stencil = compositor.CreateContainerVisual();
            stencil.Size = new(width, height);
            _masks.Add(stencil);
            var white = compositor.CreateColorBrush(Colors.White);
            void Fill(float x, float y, float w, float h)
            {
                // Zero-size blocks are skipped, as happens for the left block in the example
                // above, where the hole touches the left edge.
                if (w <= 0 || h <= 0) return;
                var block = compositor.CreateSpriteVisual();
                block.Offset = new(x, y, 0);
                block.Size = new(w, h);
                block.Brush = white;
                stencil.Children.InsertAtTop(block);
                _masks.Add(block);
            }
            _masks.Add(white);
            // Four white blocks surround the hole: full-width bands above and below it, plus the
            // blocks to its left and right. The uncovered hole stays transparent in the mask.
            Fill(0, 0, width, top);
            Fill(0, bottom, width, height - bottom);
            Fill(0, top, left, bottom - top);
            Fill(right, top, width - right, bottom - top);
            var stencilSurface = compositor.CreateVisualSurface();
            stencilSurface.SourceVisual = stencil;
            stencilSurface.SourceSize = new(width, height);
            _masks.Add(stencilSurface);
            var stencilBrush = compositor.CreateSurfaceBrush(stencilSurface);
            stencilBrush.Stretch = CompositionStretch.Fill;
            _masks.Add(stencilBrush);
            var mask = compositor.CreateMaskBrush();
            mask.Source = brush;
            mask.Mask = stencilBrush;
            _masks.Add(mask);
            brush = mask;
        }
        // Edge fades wrap the stencil result, so they apply on top of the cut-out.
        Mask(true, Feather.Left, Feather.Right, width);
        Mask(false, Feather.Top, Feather.Bottom, height);
        _visual.Brush = brush;
        // Now that the visual uses the new chain, the previous objects can go.
        foreach (var old in previousMasks) old.Dispose();
        // The composition visual now draws the art, so the Image would only double it.
        _image.Visibility = Visibility.Collapsed;
    }
}
