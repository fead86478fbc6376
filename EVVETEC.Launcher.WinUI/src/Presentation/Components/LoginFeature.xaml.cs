/*
 * Feature row whose glyph, heading and description properties read and write named XAML elements
 * directly, plus a method a parent calls to scale its sizes.
 */
using Microsoft.UI.Xaml;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class LoginFeature
{
    public LoginFeature()
    {
        InitializeComponent();
    }

    public string Glyph
    {
        get => Icon.Glyph;
        set => Icon.Glyph = value;
    }

    public string Heading
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    public string Description
    {
        get => DescriptionText.Text;
        set => DescriptionText.Text = value;
    }

    /// <summary>
    /// Sizes multiply by scale, but text has floors. At scale 0.5 the title's 11 becomes 16 and the
    /// description's 8.5 becomes 12. Compact mode also collapses the description.
    /// </summary>
    internal void ArrangeLogin(double scale, bool compact)
    {
        var size = (compact ? 48 : 64) * scale;
        IconColumn.Width = new(size);
        IconPlate.Width = IconPlate.Height = size;
        Icon.FontSize = (compact ? 30.0 : 40.0) * scale;
        FeatureGrid.ColumnSpacing = 24 * scale;
        TitleText.FontSize = Math.Max(16, 22 * scale);
        DescriptionText.FontSize = Math.Max(12, 17 * scale);
        DescriptionText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }
}
