/*
 * Styles notices and dialogs by severity. Attached properties style an InfoBar or ContentDialog
 * from outside, while a templated notification control tracks its own state. Each piece maps
 * InfoBarSeverity to application resource keys, a glyph string and a hard-coded border colour.
 * Informational and any unlisted severity fall back to the blue set. GamingNotice restyles its bar
 * on every Severity change and Loaded. GamingNotification recomputes its visuals and auto-dismiss
 * timer on each tracked property change. GamingDialog.Apply must be called for each dialog, and a
 * Dismiss flag on a button closes the dialog around it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace EVVETEC.Launcher.WinUI.Presentation;

/// <summary>
/// Holds two attached values that styles or templates can read: an icon string that defaults to
/// empty and a texture number that defaults to 0. Nothing in this class reacts when they change.
/// </summary>
public static class GamingAction
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
        "Icon", typeof(string), typeof(GamingAction), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TextureProperty = DependencyProperty.RegisterAttached(
        "Texture", typeof(double), typeof(GamingAction), new PropertyMetadata(0d));

    public static string GetIcon(DependencyObject o) => (string)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, string v) => o.SetValue(IconProperty, v);
    public static double GetTexture(DependencyObject o) => (double)o.GetValue(TextureProperty);
    public static void SetTexture(DependencyObject o, double v) => o.SetValue(TextureProperty, v);
}

/// <summary>
/// Opt-in styling for InfoBar: setting Enabled to true on a bar makes its background, icon,
/// foreground and border follow its Severity.
/// </summary>
public static class GamingNotice
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
        "Icon", typeof(string), typeof(GamingNotice), new PropertyMetadata("\uE946"));
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(GamingNotice),
        new PropertyMetadata(false, Changed));

    public static string GetIcon(DependencyObject o) => (string)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, string value) => o.SetValue(IconProperty, value);
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

    /// <summary>
    /// Only a new value of true on an InfoBar is acted on, and other objects and false are ignored.
    /// Nothing here removes the handlers once they are attached.
    /// </summary>
    private static void Changed(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not InfoBar bar || e.NewValue is not true)
        {
            return;
        }

        // Styling is applied now, again on each Loaded, and on every Severity change, so a bar
        // whose severity is set later still ends up consistent.
        bar.RegisterPropertyChangedCallback(
            InfoBar.SeverityProperty, (_, _) => Apply(bar));
        bar.Loaded += (_, _) => Apply(bar);
        Apply(bar);
    }

    private static void Apply(InfoBar bar)
    {
        // The lookup casts straight to Brush, so each of these keys is expected in
        // Application.Current.Resources and must hold a brush.
        string brush = bar.Severity switch
        {
            InfoBarSeverity.Success => "GpGreen",
            InfoBarSeverity.Warning => "GpGold",
            InfoBarSeverity.Error => "GpRed",
            _ => "GpBlue",
        };
        bar.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[brush];
        // The glyph goes into the attached Icon property on the bar, where its template can read
        // it. The foreground is white for every severity.
        SetIcon(bar, bar.Severity switch
        {
            InfoBarSeverity.Success => "\uE73E",
            InfoBarSeverity.Warning => "\uE7BA",
            InfoBarSeverity.Error => "\uEA39",
            _ => "\uE946",
        });
        bar.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        bar.BorderBrush = new SolidColorBrush(bar.Severity switch
        {
            InfoBarSeverity.Success => Color.FromArgb(0xFF, 0x00, 0xD2, 0x96),
            InfoBarSeverity.Warning => Color.FromArgb(0xFF, 0xFF, 0xAA, 0x00),
            InfoBarSeverity.Error => Color.FromArgb(0xFF, 0xFF, 0x23, 0x46),
            _ => Color.FromArgb(0xFF, 0x00, 0xAF, 0xFF),
        });
    }
}

public sealed partial class GamingNotification : Control
{
    /// <summary>
    /// Title, Message, IsOpen, IsClosable and Severity all route through Changed, so setting any of
    /// them redraws the control and re-evaluates the timer. The remaining properties have no
    /// callback.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(GamingNotification), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(GamingNotification), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(GamingNotification), new PropertyMetadata(false, Changed));
    public static readonly DependencyProperty IsClosableProperty = DependencyProperty.Register(
        nameof(IsClosable), typeof(bool), typeof(GamingNotification), new PropertyMetadata(true, Changed));
    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InfoBarSeverity), typeof(GamingNotification),
        new PropertyMetadata(InfoBarSeverity.Informational, Changed));
    /// <summary>
    /// Icon and IconBackground are outputs that Update derives from Severity, which is why their
    /// setters are private.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(GamingNotification), new PropertyMetadata("\uE946"));
    public static readonly DependencyProperty IconBackgroundProperty = DependencyProperty.Register(
        nameof(IconBackground), typeof(Brush), typeof(GamingNotification), new PropertyMetadata(null));
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
        nameof(Content), typeof(object), typeof(GamingNotification), new PropertyMetadata(null));
    public static readonly DependencyProperty ActionButtonProperty = DependencyProperty.Register(
        nameof(ActionButton), typeof(UIElement), typeof(GamingNotification), new PropertyMetadata(null));

    /// <summary>
    /// The template's CloseButton part, looked up again on every template application and null when
    /// the template lacks it.
    /// </summary>
    private Button? _close;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _dismissTimer;

    public GamingNotification()
    {
        DefaultStyleKey = typeof(GamingNotification);
        Visibility = Visibility.Collapsed;
        IsTabStop = false;
        // The timer fires once, 10 seconds after it starts, and its Tick only sets IsOpen to
        // false. Unloaded stops it, and Loaded re-runs ConfigureDismiss so a notice still open on
        // reload gets a fresh countdown.
        _dismissTimer = DispatcherQueue.CreateTimer();
        _dismissTimer.Interval = TimeSpan.FromSeconds(10);
        _dismissTimer.IsRepeating = false;
        _dismissTimer.Tick += (_, _) => IsOpen = false;
        Unloaded += (_, _) => _dismissTimer.Stop();
        Loaded += (_, _) => ConfigureDismiss();
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public string Icon { get => (string)GetValue(IconProperty); private set => SetValue(IconProperty, value); }
    public Brush IconBackground { get => (Brush)GetValue(IconBackgroundProperty); private set => SetValue(IconBackgroundProperty, value); }
    public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public UIElement? ActionButton { get => (UIElement?)GetValue(ActionButtonProperty); set => SetValue(ActionButtonProperty, value); }

    /// <summary>
    /// The control is redrawn first and the timer handled second. For example, reopening a Success
    /// notice restarts the full 10 seconds.
    /// </summary>
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var n = (GamingNotification)sender;
        n.Update();
        n.ConfigureDismiss();
    }

    private void ConfigureDismiss()
    {
        if (_dismissTimer is null)
        {
            return;
        }
        // Stopping first discards any countdown already running. Only an open Success notice
        // auto-closes, so Warning, Error and Informational notices stay until closed. For example,
        // if an open Success notice is switched to Error after 4 seconds, the timer stops and the
        // notice stays.
        _dismissTimer.Stop();
        if (IsOpen && Severity == InfoBarSeverity.Success)
        {
            _dismissTimer.Start();
        }
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The handler is detached from the previous part before the lookup, so a re-templated
        // control never keeps a stale button wired to Close or wires it twice.
        if (_close is not null)
        {
            _close.Click -= Close;
        }
        _close = GetTemplateChild("CloseButton") as Button;
        if (_close is not null)
        {
            _close.Click += Close;
        }
        // Update runs again so the newly found close button picks up the current IsClosable
        // visibility.
        Update();
    }

    private void Close(object sender, RoutedEventArgs e) => IsOpen = false;

    private void Update()
    {
        // The control's own Visibility mirrors IsOpen, so a closed notice is collapsed out of
        // layout.
        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        if (_close is not null)
        {
            _close.Visibility = IsClosable ? Visibility.Visible : Visibility.Collapsed;
        }
        // The panel background uses the GpNotice keys while the icon badge uses the plain Gp keys.
        // Both lookups cast straight to Brush.
        var r = Microsoft.UI.Xaml.Application.Current.Resources;
        string bgKey = Severity switch
        {
            InfoBarSeverity.Success => "GpNoticeGreen", InfoBarSeverity.Warning => "GpNoticeGold",
            InfoBarSeverity.Error => "GpNoticeRed", _ => "GpNoticeBlue",
        };
        Background = (Brush)r[bgKey];
        string iconBgKey = Severity switch
        {
            InfoBarSeverity.Success => "GpGreen", InfoBarSeverity.Warning => "GpGold",
            InfoBarSeverity.Error => "GpRed", _ => "GpBlue",
        };
        IconBackground = (Brush)r[iconBgKey];
        BorderBrush = new SolidColorBrush(Severity switch
        {
            InfoBarSeverity.Success => Color.FromArgb(255, 0, 222, 157),
            InfoBarSeverity.Warning => Color.FromArgb(255, 255, 174, 0),
            InfoBarSeverity.Error => Color.FromArgb(255, 255, 33, 75),
            _ => Color.FromArgb(255, 0, 185, 255),
        });
        Icon = Severity switch
        {
            InfoBarSeverity.Success => "\uE73E", InfoBarSeverity.Warning => "\uE7BA",
            InfoBarSeverity.Error => "\uE711", _ => "\uE946",
        };
        // Warning and Error are announced assertively to screen readers and other severities
        // politely. The live-region event is raised only while the notice is open, and the null
        // check skips it when FromElement returns no peer.
        AutomationProperties.SetLiveSetting(this,
            Severity is InfoBarSeverity.Warning or InfoBarSeverity.Error
                ? AutomationLiveSetting.Assertive
                : AutomationLiveSetting.Polite);
        if (IsOpen)
        {
            FrameworkElementAutomationPeer.FromElement(this)
                ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new NotificationPeer(this);

    private sealed partial class NotificationPeer(GamingNotification control) : FrameworkElementAutomationPeer(control)
    {
        /// <summary>
        /// The peer reports the control as a pane under its own class name.
        /// </summary>
        private readonly GamingNotification _control = control;
        protected override string GetClassNameCore() => nameof(GamingNotification);
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Pane;
        /// <summary>
        /// The accessible name joins Title and Message: Title "Saved" with Message "Done" is read
        /// as "Saved. Done".
        /// </summary>
        protected override string GetNameCore() => $"{_control.Title}. {_control.Message}";
    }
}

/// <summary>
/// Attached values that a ContentDialog style can read for accent, icon badge and glyph, plus a
/// Dismiss flag for buttons placed inside dialog content.
/// </summary>
public static class GamingDialog
{
    public static readonly DependencyProperty AccentProperty = DependencyProperty.RegisterAttached(
        "Accent", typeof(Brush), typeof(GamingDialog), new PropertyMetadata(null));
    public static readonly DependencyProperty IconBackgroundProperty = DependencyProperty.RegisterAttached(
        "IconBackground", typeof(Brush), typeof(GamingDialog), new PropertyMetadata(null));
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
        "Icon", typeof(string), typeof(GamingDialog), new PropertyMetadata("\uE946"));
    public static readonly DependencyProperty IconVisibilityProperty = DependencyProperty.RegisterAttached(
        "IconVisibility", typeof(Visibility), typeof(GamingDialog), new PropertyMetadata(Visibility.Visible));
    public static readonly DependencyProperty DismissProperty = DependencyProperty.RegisterAttached(
        "Dismiss", typeof(bool), typeof(GamingDialog),
        new PropertyMetadata(false, DismissChanged));

    public static Brush GetAccent(DependencyObject o) => (Brush)o.GetValue(AccentProperty);
    public static void SetAccent(DependencyObject o, Brush v) => o.SetValue(AccentProperty, v);
    public static Brush GetIconBackground(DependencyObject o) => (Brush)o.GetValue(IconBackgroundProperty);
    public static void SetIconBackground(DependencyObject o, Brush v) => o.SetValue(IconBackgroundProperty, v);
    public static string GetIcon(DependencyObject o) => (string)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, string v) => o.SetValue(IconProperty, v);
    public static Visibility GetIconVisibility(DependencyObject o) => (Visibility)o.GetValue(IconVisibilityProperty);
    public static void SetIconVisibility(DependencyObject o, Visibility v) => o.SetValue(IconVisibilityProperty, v);
    public static bool GetDismiss(DependencyObject o) => (bool)o.GetValue(DismissProperty);
    public static void SetDismiss(DependencyObject o, bool v) => o.SetValue(DismissProperty, v);

    /// <summary>
    /// Only a new value of true on a Button is acted on. A click walks visual parents upward from
    /// the button itself and hides the first ContentDialog it meets. A button that is not inside
    /// any dialog does nothing.
    /// </summary>
    private static void DismissChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not Button button || e.NewValue is not true)
        {
            return;
        }
        button.Click += (_, _) =>
        {
            for (DependencyObject? current = button;
                current is not null;
                current = VisualTreeHelper.GetParent(current))
            {
                if (current is ContentDialog dialog)
                {
                    dialog.Hide();
                    return;
                }
            }
        };
    }

    /// <summary>
    /// Writes the severity's icon badge brush, accent colour and glyph onto the dialog in a single
    /// pass. It does not follow later changes, so it has to be called again whenever the dialog's
    /// severity changes.
    /// </summary>
    internal static void Apply(ContentDialog dialog, InfoBarSeverity severity)
    {
        var resources = Microsoft.UI.Xaml.Application.Current.Resources;
        string iconBgKey = severity switch
        {
            InfoBarSeverity.Success => "GpGreen", InfoBarSeverity.Warning => "GpGold",
            InfoBarSeverity.Error => "GpRed", _ => "GpBlue",
        };
        SetIconBackground(dialog, (Brush)resources[iconBgKey]);
        SetAccent(dialog, new SolidColorBrush(severity switch
        {
            InfoBarSeverity.Success => Color.FromArgb(255, 0, 231, 160),
            InfoBarSeverity.Warning => Color.FromArgb(255, 255, 174, 0),
            InfoBarSeverity.Error => Color.FromArgb(255, 255, 33, 75),
            _ => Color.FromArgb(255, 0, 185, 255),
        }));
        SetIcon(dialog, severity switch
        {
            InfoBarSeverity.Success => "\uE73E", InfoBarSeverity.Warning => "\uE7BA",
            InfoBarSeverity.Error => "\uE711", _ => "\uE946",
        });
    }
}
