using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// Earns and reverses salesperson commission in the ledger scale (four decimals). Every result
/// carries the rounding it took to reach the presentation scale, so the ledger stays exact.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public static class CommissionCalculator
{
    /// <summary>The highest rate, in basis points: 100%.</summary>
    public const int MaxRateBp = 10000;

    /// <summary>
    /// Amounts are held in units of 10^-4; decimalPlaces may not exceed this scale, so the rounding
    /// step is always a whole power of ten.
    /// </summary>
    private const int LedgerScale = 4;

    /// <summary>Commission on a credited base at a percentage rate in basis points.</summary>
    public static CommissionFigure Earn(long baseE4, int rateBp, int decimalPlaces, RoundingMode mode)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(baseE4);
        ArgumentOutOfRangeException.ThrowIfNegative(rateBp);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rateBp, MaxRateBp);
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimalPlaces, LedgerScale);

        if (baseE4 == 0 || rateBp == 0) return new CommissionFigure(0, 0);

        // Int128 keeps base times rate exact before any division; a long base at 10000 bp could
        // overflow long here.
        Int128 product = (Int128)baseE4 * rateBp;
        long step = Pow10(LedgerScale - decimalPlaces);
        // Dividing by 10000 for basis points and by the step in one go rounds only once. For
        // example, base 123456 (12.3456) at 1250 bp to 2 places: product 154320000, divided by
        // 1000000 is 154.32, which rounds to 154, times 100 gives 15400 (1.54).
        long amountE4 = checked((long)(Divide(product, checked(10_000L * step), mode) * step));
        // The exact figure is the same product rounded to the ledger scale alone, 15432 in the
        // example, so the rounding carried is 15400 - 15432 = -32.
        long exactE4 = checked((long)Divide(product, 10_000, mode));
        return new CommissionFigure(amountE4, amountE4 - exactE4);
    }

    /// <summary>A flat commission, paid once when the credited base is positive.</summary>
    public static CommissionFigure EarnAmount(long flatE4, long baseE4, int decimalPlaces, RoundingMode mode)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(flatE4);
        ArgumentOutOfRangeException.ThrowIfNegative(decimalPlaces);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(decimalPlaces, LedgerScale);

        // A flat amount is paid only against a positive base; a zero or negative base earns
        // nothing.
        if (flatE4 == 0 || baseE4 <= 0) return new CommissionFigure(0, 0);

        long step = Pow10(LedgerScale - decimalPlaces);
        long amountE4 = checked((long)(Divide(flatE4, step, mode) * step));
        return new CommissionFigure(amountE4, amountE4 - flatE4);
    }

    /// <summary>
    /// What returning <paramref name="returnedBaseE4"/> of base takes back. Returning all that
    /// is left takes back exactly what is left; a part never takes back more.
    /// </summary>
    public static CommissionReversal ReverseForReturn(CommissionHistory history, long returnedBaseE4, int decimalPlaces, RoundingMode mode)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(returnedBaseE4);

        long remainingAmountE4 = history.RemainingAmountE4;
        long remainingBaseE4 = history.RemainingBaseE4;
        if (returnedBaseE4 == 0 || remainingAmountE4 == 0) return new CommissionReversal(0, 0, 0);

        // Returning more base than is left is treated as returning all that is left.
        long takenBaseE4 = Math.Min(returnedBaseE4, remainingBaseE4);
        if (takenBaseE4 >= remainingBaseE4)
            return Of(history, remainingBaseE4, remainingAmountE4, decimalPlaces, mode);

        CommissionFigure share = Proportion(history, takenBaseE4, decimalPlaces, mode);
        // Capping at the remaining amount stops a rounded-up share from taking back more than is
        // still held.
        long takenAmountE4 = Math.Min(share.AmountE4, remainingAmountE4);
        return Of(history, takenBaseE4, takenAmountE4, decimalPlaces, mode);
    }

    /// <summary>
    /// The part of one holder's base that the returns so far cover, in proportion to the sale's
    /// whole base. Once the whole sale is returned, the whole holding is.
    /// </summary>
    public static long ShareOfReturned(long holdingBaseE4, long saleBaseE4, long returnedSoFarE4)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(holdingBaseE4);
        ArgumentOutOfRangeException.ThrowIfNegative(returnedSoFarE4);

        if (holdingBaseE4 == 0 || saleBaseE4 <= 0) return 0;
        // Once the returns reach the sale's base, the whole holding is returned, so truncation
        // never leaves a remainder.
        if (returnedSoFarE4 >= saleBaseE4) return holdingBaseE4;

        // Truncates toward zero, so a holder's share never exceeds its exact proportion.
        return (long)((Int128)returnedSoFarE4 * holdingBaseE4 / saleBaseE4);
    }

    /// <summary>
    /// Splits a holder's returned base in an exchange into the part the kept items cover and
    /// the part that is really returned.
    /// </summary>
    public static (long, long) SplitExchange(long holderReturnedE4, long returnedE4, long keptE4)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(holderReturnedE4);

        if (holderReturnedE4 == 0 || returnedE4 <= 0 || keptE4 <= 0) return (0, holderReturnedE4);

        // When the kept items are worth at least what was returned, the whole return counts as
        // covered.
        long coveredE4 = keptE4 >= returnedE4
            ? holderReturnedE4
            : (long)((Int128)keptE4 * holderReturnedE4 / returnedE4);
        return (coveredE4, holderReturnedE4 - coveredE4);
    }

    /// <summary>
    /// The commission on part of the history's base: at its rate, or — for a pooled history —
    /// in proportion to what the whole base earned.
    /// </summary>
    private static CommissionFigure Proportion(CommissionHistory history, long baseE4, int decimalPlaces, RoundingMode mode)
    {
        // A history that is not pooled is re-priced at its rate; a pooled one is taken in
        // proportion to what its whole base earned.
        if (!history.Pooled) return Earn(baseE4, history.RateBp, decimalPlaces, mode);

        if (baseE4 == 0 || history.EarnedBaseE4 <= 0) return new CommissionFigure(0, 0);

        Int128 product = (Int128)history.EarnedAmountE4 * baseE4;
        long step = Pow10(LedgerScale - decimalPlaces);
        long amountE4 = checked((long)(Divide(product, (Int128)history.EarnedBaseE4 * step, mode) * step));
        long exactE4 = checked((long)Divide(product, history.EarnedBaseE4, mode));
        return new CommissionFigure(amountE4, amountE4 - exactE4);
    }

    /// <summary>A void takes back everything the invoice still holds.</summary>
    public static CommissionReversal ReverseForVoid(CommissionHistory history, int decimalPlaces, RoundingMode mode)
    {
        if (history.RemainingAmountE4 != 0)
            return Of(history, history.RemainingBaseE4, history.RemainingAmountE4, decimalPlaces, mode);

        return new CommissionReversal(0, 0, 0);
    }

    private static CommissionReversal Of(CommissionHistory history, long baseE4, long amountE4, int decimalPlaces, RoundingMode mode)
    {
        CommissionFigure figure = Proportion(history, baseE4, decimalPlaces, mode);
        // The rounding is taken against the exact proportional figure, while the amount moved is
        // the one the caller chose.
        long exactE4 = figure.AmountE4 - figure.RoundingE4;
        return new CommissionReversal(baseE4, amountE4, amountE4 - exactE4);
    }

    /// <summary>Divides, rounding half away from zero, or half to even when the mode asks for it.</summary>
    private static Int128 Divide(Int128 numerator, Int128 denominator, RoundingMode mode)
    {
        Int128 quotient = numerator / denominator;
        Int128 remainder = numerator % denominator;
        if (remainder == 0) return quotient;

        Int128 twiceRemainder = Int128.Abs(remainder) * 2;
        if (twiceRemainder < denominator) return quotient;
        // An exact half is kept on an even quotient only under HalfEven; every other half falls
        // through and rounds away from zero.
        if (twiceRemainder == denominator && mode == RoundingMode.HalfEven && quotient % 2 == 0) return quotient;

        // Truncating division rounds toward zero, so stepping away from zero takes the sign of the
        // numerator.
        return numerator < 0 ? quotient - 1 : quotient + 1;
    }

    private static long Pow10(int exponent)
    {
        long result = 1;
        for (int i = 0; i < exponent; i++) result *= 10;
        return result;
    }
}
