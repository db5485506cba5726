using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One receipt <i>line</i>, carrying what a supplier bill needs to know about it — the goods run
/// through the warehouse, and what they were taken in at.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record BillableReceiptLine(
    Guid ReceiptUid,
    string ReceiptNumber,
    Guid ReceiptLineUid,
    int LineNo,
    Guid ProductUid,
    string ProductName,
    Quantity Quantity,
    Money ReceiptUnitCost,
    Money ReceiptLineTotal,
    Guid? BatchUid,
    string? PackUnitCode = null,
    long PackFactor = 1,
    decimal? PackQuantity = null,
    Unit? OwnUnit = null);

/// <summary>One receipt line priced on the bill the supplier sent us.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record PricedBillLine(BillableReceiptLine Receipt, Money BillUnitPrice, Money BillLineTotal)
{
    public Money Difference => BillLineTotal - Receipt.ReceiptLineTotal;
    /// <summary>
    /// Compares unit prices only, so a line can differ here while its total difference is zero.
    /// </summary>
    public bool Differs => BillUnitPrice != Receipt.ReceiptUnitCost;
}

/// <summary>A whole bill set, priced.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record BillPricing(IReadOnlyList<PricedBillLine> Lines, Money ReceiptsValue, Money BillTotal)
{
    public Money Difference => BillTotal - ReceiptsValue;
}

/// <summary>
/// Building a <see cref="BillPricing"/> — the bill <i>against</i> the receipts.
///
/// <para>This lives apart from <see cref="BillSetRules"/>, which prices a <i>new</i> purchase. The judgement
/// it shares with that is <see cref="WrittenLineTotals"/>; the rest — folding in the stock a receipt undid,
/// resolving the <i>other</i> file — has no place in a bill that prices nothing of ours.</para>
/// </summary>
[EditionFeature(Feature.Procurement)]
public static class BillAgainstReceiptsPricing
{
    public static BillPricing Price(
        IReadOnlyList<BillableReceiptLine> lines,
        IReadOnlyList<BillLinePrice> prices,
        Currency currency,
        out BillPricingFault fault)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(prices);
        fault = BillPricingFault.None;

        var byUid = new Dictionary<Guid, BillLinePrice>();
        foreach (var p in prices)
        {
            // Any negative unit price or written total rejects the whole bill before any line is
            // priced.
            if (p.UnitPrice.IsNegative || p.LineTotal is { IsNegative: true })
            {
                fault = BillPricingFault.Negative;
                // On any fault the result is null and the out value names the reason; callers must
                // check the fault first.
                return null!;
            }

            // A later price for the same receipt line replaces an earlier one, so duplicates keep
            // the last entry.
            byUid[p.ReceiptLineUid] = p;
        }

        // Every price must name a line in this set; prices for unknown lines fail the call instead
        // of being dropped.
        var known = new HashSet<Guid>(lines.Select(l => l.ReceiptLineUid));
        if (byUid.Keys.Any(uid => !known.Contains(uid)))
        {
            fault = BillPricingFault.UnknownLine;
            return null!;
        }

        var priced = new List<PricedBillLine>(lines.Count);
        var receiptsValue = Money.Zero(currency);
        var billTotal = Money.Zero(currency);

        foreach (var line in lines)
        {
            // Lines the bill leaves out keep the receipt's unit cost, so they add nothing to the
            // overall difference.
            var unitSupplied = byUid.TryGetValue(line.ReceiptLineUid, out var p);
            var billUnit = unitSupplied ? p.UnitPrice : line.ReceiptUnitCost;

            Money billLine;
            if (unitSupplied && p.LineTotal is { } billTotalSupplied)
            {
                // A written line total must agree with the unit price times the received quantity;
                // any disagreement rejects the whole bill rather than this line alone.
                if (WrittenLineTotals.Check(billTotalSupplied, billUnit, line.Quantity) != WrittenTotalFault.None)
                {
                    fault = BillPricingFault.TotalInvalid;
                    return null!;
                }

                billLine = billTotalSupplied;
            }
            else
            {
                // When the bill keeps the receipt's cost, the receipt's own line total is reused
                // so an unchanged line shows a zero difference, not a rounding gap from repricing.
                billLine = billUnit == line.ReceiptUnitCost
                            ? line.ReceiptLineTotal
                            // Same rule the receiving ledger prices by: through the base unit.
                            : billUnit.Multiply(line.Quantity.ToBase().ToDecimal());
            }

            priced.Add(new PricedBillLine(line, billUnit, billLine));
            receiptsValue += line.ReceiptLineTotal;
            billTotal += billLine;
        }

        return new BillPricing(priced, receiptsValue, billTotal);
    }
}
