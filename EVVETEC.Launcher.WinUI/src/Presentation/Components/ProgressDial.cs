/*
 * Draws a circular percentage dial in code: a background ring, a clockwise accent arc that starts
 * at the top, and a centred number. Any change to Value, Caption or HasValue reruns Render. Render
 * clamps the value to 0–100, moves the arc's end point only when the clamped value has changed,
 * and refreshes the text and the accessible name.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed class ProgressDial : Grid
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(ProgressDial), new(0.0, Changed));
    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(ProgressDial), new(string.Empty, Changed));
    public static readonly DependencyProperty HasValueProperty = DependencyProperty.Register(
        nameof(HasValue), typeof(bool), typeof(ProgressDial), new(true, Changed));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public bool HasValue { get => (bool)GetValue(HasValueProperty); set => SetValue(HasValueProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    private readonly Path _arc;
    private readonly TextBlock _number;
    private readonly ArcSegment _segment;
    /// <summary>
    /// Starts as NaN so the first Render always sets the arc's end point, since NaN compares
    /// unequal to every value.
    /// </summary>
    private double _drawnValue;

    public ProgressDial()
    {
        _arc = new() { StrokeThickness = 7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        _number = new() { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _segment = new() { Size = new(46, 46), SweepDirection = SweepDirection.Clockwise };
        _drawnValue = double.NaN;
        Width = 112; Height = 112;
        Children.Add(new Ellipse { Margin = new(7), Stroke = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["GpStrokeBrush"], StrokeThickness = 7 });
        // The arc starts at the top of a circle centred at (56, 56) with radius 46, which matches
        // the segment size.
        var figure = new PathFigure { StartPoint = new(56, 10), IsClosed = false };
        figure.Segments.Add(_segment);
        _arc.Data = new PathGeometry { Figures = { figure } };
        _arc.Stroke = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["GpAccentBrush"];
        _number.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["GpTextBrush"];
        Children.Add(_arc);
        Children.Add(_number);
        Render();
    }

    private static void Changed(DependencyObject o, DependencyPropertyChangedEventArgs e) => ((ProgressDial)o).Render();

    private void Render()
    {
        var value = Math.Clamp(Value, 0, 100);
        // Capped just below 100 because a full-circle arc would end on its own start point and
        // draw nothing. For example, 25 gives an angle of π/2 and an end point of (102, 56).
        var angle = Math.Min(value, 99.999) * Math.PI * 2 / 100;
        if (_drawnValue != value)
        {
            _segment.Point = new(56 + 46 * Math.Sin(angle), 56 - 46 * Math.Cos(angle));
            // Past 50 the sweep exceeds 180 degrees, so it needs the large arc.
            _segment.IsLargeArc = value > 50;
            _drawnValue = value;
        }
        // The arc hides at zero or when no value is reported, and the number then shows a dash.
        _arc.Visibility = HasValue && value > 0 ? Visibility.Visible : Visibility.Collapsed;
        _number.Text = HasValue ? value.ToString("0") + "%" : "—";
        AutomationProperties.SetName(this, Caption + (HasValue ? " %" + value.ToString("0") : "; yüzde henüz bildirilmedi"));
    }
}
