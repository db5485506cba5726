using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>Resolves one person's pay against what they are owed, what they hold as an advance and
/// what they still owe on loans.</summary>
[EditionFeature(Feature.Store)]
public static class PaySettlements
{
    /// <summary>Resolves one person's whole pay and writes the outcome into
    /// <paramref name="settlement"/> — the one method the record and the apply both read, so
    /// the screen and the journal show the same arithmetic.</summary>
    /// <param name="net">What they earned this period — negative meaning they owe more than it.</param>
    /// <param name="before">The standing as read in the same transaction — the caller locks first.</param>
    /// <param name="loans">The loans still owed, used for the outstanding total, the agreed
    /// instalments and how the instalment is shared out.</param>
    /// <param name="recover">What to take back of the person's OWED lump out of the held advance.
    /// Null takes as much as both allow.</param>
    /// <param name="instalment">What comes off the loans this time. Null takes the agreed instalments,
    /// capped at what is outstanding and still payable; a number larger than that is refused.</param>
    /// <param name="payNow">Money handed over in hand, null meaning everything still owed. It pays
    /// what is owed first, and only what is LEFT of it becomes an advance.</param>
    /// <returns>The verdict when the numbers cannot stand; null when <paramref name="settlement"/> is
    /// set.</returns>
    public static PayVerdict? Resolve(Money net, PayBalances before, IReadOnlyList<LoanStanding> loans,
        Money? recover, Money? instalment, Money? payNow, out PaySettlement? settlement)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(loans);
        settlement = null;

        // The zero carries net's currency, so every later sum and Min compares amounts of one
        // currency.
        Money zero = Money.Zero(net.Currency);
        Money earned = net.IsNegative ? zero : net;
        Money deductions = net.IsNegative ? -net : zero;

        // Earnings raise the owed lump, deductions raise the held credit.
        Money owed = before.Owed + earned;
        Money advance = before.Advance + deductions;
        // Recovery cannot exceed either side: owed 300 against an advance of 120 allows at most
        // 120.
        Money owedTouched = Min(advance, owed);
        Money recovered = recover ?? owedTouched;
        // A caller's recovery must lie between zero and the held advance or the owed lump,
        // whichever is smaller.
        if (recovered.IsNegative || recovered > owedTouched)
            return PayVerdict.RecoveryTooLarge;

        Money payable = owed - recovered;

        // The instalments come after the recoveries and never take more than is still payable.
        Money loanAvailable = Min(Min(before.Loan, LoanAllocations.Outstanding(loans, net.Currency)), payable);
        Money instalments = instalment ?? Min(LoanAllocations.DefaultInstalment(loans, net.Currency),
            loanAvailable);
        // An explicit instalment outside zero to that cap is refused before anything is settled.
        if (instalments.IsNegative || instalments > loanAvailable)
            return PayVerdict.InstalmentTooLarge;

        Money owedRemainder = payable - instalments;

        // With no amount given, the whole remainder is handed over, so nothing becomes a new
        // advance.
        Money hand = payNow ?? owedRemainder;
        if (hand.IsNegative)
            return PayVerdict.InvalidAmount;

        // Money in hand pays the owed lump FIRST and the advance only with what is LEFT of it.
        Money paidTowardOwed = Min(hand, owedRemainder);
        // Only the excess over the owed remainder becomes advance: 250 in hand against 200 owed
        // leaves 50.
        Money becameAdvance = hand - paidTowardOwed;

        // The recovered part leaves the advance here, and the excess in hand joins it.
        PayBalances after = new(Owed: owedRemainder - paidTowardOwed,
            Advance: advance - recovered + becameAdvance,
            Loan: before.Loan - instalments);

        settlement = new PaySettlement(Net: net, Recovered: recovered, Instalment: instalments,
            PaidNow: hand, PaidTowardOwed: paidTowardOwed, BecameAdvance: becameAdvance,
            Before: before, After: after)
        {
            LoanShares = LoanAllocations.Instalments(loans, instalments),
        };
        return null;
    }

    /// <summary>The shape of <see cref="Resolve"/> for callers that know only ONE loan's
    /// numbers: the whole loan balance stands as a single loan with the agreed instalment.</summary>
    public static PayVerdict? ResolveOneLoan(Money net, PayBalances before, Money agreedInstalment,
        Money? recover, Money? instalment, Money? payNow, out PaySettlement? settlement)
    {
        ArgumentNullException.ThrowIfNull(before);
        // A zero loan yields no loan entries, so the outstanding total and default instalment come
        // from an empty list.
        IReadOnlyList<LoanStanding> loans = before.Loan.IsZero
            ? []
            : [new LoanStanding(Guid.Empty, 0, string.Empty, default, before.Loan,
                agreedInstalment, before.Loan)];
        return Resolve(net, before, loans, recover, instalment, payNow, out settlement);
    }

    /// <summary>Splits a payment between what is owed and advance — what is OWED is cleared first,
    /// and only the rest becomes a new advance. Exposed so the record and the apply can show the
    /// same split.</summary>
    public static (Money PaidTowardOwed, Money BecameAdvance) SplitPayment(Money amount, Money owed)
    {
        Money paidTowardOwed = Min(amount, owed);
        return (paidTowardOwed, amount - paidTowardOwed);
    }

    private static Money Min(Money left, Money right) => left <= right ? left : right;
}
