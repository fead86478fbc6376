/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class CatalogArtwork : UserControl
{
    public CatalogArtwork() => InitializeComponent();
}
