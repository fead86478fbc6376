using Microsoft.UI.Xaml;
using EVVETEC.Application.Updates;

namespace EVVETEC.Launcher.WinUI.Presentation.Views;

public sealed partial class UpdatesView
{
    /// <summary>
    /// Renders the given scenario, or a fresh snapshot of the distribution model; the buttons offer
    /// only what the current stage allows.
    /// </summary>
    private void RefreshState()
    {
        var state = _scenario ?? UpdatePresentation.From(Update);
        var version = state.Manifest?.LauncherVersion;
        Headline.Text = state.Mandatory ? "Zorunlu güncelleme" : version is null ? "EVVETEC Launcher" : "Yeni sürüm";
        NewVersion.Text = "v " + version;
        NewVersionBlock.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;
        SourceState.Text = _scenario is null ? _model.UpdateInfo : state.Message;
        LastCheck.Text = state.LastCheck is { } at ? "Son denetim: " + at.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "Henüz denetlenmedi";
        History.ItemsSource = string.IsNullOrWhiteSpace(state.LastOutcome) ? null : new[] { state.LastOutcome };
        NoHistory.Visibility = History.ItemsSource is null ? Visibility.Visible : Visibility.Collapsed;
        Notes.Text = string.IsNullOrWhiteSpace(state.Manifest?.ReleaseNotes) ? "Bu sürüm için not yayımlanmadı." : state.Manifest.ReleaseNotes;
        NotesButton.IsEnabled = !string.IsNullOrWhiteSpace(state.Manifest?.ReleaseNotesUrl);
        StateTitle.Text = state.Stage switch
        {
            DistributionStage.Checking => "Denetleniyor",
            DistributionStage.UpToDate => "Güncel",
            DistributionStage.Available => "Güncelleme var",
            DistributionStage.Downloading => "İndiriliyor",
            DistributionStage.Verifying => "Doğrulanıyor",
            DistributionStage.Ready => "Uygulamaya hazır",
            DistributionStage.Applying => "Uygulanıyor",
            DistributionStage.Completed => "Tamamlandı",
            DistributionStage.Cancelled => "İptal edildi",
            DistributionStage.Failed => "Başarısız",
            DistributionStage.RollbackAvailable => "Geri dönüş hazır",
            DistributionStage.RolledBack => "Önceki sürüme dönüldü",
            _ => "Güncelleme kaynağı yok"
        };
        StateText.Text = state.Message;
        Progress.Visibility = state.Busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = state.Percentage is null;
        Progress.Value = state.Percentage ?? 0;
        ProgressText.Text = state.Percentage is { } percent ? percent.ToString("0") + "%" : "";
        UpdateDial.HasValue = state.Percentage is not null;
        UpdateDial.Value = state.Percentage ?? 0;
        UpdateDial.Caption = StateTitle.Text;
        // The four steps are check, download, verify and apply.
        UpdateSteps.Labels = "Denetim|İndirme|Doğrulama|Uygulama";
        UpdateSteps.Step = state.Stage switch
        {
            DistributionStage.Checking => 0,
            DistributionStage.Available or DistributionStage.Downloading => 1,
            DistributionStage.Verifying or DistributionStage.Ready => 2,
            DistributionStage.Applying => 3,
            _ => -1
        };
        UpdateSteps.Completed = state.Stage is DistributionStage.Completed or DistributionStage.UpToDate;
        CheckButton.IsEnabled = !state.Busy && !_model.IsBusy;
        DownloadButton.Visibility = state.Stage is DistributionStage.Available or DistributionStage.Cancelled or DistributionStage.Failed
            && version is not null && !state.CanApply ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.IsEnabled = !state.Busy && !_model.IsBusy;
        ApplyButton.Visibility = state.CanApply ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = state.Stage is DistributionStage.Downloading or DistributionStage.Verifying ? Visibility.Visible : Visibility.Collapsed;
        ArrangeActionButtons();
    }
}
