/*
 * Every member reports a fixed empty value, and setters and Clear change nothing. Totals are
 * computed once in the constructor and reused. Capture and Restore pair only with the private
 * snapshot class, so Restore rejects any other snapshot.
 */
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// A sale with nothing on it: no lines, zero totals, and nothing to change.
/// </summary>
public sealed class EmptySalesCart : ISalesCart
{
    private readonly DocumentTotals _totals;

    /// <summary>Builds an empty sale whose totals are zero in <paramref name="currency"/>.</summary>
    public EmptySalesCart(Currency currency)
    {
        Money zero = Money.Zero(currency);
        // Computed once so every read of Totals returns the same zero-valued totals, rounded with
        // the same default mode that RoundingMode reports.
        _totals = DocumentTotals.Compute(zero, zero, default(RoundingMode), null, null, null, null);
    }

    public IReadOnlyList<ISalesCartLine> Lines => Array.Empty<ISalesCartLine>();

    public int SelectedLineIndex
    {
        // -1 means no line is selected; the setter discards any value because there is no line to
        // select.
        get => -1;
        set { }
    }

    public bool IsEmpty => true;

    public RoundingMode RoundingMode => default;

    public long TotalQuantityScaledUnits => 0L;

    public SaleMode Mode => SaleMode.Sale;

    public string CustomerDisplayName => string.Empty;

    public DocumentTotals Totals => _totals;

    /// <summary>
    /// Both halves read the same zero discount total, so the split is always zero and zero.
    /// </summary>
    public (Money ItemDiscounts, Money InvoiceDiscount) DiscountSplit() => (_totals.Discounts, _totals.Discounts);

    public bool IsFinalised => false;

    public event EventHandler? Changed;

    public CartSnapshot Capture() => new EmptyCartSnapshot();

    public void Restore(CartSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Only the snapshot type Capture issues passes; it holds no state, so restoring it changes
        // nothing.
        if (snapshot is not EmptyCartSnapshot)
        {
            throw new ArgumentException(
                "This snapshot was issued by a different cart. Restoring it here would put another cart's lines " +
                "on this screen with nothing to say they were not this cashier's (POS-386).",
                nameof(snapshot));
        }
    }

    public void Clear()
    {
    }

    private sealed class EmptyCartSnapshot : CartSnapshot
    {
        public override int LineCount => 0;
    }
}
