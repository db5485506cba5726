using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Customers Owe and You Owe — two tabs of open balances, one for customers and one
/// for suppliers. A row is settled by receiving from the customer or paying the
/// supplier, either from the row's own button or by invoking the row.
/// </summary>
[EditionFeature(Feature.NetBalances)]
public sealed partial class OwedPageView : UserControl
{
    public OwedPageView()
        => InitializeComponent();

    /// <summary>
    /// Null when the view has no owed-page model yet, so every handler below returns early rather
    /// than throwing.
    /// </summary>
    private OwedPageViewModel? Model => DataContext as OwedPageViewModel;

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    /// <summary>
    /// Invoking a row settles it, the same business as the row's own button:
    /// paying on the suppliers tab, receiving on the customers tab.
    /// </summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Only owed rows settle; an invoked item of any other type is ignored.
        if (Model is not { } model || e.Item is not OwedRowViewModel row)
            return;

        // The tab decides the direction, so the same row gesture pays on the suppliers tab and
        // receives on the customers tab.
        Observe(model.IsSuppliersTab
            ? model.PayToAsync(row)
            : model.ReceiveFromAsync(row));
    }

    private void OnReceive(object? sender, RoutedEventArgs e)
    {
        // The row comes from the button's own data context, not the table's selection, so the
        // button settles the row it sits in.
        if (Model is not { } model || RowOf(sender) is not { } row)
            return;

        Observe(model.ReceiveFromAsync(row));
    }

    private void OnPay(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || RowOf(sender) is not { } row)
            return;

        Observe(model.PayToAsync(row));
    }

    /// <summary>
    /// Null when the sender is not a control or its data context is not an owed row.
    /// </summary>
    private static OwedRowViewModel? RowOf(object? sender)
        => (sender as Control)?.DataContext as OwedRowViewModel;

    /// <summary>
    /// The settlement runs unawaited; this stops a fault going unobserved.
    /// </summary>
    private static void Observe(System.Threading.Tasks.Task running)
        => ViewTasks.Observe(running);
}
