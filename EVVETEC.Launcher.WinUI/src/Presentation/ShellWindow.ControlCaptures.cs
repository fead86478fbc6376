/*
 * Builds two staged visual scenarios on the shell window and screenshots them through ShotAsync: a
 * gallery of common controls and a series of content dialogs. Each method adds the caller's label
 * to Root, sets _scenarioLabel, and in its finally block removes what it added and clears
 * _scenarioLabel, so the shell returns to its prior layout even when a capture throws. The control
 * gallery forces visual states through VisualStateManager and writes which states resolved to
 * control-states.json under QaOutput.Root. The dialog series shows one dialog at a time, captures
 * it while open, and closes it before the next.
 */
namespace EVVETEC.Launcher.WinUI.Presentation;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

public sealed partial class ShellWindow
{
    /// <summary>
    /// The gallery goes in row 1 of Root, with the label added first. Both are removed in finally,
    /// so a failed shot or state check leaves no controls behind.
    /// </summary>
    private async Task CaptureCommonControlsAsync(TextBlock label)
    {
        Root.Children.Add(label);
        _scenarioLabel = "Ortak native kontrollerin görünüm senaryosu";
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
        ScrollViewer scroll = new() { Content = panel, Background = (Brush)Application.Current.Resources["GpPageBrush"] };
        Grid.SetRow(scroll, 1); Root.Children.Add(scroll);
        try
        {
            panel.Children.Add(new TextBlock { Text = "Gaming Premium · Ortak Bileşenler", FontSize = 28, FontWeight = FontWeights.Bold });
            var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            // Each tuple is (button text, style resource key, icon glyph). The style is looked up
            // by key and cast to Style, so every key must exist in the application resources.
            foreach (var item in new[] { ("Yamayı Kur", "GpPrimaryButton", "\uE896"), ("Klasörü Aç", "GpFolderButton", "\uE8B7"), ("Oyunu Başlat", "GpPlayButton", "\uE768"), ("Güncelle", "GpUpdateButton", "\uE895"), ("Onar", "GpRepairButton", "\uE90F"), ("Kaldır", "GpDangerButton", "\uE74D") })
            {
                Button actionButton = new() { Content = item.Item1, Style = (Style)Application.Current.Resources[item.Item2], MinWidth = 150 };
                GamingAction.SetIcon(actionButton, item.Item3);
                actionPanel.Children.Add(actionButton);
            }
            panel.Children.Add(actionPanel);
            var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            pair.Children.Add(new TextBox { PlaceholderText = "Oyun ara…", Width = 260 });
            var combo = new ComboBox { Width = 260 }; combo.Items.Add("Tüm Oyunlar"); combo.Items.Add("Yüklü Oyunlar"); combo.SelectedIndex = 0;
            pair.Children.Add(combo);
            pair.Children.Add(new ToggleSwitch { IsOn = true });
            pair.Children.Add(new ToggleSwitch { IsOn = false });
            panel.Children.Add(pair);
            var checkPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
            checkPanel.Children.Add(new CheckBox { Content = "Seçili seçenek", IsChecked = true });
            checkPanel.Children.Add(new CheckBox { Content = "Seçili değil" });
            checkPanel.Children.Add(new RadioButton { Content = "Radyo seçili", IsChecked = true });
            checkPanel.Children.Add(new RadioButton { Content = "Radyo seçili değil" });
            checkPanel.Children.Add(new Button { Content = "Devre dışı", IsEnabled = false });
            panel.Children.Add(checkPanel);
            panel.Children.Add(new ProgressBar { Value = 68 });
            panel.Children.Add(new ProgressBar { Value = 100, Foreground = new SolidColorBrush(Colors.SpringGreen) });
            var navPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            // Only the "Genel" button starts checked, because IsChecked compares each label to
            // that one string.
            foreach (string item in new[] { "Genel", "İndirme", "Oyunlar", "Görünüm", "Gelişmiş" }) navPanel.Children.Add(new ToggleButton { Content = item, IsChecked = item == "Genel" });
            panel.Children.Add(navPanel);
            foreach (InfoBarSeverity severity in new[] { InfoBarSeverity.Success, InfoBarSeverity.Informational, InfoBarSeverity.Warning, InfoBarSeverity.Error })
            {
                // The nested conditional maps Success, Warning and Error to their own titles.
                // Informational falls through to "Bilgi".
                var info = new GamingNotification { Severity = severity, Title = $"Görsel senaryo · {(severity == InfoBarSeverity.Success ? "Başarı" : severity == InfoBarSeverity.Warning ? "Uyarı" : severity == InfoBarSeverity.Error ? "Hata" : "Bilgi")}", Message = "Kontrollü native bildirim; gerçek işlem sonucu değildir.", IsOpen = true };
                panel.Children.Add(info);
            }
            await ShotAsync("09-ortak-kontroller");
            // The dropdown is opened only for the second shot and closed again before the state
            // checks, so it does not cover later captures.
            combo.IsDropDownOpen = true;
            await ShotAsync("09-acilir-menu");
            combo.IsDropDownOpen = false;
            var states = new List<object>();
            // Index 0 is the first button built in the loop above, "Yamayı Kur" with
            // GpPrimaryButton. Reordering that array changes which button is tested.
            var button = (Button)actionPanel.Children[0];
            foreach (string state in new[] { "Normal", "PointerOver", "Pressed", "Disabled" })
            {
                // Passing false for useTransitions applies the state at once, with no animation in
                // the shot. GoToState returns false when the template lacks the state. If
                // "Pressed" is missing, for example, the scenario throws before shooting it, and
                // the JSON file is never written.
                bool resolved = VisualStateManager.GoToState(button, state, false);
                states.Add(new { Control = "Button", State = state, Resolved = resolved });
                if (!resolved) throw new InvalidOperationException("Düğme durumu şablonda yok: " + state);
                await ShotAsync($"09-dugme-{state}");
            }
            // Returning to Normal keeps the Disabled look from carrying into the focus screenshot.
            VisualStateManager.GoToState(button, "Normal", false);
            button.Focus(FocusState.Programmatic);
            await ShotAsync("09-klavye-odagi");
            // Index 0 of pair is the search TextBox, the first child added to that row.
            var textBox = (TextBox)pair.Children[0];
            bool invalid = VisualStateManager.GoToState(textBox, "Invalid", false);
            states.Add(new { Control = "TextBox", State = "Invalid", Resolved = invalid });
            if (!invalid) throw new InvalidOperationException("Alan hata görünümü eksik.");
            await ShotAsync("09-alan-hatasi");
            // The reset to Valid is not checked. Only the Invalid transition has to exist.
            VisualStateManager.GoToState(textBox, "Valid", false);
            // The list is serialized under the property name Notifications, although it holds
            // state records. The write honours the Lifetime cancellation token.
            await File.WriteAllTextAsync(Path.Combine(QaOutput.Root, "control-states.json"), JsonSerializer.Serialize(new { Scenario = "Kontrollü native VSM durumları; fiziksel fare etkileşimi değildir", Notifications = states }), Lifetime);
        }
        finally { Root.Children.Remove(scroll); Root.Children.Remove(label); _scenarioLabel = null; }
    }

    private async Task CaptureDialogFamiliesAsync(TextBlock label)
    {
        // Navigating first puts the catalog page behind every dialog in the shots.
        Navigate("catalog");
        Root.Children.Add(label);
        _scenarioLabel = "Kontrollü diyalog görünümü; gerçek başarı veya hata sonucu değil";
        (string Name, InfoBarSeverity Severity)[] scenarios =
        {
            ("Başarı", InfoBarSeverity.Success), ("Bilgi", InfoBarSeverity.Informational), ("Uyarı", InfoBarSeverity.Warning), ("Hata", InfoBarSeverity.Error),
            ("Kaldırma Onayı", InfoBarSeverity.Error), ("İndirme İlerlemesi", InfoBarSeverity.Informational),
            ("Çevrimdışı", InfoBarSeverity.Warning), ("Yetersiz Alan", InfoBarSeverity.Error), ("Tanılama Raporu", InfoBarSeverity.Error)
        };
        // Only the label needs removing in finally, because each dialog is hidden inside the loop.
        try
        {
            foreach ((string name, InfoBarSeverity severity) in scenarios)
            {
                var content = new StackPanel { Spacing = 14 };
                content.Children.Add(new TextBlock { Text = "Kontrollü görsel senaryo. Gerçek oyun işlemi yapılmadı.", TextWrapping = TextWrapping.Wrap });
                if (name == "İndirme İlerlemesi") content.Children.Add(new ProgressBar { Value = 57 });
                if (name == "Tanılama Raporu") content.Children.Add(new TextBox { Text = EVVETEC.Infrastructure.Diagnostics.LauncherDiagnostics.RedactText("Senaryo: PACKAGE_HASH_MISMATCH", true), IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
                // Dialogs.Create builds the dialog from the scenario name, content and severity.
                // The per-name branches below then override buttons, styles or icons for specific
                // scenarios.
                ContentDialog dialog = Dialogs.Create(Root, name, content, severity);
                if (name == "Kaldırma Onayı")
                {
                    dialog.PrimaryButtonText = "Kaldır"; dialog.CloseButtonText = "Vazgeç";
                    dialog.CloseButtonStyle = (Style)Application.Current.Resources["GpButton"];
                    GamingDialog.SetIcon(dialog, "\uE897");
                    dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["GpDangerButton"];
                }
                if (name == "Çevrimdışı") GamingDialog.SetIcon(dialog, "\uE701");
                if (name == "Yetersiz Alan") GamingDialog.SetIcon(dialog, "\uEDA2");
                if (name == "Tanılama Raporu") GamingDialog.SetIcon(dialog, "\uE9D9");
                // ShowAsync is started but not awaited yet, so the screenshot can be taken while
                // the dialog is on screen.
                var operation = dialog.ShowAsync();
                Exception? shotFailure = null;
                try
                {
                    // The 200 ms delay gives the dialog time to appear. A cancellation of Lifetime
                    // here lands in the catch like any other shot failure.
                    await Task.Delay(200, Lifetime);
                    // Spaces become hyphens in the file name, so "Kaldırma Onayı" is saved as
                    // "10-Kaldırma-Onayı".
                    await ShotAsync($"10-{name.Replace(' ', '-')}");
                }
                catch (Exception exception) { shotFailure = exception; }
                // Hiding and awaiting the operation ensures the dialog is closed before the next
                // one is shown. The stored failure is rethrown only afterwards, with its original
                // stack trace kept by ExceptionDispatchInfo, so a failed shot never leaves a
                // dialog open.
                dialog.Hide(); _ = await operation;
                if (shotFailure is not null) ExceptionDispatchInfo.Capture(shotFailure).Throw();
            }
        }
        finally { Root.Children.Remove(label); _scenarioLabel = null; }
    }
}
