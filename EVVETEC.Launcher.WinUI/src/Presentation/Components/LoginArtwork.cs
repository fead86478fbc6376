/*
 * Loads its XAML-defined artwork through InitializeComponent and adds no behavior of its own.
 */
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class LoginArtwork : UserControl
{
    public LoginArtwork()
    {
        InitializeComponent();
    }
}
