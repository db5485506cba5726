using TalroVia.Core.Documents;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>Discharges a bill by one or more <see cref="PaymentLine"/>s — the composition of tenders the
/// document owes.
///
/// <para>The sum of the line amounts must equal the document's own <c>totals</c>.Total: a
/// document cannot be under-paid nor over-paid, and no adjustment is made to force the
/// sum to work. <b>Change is never part of that sum</b> — it is derived from what the <c>Cash</c> tender was
/// tendered against the cash obligation, and what the shop could not return exactly lands in
/// <see cref="ChangeRoundOff"/> ("a document cannot be finalised while anything is
/// outstanding").</para>
///
/// <para>A sale composes every tender above zero and <b>debits</b> each account by its amount; a
/// <b>return</b> or a negative line — a store credit being paid out — <b>credits</b> the
/// account instead. Direction is the application service's to decide;
/// this value only guarantees the lines settle the total and agree with the trade-ins they carry.</para>
/// </summary>
public sealed record PaymentComposition
{
    /// <summary>
    /// Private, so every instance comes from Create and has passed its checks.
    /// </summary>
    private PaymentComposition(
        OpenOperation operation,
        DocumentTotals totals,
        IReadOnlyList<PaymentLine> lines,
        Money changeGiven,
        Money changeRoundOff,
        bool opensDrawer,
        IReadOnlyList<TradeInSettlement> tradeIns)
    {
        Operation = operation;
        Totals = totals;
        Lines = lines;
        ChangeGiven = changeGiven;
        ChangeRoundOff = changeRoundOff;
        OpensDrawer = opensDrawer;
        TradeIns = tradeIns;
    }

    /// <summary>The command this composition was built by — its correlation, actor and kind.
    /// The composition consumes it: <see cref="OpenOperation.Complete"/> / <c>Fail</c> is called exactly
    /// once, by the orchestrator, when the work lands or does not land.</summary>
    public OpenOperation Operation { get; }

    /// <summary>The bill this composition discharges, and the currency it settles in.</summary>
    public DocumentTotals Totals { get; }

    /// <summary>The tenders, in the order the cashier entered them.</summary>
    public IReadOnlyList<PaymentLine> Lines { get; }

    /// <summary>What went back to the customer — the document currency, 0 where no cash was returned.</summary>
    public Money ChangeGiven { get; }

    /// <summary>The change the shop could not make up and conceded — <c>CF:5102</c>.</summary>
    public Money ChangeRoundOff { get; }

    /// <summary>Whether any leg of the composition is a cash tender, which is the only thing that ever
    /// releases the drawer.</summary>
    public bool OpensDrawer { get; }

    /// <summary>The trade the customer traded in toward this bill, one per trade-in
    /// — the defaults of the register's modal, carried as they were confirmed; empty where the
    /// bill has none.</summary>
    public IReadOnlyList<TradeInSettlement> TradeIns { get; }

    /// <summary>What the tenders together settle, in the bill's currency — what <see cref="Create"/> checks
    /// against the document's total.</summary>
    public Money Settled =>
        Lines.Aggregate(Money.Zero(Totals.Currency), static (running, line) => running + line.Amount);

    /// <summary>Composes a document's payment.
    ///
    /// <para><paramref name="changeGiven"/> is the document currency; <paramref name="changeRoundOff"/> is
    /// what the shop conceded — the two are reported side by side so "the shop gave 50 p and wrote off
    /// 45 p" survives.</para>
    ///
    /// <para><paramref name="tradeIns"/> is the trade the customer traded in toward this bill
    /// — its every figure a documented default in the register's modal,
    /// carried as it was confirmed; empty where the customer traded in nothing.</para>
    /// </summary>
    public static PaymentComposition Create(
        OpenOperation operation,
        DocumentTotals totals,
        IReadOnlyList<PaymentLine> lines,
        Money changeGiven,
        Money changeRoundOff,
        bool opensDrawer,
        IReadOnlyList<TradeInSettlement>? tradeIns = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(totals);
        ArgumentNullException.ThrowIfNull(lines);

        // Checked before the sum, because an empty list would sum to zero and would otherwise pass
        // against a zero total.
        if (lines.Count == 0)
        {
            throw new ArgumentException(
                "A payment composition settles at least one tender. A document with no payment is a sale " +
                "nobody paid for (PAY-041).", nameof(lines));
        }

        totals.Assert();

        // Only Amount, in the document's currency, is summed. Tendered and Change stay out of it.
        // A cash line of 80 handed 100 with 20 change counts as 80 toward a bill of 80. Starting
        // from a zero in the totals' currency keeps the sum in the bill's currency.
        var settled = lines.Aggregate(
            Money.Zero(totals.Currency),
            static (running, line) => running + line.Amount);

        // The tenders settle exactly the bill, in its currency. No adjustment is made to
        // make the sum work, and a sale cannot be accepted while anything is outstanding.
        if (settled != totals.Total)
        {
            throw new InvalidOperationException(
                FormattableString.Invariant($"The tenders settle {settled} against a total of {totals.Total}. ") +
                "PAY-062 forbids finalising while anything is outstanding, and nothing is adjusted to make " +
                "the sum work.");
        }

        // Copy the trade-ins before they are checked, so a caller who changes its list after
        // Create cannot alter what was validated. A null list becomes empty, which means the bill
        // has no trade-ins.
        IReadOnlyList<TradeInSettlement> tradeInsSnapshot = tradeIns is null
            ? []
            : [.. tradeIns];
        RequireTradeInsAgreeWithLines(lines, tradeInsSnapshot);

        // The lines are copied too, so the stored tenders are exactly the ones summed and checked
        // above.
        return new PaymentComposition(
            operation,
            totals,
            [.. lines],
            changeGiven,
            changeRoundOff,
            opensDrawer,
            tradeInsSnapshot);
    }

    /// <summary>
    /// A trade-in's three figures must account for what its tender line credits and what its payout line
    /// debits — one figure each, not two reached by different roads.
    /// </summary>
    /// <param name="lines">The composition's tenders.</param>
    /// <param name="trades">The trade-ins this bill carries — empty where the customer traded in nothing.</param>
    private static void RequireTradeInsAgreeWithLines(
        IReadOnlyList<PaymentLine> lines,
        IReadOnlyList<TradeInSettlement> trades)
    {
        // Trade-in lines are recognised by their method id, not by their behaviour class.
        var tradeInLines = lines.Where(static line => Sales.TradeInTender.Is(line.MethodUid)).ToArray();

        if (trades.Count == 0)
        {
            if (tradeInLines.Length > 0)
            {
                // A trade-in line the composition does not know about would debit 1950 with nothing naming
                // what it settles — the credit the settlement is posted against would go missing. Refused,
                // not reconciled after the fact.
                throw new InvalidOperationException(
                    "The tenders carry a trade-in line and the composition names no trade-in behind it. " +
                    "The sale would debit the clearing account (1950) with nothing to settle it " +
                    "(ADR-0164 D9).");
            }

            // With no trade-ins and no trade-in lines, nothing else here applies. The
            // payout-versus-credit rule below is reachable only when there are trade-ins.
            return;
        }

        // Running totals across all trade-ins. They are compared with the trade-in lines only
        // after every trade-in has passed its own checks.
        long applied = 0;
        long payout = 0;
        foreach (var trade in trades)
        {
            // Worked in scaled units so the check is exact. A trade-in valued at 100 that settles
            // 60 must pay out exactly 40. A zero or negative value is refused even when the parts
            // add up, and so is a negative part.
            if (trade.Entry.Value.ScaledUnits <= 0 ||
                trade.Applied.ScaledUnits < 0 ||
                trade.Payout.ScaledUnits < 0 ||
                trade.Applied.ScaledUnits + trade.Payout.ScaledUnits != trade.Entry.Value.ScaledUnits)
            {
                throw new InvalidOperationException(
                    "A trade-in's value must be exactly what it settles plus what is paid out. The bill " +
                    "ends fully paid and the clearing account ends at zero only then (ADR-0164 D9).");
            }

            // A payout and its method come together or not at all. This check and the next one
            // together make PayoutMethod present exactly when Payout is above zero.
            if (trade.Payout.ScaledUnits > 0 && trade.PayoutMethod is null)
            {
                throw new InvalidOperationException(
                    "A trade-in with a payout names the account it leaves (ADR-0164 D4).");
            }

            if (trade.Payout.ScaledUnits == 0 && trade.PayoutMethod is not null)
            {
                throw new InvalidOperationException(
                    "A trade-in with no payout names no payout method.");
            }

            applied += trade.Applied.ScaledUnits;
            payout += trade.Payout.ScaledUnits;
        }

        long linedAsApplied = 0;
        foreach (var line in tradeInLines)
        {
            linedAsApplied += line.Amount.ScaledUnits;
        }

        // The sum alone is not enough. Two trade-ins applying 30 and 20 against one trade-in line
        // of 50 match on the total, but fail here because 1 line ≠ 2 applying trades. A trade-in
        // paid out in full (applied 0) must have no tender line at all.
        if (linedAsApplied != applied ||
            tradeInLines.Length != trades.Count(static trade => trade.Applied.ScaledUnits > 0))
        {
            // A composition that lines a trade-in for less or more than the session settled would credit
            // the clearing account by one figure and debit it by another.
            throw new InvalidOperationException(
                "The trade-in tender lines do not carry what the trade-ins settle. The sale would debit " +
                "the clearing account (1950) by one figure and the settlement credit it by another " +
                "(ADR-0164 D9).");
        }

        // This runs over the payout summed across every trade-in and over every line, not only the
        // trade-in lines. A single ManualCredit tender anywhere blocks any payout.
        if (payout > 0 && lines.Any(static line =>
                line.MethodClass == Domain.Payments.PaymentBehaviourClass.ManualCredit))
        {
            // A residual paid out as a credit would hand the shop's money to a customer who
            // still owes it.
            throw new InvalidOperationException(
                "A payout cannot coexist with a credit line: the shop would hand money to a customer who " +
                "still owes it (PAY-TRD-008).");
        }
    }
}
