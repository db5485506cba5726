using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Closing statement figures — the identity that makes the printed statement
/// trustworthy, expressed as DATA so it can be checked without a database:
///
///   Opening + Gave − Got = Closing
///
/// Gave is what went out to the customer — their debit column. Got is what
/// was RECEIVED in — the credit column. Opening and Closing are signed balances.
///
/// <para>
/// <b>The identity is the safety net, not an assertion of arithmetic.</b> It is
/// what catches a sign error or a dropped row: if the columns do not reconcile
/// with the balances, the statement is wrong and a customer will (rightly) not
/// pay it. Computing Closing from Gave and Got rather than trusting the ledger's
/// running balance would make the identity compare a number with itself — it
/// would prove nothing. So Opening, Gave, Got, and Closing are kept independent:
/// two of them are inputs, the identity relates all four.
/// </para>
///
/// <para>
/// <b>Gave and Got are unsigned totals.</b> The sign sits on the balances,
/// where all the other code reads it.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerStatements)]
public readonly record struct StatementFigures(
    LedgerBalance Opening,
    Money         Gave,
    Money         Got,
    LedgerBalance Closing,
    int           Lines)
{
    /// <summary>
    /// Opening and Closing are copied from the khata, never recomputed from the rows, so Reconciles
    /// compares two independent sources.
    /// </summary>
    public static StatementFigures From(
        Khata    khata,
        Currency currency)
    {
        // Both totals start at zero in the statement currency, so a khata with no rows yields zero
        // columns rather than failing.
        var gave = Money.Zero(currency);
        var got  = Money.Zero(currency);

        foreach (var line in khata.Rows)
        {
            // Each entry adds to both columns; the totals stay unsigned and the sign lives only on
            // the balances.
            gave += line.Entry.Debit;
            got  += line.Entry.Credit;
        }

        // Lines counts rows and others together, but only rows feed the totals, so a khata with
        // only others is not empty yet has zero columns.
        return new StatementFigures(
            khata.Opening,
            gave,
            got,
            khata.Closing,
            Lines: khata.Rows.Count + khata.Others.Count);
    }

    /// <summary>
    /// Does Opening + Gave − Got = Closing hold?
    /// </summary>
    public bool Reconciles =>
        NetOf(Opening) + (Gave - Got) == NetOf(Closing);

    /// <summary>
    /// Emptiness comes from Lines, not from the totals, so a statement whose columns net to zero
    /// still counts as non-empty.
    /// </summary>
    public bool IsEmpty => Lines == 0;

    /// <summary>
    /// The signed amount a balance contributes to receivable: positive when the
    /// customer owes us, negative when we owe them, zero when settled.
    /// </summary>
    public static Money NetOf(LedgerBalance balance) =>
        balance.Direction switch
        {
            BalanceDirection.CustomerOwes => balance.Amount,
            BalanceDirection.ShopOwes     => -balance.Amount,
            _                           => Money.Zero(balance.Amount.Currency),
        };
}
