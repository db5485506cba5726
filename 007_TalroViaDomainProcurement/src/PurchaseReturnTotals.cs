using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The ONE figure every surface shows for a note's debit — the editor's live
/// footer, the printed slip, and the persisted row: the SUM of the per-line
/// debits, nothing recomputed anywhere else.
/// </summary>
public readonly record struct PurchaseReturnTotals(Money Total)
{
    /// <summary>
    /// The totals of these lines — in MONEY, never quantity×cost: the lines'
    /// own debits, so the sum and the parts cannot diverge.
    /// </summary>
    public static PurchaseReturnTotals From(IReadOnlyList<PurchaseReturnLine> lines, Currency currency)
    {
        // Null lines throw; an empty list gives a zero total in the given currency.
        ArgumentNullException.ThrowIfNull(lines);

        var total = Money.Zero(currency);
        // Adds each line's own LineTotal, so a credited override is summed as stored and never
        // recomputed from quantity and cost.
        foreach (var line in lines)
            total += line.LineTotal;

        return new PurchaseReturnTotals(total);
    }

    /// <summary>
    /// Whether the head states exactly what its parts debit — the
    /// reconciliation the single-value definition guarantees.
    /// </summary>
    public bool Reconciles(IReadOnlyList<PurchaseReturnLine> lines) =>
        From(lines, Total.Currency).Total == Total;
}
