using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.UnpaidBill;

/// <summary>Unpaid Bills: the bill in hand, the receipt and invoice buttons, and the recorded
/// outcome.</summary>
/// <remarks>
/// Backed by <see cref="TalroVia.Presentation.ViewModels.UnpaidBillViewModel"/>, reached through the
/// screen's <c>UnpaidBill</c>.
///
/// The print-again / send-receipt / send-invoice shortcuts are the modal's action keys, declared in the
/// <see cref="ModalSurface.Shortcuts"/> list and raised through the modal host's action event.
/// The buttons stay wired behind click handlers.
/// </remarks>
[EditionFeature(Feature.UnpaidBills)]
public sealed partial class UnpaidBillSurface : ModalSurface
{
    public UnpaidBillSurface()
    {
        InitializeComponent();

        // The shortcuts in the Shortcuts list arrive as routed actions from the modal host, not as
        // key events, so they need this handler.
        AddHandler(ModalHost.ActionRequestedEvent, OnActionRequested);
    }

    /// <summary>The surface's screen ViewModel, whose <c>UnpaidBill</c> this surface renders.</summary>
    private TalroVia.Presentation.ViewModels.SalesViewModel? Screen => DataContext as TalroVia.Presentation.ViewModels.SalesViewModel;

    // The shortcut list routes every print-again / send-receipt / send-invoice press through here.

    private void OnActionRequested(object? sender, ModalActionEventArgs e)
    {
        var model = Screen?.UnpaidBill;
        // With no screen or no unpaid bill bound, a shortcut does nothing and stays unhandled.
        if (model is null)
        {
            return;
        }

        switch (e.Action)
        {
            // Enter and Return both map here, and they run PerformDefaultAsync, not
            // SendAsync(Receipt) as the receipt button does, so the key follows the view model's
            // default action.
            case "UnpaidBillSendReceipt":
                Observe(model.PerformDefaultAsync());
                // Marking the action handled keeps the modal host from acting on the same key
                // again; actions not listed here stay unhandled and pass on.
                e.Handled = true;
                break;
            case "UnpaidBillSendInvoice":
                Observe(model.SendAsync(ViewModels.UnpaidBillDocument.Invoice));
                e.Handled = true;
                break;
            case "UnpaidBillPrintAgain":
                Observe(model.PrintAgainAsync());
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Clicks do not check CanPrintAgain or CanSend here; they rely on the bound IsEnabled.
    /// </summary>
    private void OnPrintAgain(object? sender, RoutedEventArgs e)
    {
        if (Screen?.UnpaidBill is { } model)
        {
            Observe(model.PrintAgainAsync());
        }
    }

    /// <summary>The receipt button — send the receipt for this bill.</summary>
    private void OnSendReceipt(object? sender, RoutedEventArgs e)
    {
        if (Screen?.UnpaidBill is { } model)
        {
            Observe(model.SendAsync(ViewModels.UnpaidBillDocument.Receipt));
        }
    }

    /// <summary>The invoice button — send this bill's invoice.</summary>
    private void OnSendInvoice(object? sender, RoutedEventArgs e)
    {
        if (Screen?.UnpaidBill is { } model)
        {
            Observe(model.SendAsync(ViewModels.UnpaidBillDocument.Invoice));
        }
    }

    /// <summary>
    /// Done only asks the screen to close the bill; it starts no task.
    /// </summary>
    private void OnDone(object? sender, RoutedEventArgs e) => Screen?.CloseUnpaidBill();

    /// <summary>Observes a view-initiated task so a faulted print or send cannot vanish.</summary>
    private static void Observe(System.Threading.Tasks.Task running) => ViewTasks.ObserveOnCurrentContext(running);
}
