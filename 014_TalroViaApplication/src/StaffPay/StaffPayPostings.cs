using TalroVia.Application.Finance;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

using LedgerPosting = TalroVia.Application.Finance.LedgerPosting;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The postings the expense decision requires, as pure journals
/// ready for the one ledger write.
/// </summary>
[EditionFeature(Feature.Staff)]
public static class StaffPayPostings
{
    /// <summary>
    /// The pay run's journal.
    /// Dr 5600 lines + 5700 commission / Cr 2400 net (Dr 1600 when negative) / recoveries Dr 2400, Cr 1600,1610.
    /// <para>The lines and the commission must add up to the net the slip shows — a slip
    /// whose lines do not is a corrupt payslip and is refused, never posted out of
    /// balance and never "fixed" by the journal.</para>
    /// <para>A zero line earns no leg, so an all-zero run posts nothing at all.</para>
    /// </summary>
    public static LedgerJournal Payslip(
        string staffName,
        IReadOnlyList<Money> lineAmounts,
        Money net,
        Money recovered,
        Money instalment,
        Money? commission = null)
    {
        ArgumentNullException.ThrowIfNull(lineAmounts);
        var currency = net.Currency;
        var zero = Money.Zero(currency);
        var gross = zero;
        // Room for one leg per line plus commission, the net leg and two legs for each recovery.
        var legs = new List<LedgerPosting>(lineAmounts.Count + 6);

        foreach (var line in lineAmounts)
        {
            // Zero lines still count toward the gross; they are only skipped as legs.
            gross += line;
            // A negative line (payroll correction) mirrors into the normal balance.
            if (!line.IsZero)
            {
                // A negative amount is posted as a positive credit so no leg carries a negative
                // figure.
                legs.Add(line.IsNegative
                    ? new LedgerPosting(5600, zero, -line, staffName)
                    : new LedgerPosting(5600, line, zero, staffName));
            }
        }

        if (commission is { } pay && !pay.IsZero)
        {
            gross += pay;
            legs.Add(pay.IsNegative
                ? new LedgerPosting(5700, zero, -pay, staffName)
                : new LedgerPosting(5700, pay, zero, staffName));
        }

        // The commission is part of the gross, so a slip whose lines alone match the net but which
        // also carries a commission is refused; e.g. lines 900 and 100 with commission 50 against
        // a net of 1000 throw.
        if (gross != net)
        {
            // Lines that do not add up to the net are refused; nothing is posted out of balance.
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A payslip's lines add up to {gross.ScaledUnits} but its net is {net.ScaledUnits} (STF-CAL-007): a payslip's total is the sum of its lines."));
        }

        // Legs so far are debits equal to the gross, which equals the net here, so the net leg
        // alone balances them; a negative net flips to a 1600 debit because the debit legs sum
        // below zero.
        if (net.IsNegative)
        {
            // A net below zero settled nothing it was owed; the negative is receivable,
            // not payable (mirrored back to normal).
            legs.Add(new LedgerPosting(1600, -net, zero, staffName));
        }
        else if (!net.IsZero)
        {
            legs.Add(new LedgerPosting(2400, zero, net, staffName));
        }

        // Each recovery adds an equal debit and credit, so it cannot unbalance the journal; a zero
        // amount adds neither half.
        AddRecovery(legs, staffName, recovered, 1600);
        AddRecovery(legs, staffName, instalment, 1610);

        return new LedgerJournal(legs).Assert("payslip");
    }

    /// <summary>
    /// A payment TO the staff: <paramref name="towardOwed"/> settles what
    /// they are owed, and the rest is a new advance. The payment is credited to
    /// <paramref name="account"/>.
    /// </summary>
    public static LedgerJournal Payment(
        string staffName,
        LedgerAccountRef account,
        Money amount,
        Money towardOwed)
    {
        var zero = Money.Zero(amount.Currency);
        // Whatever exceeds towardOwed becomes an advance; e.g. paying 1500 with 1000 owed debits
        // 2400 by 1000 and 1600 by 500. If towardOwed exceeds the amount the advance leg is
        // negative and lands as a negative debit.
        var advanceAmount = amount - towardOwed;

        var legs = new List<LedgerPosting>(3);
        if (!towardOwed.IsZero)
        {
            legs.Add(new LedgerPosting(2400, towardOwed, zero, staffName));
        }
        if (!advanceAmount.IsZero)
        {
            legs.Add(new LedgerPosting(1600, advanceAmount, zero, staffName));
        }

        // The credit leg is always added, even for a zero amount, and carries the account's Uid so
        // the till or bank side can be told apart from other legs on the same code.
        legs.Add(new LedgerPosting(account.Code, zero, amount, staffName, account.Uid));
        return new LedgerJournal(legs).Assert("staff payment");
    }

    /// <summary>An advance — the asset grows, the till/bank credits.</summary>
    public static LedgerJournal Advance(string staffName, LedgerAccountRef account, Money amount) =>
        Lend(staffName, account, amount, assetCode: 1600, "staff advance");

    /// <summary>A loan — as the advance, on the loans account.</summary>
    public static LedgerJournal Loan(string staffName, LedgerAccountRef account, Money amount) =>
        Lend(staffName, account, amount, assetCode: 1610, "staff loan");

    /// <summary>
    /// A loan repayment received in cash: the account debits, the loans balance
    /// reverses.
    /// </summary>
    public static LedgerJournal LoanRepayment(
        string staffName,
        LedgerAccountRef account,
        Money amount)
    {
        var zero = Money.Zero(amount.Currency);
        return new LedgerJournal(
        [
            new LedgerPosting(account.Code, amount, zero, staffName, account.Uid),
            new LedgerPosting(1610, zero, amount, staffName),
        ]).Assert("loan repayment");
    }

    /// <summary>A receivable written back off — the asset goes, an expense is booked.</summary>
    public static LedgerJournal WriteOff(string staffName, Money amount, bool loan)
    {
        var zero = Money.Zero(amount.Currency);
        return new LedgerJournal(
        [
            new LedgerPosting(5400, amount, zero, staffName),
            new LedgerPosting(loan ? 1610 : 1600, zero, amount, staffName),
        ]).Assert("staff write-off");
    }

    /// <summary>
    /// The opening legs that set the standing the staff member carried in
    /// with. They come out of the opening-balance suspense account because the money was
    /// already somewhere before the cut-over: it does not invent money.
    /// </summary>
    public static LedgerJournal Opening(string staffName, Money owed, Money advance, Money loan)
    {
        var zero = Money.Zero(owed.Currency);
        var legs = new List<LedgerPosting>(6);

        // Each standing adds its own balanced pair against 3000, so any mix of zero and non-zero
        // balances still balances; all three zero gives an empty journal.
        if (!owed.IsZero)
        {
            legs.Add(new LedgerPosting(3000, owed, zero, staffName));
            legs.Add(new LedgerPosting(2400, zero, owed, staffName));
        }
        if (!advance.IsZero)
        {
            legs.Add(new LedgerPosting(1600, advance, zero, staffName));
            legs.Add(new LedgerPosting(3000, zero, advance, staffName));
        }
        if (!loan.IsZero)
        {
            legs.Add(new LedgerPosting(1610, loan, zero, staffName));
            legs.Add(new LedgerPosting(3000, zero, loan, staffName));
        }

        return new LedgerJournal(legs).Assert("staff opening balances");
    }

    /// <summary>
    /// A payslip void's journal: the original legs reversed, and the
    /// reclassification from the advance back to the obligation
    /// (<paramref name="reclassified"/>, zero when none was in play).
    /// </summary>
    public static LedgerJournal Void(
        string staffName,
        IReadOnlyList<PostedLeg> original,
        Money reclassified)
    {
        ArgumentNullException.ThrowIfNull(original);

        var legs = new List<LedgerPosting>(original.Count + 2);
        foreach (var leg in original)
        {
            // Swapping debit and credit reverses each original leg on its own account; the Uid is
            // not carried over to the reversal.
            legs.Add(new LedgerPosting(leg.AccountCode, leg.Credit, leg.Debit, staffName));
        }

        // The reclassification pair balances itself, so the journal balances whenever the original
        // legs did.
        if (!reclassified.IsZero)
        {
            var zero = Money.Zero(reclassified.Currency);
            legs.Add(new LedgerPosting(1600, reclassified, zero, staffName));
            legs.Add(new LedgerPosting(2400, zero, reclassified, staffName));
        }

        return new LedgerJournal(legs).Assert("payslip void");
    }

    private static LedgerJournal Lend(
        string staffName,
        LedgerAccountRef account,
        Money amount,
        int assetCode,
        string document)
    {
        // The currency comes from the amount; the account itself does not fix it.
        var zero = Money.Zero(amount.Currency);
        return new LedgerJournal(
        [
            new LedgerPosting(assetCode, amount, zero, staffName),
            new LedgerPosting(account.Code, zero, amount, staffName, account.Uid),
        ]).Assert(document);
    }

    /// <summary>Both halves of a recovery, or neither when nothing was recovered.</summary>
    private static void AddRecovery(
        List<LedgerPosting> legs,
        string staffName,
        Money amount,
        int assetCode)
    {
        // Only an exact zero is skipped; a negative recovery still posts both halves, with
        // negative amounts.
        if (amount.IsZero)
        {
            return;
        }

        var zero = Money.Zero(amount.Currency);
        legs.Add(new LedgerPosting(2400, amount, zero, staffName));
        legs.Add(new LedgerPosting(assetCode, zero, amount, staffName));
    }
}
