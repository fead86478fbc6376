/*
 * Builds the launcher's library page from the view model's game cards, keeping those that are
 * installed, locally installed or have a saved game folder. RefreshRows rebuilds the filter
 * labels, counters, sorted list, recent launches and drive-usage gauge each time it runs, and the
 * search, sort and filter handlers all end by calling it, with the current filter held in _filter.
 * Row buttons carry a GameCard in Tag and go through the shell, and the action and folder handlers
 * open the game's detail page before acting. A size handler rearranges each row grid at narrow
 * widths.
 */
using System; using System.Linq; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Primitives = Microsoft.UI.Xaml.Controls.Primitives; using EVVETEC.Application; using EVVETEC.Launcher.WinUI.Presentation.Components; using EVVETEC.Shared.Models;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class LibraryView : UserControl
{
    private readonly ShellWindow _shell;
    private readonly LauncherViewModel _model;
    /// <summary>
    /// Holds one of "all", "installed", "update" or "ready", matched against toggle button tags;
    /// any other value falls to the switch's default arm and shows every card.
    /// </summary>
    private string _filter = "all";

    internal LibraryView(ShellWindow shell, LauncherViewModel model)
    {
        InitializeComponent(); _shell = shell; _model = model;
        DataContext = model;
        // The empty state's main button sends the user to the catalog page.
        Empty.PrimaryRequested += () => _shell.Navigate("catalog");
        Empty.Heading = "Kütüphanende henüz oyun yok";
        Empty.Description = "Doğruladığın oyun klasörleri ve kurduğun yamalar burada görünür.";
        RefreshRows();
    }
    internal void RefreshRows()
    {
        // A game belongs to the library when either install flag is set or settings hold a folder
        // under its Id; counters and filter labels are taken from this set before search and
        // filter apply.
        var all = _model.AllGames.Where(c => c.IsInstalled || c.IsLocallyInstalled || _model.Services.Settings.Value.GameFolders.ContainsKey(c.Id)).ToArray();
        AllFilter.Content = $"Tümü ({all.Length})";
        InstalledFilter.Content = $"Kurulu ({all.Count(c => c.IsInstalled)})";
        UpdateFilter.Content = $"Güncelleme var ({all.Count(c => c.Entry.ClientPatchState == CatalogPatchState.UpdateAvailable)})";
        ReadyFilter.Content = $"Yama hazır ({all.Count(c => !c.IsInstalled && c.Entry.DownloadAvailable)})";
        // An empty search box matches every title, since Contains with an empty string is true.
        // Sort index 1 puts update-available cards first, because true orders before false when
        // descending, then orders by title; cards A(update), B, C(update) become A, C, B. Any
        // other index orders by title ignoring case.
        var filtered = all.Where(c => c.Title.Contains(LibrarySearch.Text, StringComparison.CurrentCultureIgnoreCase))
            .Where(c => _filter switch { "installed" => c.IsInstalled, "update" => c.Entry.ClientPatchState == CatalogPatchState.UpdateAvailable, "ready" => !c.IsInstalled && c.Entry.DownloadAvailable, _ => true }); filtered = Sort.SelectedIndex == 1 ? filtered.OrderByDescending(c=>c.Entry.ClientPatchState == CatalogPatchState.UpdateAvailable).ThenBy(c=>c.Title) : filtered.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase);
        var rows = filtered.Select(c => new LibraryRow(c)).ToArray();
        Games.ItemsSource = rows; Empty.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        TotalCount.Text = all.Length.ToString(); InstalledCount.Text = all.Count(c => c.IsInstalled).ToString(); UpdateCount.Text = all.Count(c => c.Entry.ClientPatchState == CatalogPatchState.UpdateAvailable).ToString(); ReadyCount.Text = all.Count(c => !c.IsInstalled && c.Entry.DownloadAvailable).ToString();
        // Launches keep their settings order, and entries whose GameId matches no card are dropped
        // before Take, so up to five rows remain.
        var recent = _model.Services.Settings.Value.RecentLaunches.Select(x => new { Entry = x, Card = _model.AllGames.FirstOrDefault(c => c.Id == x.GameId) }).Where(x => x.Card is not null).Take(5).ToArray();
        RecentGames.ItemsSource = recent.Select(x => new { x.Card.Title, Detail = "Başlatma: " + x.Entry.RequestedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), x.Card }).ToArray(); NoRecent.Visibility = recent.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Measures the drive of the first saved folder, or of the cache root when none is saved.
        // With 500 GB total and 200 GB free, used is 300 GB and the bar shows 60. Only IO and
        // argument errors are caught; they leave a failure message in the label.
        try { var firstFolder = _model.Services.Settings.Value.GameFolders.Values.FirstOrDefault(); var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(firstFolder ?? _model.Services.Configuration.CacheRoot))!); var used = drive.TotalSize - drive.AvailableFreeSpace; StorageLabel.Text = $"{drive.Name}  {LauncherUpdateProgressCalculator.FormatBytes(used)} / {LauncherUpdateProgressCalculator.FormatBytes(drive.TotalSize)}"; StorageFree.Text = "Sürücüde boş: " + LauncherUpdateProgressCalculator.FormatBytes(drive.AvailableFreeSpace); StorageProgress.Value = 100d * used / drive.TotalSize; } catch (Exception ex) when (ex is System.IO.IOException or ArgumentException) { StorageLabel.Text = "Sürücü bilgisi okunamadı."; }
    }
    /// <summary>
    /// The _model check skips the refresh when the event arrives before the constructor has
    /// assigned _model.
    /// </summary>
    private void Search_Changed(object s, TextChangedEventArgs e) { if (_model is not null) RefreshRows(); }
    private void Sort_Changed(object s, SelectionChangedEventArgs e) { if (_model is not null) RefreshRows(); }
    /// <summary>
    /// Every toggle in Filters is rechecked against the new filter, so only the button whose tag
    /// matches stays checked.
    /// </summary>
    private void Filter_Click(object s, RoutedEventArgs e){ _filter=((FrameworkElement)s).Tag!.ToString()!; foreach(var b in Filters.Children.OfType<Primitives.ToggleButton>()) b.IsChecked=b.Tag?.ToString()==_filter; RefreshRows(); }
    /// <summary>
    /// Has the same effect as a filter button tagged "update".
    /// </summary>
    private void ShowUpdatesFilter_Click(object s, RoutedEventArgs e){ _filter="update"; foreach(var b in Filters.Children.OfType<Primitives.ToggleButton>()) b.IsChecked=b.Tag?.ToString()==_filter; RefreshRows(); }
    private void Game_Click(object s, ItemClickEventArgs e){ if(e.ClickedItem is LibraryRow r) _shell.Run(_shell.OpenGameAsync(r.Card)); }
    private void Details_Click(object s, RoutedEventArgs e){ if(((FrameworkElement)s).Tag is GameCard c) _shell.Run(_shell.OpenGameAsync(c)); }
    private void Action_Click(object s, RoutedEventArgs e){ if(((FrameworkElement)s).Tag is GameCard c) _shell.Run(ActionAsync(c)); }
    private void OpenFolder_Click(object s,RoutedEventArgs e){ if(((FrameworkElement)s).Tag is GameCard c) _shell.Run(OpenFolderAsync(c)); }
    /// <summary>
    /// After the detail page opens, the folder is used only if no error is set, the shown detail is
    /// this game, the page is "detail" and CanOpenFolder holds; the path then goes through
    /// ProtectedPaths.Reject and must exist before explorer is started on it.
    /// </summary>
    private async System.Threading.Tasks.Task OpenFolderAsync(GameCard card){ if(!_model.CanAct)return; await _shell.OpenGameAsync(card); if(_model.HasError||_model.Detail?.GameId!=card.Id||_shell.CurrentPage!="detail"||!_model.CanOpenFolder)return; ProtectedPaths.Reject(_model.Folder); if(!System.IO.Directory.Exists(_model.Folder))return; System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={_model.Folder}}); }
    private async System.Threading.Tasks.Task ActionAsync(GameCard card)
    {
        // When FocusActiveInstallation returns true for this game, nothing else is done.
        if (_model.FocusActiveInstallation(card.Id))
            return;
        if (!_model.CanAct)
            return;
        await _shell.OpenGameAsync(card);
        // Opening the game can fail or leave another page or game shown, so the action stops
        // unless the detail for this card is on screen.
        if (_model.HasError || _model.Detail?.GameId != card.Id || _shell.CurrentPage != "detail")
            return;
        // An installed game with no pending update is launched; otherwise installation starts if
        // allowed, and failing that a warning asks for a folder when none exists or shows the
        // validation text.
        if (card.IsInstalled && card.Entry.ClientPatchState != CatalogPatchState.UpdateAvailable)
            _shell.LaunchSelectedGame();
        else if (_model.CanInstall)
            await _shell.StartSelectedInstallationAsync();
        else if (!_model.HasError)
            await _shell.MessageAsync("Uyumluluk denetlenmeli", string.IsNullOrWhiteSpace(_model.Folder) || !System.IO.Directory.Exists(_model.Folder) ? "Önce oyun klasörünü seçip doğrulayın." : _model.Validation, InfoBarSeverity.Warning);
    }
    private void Topic_Click(object s, RoutedEventArgs e){ if(((FrameworkElement)s).Tag is GameCard c) _shell.OpenTopic(c); }
    private void Browse_Click(object s,RoutedEventArgs e)=>_shell.Navigate("catalog"); private void Refresh_Click(object s,RoutedEventArgs e)=>_shell.Refresh(); private void Logs_Click(object s,RoutedEventArgs e)=>_shell.OpenLogs();
    /// <summary>
    /// Opens the first saved folder that exists, preferring its .evvetec-backup subfolder, and
    /// falls back to the cache root; explorer starts only if the chosen path exists.
    /// </summary>
    private void Backup_Click(object s, RoutedEventArgs e){ var p=_model.Services.Settings.Value.GameFolders.Values.Where(p=>!string.IsNullOrWhiteSpace(p)&&System.IO.Directory.Exists(p)).Select(p=>System.IO.Directory.Exists(System.IO.Path.Combine(p,".evvetec-backup"))?System.IO.Path.Combine(p,".evvetec-backup"):p).FirstOrDefault()??_model.Services.Configuration.CacheRoot; if(System.IO.Directory.Exists(p))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={p}}); }
    private void LibraryRow_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // The layout needs at least three children: one spanning both rows, one for the details
        // and one for the actions.
        if (sender is not Grid row || row.Children.Count < 3)
            return;
        // At a width of 760 the row becomes 132 high with a 108-wide first column, the third
        // column collapses and the actions move to the second row under the details; at 900 the
        // row is 94 high, the first column 212 wide and the actions sit in the third column.
        var compact = args.NewSize.Width < 800d;
        row.Height = compact ? 132 : 94;
        row.ColumnDefinitions[0].Width = new GridLength(compact ? 108 : 212);
        row.ColumnDefinitions[2].Width = compact ? new GridLength(0) : GridLength.Auto;
        row.RowDefinitions[1].Height = compact ? GridLength.Auto : new GridLength(0);
        Grid.SetRowSpan((FrameworkElement)row.Children[0], 2);
        Grid.SetColumnSpan((FrameworkElement)row.Children[1], compact ? 2 : 1);
        var actions = (FrameworkElement)row.Children[2];
        Grid.SetRow(actions, compact ? 1 : 0);
        Grid.SetColumn(actions, compact ? 1 : 2);
        Grid.SetColumnSpan(actions, compact ? 2 : 1);
        actions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
    }
}
