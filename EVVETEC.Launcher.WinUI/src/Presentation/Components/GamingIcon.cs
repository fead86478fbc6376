/*
 * Shows one of three shapes chosen by Kind. "book" and "windows" show their own shape, and any
 * other value shows the shield.
 */
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class GamingIcon : UserControl
{
    private string _kind = "shield";

    public GamingIcon()
    {
        InitializeComponent();
    }

    public string Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            // Exactly one shape is visible after each assignment.
            ShieldShape.Visibility = value is "book" or "windows" ? Visibility.Collapsed : Visibility.Visible;
            BookShape.Visibility = value == "book" ? Visibility.Visible : Visibility.Collapsed;
            WindowsShape.Visibility = value == "windows" ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
