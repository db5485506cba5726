using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The value one line's returned quantity gives back — the same
/// ProportionalThenCapped rule the sale-return refund uses, adapted to the
/// debit-note side: the cost of the units NOT YET given back, so a line never
/// credits more cost than its received side carries.
///
/// <para>
/// The BASIS is the received quantity, not the net-of-previous-returns
/// remainder the refund's basis is — so the cumulative credit of a line across
/// all its returns is bounded by the line total, and a full return retires
/// exactly what the bill carried on the received side. The CAP is the same
/// remainder the refund uses: the line total less everything already credited.
/// </para>
/// </summary>
public static class PurchaseReturnCredit
{
    /// <summary>
    /// Returns null when the bill line carries no total or a negative one, so no credit is offered
    /// rather than a guessed figure. Throws for a zero or negative returning quantity.
    /// </summary>
    public static Money? For(
        ReturnableLine line,
        Quantity returning,
        long returnedInThisNote,
        Money creditedInThisNote)
    {
        if (line.BillLineTotal is not { } total || total.IsNegative)
            return null;

        var delta = returning.ToBase().ScaledUnits;
        if (delta <= 0)
            throw new ArgumentOutOfRangeException(nameof(returning), returning,
                "A return credits a positive quantity (PUR-RET-006).");

        var receivedBase = line.Received.ToBase().ScaledUnits;
        // Units returned earlier and those already on this note both count, so two lines of one
        // note cannot each take the last share.
        var returnedBase = checked(line.AlreadyReturned.ToBase().ScaledUnits + returnedInThisNote);
        var priorCreditScaled = checked((line.AlreadyCredited?.ScaledUnits ?? 0)
            + creditedInThisNote.ScaledUnits);
        // Floored at zero so an over-credited line yields a zero credit, never a negative one.
        var remainder = Math.Max(0, checked(total.ScaledUnits - priorCreditScaled));

        // A return that completes the line takes the whole remainder; any other
        // return takes its pro-rata share, rounded half up, capped by it.
        var isFullLine = receivedBase <= 0
            || checked(returnedBase + delta) >= receivedBase;

        // Widened to Int128 before multiplying so total × delta cannot overflow long. Example: a
        // total of 1000 scaled units, 1 of 3 received returned, gives 333.33, rounded to 333; the
        // last return takes the remaining 334.
        var proRata = isFullLine
            ? remainder
            : (long)RoundHalfUp((Int128)total.ScaledUnits * delta, receivedBase);

        return Money.FromScaledUnits(Math.Min(proRata, remainder), total.Currency);
    }

    private static Int128 RoundHalfUp(Int128 numerator, long divisor)
    {
        var quotient = numerator / divisor;
        // The remainder is doubled and compared with the divisor, so an exact half rounds up. This
        // assumes a non-negative numerator and positive divisor, which the caller's checks
        // provide.
        if (numerator % divisor * 2 >= divisor)
            quotient += 1;
        return quotient;
    }
}
