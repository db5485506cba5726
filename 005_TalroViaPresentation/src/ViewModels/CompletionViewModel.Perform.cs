namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    /// <summary>
    /// Takes in what the sale's own receipt hand-off already did: a receipt queued at the till counts as printed
    /// (on the default printer where there is a choice), and the highlight moves on to the next copy still to
    /// make; a hand-off that failed says why. A return has no hand-off of its own.
    /// </summary>
    private void OpenFromHandoff()
    {
        if (IsReturn || _completion.Handoff is not { } handoff) return;
        if (handoff.Enqueued)
        {
            _produced.Add(CompletionDestination.Receipt);
            _receiptPrintedOn = _printers.Where(printer => printer.IsDefault).Select(printer => (Guid?)printer.Uid).FirstOrDefault()
                ?? (_printers.Count == 1 ? _printers[0].Uid : null);
            string target = handoff.TargetName ?? string.Empty;
            _outcome = () => ReceiptSent(target);
            _outcomeIsProblem = false;
            _selected = Order.Where(IsLiveRow).Select(destination => (CompletionDestination?)destination).FirstOrDefault();
        }
        else if (handoff.Failure is { } failure)
        {
            _outcome = () => failure.Message;
            _outcomeIsProblem = true;
        }
    }

    /// <summary>
    /// Makes one copy: the receipt (on <paramref name="printerUid"/> where there is a choice of printer), the A4
    /// invoice, or — after asking for the number — a WhatsApp copy. A copy already made, one with no printer, or
    /// one asked for while another is under way does nothing.
    /// </summary>
    public async Task PerformAsync(CompletionDestination destination, Guid? printerUid)
    {
        if (_busy || _documents is null || _completion.Receipt is not { } receipt || !IsAvailable(destination)) return;
        Guid? printer = destination == CompletionDestination.Receipt && ChoosesPrinter
            ? printerUid ?? _selectedPrinter
            : null;
        // The receipt may be printed again on another printer; every other copy is made once.
        if (_produced.Contains(destination) && (printer is null || printer == _receiptPrintedOn)) return;
        _selected = destination;
        if (printer is not null) _selectedPrinter = printer;
        if (destination is CompletionDestination.WhatsAppPdf or CompletionDestination.WhatsAppJpg)
        {
            OpenSharePrompt(destination, receipt);
            return;
        }

        _busy = true;
        _attemptedPrinterName = printer is { } chosen
            ? _printers.First(each => each.Uid == chosen).Name
            : _printers.Count > 0 ? _printers[0].Name : string.Empty;
        Refresh();
        CompletionDocumentResult result;
        try
        {
            result = printer is { } on
                ? await _documents.ProduceReceiptOnAsync(receipt, on).ConfigureAwait(true)
                : await _documents.ProduceAsync(destination, receipt).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }
        finally
        {
            _busy = false;
        }

        if (destination == CompletionDestination.Receipt && result.Outcome == CompletionDocumentOutcome.Done)
        {
            _receiptPrintedOn = printer ?? _receiptPrintedOn;
        }
        Apply(destination, result);
        Refresh();
    }

    /// <summary>Whether the copy last asked for failed (a jammed or missing printer) and can be tried again.</summary>
    public bool HasJammedDestination => _outcomeIsProblem && !_busy && _selected is { } selected && IsLiveRow(selected);

    /// <summary>Tries the failed copy again, on the same printer.</summary>
    public Task RecoverDestinationAsync()
        => HasJammedDestination && _selected is { } selected
            ? PerformAsync(selected, selected == CompletionDestination.Receipt ? _selectedPrinter : null)
            : Task.CompletedTask;

    /// <summary>
    /// Sends the WhatsApp copy the share prompt is open for, to the number chosen or typed, with the message as
    /// edited. A typed number that does not read as a phone number keeps the prompt open and says so.
    /// </summary>
    public async Task PerformShareAsync()
    {
        if (_busy || _sharing is not { } destination || _documents is null || _completion.Receipt is not { } receipt) return;
        string phone = IsShareNewNumberSelected
            ? CustomerIdentifiers.NormalisePhone(_shareNumberText)
            : _shareContext.Phones[_shareSelection];
        if (phone.Length == 0)
        {
            _shareInvalid = true;
            Refresh();
            return;
        }

        _busy = true;
        _sharing = null;
        Refresh();
        CompletionDocumentResult result;
        try
        {
            result = await _documents.ShareAsync(receipt, destination == CompletionDestination.WhatsAppJpg, phone, _shareMessage)
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            result = new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }
        finally
        {
            _busy = false;
        }

        Apply(destination, result, phone);
        Refresh();
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        EnterKeystroke = _localiser.Text(StringKeys.SalesKeyEnter);
        EscapeKeystroke = _localiser.Text(StringKeys.SalesKeyEscape);
        UpArrowLabel = _localiser.Text(StringKeys.SalesKeyUp);
        DownArrowLabel = _localiser.Text(StringKeys.SalesKeyDown);
        NewSaleLabel = _localiser.Text(StringKeys.SalesCommandNewSale);
        SkipLabel = _localiser.Text(PaymentStringKeys.CompletionSkipToNewSale);
        ChooseHint = _localiser.Text(PaymentStringKeys.CompletionChooseHint);
        SkipPrefix = _localiser.Text(PaymentStringKeys.CompletionSkipPrefix);
        SkipSuffix = _localiser.Text(SkipSuffixKey);
        EscNote = _localiser.Text(PaymentStringKeys.CompletionEscNote);
        CurrencyAffix = MoneyAffix.From(_formatter).Text;

        FinalisedDocumentReceipt? receipt = _completion.Receipt;
        ReceiptHeading = _localiser.Text(PaymentStringKeys.CompletionReceiptHeading);
        SubtotalLabel = _localiser.Text(PaymentStringKeys.LabelSubtotal);
        DiscountLabel = _localiser.Text(PaymentStringKeys.LabelDiscount);
        TaxLabel = _localiser.Text(PaymentStringKeys.LabelSalesTax);
        TotalLabel = _localiser.Text(PaymentStringKeys.LabelTotalPayable);
        PaidHeading = _localiser.Text(PaymentStringKeys.CompletionPaymentHeading);
        ChangeGivenLabel = _localiser.Text(PaymentStringKeys.CompletionChangeGiven);
        ChangeGivenText = HasChangeDue ? _formatter.AmountPlain(_changeDue) : string.Empty;
        if (receipt is not null)
        {
            var totals = receipt.Totals;
            SubtotalText = _formatter.AmountPlain(totals.LineSubtotal);
            DiscountText = totals.Discounts.IsZero ? string.Empty : _formatter.AmountPlain(totals.Discounts);
            TaxText = _formatter.AmountPlain(totals.Taxes);
            TotalText = _formatter.AmountPlain(totals.Total);
            // Nothing taken is a sale on credit; something short of the total is part paid.
            bool owes = receipt.Outstanding is { ScaledUnits: > 0 };
            HeroLabel = _localiser.Text(!owes ? PaymentStringKeys.CompletionPaid
                : receipt.Outstanding!.Value >= totals.Total ? PaymentStringKeys.CompletionOnCredit
                : PaymentStringKeys.CompletionPartPaid);
            HeroText = SalesText.Amount(_formatter, totals.Total);
            HeroFigureText = _formatter.AmountPlain(totals.Total);
            SaleNumberText = _localiser.Text(PaymentStringKeys.CompletionSaleNumber) + " "
                + DocumentNumberText.Isolate(receipt.BusinessNumber);
            PaymentSummaryText = string.Join(" · ", receipt.Payments.Select(payment => payment.DisplayName).Distinct());
            TimeText = receipt.IssuedAt is { } issued ? _formatter.TimeOf(issued) : string.Empty;
            PaidLines = PaidLinesOf(receipt);
        }
        else
        {
            SubtotalText = DiscountText = TaxText = TotalText = string.Empty;
            HeroLabel = HeroText = HeroFigureText = SaleNumberText = PaymentSummaryText = TimeText = string.Empty;
            PaidLines = Array.Empty<CompletionPaymentLineViewModel>();
        }

        // A return tells its own story over the sale's words.
        if (_return is { } facts) ResolveReturn(facts);

        PrintOutcome = !IsReturn && _completion.Handoff is { Enqueued: false, Failure: null }
            ? _localiser.Text(PaymentStringKeys.CompletionOutcomeNoPrinter)
            : string.Empty;
        OutcomeText = _outcome?.Invoke() ?? string.Empty;
        Destinations = HasDestinations
            ? [.. Slots().Select(slot => Row(slot.Destination, slot.Printer))]
            : Array.Empty<CompletionDestinationRowViewModel>();
    }
}
