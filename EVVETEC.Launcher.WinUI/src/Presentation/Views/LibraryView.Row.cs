/*
 * Turns a GameCard into the text, icon, button style and status brush for one library row. Each
 * property picks one of three states: update available, installed, or not installed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EVVETEC.Application;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed class LibraryRow(GameCard card)
{
    public GameCard Card { get; } = card;
    /// <summary>
    /// An available update outranks installation in every property below. So an installed game with
    /// a pending patch shows the update action and styling.
    /// </summary>
    private bool HasUpdate => Card.Entry.ClientPatchState == Shared.Models.CatalogPatchState.UpdateAvailable;
    public string Status => HasUpdate ? "Güncelleme var" : Card.IsInstalled ? "Kurulu" : "Yama hazır";
    public string Version => $"v{Card.PatchVersion}";
    public string Action => HasUpdate ? "Güncelle" : Card.IsInstalled ? "Oyna" : "Yamayı Kur";
    public string Icon => HasUpdate || !Card.IsInstalled ? "\uE896" : "\uE768";
    public Style ActionStyle => (Style)Microsoft.UI.Xaml.Application.Current.Resources[HasUpdate ? "GpUpdateButton" : Card.IsInstalled ? "GpGreenLaunchButton" : "GpPrimaryButton"];
    public Microsoft.UI.Xaml.Media.Brush StatusBrush => (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[HasUpdate ? "GpGold" : Card.IsInstalled ? "GpGreen" : "GpBlue"];
}
