using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The full picture of one recorded sale.</summary>
public sealed class SaleDetailViewModel
{
    /// <summary>Builds the screen's texts from the recorded sale.</summary>
    public SaleDetailViewModel(
        SaleDetail detail,
        ILocaliser localiser,
        IValueFormatter formatter,
        string servedBy,
        string branch,
        string register,
        string statusText,
        StatusTone statusTone)
    {
        // The three services are required; the remaining texts and the status are taken as given,
        // with no null check.
        System.ArgumentNullException.ThrowIfNull(detail);
        System.ArgumentNullException.ThrowIfNull(localiser);
        System.ArgumentNullException.ThrowIfNull(formatter);

        // Identity, receipt number, date, customer and line count all come from the document's
        // summary, not from the detail itself.
        SaleSummary summary = detail.Document.Summary;
        Uid = summary.Uid;
        Receipt = summary.BusinessNumber;
        StatusText = statusText;
        StatusTone = statusTone;
        Settlement = detail.Settlement;
        HasTradeIn = detail.Document.HasTradeIn;
        // The trade-in note shows only for a trade-in sale settled as completed or corrected; a
        // voided or any other settlement hides it even when the sale carries a trade-in.
        ShowsTradeInNote = HasTradeIn
            && detail.Settlement is SaleSettlement.Paid or SaleSettlement.OnCredit or SaleSettlement.PartlyRefunded;
        TradeInCorrectNote = localiser.Text(TradeInUndoStringKeys.CorrectHasTradeIn);

        // A walk-in sale carries the zero identity; a customer without a name reads as walk-in too.
        string customerName = summary.CustomerUid == System.Guid.Empty
            ? localiser.Text(SalesHistoryStringKeys.WalkIn)
            : summary.CustomerName.Length > 0
                ? summary.CustomerName
                : localiser.Text(SalesHistoryStringKeys.WalkIn);

        // Six cells in a fixed order: date, items, branch, register, served by, customer. Date and
        // item count use the default subtlety, while the other four pass subtle: false.
        Cells =
        [
            new IdentityCell(
                localiser.Text(SalesHistoryStringKeys.IdDate),
                RecordText.KeepTimeTogether(formatter.DateAndTime(summary.OccurredAtUtc))),
            new IdentityCell(localiser.Text(SalesHistoryStringKeys.IdItems), formatter.Count(summary.LineCount)),
            new IdentityCell(localiser.Text(SalesHistoryStringKeys.IdBranch), branch),
            new IdentityCell(localiser.Text(SalesHistoryStringKeys.IdRegister), register),
            new IdentityCell(localiser.Text(SalesHistoryStringKeys.IdServedBy), servedBy),
            new IdentityCell(localiser.Text(SalesHistoryStringKeys.IdCustomer), customerName),
        ];

        Lines =
        [
            .. detail.Document.Lines.Select(line => new SaleLineViewModel(
                line.ProductName,
                TalroVia.Presentation.Sales.PackQuantityText.Plain(formatter, line.Quantity, line.InPack),
                formatter.AmountPlain(line.UnitPrice),
                formatter.AmountPlain(line.Gross))),
        ];

        SaleTotals totals = detail.Totals;
        List<DocumentSummaryRow> rows =
        [
            new DocumentSummaryRow(
                localiser.Text(SalesHistoryStringKeys.SummarySubtotal),
                formatter.AmountPlain(totals.Subtotal),
                Emphasised: false),
            new DocumentSummaryRow(
                localiser.Text(SalesHistoryStringKeys.SummaryDiscount),
                formatter.AmountPlain(totals.Discount.IsZero ? totals.Discount : -totals.Discount),
                Emphasised: !totals.Discount.IsZero),
            new DocumentSummaryRow(
                localiser.Text(SalesHistoryStringKeys.SummaryTax),
                formatter.AmountPlain(totals.Tax),
                Emphasised: false),
        ];
        // Charges and round-off rows appear only when non-zero, so they always follow subtotal,
        // discount and tax, with charges ahead of round-off.
        if (!totals.Charges.IsZero)
        {
            rows.Add(new DocumentSummaryRow(
                localiser.Text(SalesHistoryStringKeys.SummaryCharges),
                formatter.AmountPlain(totals.Charges),
                Emphasised: false));
        }
        if (!totals.RoundOff.IsZero)
        {
            rows.Add(new DocumentSummaryRow(
                localiser.Text(SalesHistoryStringKeys.SummaryRoundOff),
                formatter.AmountPlain(totals.RoundOff),
                Emphasised: false));
        }
        SummaryRows = rows;
        // The total is formatted from the totals record as given; it is not summed from the rows
        // above.
        TotalText = formatter.AmountPlain(totals.Total);

        Payments =
        [
            .. detail.Document.Payments.Select(payment => new SalePaymentViewModel(
                payment.MethodName,
                formatter.AmountPlain(payment.Amount),
                payment.Change.IsZero
                    ? string.Empty
                    : localiser.Text(
                        SalesHistoryStringKeys.Tendered,
                        new Dictionary<string, string>(System.StringComparer.Ordinal)
                        {
                            ["tendered"] = formatter.AmountPlain(payment.Tendered),
                            ["change"] = formatter.AmountPlain(payment.Change),
                        }))),
        ];

        BackLabel = localiser.Text(SalesHistoryStringKeys.BackToResults);
        LineItemHeader = localiser.Text(SalesHistoryStringKeys.LineItem);
        LineQuantityHeader = localiser.Text(SalesHistoryStringKeys.LineQuantity);
        LineUnitPriceHeader = localiser.Text(SalesHistoryStringKeys.LineUnitPrice);
        LineAmountHeader = localiser.Text(SalesHistoryStringKeys.LineAmount);
        TotalLabel = localiser.Text(SalesHistoryStringKeys.SummaryTotal);
        PaymentHeading = localiser.Text(SalesHistoryStringKeys.PaymentHeading);
        ReceiptHeading = localiser.Text(SalesHistoryStringKeys.ReceiptHeading);
        ReceiptNote = localiser.Text(SalesHistoryStringKeys.ReceiptNote);
        ReprintLabel = localiser.Text(SalesHistoryStringKeys.Reprint);
        InvoiceLabel = localiser.Text(SalesHistoryStringKeys.OpenInvoice);

        ImmutableNote = localiser.Text(SalesHistoryStringKeys.ImmutableNote);
        CorrectLabel = localiser.Text(SalesHistoryStringKeys.CorrectLabel);
        CorrectNote = localiser.Text(SalesHistoryStringKeys.CorrectNote);
        CorrectReasonLabel = localiser.Text(SalesHistoryStringKeys.CorrectReasonLabel);
        CorrectConfirmLabel = localiser.Text(SalesHistoryStringKeys.CorrectConfirm);
        CorrectCancelLabel = localiser.Text(SalesHistoryStringKeys.CorrectCancel);
        VoidLabel = localiser.Text(SalesHistoryStringKeys.VoidLabel);
        VoidNote = localiser.Text(SalesHistoryStringKeys.VoidNote);
        VoidReasonLabel = localiser.Text(SalesHistoryStringKeys.VoidReasonLabel);
        VoidConfirmLabel = localiser.Text(SalesHistoryStringKeys.VoidConfirm);
        VoidCancelLabel = localiser.Text(SalesHistoryStringKeys.VoidCancel);
    }

    /// <summary>The sale's identity.</summary>
    public System.Guid Uid { get; }

    /// <summary>Whether the sale carries a trade-in credit.</summary>
    public bool HasTradeIn { get; }

    /// <summary>Whether the trade-in note shows: a completed or corrected sale with a trade-in credit.</summary>
    public bool ShowsTradeInNote { get; }

    /// <summary>The trade-in note's text.</summary>
    public string TradeInCorrectNote { get; }

    /// <summary>The business receipt number.</summary>
    public string Receipt { get; }

    /// <summary>The header's status word.</summary>
    public string StatusText { get; }

    /// <summary>The tone for <see cref="StatusText"/>.</summary>
    public StatusTone StatusTone { get; }

    /// <summary>Drives which action the screen offers on a sale that already has one.</summary>
    public SaleSettlement Settlement { get; }

    /// <summary>The six read-back cells.</summary>
    public IReadOnlyList<IdentityCell> Cells { get; }

    /// <summary>Item, quantity, prices, amount.</summary>
    public IReadOnlyList<SaleLineViewModel> Lines { get; }

    /// <summary>Subtotal, discount, tax, then the optional rows.</summary>
    public IReadOnlyList<DocumentSummaryRow> SummaryRows { get; }

    /// <summary>The amount due in big numerals.</summary>
    public string TotalText { get; }

    /// <summary>The settlement records. Change belongs to tendered, not here.</summary>
    public IReadOnlyList<SalePaymentViewModel> Payments { get; }

    /// <summary>Back returns to the results the worker left.</summary>
    public string BackLabel { get; }

    /// <summary>Column header, line item.</summary>
    public string LineItemHeader { get; }

    /// <summary>Column header, quantity.</summary>
    public string LineQuantityHeader { get; }

    /// <summary>Column header, unit price.</summary>
    public string LineUnitPriceHeader { get; }

    /// <summary>Column header, amount.</summary>
    public string LineAmountHeader { get; }

    /// <summary>The summary's "Amount due" label.</summary>
    public string TotalLabel { get; }

    /// <summary>The settlement section's heading.</summary>
    public string PaymentHeading { get; }

    /// <summary>The receipt section's heading.</summary>
    public string ReceiptHeading { get; }

    /// <summary>Explains what Reprint and the invoice produce from the retained documents.</summary>
    public string ReceiptNote { get; }

    /// <summary>Reprint button.</summary>
    public string ReprintLabel { get; }

    /// <summary>Open-invoice button.</summary>
    public string InvoiceLabel { get; }

    /// <summary>The note on the recorded sale being immutable.</summary>
    public string ImmutableNote { get; }

    /// <summary>The correction section's heading and button.</summary>
    public string CorrectLabel { get; }

    /// <summary>The correction step's opening line.</summary>
    public string CorrectNote { get; }

    /// <summary>The reason field's label.</summary>
    public string CorrectReasonLabel { get; }

    /// <summary>The confirm button.</summary>
    public string CorrectConfirmLabel { get; }

    /// <summary>The cancel button.</summary>
    public string CorrectCancelLabel { get; }

    /// <summary>The void button.</summary>
    public string VoidLabel { get; }

    /// <summary>What Void records against the sale.</summary>
    public string VoidNote { get; }

    /// <summary>The void step's reason field label.</summary>
    public string VoidReasonLabel { get; }

    /// <summary>The void step's confirm button.</summary>
    public string VoidConfirmLabel { get; }

    /// <summary>The void step's cancel button.</summary>
    public string VoidCancelLabel { get; }
}
