using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Owed page (Money received / Money paid), hosted in a ModalLayer. Dismissal routes to the view model's
/// Escape; the row's explicit action starts collection or disbursement.
/// </summary>
[EditionFeature(Feature.Credit)]
public sealed partial class OwedPageView : UserControl
{
    public OwedPageView() => InitializeComponent();

    /// <summary>
    /// Null until the DataContext is an OwedPageViewModel, and every handler then does nothing.
    /// </summary>
    private OwedPageViewModel? Model => DataContext as OwedPageViewModel;

    // Host-triggered dismissal routes through Escape.
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    // Invoking a row starts settlement for it: paying on the suppliers tab, receiving otherwise.
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Both tables raise this handler, so the action follows the view model's current tab
        // rather than which table sent the event.
        if (Model is { } vm && e.Item is OwedRowViewModel row)
            Observe(vm.IsSuppliersTab ? vm.PayToAsync(row) : vm.ReceiveFromAsync(row));
    }

    /// <summary>Tapping the row's Receive button (customers tab) starts customer settlement.</summary>
    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        // A tap whose button has no row DataContext is ignored.
        if (Model is { } vm && RowOf(sender) is { } row) Observe(vm.ReceiveFromAsync(row));
    }

    /// <summary>Tapping the row's Pay button (suppliers tab) starts supplier settlement.</summary>
    private void OnPay(object? sender, RoutedEventArgs e)
    {
        if (Model is { } vm && RowOf(sender) is { } row) Observe(vm.PayToAsync(row));
    }

    // The button is in a DataTemplate, so its DataContext is the row view model.
    private static OwedRowViewModel? RowOf(object? sender)
        => (sender as Control)?.DataContext as OwedRowViewModel;

    /// <summary>
    /// The handlers are synchronous, so the running task is handed to ViewTasks.Observe rather than
    /// awaited.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);
}
