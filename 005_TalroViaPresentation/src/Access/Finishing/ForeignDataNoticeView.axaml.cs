/*
 * Binds a full-window finishing stop to the view model passed in, and forwards each of its two
 * button handlers to that model, handing the returned task to the shared observer.
 */
namespace TalroVia.Presentation.Access.Finishing;

using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.Views;

/// <summary>
/// The foreign-data finishing stop.
/// </summary>
public sealed partial class ForeignDataNoticeView : UserControl
{
    private ForeignDataNoticeViewModel Model =>
        (ForeignDataNoticeViewModel)DataContext!;

    public ForeignDataNoticeView(ForeignDataNoticeViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // Set before InitializeComponent so the markup's bindings find the model from the start.
        DataContext = viewModel;
        InitializeComponent();
        FullWindowStep.SetIsFullWindow(this, true);
    }

    private static void Observe(Task task) =>
        ViewTasks.ObserveAndRethrow(task);

    private void OnWhatsApp(object? sender, RoutedEventArgs e) =>
        Observe(Model.OpenWhatsAppAsync());

    private void OnCopyNumber(object? sender, RoutedEventArgs e) =>
        Observe(Model.CopyNumberAsync());
}
