/*
 * Lets the user view and change launcher settings. The constructor copies the stored settings into
 * the controls, and each later change writes every control back through SaveAsync, which runs one
 * save at a time behind a semaphore. A row of category tabs scrolls the page to a section, and
 * scrolling in turn updates which tab is checked. Theme, accent, background and download-folder
 * buttons change single settings, save them and re-apply them on the shell, and UpdatePreview
 * redraws the selection borders to match.
 */
using EVVETEC.Application;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class SettingsView : UserControl
{
    readonly ShellWindow _shell;
    readonly LauncherViewModel _model;
    /// <summary>
    /// Starts true so the constructor can fill the controls without their change handlers starting
    /// a save. It is also set around the programmatic rollback in SaveAsync.
    /// </summary>
    bool _syncing = true;
    /// <summary>
    /// Allows one SaveAsync at a time, so quick changes to several controls cannot run their saves
    /// at the same time.
    /// </summary>
    readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Scroll offset requested by the last tab click. While the view stays at this offset, the
    /// scroll handler leaves the clicked tab checked.
    /// </summary>
    double? _anchorOffset;
    /// <summary>
    /// Starts at zero so the first size change always builds the grid.
    /// </summary>
    int _categoryColumns;
    string _selectedCategory = "general";
    internal SettingsView(ShellWindow shell, LauncherViewModel model)
    {
        InitializeComponent();
        _shell = shell;
        _model = model;
        DataContext = model;
        var c = model.Services.Settings.Value;
        StartupToggle.IsOn = c.StartWithWindows;
        TrayToggle.IsOn = c.StartInTray;
        UpdateToggle.IsOn = c.BackgroundUpdateCheck;
        EffectsToggle.IsOn = c.VisualEffects;
        VideoAutoplayToggle.IsOn = c.DetailVideoAutoplay;
        CompactToggle.IsOn = c.CompactView;
        LaunchToggle.IsOn = c.LaunchAfterInstall;
        NotificationsToggle.IsOn = c.OperationNotifications;
        OpenDownloadsToggle.IsOn = c.OpenDownloadsOnTransfer;
        CatalogRefreshToggle.IsOn = c.BackgroundCatalogRefresh;
        // Index 1 is "Sor", index 2 is "Tepsi", and any other value falls back to index 0.
        CloseChoice.SelectedIndex = c.CloseBehavior=="Sor"?1:c.CloseBehavior=="Tepsi"?2:0;
        // Finds the stored limit among the fixed choices. For example, 25 gives index 3, and a
        // value not in the list gives -1.
        SpeedChoice.SelectedIndex = Array.IndexOf(new[] { 0,5,10,25,50 }, c.DownloadLimitMbps);
        if (SpeedChoice.SelectedIndex < 0) SpeedChoice.SelectedIndex = 0;
        AccountAvatar.ProfilePicture = _shell.CurrentAvatarImage;
        // Sets the avatar again when the view loads, in case the shell image changed after
        // construction.
        Loaded += (_, _) => AccountAvatar.ProfilePicture = _shell.CurrentAvatarImage;
        UpdateDownloadPath();
        Version.Text = "v "+LauncherServices.Version;
        _syncing = false;
        UpdatePreview();
        shell.Run(LoadSystemAsync());
    }
    internal void UpdateAccountAvatar(ImageSource image) => AccountAvatar.ProfilePicture = image;
    async Task LoadSystemAsync()
    {
        var f = await SystemFacts.ReadAsync(_model.Services.Configuration.CacheRoot);
        OsInfo.Text = f.Os; CpuInfo.Text = "İşlemci: "+f.Cpu; MemoryInfo.Text = f.Memory; GpuInfo.Text = f.Gpu; DiskInfo.Text = f.Disk;
    }
    void Preferences_Changed(object s,RoutedEventArgs e){ if(!_syncing) _shell.Run(SaveAsync()); }
    void Selection_Changed(object s,SelectionChangedEventArgs e){ if(!_syncing) _shell.Run(SaveAsync()); }
    async Task SaveAsync()
    {
        // Waits using the shell lifetime token, so shutdown cancels a pending save instead of
        // leaving it waiting.
        await _saveGate.WaitAsync(_shell.Lifetime);
        try
        {
            var c = _model.Services.Settings.Value;
            if (c.StartWithWindows != StartupToggle.IsOn)
            {
                // If startup registration fails, the toggle is set back with _syncing raised so
                // that no new save starts, and the exception is rethrown. Nothing is saved,
                // because the SaveAsync call below is skipped.
                try { StartupRegistration.Set(StartupToggle.IsOn); c.StartWithWindows = StartupToggle.IsOn; }
                catch { _syncing = true; StartupToggle.IsOn = c.StartWithWindows; _syncing = false; throw; }
            }
            c.ShareCompatibilityObservations = true;
            c.StartInTray=TrayToggle.IsOn; c.CloseBehavior=CloseChoice.SelectedItem?.ToString()??"Çık"; c.BackgroundUpdateCheck=UpdateToggle.IsOn; c.VisualEffects=EffectsToggle.IsOn; c.DetailVideoAutoplay=VideoAutoplayToggle.IsOn; c.CompactView=CompactToggle.IsOn; c.LaunchAfterInstall=LaunchToggle.IsOn;
            c.OperationNotifications=NotificationsToggle.IsOn; c.OpenDownloadsOnTransfer=OpenDownloadsToggle.IsOn; c.BackgroundCatalogRefresh=CatalogRefreshToggle.IsOn;
            // Clamping maps an unselected index of -1 to the first choice, 0.
            c.DownloadLimitMbps = new[] {0,5,10,25,50}[Math.Clamp(SpeedChoice.SelectedIndex,0,4)];
            await _model.Services.Settings.SaveAsync(); _shell.ApplyAppearance(); _shell.ApplyDownloadPreferences();
        }
        finally { _saveGate.Release(); }
    }
    void Category_Click(object s,RoutedEventArgs e)
    {
        var key = ((FrameworkElement)s).Tag.ToString()!;
        SelectCategory(key);
        // Forces layout first so the section positions measured next are current.
        SettingsContent.UpdateLayout();
        // Clamped because sections near the end cannot scroll past ScrollableHeight. The clamped
        // value is kept as the anchor so the scroll handler can recognise the resulting position.
        _anchorOffset = Math.Clamp(SectionOffset(key), 0, PageScroll.ScrollableHeight);
        PageScroll.ChangeView(null, _anchorOffset, null, true);
    }
    FrameworkElement Section(string key) => key switch { "downloads"=>DownloadCard, "appearance"=>AppearanceCard, "account"=>AccountCard, "notifications"=>NotificationsCard, "advanced"=>AdvancedCard, _=>GeneralCard };
    /// <summary>
    /// The Y position of the section's top inside SettingsContent, which is the vertical offset
    /// needed to bring it to the top.
    /// </summary>
    double SectionOffset(string key) => Section(key).TransformToVisual(SettingsContent).TransformPoint(new Windows.Foundation.Point(0,0)).Y;
    void SelectCategory(string key)
    {
        _selectedCategory = key;
        foreach (var b in CategoryTabs.Children.OfType<ToggleButton>()) b.IsChecked = b.Tag?.ToString()==key;
    }
    void PageScroll_ViewChanged(object sender, Microsoft.UI.Xaml.Controls.ScrollViewerViewChangedEventArgs e)
    {
        // Intermediate events during animation are ignored. Only the final position picks a tab.
        if (_syncing || e.IsIntermediate) return;
        var offset = PageScroll.VerticalOffset;
        if (_anchorOffset is { } anchor)
        {
            // Still at the clicked position, so the clicked tab is kept even if another section
            // shares that offset. Any other position clears the anchor.
            if (Math.Abs(offset - anchor) < 1) return;
            _anchorOffset = null;
        }
        // A section counts as passed when its top is at most 24 px below the current offset. At
        // offset 300, sections at 0, 280 and 600 give 0 and 280.
        var passed = CategoryTabs.Children.OfType<ToggleButton>().Select(b => (Key: b.Tag.ToString()!, Offset: SectionOffset(b.Tag.ToString()!))).Where(p => p.Offset <= offset + 24).ToArray();
        if (passed.Length == 0) return;
        var top = passed.Max(p => p.Offset);
        // Sections whose tops lie within 1 px of the highest passed top are treated as tied. If
        // the current tab is one of them, it is kept.
        var current = passed.Where(p => Math.Abs(p.Offset - top) < 1).ToArray();
        SelectCategory(current.Any(p => p.Key == _selectedCategory) ? _selectedCategory : current[0].Key);
    }
    void Categories_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // One column per 168 px of width, between 1 and 6. For example, a width of 700 gives 4
        // columns.
        var columns = Math.Clamp((int)(e.NewSize.Width / 168), 1, 6);
        if (columns == _categoryColumns) return;
        _categoryColumns = columns;
        CategoryTabs.ColumnDefinitions.Clear(); CategoryTabs.RowDefinitions.Clear();
        for (var i=0;i<columns;i++) CategoryTabs.ColumnDefinitions.Add(new ColumnDefinition{ Width = new GridLength(1, GridUnitType.Star) });
        // Ceiling division for six tabs. With 4 columns this gives (6+3)/4 = 2 rows.
        for (var i=0;i<(6 + columns - 1) / columns;i++) CategoryTabs.RowDefinitions.Add(new RowDefinition{ Height = GridLength.Auto });
        var index=0;
        // Places the tabs left to right in their child order, wrapping to the next row after each
        // full row of columns.
        foreach (var button in CategoryTabs.Children.OfType<ToggleButton>()) { Grid.SetColumn(button, index % columns); Grid.SetRow(button, index / columns); index++; }
    }
    /// <summary>
    /// When no custom download directory is stored, the package cache root is shown.
    /// </summary>
    void UpdateDownloadPath() { DownloadPath.Text = _model.Services.Settings.Value.DownloadDirectory ?? _model.Services.Configuration.PackageCacheRoot; ToolTipService.SetToolTip(DownloadPath, DownloadPath.Text); }
    void CopyDownloadPath_Click(object sender, RoutedEventArgs e) { var data = new Windows.ApplicationModel.DataTransfer.DataPackage(); data.SetText(DownloadPath.Text); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data); }
    void Preset_Click(object s,RoutedEventArgs e)
    {
        _model.Services.Settings.Value.ThemePreset = ((FrameworkElement)s).Tag.ToString()!;
        // The "system" preset applies the Default theme, and every other preset applies Dark.
        _shell.ApplyTheme(_model.Services.Settings.Value.ThemePreset=="system"?"Default":"Dark", false);
        _shell.Run(_model.Services.Settings.SaveAsync()); UpdatePreview();
    }
    void Accent_Click(object s,RoutedEventArgs e)
    {
        _model.Services.Settings.Value.AccentColor = ((FrameworkElement)s).Tag.ToString()!;
        _shell.ApplyAppearance();
        _shell.Run(_model.Services.Settings.SaveAsync()); UpdatePreview();
    }
    void Light_Click(object s,RoutedEventArgs e){ _shell.ApplyTheme("Light",true); UpdatePreview(); }
    async void DownloadFolder_Click(object s,RoutedEventArgs e)
    {
        try
        {
            // Folder changes are ignored while the model is busy.
            if (_model.IsBusy) return;
            var p = new Windows.Storage.Pickers.FolderPicker { FileTypeFilter = { "*" } };
            WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(_shell));
            var f = await p.PickSingleFolderAsync(); if (f is null) return;
            ProtectedPaths.Reject(f.Path);
            // The chosen folder gets an "EVVETEC-Paketler" subfolder. Exceptions from the check
            // above or from any later step are shown by the catch below.
            _model.Services.Settings.Value.DownloadDirectory = Path.Combine(f.Path, "EVVETEC-Paketler"); UpdateDownloadPath(); await _model.Services.Settings.SaveAsync(); _shell.ApplyDownloadPreferences();
        }
        catch (Exception ex)
        {
            await _shell.MessageAsync("İndirme klasörü değiştirilemedi", ex.Message, InfoBarSeverity.Error);
        }
    }
    async void Background_Click(object s,RoutedEventArgs e)
    {
        try
        {
            var p = new Windows.Storage.Pickers.FileOpenPicker();
            foreach (var t in new[]{".png",".jpg",".jpeg"}) p.FileTypeFilter.Add(t);
            WinRT.Interop.InitializeWithWindow.Initialize(p, WinRT.Interop.WindowNative.GetWindowHandle(_shell));
            var file = await p.PickSingleFileAsync();
            if (file is null) return;
            // Files over 15 MB (15,728,640 bytes) are rejected. The exception is reported through
            // the message below.
            if ((await file.GetBasicPropertiesAsync()).Size > 15 * 1024 * 1024) throw new InvalidDataException("En fazla 15 MB bir görsel seçin.");
            var folder = Path.Combine(_model.Services.Configuration.CacheRoot, "Backgrounds");
            Directory.CreateDirectory(folder);
            // A GUID in "N" format plus the original extension gives each copied image a unique
            // name. The copy does not overwrite existing files.
            var target = Path.Combine(folder, Guid.NewGuid().ToString("N")+Path.GetExtension(file.Name));
            await Task.Run(()=>File.Copy(file.Path,target,false), _shell.Lifetime);
            _model.Services.Settings.Value.BackgroundImage = target; await _model.Services.Settings.SaveAsync();
            _shell.ApplyAppearance(); UpdatePreview();
        }
        catch (Exception ex)
        {
            await _shell.MessageAsync("Arka plan yüklenemedi", ex.Message, InfoBarSeverity.Error);
        }
    }
    void ResetBackground_Click(object s,RoutedEventArgs e){ _model.Services.Settings.Value.BackgroundImage=null; _shell.Run(_model.Services.Settings.SaveAsync()); _shell.ApplyAppearance(); UpdatePreview(); }
    void UpdatePreview()
    {
        var c=_model.Services.Settings.Value;
        // Uses the packaged image when no background is set or the stored file no longer exists.
        // Decoding at 1024 px wide limits memory use.
        BackgroundPreview.Source = new BitmapImage(new Uri(c.BackgroundImage is { } bg && File.Exists(bg) ? bg : "ms-appx:///Assets/Branding/panorama-dark.png")){DecodePixelWidth=1024};
        foreach (var b in ThemePreviews.Children.OfType<Button>())
        {
            // A preview counts as selected only if its tag matches the preset and the current
            // theme fits it: Default for "system", Dark for the others. While the Light theme is
            // applied, no preset is selected.
            var selected = b.Tag?.ToString()==c.ThemePreset && (b.Tag?.ToString()=="system" ? c.Theme=="Default" : c.Theme=="Dark");
            // The base style is set again on every refresh before the border changes are applied
            // on top.
            b.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["GpPreviewButton"];
            b.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[selected?"GpAccentBrush":"GpStrokeBrush"];
            b.BorderThickness = new Thickness(selected?2:1);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b,b.Tag?.ToString()+" tema" + (selected?" · seçili":""));
        }
        foreach (var b in AccentChoices.Children.OfType<Button>())
        {
            var selected = b.Tag?.ToString()==c.AccentColor;
            b.BorderThickness = new Thickness(selected?3:1);
            b.Opacity = selected?1:.65;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b,"Vurgu rengi " + b.Tag?.ToString() + (selected?" · seçili":""));
            ToolTipService.SetToolTip(b,selected?"Seçili vurgu rengi":"Vurgu rengini seç");
        }
    }
    /// <summary>
    /// Opens the updates page and starts a refresh, passing true.
    /// </summary>
    void Updates_Click(object s,RoutedEventArgs e){ _shell.Navigate("updates"); _shell.Run(_shell.RefreshUpdatesAsync(true)); }
    void Logs_Click(object s,RoutedEventArgs e)=>_shell.OpenLogs();
    void Account_Click(object s,RoutedEventArgs e)=>_shell.Navigate("account");
    void Forum_Click(object s,RoutedEventArgs e)=>_shell.OpenUrl("https://evvetec.example");
    void Logout_Click(object s,RoutedEventArgs e)=>_shell.Logout();
}
