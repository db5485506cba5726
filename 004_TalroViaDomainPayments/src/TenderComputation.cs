using System.Runtime.CompilerServices;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>
/// Whether the tendered amount settles the document, short-falls it, or exceeds it.
/// <para>
/// There is deliberately no "refund" or "negative" member. A negative tender or a negative
/// document is a refund, which is settled elsewhere and must never surface as a plain
/// overpayment here. A negative tender therefore throws rather than inventing a verdict for a
/// state this step does not own.
/// </para>
/// </summary>
public enum TenderVerdict
{
    /// <summary>Tendered equals the payable total exactly.</summary>
    Exact = 1,

    /// <summary>Tendered is below the payable total.</summary>
    Underpaid = 2,

    /// <summary>Tendered exceeds the payable total and the method permits over-tender and change.</summary>
    OverTender = 3,

    /// <summary>Tendered exceeds the payable total but the method does not permit over-tender or change.</summary>
    OverTenderRefused = 4,

    /// <summary>The other names callers use for the verdicts above; each shares its verdict's value.</summary>
    PartPaid = Underpaid,
    OverPaid = OverTender,
    OverTendered = OverTenderRefused,
}

/// <summary>Immutable result of settling one tender against one document's payable total.</summary>
/// <remarks>
/// Pure. No I/O, no clock, no store, no ambient state: the same inputs always produce the same
/// instance, which is what makes this safe to evaluate on every keypad press without any debounce
/// and safe to evaluate a second time against a locked document's totals to reconcile its sealed
/// figures without anything able to disagree.
/// </remarks>
public readonly record struct TenderComputation(
    Money TotalPayable,
    Money Tendered,
    Money Settled,
    Money RemainingDue,
    Money RawChange,
    Money ChangeRoundOff,
    Money ChangeGiven,
    TenderVerdict Verdict)
{
    /// <summary>
    /// True when this tender settles the document outright: nothing remains due and the verdict is
    /// either <see cref="TenderVerdict.Exact"/> or <see cref="TenderVerdict.OverTender"/>.
    /// Every other verdict blocks the confirming move.
    /// </summary>
    public bool CanConfirm => RemainingDue.IsZero
        && Verdict is TenderVerdict.Exact or TenderVerdict.OverTender;

    /// <summary>True when the shop's change rounding policy altered <see cref="RawChange"/>.</summary>
    public bool ChangeWasRounded => !ChangeRoundOff.IsZero;

    /// <summary>
    /// Evaluates one tender against one document's payable total; pure, deterministic, no I/O.
    /// </summary>
    /// <remarks>
    /// <paramref name="changeRounding"/> is consulted only by the branch that produces change, and
    /// then exactly once per computation.
    /// </remarks>
    /// <param name="totalPayable">The document's pending total at the moment the tender is applied.</param>
    /// <param name="tendered">What was presented to the till. Must be non-negative, see the throw below.</param>
    /// <param name="behaviour">
    /// The chosen method's behaviour. An over-tender is accepted only when the method permits both
    /// over-tender and change; otherwise the result is <see cref="TenderVerdict.OverTenderRefused"/>.
    /// </param>
    /// <param name="changeRounding">The shop's change rounding policy, consulted only to produce change.</param>
    /// <param name="mode">The rounding mode applied to the change.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="totalPayable"/> or <paramref name="tendered"/> is negative; a negative document
    /// or tender is a refund and settles elsewhere.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="totalPayable"/> and <paramref name="tendered"/> are in different currencies.
    /// </exception>
    public static TenderComputation Compute(
        Money totalPayable,
        Money tendered,
        PaymentMethodBehaviour behaviour,
        RoundOffPolicy changeRounding,
        RoundingMode mode = RoundingMode.ToNearest)
    {
        // Both checks run before the currency check, so a negative amount in a foreign currency
        // reports as out of range rather than as a currency mismatch.
        RequireNotNegative(totalPayable, nameof(totalPayable));
        RequireNotNegative(tendered, nameof(tendered));

        // Currency is checked before any comparison or subtraction below, since every later step
        // orders or subtracts the two amounts.
        if (totalPayable.Currency != tendered.Currency)
        {
            // There is no operation that subtracts or orders two differently-denominated amounts,
            // so a mismatch here is caller-side state corruption, not
            // a condition this operation can recover from.
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A tender of {tendered} cannot settle a total of {totalPayable}: X-MON-06 forbids cross-currency arithmetic."));
        }

        // One zero in the document's currency fills every field a branch does not use, so all
        // fields share that currency.
        Money zero = Money.Zero(totalPayable.Currency);

        // Ordering is strict, so a tender one minor unit short is still Underpaid and leaves that
        // unit in RemainingDue; a zero tender against a positive total lands here with the whole
        // total due.
        if (tendered < totalPayable)
        {
            // Settled is the tendered amount, so Settled plus RemainingDue always equals the
            // total; for example a total of 973 with 500 tendered settles 500 and leaves 473 due.
            return new TenderComputation(
                TotalPayable: totalPayable,
                Tendered: tendered,
                Settled: tendered,
                RemainingDue: totalPayable - tendered,
                RawChange: zero,
                ChangeRoundOff: zero,
                ChangeGiven: zero,
                Verdict: TenderVerdict.Underpaid);
        }

        // A zero total with a zero tender is Exact, so an empty document can confirm without any
        // payment.
        if (tendered == totalPayable)
        {
            return new TenderComputation(
                TotalPayable: totalPayable,
                Tendered: tendered,
                Settled: totalPayable,
                RemainingDue: zero,
                RawChange: zero,
                ChangeRoundOff: zero,
                ChangeGiven: zero,
                Verdict: TenderVerdict.Exact);
        }

        // Refusal settles nothing: RemainingDue stays the full total, so an over-tender on a
        // method without change leaves the sale as open as if nothing had been presented, and
        // CanConfirm stays false.
        if (!behaviour.PermitsOverTender || !behaviour.PermitsChange)
        {
            return new TenderComputation(
                TotalPayable: totalPayable,
                Tendered: tendered,
                Settled: zero,
                RemainingDue: totalPayable,
                RawChange: zero,
                ChangeRoundOff: zero,
                ChangeGiven: zero,
                Verdict: TenderVerdict.OverTenderRefused);
        }

        // The subtraction cannot go negative here, because the less-than and equal cases have
        // already returned.
        Money rawChange = tendered - totalPayable; // strictly positive: tendered > totalPayable above
        // The rounding policy is consulted only here, once, so Exact, Underpaid and refused
        // results never carry a round-off.
        RoundOffResult rounded = rawChange.ApplyCashChangeRounding(changeRounding, mode);

        // ChangeGiven is the rounded change and ChangeRoundOff its adjustment from RawChange, so a
        // rounding rule can hand back more or less than tendered minus total while Settled stays
        // the full total.
        return new TenderComputation(
            TotalPayable: totalPayable,
            Tendered: tendered,
            Settled: totalPayable,
            RemainingDue: zero,
            RawChange: rawChange,
            ChangeRoundOff: rounded.Adjustment,
            ChangeGiven: rounded.Rounded,
            Verdict: TenderVerdict.OverTender);
    }

    private static void RequireNotNegative(Money amount, string parameterName)
    {
        // Zero passes; only a strictly negative amount throws, and the message carries the amount
        // and the parameter name.
        if (amount.IsNegative)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                amount.ToString(),
                "A tender and a total payable are both non-negative. A negative document is a Return and a negative tender is a refund; both are PAY-RFD-* and settle elsewhere.");
        }
    }
}
