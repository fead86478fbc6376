/*
 * Page header whose glyph, heading and subtitle properties read and write the matching named XAML
 * elements directly, holding no state of their own.
 */
using Microsoft.UI.Xaml;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class PageHeader
{
    public PageHeader()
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
        get => HeadingText.Text;
        set => HeadingText.Text = value;
    }

    public string Subtitle
    {
        get => SubtitleText.Text;
        set => SubtitleText.Text = value;
    }
}
