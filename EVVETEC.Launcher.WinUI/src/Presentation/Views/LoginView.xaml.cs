/*
 * Lays out the sign-in screen and mirrors view-model state onto its controls. Each size change
 * runs ArrangeLogin, which picks a compact single-column layout or a two-column one, then scales
 * fonts, margins and sizes by one factor. Initialize stores the shell window and model; until it
 * runs, Update does nothing and the button handlers are no-ops. Update derives the button's
 * enabled state, the progress and cancel visibility, and the info bar's content from model flags.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EVVETEC.Application;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class LoginView : UserControl
{
    private ShellWindow? _shell;
    private LauncherViewModel? _model;

    public LoginView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => ArrangeLogin();
    }

    private void ArrangeLogin()
    {
        // Skips the pass while the control has no size, such as before its first layout.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        var compact = ActualWidth < 1120;
        // Below 1120 wide, scale follows height only: a height of 794 gives (794-32)/762 = 1. Wide
        // layouts take the smaller of width/1672 and height/832, so 2000x1200 gives min(1.196,
        // 1.442) = 1.196. The clamp keeps scale in 0.68..1 when compact and 0.68..1.2 when wide.
        var scale = compact ? Math.Clamp((ActualHeight - 32) / 762, 0.68, 1) : Math.Clamp(Math.Min(ActualWidth / 1672, ActualHeight / 832), 0.68, 1.2);
        var top = compact ? 8 : 48 * scale;
        LoginVisual.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // The star widths split the wide layout 1023:614. A zero-width art column lets the form
        // take the whole row when compact.
        LoginArtColumn.Width = compact ? new GridLength(0) : new GridLength(1023, GridUnitType.Star);
        LoginFormColumn.Width = new GridLength(614, GridUnitType.Star);
        LoginColumns.Padding = compact ? new Thickness(24, top, 24, 8) : new Thickness(0, top, 35 * scale, 20 * scale);
        LoginPanel.MaxWidth = compact ? 614 : double.PositiveInfinity;
        LoginPanel.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        LoginCard.Padding = new Thickness(60 * scale, (compact ? 26 : 40) * scale, 54 * scale, (compact ? 14 : 22) * scale);
        LoginVisual.Margin = new Thickness(108 * scale, 60 * scale, 0, 0);
        WelcomeHeading.FontSize = 64 * scale;
        WelcomeHeading.LineHeight = 64 * scale;
        WelcomeDescription.FontSize = 30 * scale;
        WelcomeDescription.Margin = new Thickness(0, 14 * scale, 0, 0);
        WelcomeFeatures.Width = 488 * scale;
        WelcomeFeatures.Margin = new Thickness(0, 36 * scale, 0, 0);
        LoginBrand.FontSize = 20 * scale;
        // The Math.Max floors keep text legible at small scales: at 0.68, 40*0.68 = 27.2 is raised
        // to 28.
        LoginHeading.FontSize = Math.Max(28, 40 * scale);
        LoginDescription.FontSize = Math.Max(16, 23 * scale);
        LoginDescription.LineHeight = 31 * scale;
        LoginDescription.Margin = new Thickness(0, 4 * scale, 0, 0);
        LoginButton.Height = 84 * scale;
        LoginButton.Margin = new Thickness(0, 20 * scale, 0, 0);
        LoginActionText.FontSize = Math.Max(17, 22 * scale);
        LoginDivider.Height = 28 * scale;
        LoginDivider.Margin = new Thickness(0, 18 * scale, 0, 0);
        LoginOr.FontSize = Math.Max(16, 20 * scale);
        RegisterButton.Height = 70 * scale;
        RegisterButton.Margin = new Thickness(0, 14 * scale, 0, 0);
        RegisterActionText.FontSize = Math.Max(16, 20 * scale);
        LoginBenefits.Spacing = 10 * scale;
        LoginBenefits.Margin = new Thickness(0, 28 * scale, 0, 0);
        foreach (var item in new[] { ArchiveFeature, DownloadFeature, CommunityFeature })
            item.ArrangeLogin(scale, compact);
        LoginVersion.MinHeight = 60 * scale;
        LoginVersion.Margin = new Thickness(0, 18 * scale, 0, 0);
        LoginVersionLabel.FontSize = Math.Max(14, 18 * scale);
    }

    internal void Initialize(ShellWindow shell, LauncherViewModel model)
    {
        _shell = shell;
        _model = model;
        DataContext = model;
        Update();
    }

    internal void Update()
    {
        if (_model is null) return;
        // Sign-in is offered only when idle, signed out, not blocked by a mandatory update and not
        // in the Starting phase.
        LoginButton.IsEnabled = !_model.IsBusy && !_model.SignedIn && !_model.MandatoryUpdate && _model.Phase != ExperiencePhase.Starting;
        LoginProgress.Visibility = _model.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        LoginCancel.Visibility = _model.Phase == ExperiencePhase.Authenticating ? Visibility.Visible : Visibility.Collapsed;
        // A session-ended notice counts as informational only with no error and no work in
        // progress; otherwise the same bar reports an error. The model's Status is the message
        // either way.
        var notice = _model.SessionEndedNotice && !_model.HasError && !_model.IsBusy;
        LoginError.Severity = notice ? InfoBarSeverity.Informational : InfoBarSeverity.Error;
        LoginError.Title = notice ? "Yeniden giriş gerekli" : "Giriş tamamlanamadı";
        LoginError.Message = _model.Status;
        // The bar stays closed while busy, even with an error pending.
        LoginError.IsOpen = (_model.HasError || notice) && !_model.IsBusy;
    }

    private void Login_Click(object sender, RoutedEventArgs e) => _shell?.Login();
    private void Register_Click(object sender, RoutedEventArgs e) => _shell?.OpenUrl(Shared.Branding.EvvetecBranding.RegisterUrl);
    private void Cancel_Click(object sender, RoutedEventArgs e) => _model?.Cancel();
}
