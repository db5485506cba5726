using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Customers;

/// <summary>
/// Folds <see cref="PartyLedgerEntry"/> rows into a <see cref="Khata"/> (03 track 07 FR.9–10).
/// </summary>
/// <remarks>
/// <para>Stays in Domain (pure, no I/O) so the ledger maths is unit-checkable against spec
/// numbers without a database. The repository reads the raw lines; this class owns the
/// <b>sequence</b> and its running balance.</para>
///
/// <para><b>Ordering is the caller's contract.</b> Rows must be oldest→newest. Same-second
/// <c>dev_date</c> ties have no tiebreaker here, so the running balance is only meaningful once
/// the order is fixed by the repository.</para>
/// </remarks>
[EditionFeature(Feature.Khata)]
public static class KhataBuilder
{
    /// <summary>
    /// Statement sequencing (FR.9): opening balance, then each row in order with its running
    /// balance — one net per row, one fold.
    /// </summary>
    public static Khata Build(
        Money opening,
        IReadOnlyList<PartyLedgerEntry> entries,
        bool truncated,
        Currency currency,
        IReadOnlyList<KhataMemo>? memos = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Starting from the opening balance means each line's balance, and the closing one,
        // include what came before the first row shown.
        Money net = opening;        // net = Σ movement, in register terms
        List<KhataLine> lines = new(entries.Count);

        foreach (PartyLedgerEntry entry in entries)
        {
            // The running sum follows list order, so rows out of order give wrong balances per
            // line even though the final total is the same.
            net += entry.Movement;
            // Each line stores the balance after its own movement, so the last line's balance
            // always equals the closing balance.
            lines.Add(new KhataLine(entry, LedgerBalance.FromNet(net)));
        }

        // With no rows the closing balance equals the opening one, and the statement has no lines.
        return new Khata(
            LedgerBalance.FromNet(opening),
            lines,
            LedgerBalance.FromNet(net),
            truncated,
            memos);
    }

    /// <summary>
    /// The sum of the rows' movements — <c>Money.Zero(currency)</c> when there are no rows.
    /// </summary>
    public static Money Net(IReadOnlyList<PartyLedgerEntry> entries, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The currency is needed only for the zero start; with no rows the sum is zero in that
        // currency.
        Money sum = Money.Zero(currency);
        foreach (PartyLedgerEntry entry in entries)
        {
            sum += entry.Movement;
        }

        return sum;
    }
}
