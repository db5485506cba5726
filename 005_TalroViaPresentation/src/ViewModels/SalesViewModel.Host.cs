using TalroVia.Application.Printing;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Features.SalespersonCommission;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The sale screen's side the host drives: the trade-in and salesperson modals, the unpaid bill,
/// the no-sale drawer, print and reprint notices, routes out of the counter and payment hand-over.
/// </summary>
public sealed partial class SalesViewModel
{
    private Func<string, Task>? drawerOpen;

    /// <summary>The trade-in modal the host composes; null where trade-ins are not taken.</summary>
    public TradeInModalViewModel? TradeInModal { get; set; }

    /// <summary>The salesperson chooser; null until <see cref="ConfigureSalespeople"/>.</summary>
    public SalespersonCounterModel? SalespersonModal => salesperson;

    /// <summary>How many baskets are held.</summary>
    public int HeldCount => heldCount;

    /// <summary>Whether the sale counter may route to a page.</summary>
    public Func<TalroVia.Presentation.Navigation.NavigationDestination, bool>? CanReachDestination { get; set; }

    /// <summary>Opens stock distribution for a product from a cart line.</summary>
    public Func<Guid, bool>? OpenDistributeRoute { get; set; }

    /// <summary>The receipt number a correction reopens, or null for an ordinary sale.</summary>
    public string? CorrectionOf { get; private set; }

    /// <summary>Whether the sale corrects an earlier one.</summary>
    public bool IsCorrection => CorrectionOf is not null;

    /// <summary>Sets up the salesperson chip and chooser on the counter.</summary>
    public void ConfigureSalespeople(
        ISalespeopleSource source,
        Func<Guid, string> nameOf,
        Func<bool> credits,
        Action<Guid> setOnCart,
        INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(nameOf);
        ArgumentNullException.ThrowIfNull(credits);
        ArgumentNullException.ThrowIfNull(setOnCart);
        salesperson = new SalespersonCounterModel(new SalespersonCounterServices(
            source,
            nameOf,
            credits,
            () => cart.SalespersonUid,
            setOnCart,
            Localiser,
            () => SalesText.Chord(Localiser, ChordFor(SalesCommand.ChooseSalesperson)))
        {
            Notifier = notifier,
        });
        RefreshSalesperson();
        Notify(nameof(SalespersonModal));
    }

    /// <summary>Opens the salesperson chooser.</summary>
    public void OpenSalespersonChooser()
    {
        if (salesperson?.RequestOpen() == true) ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Shows the unpaid bill over the counter.</summary>
    public void OpenUnpaidBill(UnpaidBillViewModel bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        UnpaidBill = bill;
        if (!layers.Contains(SalesOverlayKind.UnpaidBill)) layers.Open(SalesOverlayKind.UnpaidBill);
        Notify(nameof(UnpaidBill));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes the unpaid bill down.</summary>
    public void CloseUnpaidBill()
    {
        if (UnpaidBill is null) return;
        ReleaseUnpaidBill();
        layers.Close(SalesOverlayKind.UnpaidBill);
        Notify(nameof(UnpaidBill));
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
        RequestEntryFocus();
    }

    /// <summary>Asks the reason for a no-sale drawer opening; <paramref name="open"/> opens it.</summary>
    public void OpenDrawerPrompt(Func<string, Task> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        drawerOpen = open;
        DrawerReason = string.Empty;
        ToastDrawerOutcome = string.Empty;
        OpenOverlay(SalesOverlayKind.DrawerReason);
        ApprovalSurfaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The drawer prompt's confirm: opens the drawer with the reason typed.</summary>
    public async Task ConfirmDrawerPromptAsync()
    {
        if (!IsDrawerPromptOpen || drawerOpen is not { } open) return;
        var reason = DrawerReason.Trim();
        drawerOpen = null;
        Escape();
        await open(reason).ConfigureAwait(true);
    }

    /// <summary>Says whether the no-sale drawer opened.</summary>
    public void ReportDrawerOutcome(bool opened)
    {
        ToastDrawerOutcome = Localiser.Text(opened ? SalesEntryStringKeys.DrawerOpened : SalesEntryStringKeys.DrawerNoDrawer);
        Notify(nameof(ToastDrawerOutcome));
        Notify(nameof(HasToastDrawerOutcome));
        RaiseToast(SalesToastKind.DrawerOutcome, ToastDrawerOutcome, Outcome(opened));
    }

    /// <summary>Says what became of a reprint; null when there was nothing to reprint.</summary>
    public void ShowReprintOutcome(PrintOutcome? outcome)
    {
        ToastReprintOutcome = Localiser.Text(outcome switch
        {
            null => PrintingStringKeys.ReprintNothingToReprint,
            { Succeeded: true } => PrintingStringKeys.ReprintEnqueued,
            _ => PrintingStringKeys.ReprintNotPrinted,
        });
        Notify(nameof(ToastReprintOutcome));
        RaiseToast(SalesToastKind.ReprintOutcome, ToastReprintOutcome, Outcome(outcome is { Succeeded: true }));
    }

    /// <summary>Warns that the print queue could not be drained.</summary>
    public void ShowPrintQueueFault(PrintFailureReason reason)
    {
        ToastPrintAlert = PrintFailureText.ForQueue(Localiser, reason);
        Notify(nameof(ToastPrintAlert));
        RaiseToast(SalesToastKind.PrintAlert, ToastPrintAlert, StatusAlertSeverity.Warning, sticky: true);
    }

    /// <summary>Warns that a sale's receipt did not print.</summary>
    public void ShowPrintFailure(string businessNumber, PrintFailureReason reason)
    {
        ToastPrintOutcome = PrintFailureText.ForPrint(Localiser, businessNumber, reason);
        Notify(nameof(ToastPrintOutcome));
        RaiseToast(SalesToastKind.PrintOutcome, ToastPrintOutcome, StatusAlertSeverity.Warning, sticky: true);
    }

    /// <summary>Marks the sale as correcting receipt <paramref name="originalNumber"/>, or clears it with null.</summary>
    public void SetCorrection(string? originalNumber)
    {
        CorrectionOf = string.IsNullOrEmpty(originalNumber) ? null : originalNumber;
        Refresh();
    }

    /// <summary>Says the cart could not be kept safe across a restart.</summary>
    public void ReportCartDurabilityFailure()
    {
        CartWarning = Localiser.Text(StringKeys.SalesCartStockWarning);
        Notify(nameof(CartWarning));
    }

    /// <summary>
    /// The till is handed to another cashier while payment is open: the open payment is
    /// cancelled so its session does not carry over.
    /// </summary>
    public void AbandonPaymentForHandOver()
    {
        if (Payment is null) return;
        ClosePayment(true);
    }
}
