/*
 * Draws four progress stages in equal star columns, each a numbered circle above a label, coloured
 * done, active or waiting from Step and Completed. Any change to either dependency property, a
 * valid Labels assignment, construction and Loaded each call Render, which clears and rebuilds all
 * children. Brushes come from application resources by key.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;
public sealed class StageTrack : Grid
{
    /// <summary>
    /// Defaults to −1, so no stage is done or active. Step 2 marks stages 0 and 1 done and stage 2
    /// active.
    /// </summary>
    public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
        nameof(Step), typeof(int), typeof(StageTrack), new PropertyMetadata(-1, Changed));
    public static readonly DependencyProperty CompletedProperty = DependencyProperty.Register(
        nameof(Completed), typeof(bool), typeof(StageTrack), new PropertyMetadata(false, Changed));
    public int Step { get => (int)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public bool Completed { get => (bool)GetValue(CompletedProperty); set => SetValue(CompletedProperty, value); }
    private string[] _labels = ["İndirme", "Paket doğrulama", "Kurulum", "Tamamlama"];
    /// <summary>
    /// Pipe-separated list of the four labels. A value that does not split into exactly four parts
    /// is ignored, so "A|B|C" leaves the labels unchanged.
    /// </summary>
    public string Labels
    {
        get => string.Join('|', _labels);
        set
        {
            var values = value.Split('|');
            if (values.Length == 4)
            {
                _labels = values;
                Render();
            }
        }
    }
    public StageTrack()
    {
        // The loop in Render always builds exactly four stages, so the labels array must keep four
        // entries, which the Labels setter enforces.
        ColumnSpacing = 4;
        Loaded += (_, _) => Render();
        Render();
    }
    private static void Changed(DependencyObject o, DependencyPropertyChangedEventArgs e) => ((StageTrack)o).Render();
    private void Render()
    {
        Children.Clear();
        ColumnDefinitions.Clear();
        for (var i = 0; i < 4; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Completed overrides Step: every stage is done and none is active. A Step above 3
            // also marks every stage done, but none active.
            var done = Completed || i < Step;
            var active = !Completed && i == Step;
            Brush color = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[done ? "GpSuccessBrush" : active ? "GpAccentBrush" : "GpMutedBrush"];
            var stack = new StackPanel { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Stretch };
            stack.Children.Add(new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new(16),
                BorderBrush = color,
                BorderThickness = new Thickness(1),
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[done ? "GpGreen" : active ? "GpBlue" : "GpFieldBrush"],
                Child = new TextBlock
                {
                    Text = done ? "✓" : (i + 1).ToString(),
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            stack.Children.Add(new TextBlock { Text = _labels[i], FontSize = 11, Foreground = color, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            // The automation name joins the label with a status suffix that matches the colour
            // choice above.
            AutomationProperties.SetName(stack, _labels[i] + (done ? ": tamamlandı" : active ? ": işleniyor" : ": bekliyor"));
            SetColumn(stack, i);
            Children.Add(stack);
        }
    }
}
