using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access;

/// <summary>
/// The "Continue in your browser" page. The link can be copied from the
/// footer, and Cancel (button or Escape) aborts the wait.
/// </summary>
public sealed partial class ContinueInBrowserView : UserControl
{
    /// <summary>
    /// Assumes DataContext is always a ContinueInBrowserViewModel; any other value makes the cast
    /// throw.
    /// </summary>
    private ContinueInBrowserViewModel Model => (ContinueInBrowserViewModel)DataContext!;

    public ContinueInBrowserView(ContinueInBrowserViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        Loaded += OnLoaded;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Escape cancels; marking it handled keeps the key from reaching other
        // handlers.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
        {
            Model.Cancel();
            e.Handled = true;
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Model.Cancel();

    private void OnCopyLink(object? sender, RoutedEventArgs e) =>
        ViewTasks.ObserveAndRethrow(Model.CopyLinkAsync());

    /// <summary>
    /// Posted at Loaded priority so ReportShown runs after the page has finished loading, not while
    /// the Loaded event is still being raised. Cancel takes the keyboard, so Escape has somewhere
    /// to land once the button that opened this page is gone.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(
            () => { CancelButton.Focus(); Model.ReportShown(); }, DispatcherPriority.Loaded);
}
