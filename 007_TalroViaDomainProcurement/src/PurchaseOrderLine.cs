using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// One ordered line: a product, an ordered quantity in its unit, and an
/// optional unit cost.  An unpriced line is a product that has no cost yet
/// ("Ingen inköpspris").  Ordering it is legitimate, so the cost is
/// optional at this boundary.
///
/// <para>An order line's <see cref="Quantity"/> is the count the line asks.
/// <see cref="CountedTotal"/> is that count's value at its ordered
/// cost.</para>
/// </summary>
public readonly record struct PurchaseOrderLine(
    Guid ProductUid,
    Quantity Quantity,
    Money? UnitCost,
    Money? LineTotalAsWritten = null,
    string? PackUnitCode = null,
    long PackFactor = 1,
    decimal? PackQuantity = null)
{
    /// <summary>
    /// For a priced line, the line total as written where
    /// <see cref="LineTotalAsWritten"/> is set, else the product of quantity
    /// and unit cost.  The user's own arithmetic wins the displayed total.
    /// An unpriced line has no total.
    /// </summary>
    public Money? LineTotal
    {
        get
        {
            // Without a unit cost there is no total, even when LineTotalAsWritten is set.
            if (UnitCost is not { } unit) return null;
            // The computed total is the unit cost times the quantity in base units, rounded half
            // up. For example, a cost of 2.50 on 3 base units gives 7.50. A written total replaces
            // this value and is not checked against it.
            return LineTotalAsWritten ?? unit.Multiply(Quantity.ToBase().ToDecimal(), RoundingMode.HalfUp);
        }
    }

    /// <summary>
    /// What the line counts as for the order's total: a priced line's
    /// <see cref="LineTotal"/>, an unpriced line's nothing.
    /// </summary>
    public Money CountedTotal(Currency currency) => LineTotal ?? Money.Zero(currency);

    /// <summary>Whether the line carries a unit cost; an unpriced line has no total.</summary>
    public bool IsPriced => UnitCost is not null;
}
