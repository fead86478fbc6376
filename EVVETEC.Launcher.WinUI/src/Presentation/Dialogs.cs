/*
 * Builds and shows the launcher's modal dialogs: plain messages, confirmations, the active-patch
 * quota warning, the feedback report form, operation progress and the forum topic card. Every
 * dialog is shown through ShowOwnedAsync. It queues callers on a one-permit semaphore so only one
 * dialog is open at a time, records the open dialog so CloseAll can hide it, and skips showing
 * once shutdown has begun. Create is the shared factory. It copies the root's XamlRoot and theme,
 * sets a default close button, and adds a scrim to the root panel while the dialog is open. Each
 * public method builds its content, calls Create, overrides button texts and styles, then awaits
 * ShowOwnedAsync and turns the result or its own captured flags into a return value.
 */
using System.ComponentModel;
using System.Collections.Generic;
using EVVETEC.Application;
using EVVETEC.Shared.Branding;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace EVVETEC.Launcher.WinUI.Presentation;

using Application = Microsoft.UI.Xaml.Application;

/// <summary>
/// Static holder for dialog state that every show method in the process shares through Gate,
/// _active and _shuttingDown.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// One permit, so a second caller waits until the first dialog's ShowAsync finishes; WinUI does
    /// not allow two ContentDialogs open on the same XamlRoot at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Non-null only while ShowOwnedAsync is awaiting a dialog's ShowAsync; the finally block
    /// resets it.
    /// </summary>
    static ContentDialog? _active;
    /// <summary>
    /// Set by CloseAll and never cleared here, so every later ShowOwnedAsync call returns None
    /// without showing anything.
    /// </summary>
    static bool _shuttingDown;

    /// <summary>
    /// The flag is set before Hide, so callers already queued on Gate see it once the hidden dialog
    /// releases the permit and return None instead of opening the next dialog.
    /// </summary>
    internal static void CloseAll()
    {
        _shuttingDown = true;
        _active?.Hide();
    }

    /// <summary>
    /// Groups the cancel callback, dialog and operation that ShowOperationAsync's handlers read;
    /// the null! defaults are replaced at once by its object initializer.
    /// </summary>
    private sealed class OperationDialogState
    {
        public Action cancel = null!;
        public ContentDialog dialog = null!;
        public LauncherOperation operation = null!;
    }

    /// <summary>
    /// Serializes dialog display. It waits for the permit, then checks shutdown, then records and
    /// shows the dialog. It returns None when shutdown is in progress, otherwise whatever ShowAsync
    /// reports.
    /// </summary>
    static async Task<ContentDialogResult> ShowOwnedAsync(ContentDialog dialog)
    {
        await Gate.WaitAsync();
        try
        {
            // The check runs after the permit is held, so a dialog that was queued when CloseAll
            // ran is skipped rather than shown after the app started closing.
            if (_shuttingDown)
                return ContentDialogResult.None;
            _active = dialog;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Runs on every exit, including the shutdown early return and a throwing ShowAsync;
            // without the release every later dialog would wait forever.
            _active = null;
            Gate.Release();
        }
    }

    /// <summary>
    /// Base factory. The root supplies the XamlRoot the dialog needs to be hosted and its current
    /// theme. The close button is the default button, and an Error severity gives it the danger
    /// style instead of the primary one.
    /// </summary>
    internal static ContentDialog Create(FrameworkElement root, string title, object content,
        InfoBarSeverity severity)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root.XamlRoot,
            RequestedTheme = root.ActualTheme,
            Title = title,
            Content = content,
            CloseButtonText = "Tamam",
            DefaultButton = ContentDialogButton.Close,
            CloseButtonStyle = (Style)Application.Current.Resources[
                severity == InfoBarSeverity.Error ? "GpDangerButton" : "GpPrimaryButton"]
        };
        GamingDialog.Apply(dialog, severity);

        // Captured by both handlers so Closed removes exactly the element that Opened added, even
        // if the panel's children changed meanwhile.
        Border? shade = null;
        dialog.Opened += (_, _) =>
        {
            // Scrim paints above the app chrome and below the active dialog, so the
            // dialog sits on top of a darkened shell instead of blending into it.
            if (root.XamlRoot.Content is not Panel overlay) return;
            // Not hit-test visible, so the scrim itself never takes pointer input.
            var scrim = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xAF, 0x00, 0x08, 0x13)),
                IsHitTestVisible = false
            };
            shade = scrim;
            // Inside a Grid the scrim must span every row to cover the shell. Math.Max keeps the
            // span at least 1 when the grid has no row definitions: three rows give a span of 3,
            // zero rows give 1.
            if (overlay is Grid grid)
                Grid.SetRowSpan(scrim, Math.Max(1, grid.RowDefinitions.Count));
            overlay.Children.Add(scrim);
        };
        dialog.Closed += (_, _) =>
        {
            // Removes only a scrim this dialog added, then clears the reference so a repeated
            // Closed does not try again.
            if (shade is not null && root.XamlRoot.Content is Panel overlay)
                overlay.Children.Remove(shade);
            shade = null;
        };
        return dialog;
    }

    /// <summary>
    /// Returns true only when the primary (action) button closes the dialog; the cancel button,
    /// Escape, Hide and the shutdown skip all give false.
    /// </summary>
    internal static async Task<bool> ConfirmAsync(FrameworkElement root, string title, string text,
        string action, bool danger = false)
    {
        // With danger set, Create is given Error severity, so GamingDialog receives the error
        // severity as well as the styles set below.
        var dialog = Create(root, title, new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        }, danger ? InfoBarSeverity.Error : InfoBarSeverity.Informational);
        AutomationProperties.SetAutomationId(dialog, "ConfirmDialog");
        GamingDialog.SetIcon(dialog, "\uE897");
        dialog.PrimaryButtonText = action;
        // Overrides Create's defaults: the close button becomes the neutral cancel button, and the
        // danger or primary style moves to the action button.
        dialog.CloseButtonText = "Vazgeç";
        dialog.CloseButtonStyle = (Style)Application.Current.Resources["GpButton"];
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources[
            danger ? "GpDangerButton" : "GpPrimaryButton"];
        return await ShowOwnedAsync(dialog) == ContentDialogResult.Primary;
    }


    /// <summary>
    /// Presents the active-patch quota warning. The proceed and cancel actions are focusable
    /// buttons inside the content; Escape still closes the dialog.
    /// </summary>
    internal static async Task<bool> ShowQuotaSwapDialogAsync(FrameworkElement root,
        string? activeGameTitle, string? targetGameTitle, int maxActive)
    {
        // Blank or whitespace titles are replaced with generic labels; other titles are trimmed
        // before they are placed in the text.
        var active = string.IsNullOrWhiteSpace(activeGameTitle)
            ? "Kurulu Oyun"
            : activeGameTitle.Trim();
        var target = string.IsNullOrWhiteSpace(targetGameTitle)
            ? "Seçili Oyun"
            : targetGameTitle.Trim();
        // Keeps the shown limit at least 1, so a zero or negative maxActive reads as 1 in the
        // message.
        var quota = Math.Max(1, maxActive);
        // Set only by the two content buttons; closing through Escape or CloseAll leaves it false,
        // which counts as a refusal.
        var accepted = false;

        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 400,
            MaxWidth = 446,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(panel, "QuotaSwapDialogContent");

        panel.Children.Add(new TextBlock
        {
            Text = $"Hesabınızda aynı anda en fazla {quota} oyunda aktif Türkçe yama kurulu olabilir.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["GpBody"]
        });

        var currentCard = new Microsoft.UI.Xaml.Controls.Border
        {
            Style = (Style)Application.Current.Resources["GpPanelStyle"],
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            BorderBrush = (Brush)Application.Current.Resources["GpAccentBrush"],
            BorderThickness = new Thickness(1)
        };
        var currentStack = new StackPanel { Spacing = 4 };
        currentStack.Children.Add(new TextBlock
        {
            Text = "Şu Anda Aktif Türkçe Yama Kurulu Oyun",
            FontSize = 11.5,
            Style = (Style)Application.Current.Resources["GpCaption"]
        });
        var currentTitle = new TextBlock
        {
            Text = active,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetAutomationId(currentTitle, "QuotaSwapActiveGameTitle");
        currentStack.Children.Add(currentTitle);
        currentCard.Child = currentStack;
        panel.Children.Add(currentCard);

        panel.Children.Add(new TextBlock
        {
            Text = $"Devam ederseniz önce \u201c{active}\u201d oyununun Türkçe yaması güvenle kaldırılıp özgün dosyaları yedekten geri yüklenecek, ardından \u201c{target}\u201d Türkçe yaması kurulacaktır.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["GpMuted"]
        });

        var actions = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The proceed button gets 2.25 of 3.25 star units. In a 446-wide grid with 10 spacing, 436
        // remains: about 302 goes to proceed and about 134 to cancel.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2.25, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var proceedButton = new Button
        {
            Content = "Mevcut Yamayı Kaldır ve Bu Yamayı Kur",
            Style = (Style)Application.Current.Resources["GpPrimaryButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 42,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8)
        };
        AutomationProperties.SetAutomationId(proceedButton, "PrimaryButton");

        var cancelButton = new Button
        {
            Content = "Vazgeç",
            Style = (Style)Application.Current.Resources["GpButton"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 42,
            FontSize = 13,
            Padding = new Thickness(12, 8, 12, 8)
        };
        AutomationProperties.SetAutomationId(cancelButton, "CloseButton");
        Grid.SetColumn(proceedButton, 0);
        Grid.SetColumn(cancelButton, 1);
        actions.Children.Add(proceedButton);
        actions.Children.Add(cancelButton);
        panel.Children.Add(actions);

        var dialog = Create(root, "Aktif Yama Kurulum Kotası Dolu", panel, InfoBarSeverity.Warning);
        AutomationProperties.SetAutomationId(dialog, "QuotaSwapDialog");
        GamingDialog.SetIcon(dialog, "\uE895");
        // The action surface is the pair of buttons above, so the default footer buttons are hidden.
        dialog.PrimaryButtonText = string.Empty;
        dialog.CloseButtonText = string.Empty;
        // Hide ends ShowAsync with None, so the outcome is carried by accepted, not by the dialog
        // result.
        proceedButton.Click += (_, _) =>
        {
            accepted = true;
            dialog.Hide();
        };
        cancelButton.Click += (_, _) =>
        {
            accepted = false;
            dialog.Hide();
        };

        // The dialog result is ignored; only the flag set by the clicked button matters.
        await ShowOwnedAsync(dialog);
        return accepted;
    }

    /// <summary>
    /// Not async; it returns ShowOwnedAsync's task directly, so the caller awaits the same queued
    /// display.
    /// </summary>
    internal static Task ShowAsync(FrameworkElement root, string title, string text,
        InfoBarSeverity severity)
    {
        // The message goes through ForDisplay once, and both the visible text and the copied
        // diagnostics use that same string.
        var safe = LauncherUserMessages.ForDisplay(text);
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = safe,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        // Only Error severity gets the copy button.
        if (severity == InfoBarSeverity.Error)
        {
            var copy = new Button
            {
                Content = "Tanılama Bilgisini Kopyala",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Each click builds a new DataPackage with the displayed text and replaces the
            // clipboard content.
            copy.Click += (_, _) =>
            {
                var data = new DataPackage();
                data.SetText(safe);
                Clipboard.SetContent(data);
            };
            panel.Children.Add(copy);
        }

        // Severity flows into Create, so an error message also gets the danger-styled close
        // button.
        return ShowOwnedAsync(Create(root, title, panel, severity));
    }

    /// <summary>Launcher-native report form. Text, a screenshot, or both are accepted.</summary>
    internal static async Task<bool> ShowFeedbackDialogAsync(FrameworkElement root,
        LauncherViewModel model, Microsoft.UI.Xaml.Window ownerWindow, CancellationToken ct)
    {
        // Without a selected game detail, the method returns false without showing any dialog.
        var game = model.Detail;
        if (game is null) return false;

        // These defaults match the first reason, whose toggle starts checked, so the state agrees
        // with the UI before any click.
        var selectedCategory = "TRANSLATION";
        var selectedLabel = "Çeviri / Anlam";
        // Screenshot state shared with nearby handlers for submit-button gating.
        byte[]? screenshotBytes = null;
        string? screenshotMimeType = null;

        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 420,
            MaxWidth = 496,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(panel, "FeedbackDialogContent");
        panel.Children.Add(new TextBlock
        {
            Text = model.CanSubmitTestProof
                ? $"{game.DisplayName} (v{game.PatchVersion}) için karşılaştığınız sorunu veya oyun içi Türkçe test kanıtınızı doğrudan EVVETEC ekibine iletin."
                : $"{game.DisplayName} (v{game.PatchVersion}) için karşılaştığınız sorunu doğrudan EVVETEC ekibine iletin.",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Style = (Style)Application.Current.Resources["GpMuted"]
        });

        // Automatically detected technical context (non-identifying).
        var contextLine = new TextBlock
        {
            Text = "Algılanan sürüm: " + model.DetectedVersion + "  ·  Mağaza: " + model.StoreSource,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Style = (Style)Application.Current.Resources["GpCaption"]
        };
        AutomationProperties.SetAutomationId(contextLine, "FeedbackDetectedContextText");
        panel.Children.Add(contextLine);

        // Compact reason selector.
        var reasonGrid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        reasonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        reasonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        reasonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        reasonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row exists only when the full-width test-proof reason is offered.
        if (model.CanSubmitTestProof)
            reasonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        (string value, string label, string id)[] reasons =
        model.CanSubmitTestProof
            ? [
                ("TRANSLATION", "Çeviri / Anlam", "FeedbackReasonTranslation"),
                ("FONT", "Font / Karakter", "FeedbackReasonFont"),
                ("OVERFLOW", "Metin Taşması", "FeedbackReasonOverflow"),
                ("INSTALL_CRASH", "Kurulum / Çökme", "FeedbackReasonCrash"),
                ("TEST_PROOF", "Test Onayı & Oyun İçi Türkçe Kanıt", "FeedbackReasonTestProof")
            ]
            : [
                ("TRANSLATION", "Çeviri / Anlam", "FeedbackReasonTranslation"),
                ("FONT", "Font / Karakter", "FeedbackReasonFont"),
                ("OVERFLOW", "Metin Taşması", "FeedbackReasonOverflow"),
                ("INSTALL_CRASH", "Kurulum / Çökme", "FeedbackReasonCrash")
            ];
        var reasonButtons = new List<ToggleButton>();
        // The first four reasons fill a 2×2 grid by i % 2 and i / 2: i=0 goes to (col 0,row 0),
        // i=1 to (1,0), i=2 to (0,1), i=3 to (1,1). The test-proof button is placed on row 2
        // across both columns.
        for (var i = 0; i < reasons.Length; i++)
        {
            var reason = reasons[i];
            var button = new ToggleButton
            {
                Content = reason.label,
                Tag = reason.value,
                IsChecked = i == 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 38,
                Padding = new Thickness(10, 7, 10, 7)
            };
            AutomationProperties.SetAutomationId(button, reason.id);
            if (reason.value == "TEST_PROOF")
            {
                Grid.SetColumn(button, 0);
                Grid.SetColumnSpan(button, 2);
                Grid.SetRow(button, 2);
            }
            else
            {
                Grid.SetColumn(button, i % 2);
                Grid.SetRow(button, i / 2);
            }
            reasonButtons.Add(button);
            reasonGrid.Children.Add(button);
        }
        // The toggles act as a single-choice group. Each click records the tag and label, then
        // sets IsChecked true only on the clicked button, so a button clicked while already
        // checked (which it would toggle off) ends checked again.
        foreach (var button in reasonButtons)
        {
            button.Click += (sender, _) =>
            {
                var tb = (ToggleButton)sender;
                // Fallbacks keep the category and label non-null even if a button had no tag or
                // content.
                selectedCategory = tb.Tag?.ToString() ?? "TRANSLATION";
                selectedLabel = tb.Content?.ToString() ?? "Çeviri / Anlam";
                foreach (var other in reasonButtons)
                    other.IsChecked = ReferenceEquals(other, tb);
            };
        }
        panel.Children.Add(reasonGrid);

        // Note field (required when no screenshot).
        var noteBox = new TextBox
        {
            Header = "Açıklama notu",
            PlaceholderText = "Karşılaştığınız durumu kısaca açıklayın (sahne, menü veya cümle)…",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 84,
            MaxHeight = 140
        };
        AutomationProperties.SetAutomationId(noteBox, "FeedbackNoteInput");
        panel.Children.Add(noteBox);

        // Screenshot section: drag/drop, paste, and file picker are all supported.
        var previewImage = new Microsoft.UI.Xaml.Controls.Image
        {
            MaxHeight = 132,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(previewImage, "FeedbackScreenshotPreview");

        var screenshotStatus = new TextBlock
        {
            Text = "Ekran görüntüsü eklemek için Ctrl+V ile yapıştırın, görseli bu alana sürükleyin veya dosya seçin.",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12.5,
            Style = (Style)Application.Current.Resources["GpCaption"]
        };
        AutomationProperties.SetAutomationId(screenshotStatus, "FeedbackScreenshotStatus");

        var pasteButton = new Button
        {
            Content = "Panodan Yapıştır (Ctrl+V)",
            MinHeight = 34,
            Padding = new Thickness(12, 5, 12, 5),
            FontSize = 12
        };
        AutomationProperties.SetAutomationId(pasteButton, "PasteScreenshotButton");

        var attachButton = new Button
        {
            Content = "Görsel Seç…",
            MinHeight = 34,
            Padding = new Thickness(12, 5, 12, 5),
            FontSize = 12
        };
        AutomationProperties.SetAutomationId(attachButton, "AttachScreenshotButton");

        var clearImgBtn = new Button
        {
            Content = "Görseli Kaldır",
            MinHeight = 34,
            Padding = new Thickness(12, 5, 12, 5),
            FontSize = 12,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(clearImgBtn, "ClearScreenshotButton");

        var screenshotStack = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        screenshotStack.Children.Add(previewImage);
        screenshotStack.Children.Add(screenshotStatus);
        var screenshotBtnRow = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8
        };
        screenshotBtnRow.Children.Add(pasteButton);
        screenshotBtnRow.Children.Add(attachButton);
        screenshotBtnRow.Children.Add(clearImgBtn);
        screenshotStack.Children.Add(screenshotBtnRow);

        var dropZone = new Microsoft.UI.Xaml.Controls.Border
        {
            Style = (Style)Application.Current.Resources["GpPanelStyle"],
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(8),
            AllowDrop = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = screenshotStack
        };
        AutomationProperties.SetAutomationId(dropZone, "FeedbackDropZone");
        panel.Children.Add(dropZone);

        // Inline notice block (warnings appear here, not in ShowAsync).
        var inlineNotice = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 12,
            Visibility = Visibility.Collapsed,
            Foreground = (Brush)Application.Current.Resources["GpAccentBrush"]
        };
        AutomationProperties.SetAutomationId(inlineNotice, "FeedbackInlineNotice");
        panel.Children.Add(inlineNotice);

        var dialog = Create(root, "Hata Bildir", panel, InfoBarSeverity.Informational);
        GamingDialog.SetIconVisibility(dialog, Visibility.Collapsed);
        AutomationProperties.SetAutomationId(dialog, "FeedbackDialog");
        dialog.PrimaryButtonText = "Geri Bildirimi Gönder";
        dialog.CloseButtonText = "Vazgeç";
        dialog.CloseButtonStyle = (Style)Application.Current.Resources["GpButton"];
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["GpPrimaryButton"];
        // Enabled when there is text or a screenshot.
        dialog.IsPrimaryButtonEnabled = false;

        // Enables submit when the trimmed note has at least 3 characters or a non-empty screenshot
        // is attached. For example, "ab " trims to 2 characters and stays disabled unless an image
        // is present.
        void RefreshSubmitGate()
        {
            dialog.IsPrimaryButtonEnabled = (noteBox.Text.Trim().Length >= 3) ||
                                            (screenshotBytes is { Length: > 0 });
        }

        // Typing re-evaluates the gate; attaching and clearing an image call it too.
        noteBox.TextChanged += (_, _) => RefreshSubmitGate();

        // Accepts raw image bytes from file picker, paste, or drop.
        async Task AttachScreenshotAsync(byte[] bytes, string mimeType, string label)
        {
            if (bytes.Length <= 0 || bytes.Length > 12 * 1024 * 1024)
            {
                inlineNotice.Text = "Ekran görüntüsü en fazla 12 MB boyutunda olmalıdır.";
                inlineNotice.Visibility = Visibility.Visible;
                return;
            }

            // SetSourceAsync needs a random-access stream, so the raw bytes are copied into an
            // in-memory stream first.
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
                // Detaching before the writer is disposed keeps disposal of the writer from
                // closing the stream.
                writer.DetachStream();
            }
            // Rewinds so the bitmap decoder reads from the first byte rather than from the end of
            // the written data.
            stream.Seek(0);

            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);

            // State changes only after a successful decode, so the submitted bytes are always ones
            // that produced a preview.
            screenshotBytes = bytes;
            screenshotMimeType = mimeType;
            previewImage.Source = bitmap;
            previewImage.Visibility = Visibility.Visible;
            clearImgBtn.Visibility = Visibility.Visible;
            // Size is shown in KB with one decimal: 300,000 bytes gives 300000 / 1024 ≈ 292.97,
            // shown as 293.0 KB.
            screenshotStatus.Text = $"Ekran görüntüsü eklendi: {label} ({bytes.Length / 1024.0:0.0} KB)";
            inlineNotice.Visibility = Visibility.Collapsed;
            RefreshSubmitGate();
        }

        // Picks a PNG/JPG from disk.
        async Task<bool> PickScreenshotFileAsync()
        {
            try
            {
                // Test injector: EVVETEC_UI_TEST_FEEDBACK_IMAGE=<path> supplies the image in place of the
                // file picker so the UI-automation suite can exercise the flow without scripting pickers.
                if (Environment.GetEnvironmentVariable("EVVETEC_UI_TEST_FEEDBACK_IMAGE") is { Length: > 0 } testImagePath
                    && File.Exists(testImagePath))
                {
                    await AttachScreenshotAsync(await File.ReadAllBytesAsync(testImagePath, ct), "image/png",
                        Path.GetFileName(testImagePath));
                    return true;
                }

                var picker = new FileOpenPicker();
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".webp");
                // In a desktop WinUI app the picker must be given an owner window handle before it
                // can be shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(ownerWindow));
                var file = await picker.PickSingleFileAsync();
                // A cancelled picker returns null and leaves the current screenshot untouched.
                if (file is not null)
                    await AttachScreenshotFromFileAsync(file);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one from decoding or cancellation through ct, is shown in
                // the inline notice instead of escaping the handler.
                inlineNotice.Text = "Görsel seçilemedi: " + LauncherUserMessages.FromException(ex);
                inlineNotice.Visibility = Visibility.Visible;
                return false;
            }
        }

        // The MIME type comes from the lower-cased extension, so "SHOT.JPEG" maps to image/jpeg.
        // Other extensions show the notice and attach nothing.
        async Task AttachScreenshotFromFileAsync(Windows.Storage.StorageFile file)
        {
            var mime = Path.GetExtension(file.Name).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => null as string
            };
            if (mime is null)
            {
                inlineNotice.Text = "Yalnızca desteklenen görsel dosyaları (.png, .jpg) eklenebilir.";
                inlineNotice.Visibility = Visibility.Visible;
                return;
            }
            // Reads by path with the dialog's token; cancellation or I/O errors propagate to the
            // calling handler's catch.
            var bytes = await File.ReadAllBytesAsync(file.Path, ct);
            await AttachScreenshotAsync(bytes, mime, file.Name);
        }

        // Reads a bitmap from the live clipboard content.
        async Task<bool> PasteScreenshotAsync()
        {
            try
            {
                var content = Clipboard.GetContent();

                // Copied image files appear as storage items rather than bitmaps.
                if (content.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await content.GetStorageItemsAsync();
                    // Only the first file is used; if the items hold only folders, control falls
                    // through to the bitmap check.
                    if (items.OfType<Windows.Storage.StorageFile>().FirstOrDefault() is { } file)
                    {
                        await AttachScreenshotFromFileAsync(file);
                        return true;
                    }
                }

                if (content.Contains(StandardDataFormats.Bitmap))
                {
                    // Bitmap clipboard data is decoded and re-encoded as PNG, so whatever format
                    // the source used, the stored bytes match the image/png type sent with them.
                    var bitmapRef = await content.GetBitmapAsync();
                    using var ras = await bitmapRef.OpenReadAsync();
                    // Re-encode as PNG through WinRT to guarantee content compatibility.
                    var decoder = await BitmapDecoder.CreateAsync(ras);
                    var swBitmap = await decoder.GetSoftwareBitmapAsync();
                    using var encodeStream = new InMemoryRandomAccessStream();
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encodeStream);
                    encoder.SetSoftwareBitmap(swBitmap);
                    await encoder.FlushAsync();
                    encodeStream.Seek(0);
                    // The stream size is cast to uint to size the buffer and the reader load; the
                    // 12 MB limit is checked later on the resulting array.
                    var size = (uint)encodeStream.Size;
                    var bytes = new byte[size];
                    using var reader = new DataReader(encodeStream.GetInputStreamAt(0));
                    await reader.LoadAsync(size);
                    reader.ReadBytes(bytes);
                    // Detaching leaves encodeStream to its own using block rather than letting the
                    // reader close it.
                    reader.DetachStream();
                    await AttachScreenshotAsync(bytes, "image/png", "pano-gorseli.png");
                }
                else
                {
                    inlineNotice.Text = "Panoda yapıştırılabilir bir ekran görüntüsü bulunamadı.";
                    inlineNotice.Visibility = Visibility.Visible;
                }
                // Also returns true when the clipboard held nothing usable; that case only shows
                // the notice.
                return true;
            }
            catch (Exception ex)
            {
                inlineNotice.Text = "Pano görseli okunamadı: " + LauncherUserMessages.FromException(ex);
                inlineNotice.Visibility = Visibility.Visible;
                return false;
            }
        }

        // Pick-file button.
        attachButton.Click += async (_, _) => await PickScreenshotFileAsync();

        // Clear-screenshot button.
        clearImgBtn.Click += (_, _) =>
        {
            screenshotBytes = null;
            screenshotMimeType = null;
            previewImage.Source = null;
            previewImage.Visibility = Visibility.Collapsed;
            clearImgBtn.Visibility = Visibility.Collapsed;
            screenshotStatus.Text = "Ekran görüntüsü eklemek için Ctrl+V ile yapıştırın, görseli bu "  +
                "alana sürükleyin veya dosya seçin.";
            RefreshSubmitGate();
        };

        // Paste-button handler.
        pasteButton.Click += async (_, _) => await PasteScreenshotAsync();

        // Drag-and-drop support.
        dropZone.DragOver += (_, e) =>
        {
            // Every drag is offered as a copy; filtering by content happens only in Drop.
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Ekran görüntüsünü ekle";
        };

        // Drops of a file with an unsupported extension show the inline notice. Errors from
        // reading or decoding inside this async void handler also show the inline notice.
        dropZone.Drop += async (_, e) =>
        {
            // Only storage items are handled, and only the first file; other drop payloads are
            // ignored without a notice.
            try
            {
                if (e.DataView.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await e.DataView.GetStorageItemsAsync();
                    if (items.OfType<Windows.Storage.StorageFile>().FirstOrDefault() is { } file)
                        await AttachScreenshotFromFileAsync(file);
                }
            }
            catch (Exception ex)
            {
                inlineNotice.Text = "Görsel seçilemedi: " + LauncherUserMessages.FromException(ex);
                inlineNotice.Visibility = Visibility.Visible;
            }
        };

        // Ctrl+V in dialog content anywhere.
        panel.KeyDown += async (_, e) =>
        {
            // The Control state is read for the current thread, because KeyDown reports only the V
            // key itself.
            var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control);
            if (e.Key == VirtualKey.V && ctrl.HasFlag(CoreVirtualKeyStates.Down))
            {
                var content = Clipboard.GetContent();
                // The key is marked handled only when the clipboard holds image data or files;
                // otherwise Ctrl+V continues to other handlers.
                if (content.Contains(StandardDataFormats.Bitmap) ||
                    content.Contains(StandardDataFormats.StorageItems))
                {
                    e.Handled = true;
                    await PasteScreenshotAsync();
                }
            }
        };

        // Primary-button click handler keeps the dialog open when submission fails.
        var submitted = false;
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral holds the dialog open until the async submission ends; setting Cancel
            // before completing it keeps the dialog open.
            var deferral = args.GetDeferral();
            try
            {
                // Disabled during the await so a second click cannot send the same report twice.
                dialog.IsPrimaryButtonEnabled = false;
                // A blank note falls back to the reason label, so a screenshot-only report still
                // carries text.
                var resolvedNote = string.IsNullOrWhiteSpace(noteBox.Text)
                    ? selectedLabel
                    : noteBox.Text.Trim();
                var ok = await model.SubmitFeedbackAsync(
                    selectedCategory,
                    selectedLabel,
                    resolvedNote,
                    screenshotBytes,
                    screenshotMimeType,
                    ct);
                // A false result keeps the dialog open with the entered data, shows a retry notice
                // and re-enables submit according to the current note and screenshot.
                if (!ok)
                {
                    args.Cancel = true;
                    inlineNotice.Text = "Geri bildirim şu anda iletilemedi. Lütfen bağlantınızı kontrol edip tekrar deneyin.";
                    inlineNotice.Visibility = Visibility.Visible;
                    RefreshSubmitGate();
                    return;
                }
                // Leaving Cancel unset lets the dialog close with the Primary result once the
                // deferral completes.
                submitted = true;
            }
            catch (Exception ex)
            {
                args.Cancel = true;
                inlineNotice.Text = "Geri bildirim gönderilemedi: " + LauncherUserMessages.FromException(ex);
                inlineNotice.Visibility = Visibility.Visible;
                RefreshSubmitGate();
            }
            finally
            {
                // Completed on every path; otherwise the dialog would wait on the deferral
                // indefinitely.
                deferral.Complete();
            }
        };

        await ShowOwnedAsync(dialog);
        // False when the user cancelled, pressed Escape or the shutdown skip applied.
        return submitted;
    }

    /// <summary>
    /// The panel's DataContext is the operation, so the bindings follow Message, Percentage and
    /// IsIndeterminate as the operation raises PropertyChanged. The returned task ends when the
    /// dialog closes, not when the operation ends.
    /// </summary>
    internal static Task ShowOperationAsync(FrameworkElement root,
        LauncherOperation operation, Action cancel)
    {
        var panel = new StackPanel { Spacing = 14, DataContext = operation };
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.SetBinding(TextBlock.TextProperty, new Microsoft.UI.Xaml.Data.Binding
        {
            Path = new PropertyPath(nameof(LauncherOperation.Message))
        });
        panel.Children.Add(text);
        var progress = new ProgressBar();
        progress.SetBinding(RangeBase.ValueProperty, new Microsoft.UI.Xaml.Data.Binding
        {
            Path = new PropertyPath(nameof(LauncherOperation.Percentage))
        });
        progress.SetBinding(ProgressBar.IsIndeterminateProperty, new Microsoft.UI.Xaml.Data.Binding
        {
            Path = new PropertyPath(nameof(LauncherOperation.IsIndeterminate))
        });
        panel.Children.Add(progress);
        var state = new OperationDialogState
        {
            cancel = cancel,
            operation = operation,
            dialog = Create(root, operation.Title, panel, InfoBarSeverity.Informational)
        };
        var dialog = state.dialog;
        // The close button only closes the dialog; it does not call cancel, so the operation keeps
        // running.
        dialog.CloseButtonText = "Arka Planda İzle";
        dialog.PrimaryButtonText = "İptal";
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["GpDangerButton"];
        // No deferral or Cancel is used, so the dialog closes right after the cancel callback
        // returns.
        dialog.PrimaryButtonClick += (_, _) => state.cancel();
        // The initial state is taken here, and the handler below keeps it in step with later
        // changes to Active.
        dialog.IsPrimaryButtonEnabled = operation.Active;
        void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LauncherOperation.Active))
                dialog.IsPrimaryButtonEnabled = state.operation.Active;
        }
        operation.PropertyChanged += OnPropertyChanged;
        // Unsubscribing on Closed stops the operation from holding and updating a dialog that is
        // no longer shown.
        dialog.Closed += (_, _) => state.operation.PropertyChanged -= OnPropertyChanged;
        return ShowOwnedAsync(dialog);
    }

    /// <summary>
    /// Shows the thread number, the non-blank statistics and the URL. The open callback is invoked
    /// only when the dialog closes through its primary button.
    /// </summary>
    internal static async Task ShowForumTopicAsync(FrameworkElement root,
        EVVETEC.Shared.Models.GameDefinition game, Action<string> open)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Forum konu numarası: " + game.ForumThreadId,
            TextWrapping = TextWrapping.Wrap
        });
        var snapshot = ForumTopicPresentation.FromGame(game);
        // Facts keep this fixed order, and blank ones are dropped rather than shown as empty
        // lines.
        foreach (var fact in new[] { snapshot.Replies, snapshot.Views, snapshot.Activity, snapshot.Participation })
        {
            if (!string.IsNullOrWhiteSpace(fact))
                panel.Children.Add(new TextBlock { Text = fact, TextWrapping = TextWrapping.Wrap });
        }
        // The URL is selectable so it can be copied even when the open button is disabled.
        panel.Children.Add(new TextBlock
        {
            Text = game.ForumUrl,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        var dialog = Create(root, game.DisplayName + " · Forum Konusu", panel,
            InfoBarSeverity.Informational);
        AutomationProperties.SetAutomationId(dialog, "ForumTopicDialog");
        dialog.CloseButtonText = "Geri Dön";
        dialog.PrimaryButtonText = "Forumda Aç ↗";
        // The open button is enabled only when EvvetecBranding.IsAllowedUrl accepts the URL.
        dialog.IsPrimaryButtonEnabled = EvvetecBranding.IsAllowedUrl(game.ForumUrl);
        if (await ShowOwnedAsync(dialog) == ContentDialogResult.Primary)
            open(game.ForumUrl);
    }

}
