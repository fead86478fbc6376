/*
 * Code-behind for a settings row. Glyph, Heading, Description and Action read and write named
 * elements from its markup directly, and Action reads back null if the host content is not a
 * UIElement.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;
public sealed partial class SettingRow : UserControl
{
    public SettingRow() => InitializeComponent();

    public string Glyph { get => Icon.Glyph; set => Icon.Glyph = value; }
    public string Heading { get => TitleText.Text; set => TitleText.Text = value; }
    public string Description { get => DescriptionText.Text; set => DescriptionText.Text = value; }
    public UIElement? Action { get => ActionHost.Content as UIElement; set => ActionHost.Content = value; }
}
