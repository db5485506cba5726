/*
 * Turns one PurchaseBillRow into the display values for a row of the bills list, all computed once
 * in the constructor and exposed as get-only properties. A changed bill therefore needs a new
 * instance. The status text and tone and the due wording come from PurchaseBillWords. The due
 * wording depends on the now value passed in.
 */
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>one row of the bills list.</summary>
[EditionFeature(Feature.Operations)]
public sealed class PurchaseBillListRowViewModel
{
    internal PurchaseBillListRowViewModel(
        PurchaseBillRow source,
        IValueFormatter formatter,
        ILocaliser localiser,
        DateTimeOffset now)
    {
        Uid = source.BillUid;
        Number = source.DocumentNumber;
        // An empty supplier bill number leaves TheirLine empty, which turns HasTheirLine false.
        TheirLine = source.SupplierBillNumber.Length == 0
            ? string.Empty
            : localiser.Text(PurchaseBillsStringKeys.RowTheirBill, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = source.SupplierBillNumber,
            });
        Supplier = source.SupplierName;
        Date = formatter.BusinessDate(source.BillDate);
        // Keeps the raw date beside the formatted Date text.
        At = source.BillDate;
        Due = PurchaseBillWords.Due(source, now, localiser, formatter);
        // Both conditions are needed: positive days overdue alone, without Overdue status, does
        // not mark the row late.
        IsLate = source.DaysOverdue > 0 && source.Status == BillStatus.Overdue;
        Total = formatter.AmountPlain(source.Total);
        // Paid and voided bills show the localised zero, whatever Outstanding holds.
        Owed = source.Status is BillStatus.Paid or BillStatus.Voided
            ? localiser.Text(PurchaseBillsStringKeys.Zero)
            : formatter.AmountPlain(source.Outstanding);
        (StatusText, StatusTone) = PurchaseBillWords.Status(source.Status, localiser);
        // The part payment made so far, for a bill paid in part or overdue.
        PaidLine = source.Status is BillStatus.PartiallyPaid or BillStatus.Overdue && source.Paid.ScaledUnits > 0
            ? localiser.Text(PurchaseBillsStringKeys.RowPaid, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = formatter.Amount(source.Paid),
            })
            : string.Empty;
        // Only voided bills are drawn struck through.
        IsStruck = source.Status == BillStatus.Voided;
    }

    public Guid Uid { get; }
    public string Number { get; }
    public string TheirLine { get; }
    public bool HasTheirLine => TheirLine.Length > 0;
    public string Supplier { get; }
    public string Date { get; }
    public DateOnly At { get; }
    public string Due { get; }
    public bool IsLate { get; }
    public string Total { get; }
    public string Owed { get; }
    public string StatusText { get; }
    public StatusTone StatusTone { get; }
    public string PaidLine { get; }
    /// <summary>
    /// True only for a part-paid or overdue bill with a paid amount above zero, as set in the
    /// constructor.
    /// </summary>
    public bool HasPaidLine => PaidLine.Length > 0;
    public bool IsStruck { get; }
}
