/*
 * Code-behind for the updates page: it shows the launcher version and update state, adapts spacing
 * and sizes to the window, and passes button clicks to the shell window and the distribution
 * update model. The constructor subscribes to property changes on both the view model and its
 * distribution model, and each relevant change calls RefreshState. Dispose removes both handlers,
 * so it must be called when the view is discarded. When a scenario is supplied, the action
 * handlers and the auto-check toggle do nothing.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EVVETEC.Application;
using EVVETEC.Application.Updates;
using EVVETEC.Launcher.WinUI.Presentation.Components;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class UpdatesView : UserControl, IDisposable
{
    private readonly ShellWindow _shell;
    private readonly LauncherViewModel _model;
    private readonly UpdatePresentation? _scenario;
    private DistributionUpdateModel Update => _model.Distribution;
    /// <summary>
    /// Starts true so that setting AutoCheck.IsOn in the constructor does not make
    /// AutoCheck_Changed write and save the settings.
    /// </summary>
    private bool _syncing = true;
    internal UpdatesView(ShellWindow shell, LauncherViewModel model, UpdatePresentation? scenario = null)
    {
        InitializeComponent();
        _shell = shell;
        _model = model;
        _scenario = scenario;
        DataContext = model;
        CurrentVersion.Text = "v " + LauncherServices.Version;
        AutoCheck.IsOn = model.Services.Settings.Value.BackgroundUpdateCheck;
        Update.PropertyChanged += UpdateChanged;
        model.PropertyChanged += ModelChanged;
        _syncing = false;
        RefreshState();
    }

    public void Dispose()
    {
        Update.PropertyChanged -= UpdateChanged;
        _model.PropertyChanged -= ModelChanged;
    }
    private void PageLayout_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Height below 560 pixels switches the page to tighter spacing, smaller fonts and a
        // smaller dial, while the logo size depends separately on width, with the switch below 800
        // pixels.
        var compact = args.NewSize.Height < 560;
        HeroRow.Height = new GridLength(compact ? 200 : 220);
        PageLayout.RowSpacing = compact ? 8 : 12;
        UpdateActionCard.Padding = NotesCard.Padding = new Thickness(compact ? 10 : 14);
        StatusDetails.Spacing = compact ? 4 : 6;
        ProgressArea.RowSpacing = compact ? 6 : 10;
        StateTitle.FontSize = compact ? 16 : 18;
        StateText.FontSize = compact ? 12 : 15;
        StateText.LineHeight = compact ? 15 : 18;
        ProgressText.FontSize = compact ? 11 : 12;
        ProgressText.LineHeight = compact ? 14 : 18;
        DialHost.Width = DialHost.Height = compact ? 84 : 112;
        HeroLogo.Width = HeroLogo.Height = args.NewSize.Width < 800 ? 72 : 96;
        ArrangeActionButtons();
    }
    private void UpdateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshState();
    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three view-model properties refresh the page, and all other changes are
        // ignored.
        if (e.PropertyName is nameof(LauncherViewModel.LastUpdateCheck) or nameof(LauncherViewModel.VerifiedLauncherUpdate) or nameof(LauncherViewModel.IsBusy)) RefreshState();
    }
    private void ActionButtons_SizeChanged(object sender, SizeChangedEventArgs args) => ArrangeActionButtons();
    private void ArrangeActionButtons()
    {
        // The grid may not exist yet when a size event fires, so layout is skipped until it does.
        if (ActionButtons is null) return;
        var visible = ActionButtons.Children.OfType<FrameworkElement>().Where(button => button.Visibility == Visibility.Visible).ToArray();
        // Each column needs about 126 pixels, with 8 added for the trailing gap, and there is at
        // least one column but never more columns than visible buttons. For example, a width of
        // 500 gives 508/126 = 4 columns, and 5 visible buttons then need (5+3)/4 = 2 rows.
        var columns = Math.Min(visible.Length, Math.Max(1, (int)((ActionButtons.ActualWidth + 8) / 126)));
        var rows = (visible.Length + columns - 1) / columns;
        // Definitions are rebuilt only when the column or row count differs, and otherwise the
        // existing ones are kept.
        if (ActionButtons.ColumnDefinitions.Count != columns || ActionButtons.RowDefinitions.Count != rows)
        {
            ActionButtons.ColumnDefinitions.Clear();
            ActionButtons.RowDefinitions.Clear();
            for (int index = 0; index < columns; index++) ActionButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int row = 0; row < rows; row++) ActionButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Buttons fill the grid row by row in child order, so with 4 columns the fifth button goes
        // to column 0 of row 1.
        for (int index = 0; index < visible.Length; index++)
        {
            Grid.SetColumn(visible[index], index % columns);
            Grid.SetRow(visible[index], index / columns);
        }
    }
    /// <summary>
    /// When a scenario is set the button is inert, and otherwise the task is handed to the shell's
    /// Run.
    /// </summary>
    private void Check_Click(object s, RoutedEventArgs e) { if (_scenario is null) _shell.Run(_shell.RefreshUpdatesAsync(true)); }
    private void Notes_Click(object s, RoutedEventArgs e) => _shell.OpenUrl(Update.Manifest?.ReleaseNotesUrl);
    private void Announcements_Click(object s, RoutedEventArgs e) => _shell.OpenUrl("https://news.example/launcher/");
    /// <summary>
    /// Download also requires the model not to be busy, and the prepare operation receives the
    /// shell's lifetime.
    /// </summary>
    private void Download_Click(object s, RoutedEventArgs e) { if (_scenario is null && !_model.IsBusy) _shell.Run(Update.PrepareAsync(_shell.Lifetime)); }
    private void Apply_Click(object s, RoutedEventArgs e) { if (_scenario is null) _shell.Run(_shell.ApplyDistributionAsync()); }
    private void Cancel_Click(object s, RoutedEventArgs e) { if (_scenario is null) Update.Cancel(); }
    /// <summary>
    /// Stores the toggle state in the settings and saves them, except during construction or in
    /// scenario mode.
    /// </summary>
    private void AutoCheck_Changed(object s, RoutedEventArgs e)
    {
        if (_syncing || _scenario is not null) return;
        _model.Services.Settings.Value.BackgroundUpdateCheck = AutoCheck.IsOn;
        _shell.Run(_model.Services.Settings.SaveAsync());
    }
}
