using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Procurement;

/// <summary>
/// A preview of a purchase return against its bill, computed before anything is written.
/// </summary>
/// <param name="Priced">The priced return; <see cref="Total"/> reads off it.</param>
/// <param name="LineCount">The number of priced lines; zero when the return was not applied.</param>
/// <param name="Pieces">
/// The sum of the returned quantities when every line shares one base unit;
/// <see langword="null"/> when two units remain or there are no lines.
/// </param>
/// <param name="Kind">Which balance sentence applies — see <see cref="ReturnBalanceKind"/>.</param>
/// <param name="Now">The supplier balance before the return, signed for <see cref="Kind"/>.</param>
/// <param name="Then">The supplier balance after the return, signed for <see cref="Kind"/>.</param>
[EditionFeature(Feature.PurchaseBilling)]
public sealed record PurchaseReturnPreview(
    PricedPurchaseReturn Priced,
    int LineCount,
    Quantity? Pieces,
    ReturnBalanceKind Kind,
    Money Now,
    Money Then)
{
    /// <summary>The priced return's total.</summary>
    public Money Total => Priced.Totals.Total;

    /// <summary>
    /// Prices the requested lines against the bill and decides how the supplier balance moves.
    /// </summary>
    public static PurchaseReturnPreview Of(
        ReturnableBill bill,
        IReadOnlyList<PurchaseReturnLine> requested,
        Currency currency,
        Money? supplierNet)
    {
        var priced = PurchaseReturnPricing.Price(bill, requested, currency);
        var zero = Money.Zero(currency);
        // An unapplied return has no lines, so no piece count or balance is reported.
        if (!priced.Applied)
            return new PurchaseReturnPreview(priced, 0, null, ReturnBalanceKind.Hidden, zero, zero);

        var pieces = SameUnit(priced.Lines);

        // Hidden unless the supplier balance is known.
        if (supplierNet is not { } now)
            return new PurchaseReturnPreview(priced, priced.Lines.Count, pieces, ReturnBalanceKind.Hidden, zero, zero);

        // Adding the return total to the current balance gives the balance after the return; with
        // now = -300 and a total of 100, then = -200.
        var then = now + priced.Totals.Total;
        // A positive balance means the supplier already owes the shop, and the return only raises
        // it; both figures keep their sign.
        if (now.ScaledUnits > 0)
            return new PurchaseReturnPreview(priced, priced.Lines.Count, pieces, ReturnBalanceKind.SupplierOwesMore, now, then);
        // A zero or negative balance after the return means the shop still owes (or the account is
        // square), so both figures are negated to read as positive amounts owed by the shop.
        if (then.ScaledUnits <= 0)
            return new PurchaseReturnPreview(priced, priced.Lines.Count, pieces, ReturnBalanceKind.ShopOwesLess, -now, -then);
        // The balance crosses zero here: the shop owed before, the supplier owes after, so only
        // the before figure is negated.
        return new PurchaseReturnPreview(priced, priced.Lines.Count, pieces, ReturnBalanceKind.SupplierWillOwe, -now, then);
    }

    /// <summary>The sum in base units when every line shares one base unit; otherwise nothing.</summary>
    private static Quantity? SameUnit(IReadOnlyList<PurchaseReturnLine> lines)
    {
        if (lines.Count == 0)
            return null;
        var first = lines[0].Quantity.ToBase().Unit;
        long sum = 0;
        foreach (var line in lines)
        {
            var q = line.Quantity.ToBase();
            // Quantities in different base units cannot be summed, so a second unit yields no
            // total rather than a mixed one.
            if (!Equals(q.Unit, first))
                return null;
            sum += q.ScaledUnits;
        }
        return Quantity.FromScaledUnits(sum, first);
    }
}
