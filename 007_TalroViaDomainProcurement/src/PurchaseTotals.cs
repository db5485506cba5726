/*
 * Sums the line totals into a subtotal and subtracts the bill discount, with charges and tax set
 * to zero in the given currency.
 */
namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

public readonly record struct PurchaseTotals(Money Subtotal, Money Discount, Money Charges, Money Tax, Money Total)
{
    public static PurchaseTotals From(IReadOnlyList<PurchaseLine> lines, Money billDiscount, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(lines);

        Money subtotal = Money.Zero(currency);
        foreach (PurchaseLine line in lines)
        {
            subtotal += line.LineTotal;
        }

        Money zero = Money.Zero(currency);
        return new PurchaseTotals(subtotal, billDiscount, zero, zero, subtotal - billDiscount);
    }

    /// <summary>
    /// True when Total equals Subtotal minus Discount plus Charges and Tax, for example 100 - 5 + 0
    /// + 0 = 95.
    /// </summary>
    public bool Reconciles => Subtotal - Discount + Charges + Tax == Total;
}
