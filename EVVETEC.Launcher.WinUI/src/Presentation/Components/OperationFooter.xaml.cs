/*
 * Footer view for one launcher operation. Bind attaches it to the shell and an operation, copies
 * the cover data, and listens for Step and Active changes to refresh the step display and the
 * cancel button. Successful is read only during those refreshes. A width below 1000 switches to a
 * compact layout without the cover. Dispose detaches the listener and clears the references.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using EVVETEC.Application;

namespace EVVETEC.Launcher.WinUI.Presentation.Components;

public sealed partial class OperationFooter : IDisposable
{
    private LauncherOperation? _operation;
    private ShellWindow? _shell;

    public void Dispose()
    {
        if (_operation is not null) _operation.PropertyChanged -= Progress;
        _operation = null;
        _shell = null;
        DataContext = null;
    }

    public OperationFooter()
    {
        InitializeComponent();
        // For example, a width of 900 gives a height of 230, a log column of 180, and a
        // zero-width, collapsed cover column.
        this.SizeChanged += (_, _) =>
        {
            var compact = ActualWidth < 1000;
            FooterLayout.Height = compact ? 230 : 214;
            LogColumn.Width = new(compact ? 180 : 300);
            CoverColumn.Width = new(compact ? 0 : 145);
            Cover.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    internal void Bind(ShellWindow shell, LauncherOperation operation)
    {
        // Unsubscribing from the previous operation first stops a rebound footer from reacting to
        // two operations.
        if (_operation is not null) _operation.PropertyChanged -= Progress;
        _shell = shell; _operation = operation; DataContext = operation;
        Cover.Url = operation.CoverUrl;
        Cover.Hash = operation.CoverHash;
        Cover.Revision = operation.CoverRevision;
        operation.PropertyChanged += Progress;
        Update();
    }

    private void Progress(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(LauncherOperation.Step) or nameof(LauncherOperation.Active)) Update();
    }

    private void Update()
    {
        if (_operation is null) return;
        OperationSteps.Step = _operation.Step;
        OperationSteps.Completed = _operation.Successful;
        CancelButton.IsEnabled = _operation.Active && _shell?.Model.IsBusy == true;
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => _shell?.Model.Cancel();
}
