namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    #region Resolved copy: the receipt the cashier signs off

    /// <summary>What a return put on this screen, or <c>null</c> for a sale.</summary>
    private readonly ReturnCompletionFacts? _return;

    public string ReceiptHeading { get; private set; }
    public string SubtotalLabel { get; private set; }
    public string SubtotalText { get; private set; }
    public string DiscountLabel { get; private set; }
    public string DiscountText { get; private set; }
    public string TaxLabel { get; private set; }
    public string TaxText { get; private set; }
    public string TotalLabel { get; private set; }
    public string TotalText { get; private set; }
    public string PaidHeading { get; private set; }

    /// <summary>Change given back; empty when there was none.</summary>
    public string ChangeGivenLabel { get; private set; }
    public string ChangeGivenText { get; private set; }

    public bool HasChangeGiven => ChangeGivenText.Length > 0;

    #endregion

    #region Return completion

    /// <summary>Whether this screen belongs to a return rather than a sale.</summary>
    public bool IsReturn => _return is not null;

    /// <summary>A store credit was given on the return, so the copies are a voucher.</summary>
    private bool HasVoucher => _return?.Credit is not null;

    #endregion

    /// <summary>
    /// Records what a destination's copy came to and how the outcome line tells it: what was
    /// produced on success, and on a receipt failure with other printers to choose from, a pointer
    /// to another printer.
    /// </summary>
    private void Apply(CompletionDestination destination, CompletionDocumentResult result, string phone = "")
    {
        // Only Done records the destination as produced and clears the selection; any failure
        // leaves the row live so the cashier can try again.
        switch (result.Outcome)
        {
            case CompletionDocumentOutcome.Done:
            {
                _produced.Add(destination);
                // Clearing the selection ends picking, so the rail button turns to the new sale
                // until another row is chosen.
                _selected = null;
                _outcomeIsProblem = false;
                // The outcome is kept as a function so the text is built at display time and
                // follows a language change.
                _outcome =
                    destination == CompletionDestination.Receipt ? () => ReceiptSent(result.TargetName)
                    : destination == CompletionDestination.Invoice
                        ? () => _localiser.Text(
                            HasVoucher ? StoreCreditStringKeys.VoucherSaved
                            : IsReturn ? ReturnFlowStringKeys.CreditNoteSent
                            : PaymentStringKeys.CompletionOutcomeInvoice,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["file"] = result.TargetName,
                            })
                        : () => WhatsAppOutcome(destination, result, phone);
                break;
            }
            case CompletionDocumentOutcome.NoPrinter:
                _outcomeIsProblem = true;
                // With a choice of printer, a failed receipt names the printer just tried and
                // points to another; with one printer there is nothing else to suggest.
                _outcome = destination == CompletionDestination.Receipt && ChoosesPrinter
                    ? TryAnotherPrinter(_attemptedPrinterName)
                    : () => _localiser.Text(PaymentStringKeys.CompletionOutcomeNoPrinter);
                break;
            default:
                _outcomeIsProblem = true;
                _outcome = destination == CompletionDestination.Receipt && ChoosesPrinter
                    ? TryAnotherPrinter(_attemptedPrinterName)
                    : () => _localiser.Text(PaymentStringKeys.CompletionOutcomeFailed);
                break;
        }
    }

    /// <summary>The failure where another printer can be tried.</summary>
    private Func<string> TryAnotherPrinter(string printer)
        => () => _localiser.Text(
            PaymentStringKeys.CompletionOutcomeTryAnotherPrinter,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["printer"] = printer,
            });

    /// <summary>The WhatsApp outcome: attached to the number, left to attach from its file, or on the
    /// clipboard to paste.</summary>
    private string WhatsAppOutcome(CompletionDestination destination, CompletionDocumentResult result, string phone)
    {
        string format = _localiser.Text(
            destination == CompletionDestination.WhatsAppJpg
                ? PaymentStringKeys.CompletionFormatJpg
                : PaymentStringKeys.CompletionFormatPdf);

        // Pasted wins over the clipboard checks: the copy already sits in the chat with the
        // number.
        if (result.Pasted)
        {
            return _localiser.Text(
                PaymentStringKeys.CompletionOutcomeWhatsAppAttached,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["format"] = format,
                    ["phone"] = phone,
                });
        }

        // When the copy is not on the clipboard, the cashier is told the file path to attach it
        // from.
        if (!result.OnClipboard)
        {
            return _localiser.Text(
                PaymentStringKeys.CompletionOutcomeWhatsAppAttach,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["format"] = format,
                    ["path"] = result.TargetName,
                });
        }

        return _localiser.Text(
            result.AppOpened
                ? PaymentStringKeys.CompletionOutcomeWhatsAppPaste
                : PaymentStringKeys.CompletionOutcomeWhatsAppOpenIt,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["format"] = format,
            });
    }

    /// <summary>
    /// A destination the edition leaves out of Order is never available, whatever the printers are.
    /// </summary>
    private bool IsAvailable(CompletionDestination destination)
        => Order.Contains(destination)
           && destination switch
           {
               CompletionDestination.Receipt => _hasReceiptPrinter,
               // A return without a receipt has no credit note and no PDF copy of one.
               CompletionDestination.Invoice or CompletionDestination.WhatsAppPdf
                   when _return?.WithoutReceipt == true => false,
               CompletionDestination.Invoice => _invoicePrinter is not null,
               _ => true,
           };

    /// <summary>Whether this row is what Enter can act on: available and not produced yet.</summary>
    private bool IsLiveRow(CompletionDestination destination)
        => IsAvailable(destination) && !_produced.Contains(destination);

    private CompletionDestinationRowViewModel Row(CompletionDestination destination, Guid? printer = null)
    {
        // An unknown printer id is treated as no printer, so the row falls back to the plain,
        // unnamed form.
        bool available = IsAvailable(destination);
        CompletionReceiptPrinter? receiptPrinter;
        if (printer is Guid uid && _printers.Any(each => each.Uid == uid))
        {
            receiptPrinter = _printers.First(each => each.Uid == uid);
        }
        else
        {
            receiptPrinter = null;
        }

        bool done = _produced.Contains(destination);
        // A receipt row for one printer is only out once the receipt was printed on that printer;
        // the other printers' rows offer a copy from there.
        bool alreadyOut = done && (receiptPrinter is null || printer == _receiptPrintedOn);
        bool resendOffPrinter = receiptPrinter is not null && done && !alreadyOut;
        // A row is selectable only if available and not already produced in any form.
        bool live = available && !alreadyOut && !resendOffPrinter;
        bool selected = live && IsPicking && destination == _selected
            && (receiptPrinter is null || printer == _selectedPrinter);
        // Order matters: voucher wording wins over return wording, which wins over the sale
        // wording.
        ResourceKey title = destination switch
        {
            CompletionDestination.Receipt when HasVoucher => StoreCreditStringKeys.VoucherPrint,
            CompletionDestination.Invoice when HasVoucher => StoreCreditStringKeys.VoucherPdf,
            CompletionDestination.Receipt when IsReturn => ReturnFlowStringKeys.PrintReturnReceipt,
            CompletionDestination.Invoice when IsReturn => ReturnFlowStringKeys.PrintCreditNote,
            CompletionDestination.Receipt => PaymentStringKeys.CompletionPrintReceipt,
            CompletionDestination.Invoice => PaymentStringKeys.CompletionPrintInvoice,
            _ => PaymentStringKeys.CompletionWhatsApp,
        };

        string label = receiptPrinter is null
            ? _localiser.Text(title)
            : _localiser.Text(
                PaymentStringKeys.CompletionPrintOnPrinter,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["action"] = _localiser.Text(title),
                    ["printer"] = receiptPrinter.Value.Name,
                });

        // Cases are checked in order, so a return without a receipt shows the muted note even when
        // the printer is missing.
        string detail = destination switch
        {
            CompletionDestination.Invoice or CompletionDestination.WhatsAppPdf
                when _return?.WithoutReceipt == true
                => _localiser.Text(NoReceiptStringKeys.CreditNoteMuted),
            CompletionDestination.Invoice or CompletionDestination.Receipt when !available
                => _localiser.Text(PaymentStringKeys.CompletionNoPrinter),
            CompletionDestination.Invoice or CompletionDestination.Receipt when alreadyOut
                => _localiser.Text(PaymentStringKeys.CompletionPrinted),
            CompletionDestination.Invoice
                => _localiser.Text(
                    PaymentStringKeys.CompletionInvoiceA4,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["printer"] = _invoicePrinter ?? string.Empty,
                    }),
            _ when alreadyOut => _localiser.Text(PaymentStringKeys.CompletionReadyToSend),
            _ => string.Empty,
        };

        // A row for a named printer describes that printer instead.
        if (receiptPrinter is CompletionReceiptPrinter chosen)
        {
            detail = alreadyOut ? _localiser.Text(PaymentStringKeys.CompletionPrinted) : PrinterDetail(chosen);
        }

        // The format of each WhatsApp copy.
        string specification = destination switch
        {
            CompletionDestination.WhatsAppPdf => _localiser.Text(PaymentStringKeys.CompletionFormatPdf),
            CompletionDestination.WhatsAppJpg => _localiser.Text(PaymentStringKeys.CompletionFormatJpg),
            _ => string.Empty,
        };

        // Only printed rows show a key: Enter on the selected one, a dash when it has no printer;
        // WhatsApp rows and produced rows show none.
        string shortcut =
            destination is not (CompletionDestination.Receipt or CompletionDestination.Invoice) || alreadyOut ? string.Empty
            : selected ? EnterKeystroke
            : !available ? "—"
            : string.Empty;

        return new CompletionDestinationRowViewModel(
            destination,
            destination switch
            {
                CompletionDestination.Receipt => ReceiptIcon,
                CompletionDestination.Invoice => InvoiceIcon,
                _ => WhatsAppIcon,
            },
            label,
            detail,
            specification,
            shortcut,
            selected,
            !available,
            alreadyOut,
            resendOffPrinter,
            live,
            receiptPrinter?.Uid);
    }

    /// <summary>What the row says about a printer: its kind of connection, and whether it is the
    /// default one.</summary>
    private string PrinterDetail(CompletionReceiptPrinter printer)
    {
        // Any kind not listed is described as a network printer.
        ResourceKey kind = printer.Target switch
        {
            PrintTargetKind.EscPosUsb => PaymentStringKeys.CompletionPrinterUsb,
            PrintTargetKind.EscPosWindowsQueue => PaymentStringKeys.CompletionPrinterWindows,
            PrintTargetKind.EscPosBluetooth => PaymentStringKeys.CompletionPrinterBluetooth,
            _ => PaymentStringKeys.CompletionPrinterNetwork,
        };

        return _localiser.Text(
            printer.IsDefault
                ? PaymentStringKeys.CompletionPrinterDetailDefault
                : PaymentStringKeys.CompletionPrinterDetail,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["kind"] = _localiser.Text(kind),
            });
    }

    /// <summary>
    /// Which destinations this edition lets complete a sale, in the order the cashier reads them.
    /// The receipt is always offered; the A4 invoice and the WhatsApp copies follow the digital
    /// receipt feature.
    /// </summary>
    private static readonly CompletionDestination[] Order =
        new[]
        {
            CompletionDestination.Receipt,
            CompletionDestination.Invoice,
            CompletionDestination.WhatsAppPdf,
            CompletionDestination.WhatsAppJpg,
        }
        .Where(
            destination =>
                destination == CompletionDestination.Receipt
                || EditionFeatures.Has(Feature.DigitalReceipt))
        .ToArray();

    /// <summary>
    /// Every slot Enter can name, in the order the rows present them: the receipt once per printer
    /// when there is a choice of printer, then the single rows.
    /// </summary>
    private List<(CompletionDestination Destination, Guid? Printer)> Slots()
    {
        List<(CompletionDestination, Guid?)> slots = new();
        foreach (CompletionDestination destination in Order)
        {
            // With one printer the receipt is a single slot with no printer id, matching Row's
            // unnamed receipt row.
            if (destination == CompletionDestination.Receipt && ChoosesPrinter)
            {
                foreach (CompletionReceiptPrinter printer in _printers)
                {
                    slots.Add((destination, printer.Uid));
                }
            }
            else
            {
                slots.Add((destination, null));
            }
        }

        return slots;
    }

    private int SlotIndex(List<(CompletionDestination Destination, Guid? Printer)> slots, CompletionDestination current)
    {
        // The printer is matched only when the receipt is listed per printer; otherwise slots
        // carry null.
        Guid? printer = current == CompletionDestination.Receipt && ChoosesPrinter ? _selectedPrinter : null;
        int found = slots.FindIndex(slot
            => slot.Destination == current
               && slot.Printer == printer);
        // If the selected printer is not among the slots, the first slot for the destination is
        // used instead of -1.
        return found < 0 ? slots.FindIndex(slot => slot.Destination == current) : found;
    }
}
