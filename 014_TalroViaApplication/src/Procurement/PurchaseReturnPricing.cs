/*
 * Prices a purchase return against a returnable bill. The result is either Recorded, with priced
 * lines and totals, or a refusal verdict with no lines and zero totals. Requested lines with a
 * positive specified quantity are checked one at a time, in order: the bill line must exist, its
 * serials must fit, its lot must resolve without being overdrawn, and the running quantity per
 * bill line must stay within what is returnable. The first failed check ends the call, so no
 * partial return is produced. Dictionaries carry running totals across lines, so repeated bill
 * lines and lots are counted together.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

public static class PurchaseReturnPricing
{
    public static PricedPurchaseReturn Price(
        ReturnableBill bill,
        IReadOnlyList<PurchaseReturnLine> requested,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(requested);

        var named = new List<PurchaseReturnLine>(requested.Count);
        // Lines with an unspecified, zero or negative quantity are dropped rather than refused;
        // only an empty remainder yields NoLines.
        foreach (var line in requested)
            if (line.Quantity is { IsSpecified: true } quantity && quantity.ScaledUnits > 0)
                named.Add(line);

        if (named.Count == 0)
            return Refused(PurchaseReturnVerdict.NoLines, currency);

        var priced = new List<PurchaseReturnLine>(named.Count);
        // Running state across requested lines: base scaled units returned per bill line, serials
        // already named, accumulated share per bill line, and base scaled units taken per lot.
        var returnedSoFar = new Dictionary<Guid, long>();
        var specificsRead = new HashSet<Guid>();
        var refusedShare = new Dictionary<Guid, Money>();
        var lotReturnedAbroadVerdict = new Dictionary<Guid, long>();
        
        foreach (var requestedLine in named)
        {
            if (FindLine(bill, requestedLine.BillLineUid) is not { } source)
                return Refused(PurchaseReturnVerdict.UnknownLine, currency);

            var specificFault = DeviceFault(source, requestedLine, specificsRead);
            if (specificFault is not null)
                return Refused(specificFault.Value, currency);

            Guid? lotUid = null;
            if (source.TracksLots)
            {
                // A batch named on the request takes precedence over the bill line's own batch.
                lotUid = requestedLine.BatchUid ?? source.BatchUid;

                if (lotUid is null)
                {
                    // With no batch to use, the return is refused only if this product still has a
                    // lot with stock remaining on the bill; otherwise it proceeds with no lot.
                    foreach (var lot in bill.LotRows)
                        if (lot.ProductUid == source.ProductUid && lot.Remaining.ScaledUnits > 0)
                            return Refused(PurchaseReturnVerdict.LotRequired, currency);
                }
                else
                {
                    var heldByBatch = HeldIn(bill, source.ProductUid, lotUid.Value, out var knownLot);
                    // An unknown lot is refused here only when the caller named it. A batch taken
                    // from the bill line that matches no lot row gets zero held, so any positive
                    // quantity then yields ExceedsLot.
                    if (!knownLot && requestedLine.BatchUid is not null)
                        return Refused(PurchaseReturnVerdict.LotRequired, currency);

                    lotReturnedAbroadVerdict.TryGetValue(lotUid.Value, out var verdictReturned);
                    // Example: 2,000,000 scaled units taken from this lot by earlier lines plus
                    // 3,000,000 now gives 5,000,000, which is compared with the lot's remaining
                    // quantity in base units.
                    var returnedFromBatch = verdictReturned + requestedLine.Quantity.ToBase().ScaledUnits;
                    if (returnedFromBatch > heldByBatch.ToBase().ScaledUnits)
                        return new PricedPurchaseReturn(
                            PurchaseReturnVerdict.ExceedsLot,
                            Array.Empty<PurchaseReturnLine>(),
                            new PurchaseReturnTotals(Money.Zero(currency)),
                            heldByBatch);
                    lotReturnedAbroadVerdict[lotUid.Value] = returnedFromBatch;
                }
            }

            returnedSoFar.TryGetValue(requestedLine.BillLineUid, out var alreadyReturned);
            var afterThis = alreadyReturned + requestedLine.Quantity.ToBase().ScaledUnits;
            if (afterThis > source.Returnable.ToBase().ScaledUnits)
                return new PricedPurchaseReturn(
                    PurchaseReturnVerdict.ExceedsReturnable,
                    Array.Empty<PurchaseReturnLine>(),
                    new PurchaseReturnTotals(Money.Zero(currency)),
                    source.Returnable);

            // The credit is computed with what earlier lines of this request already returned
            // from, and accumulated on, the same bill line.
            var share = PurchaseReturnCredit.For(
                source,
                requestedLine.Quantity,
                alreadyReturned,
                refusedShare.GetValueOrDefault(requestedLine.BillLineUid, Money.Zero(currency)));
            // Each non-null share is added to the bill line's running amount, so later lines for
            // that bill line receive the sum.
            if (share is { } withheld)
                refusedShare[requestedLine.BillLineUid] =
                    refusedShare.GetValueOrDefault(requestedLine.BillLineUid, Money.Zero(currency)) + withheld;

            returnedSoFar[requestedLine.BillLineUid] = afterThis;
            // The unit cost comes from the bill line, not the request, and the lot actually used
            // is recorded.
            priced.Add(requestedLine with
            {
                UnitCost = source.UnitCost,
                LineTotalCredited = share,
                BatchUid = lotUid,
            });
        }

        var totals = PurchaseReturnTotals.From(priced, currency);
        // Even when every line passes, totals that do not reconcile with the priced lines refuse
        // the whole return.
        if (!totals.Reconciles(priced))
            return Refused(PurchaseReturnVerdict.DoesNotReconcile, currency);

        return new PricedPurchaseReturn(PurchaseReturnVerdict.Recorded, priced, totals);
    }

    /// <summary>
    /// Returns null when a line's serials are acceptable, and a verdict otherwise. namedDevices is
    /// shared across the request, so a serial named on two lines is refused.
    /// </summary>
    private static PurchaseReturnVerdict? DeviceFault(
        ReturnableLine source,
        PurchaseReturnLine line,
        HashSet<Guid> namedDevices)
    {
        var named = line.SerialUids ?? Array.Empty<Guid>();

        if (!source.TracksUnits)
            return named.Count > 0 ? PurchaseReturnVerdict.DeviceNotReturnable : null;

        // Example: three serials need exactly 3,000,000 base scaled units. checked makes an
        // overflowing product throw instead of wrapping.
        if (named.Count == 0 || line.Quantity.ToBase().ScaledUnits != checked(named.Count * 1_000_000L))
            return PurchaseReturnVerdict.DevicesRequired;

        foreach (var device in named)
        {
            // A serial not found among the bill line's units stays non-returnable.
            var returnable = false;
            foreach (var unit in source.Units)
                if (unit.SerialUid == device)
                {
                    returnable = unit.CanReturn;
                    break;
                }

            // Add returns false when the serial was already named earlier in this request.
            if (!returnable || !namedDevices.Add(device))
                return PurchaseReturnVerdict.DeviceNotReturnable;
        }

        return null;
    }
    
    /// <summary>
    /// Returns the remaining quantity of the lot row matching both batch and product. When no row
    /// matches, belongs is false and a zero quantity in the product's base unit is returned.
    /// </summary>
    private static Quantity HeldIn(
        ReturnableBill bill,
        Guid productUid,
        Guid batchUid,
        out bool belongs)
    {
        foreach (var lot in bill.LotRows)
            if (lot.BatchUid == batchUid && lot.ProductUid == productUid)
            {
                belongs = true;
                return lot.Remaining;
            }

        belongs = false;
        return Quantity.FromScaledUnits(0, FindUnitOf(bill, productUid));
    }

    /// <summary>
    /// The first bill row for the product decides the unit; a product on no row throws.
    /// </summary>
    private static Unit FindUnitOf(ReturnableBill bill, Guid productUid)
    {
        foreach (var row in bill.Rows)
            if (row.ProductUid == productUid)
                return row.Received.ToBase().Unit;

        throw new InvalidOperationException("A lot cannot be measured for a product that is not on the bill.");
    }

    private static PricedPurchaseReturn Refused(PurchaseReturnVerdict verdict, Currency currency) =>
        new(verdict, Array.Empty<PurchaseReturnLine>(), new PurchaseReturnTotals(Money.Zero(currency)));

    /// <summary>
    /// Returns the first bill row with the given line id, or null.
    /// </summary>
    private static ReturnableLine? FindLine(ReturnableBill bill, Guid billLineUid)
    {
        foreach (var line in bill.Rows)
            if (line.BillLineUid == billLineUid)
                return line;

        return null;
    }
}
