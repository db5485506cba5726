namespace TalroVia.Persistence.Stores;

/// <summary>
/// The costing that is derived from the fold rather than copied beside the movement: a
/// layer left unpriced, and a movement's cost as the sum of the effects its own fold run
/// wrote against it. A group with no effect at all is no price the fold answered, and
/// sums to nothing rather than to zero beside one — the same NULL the figure carried
/// before it was derived, rather than a new handling of an outcome that never occurred.
/// Read only by the statements that answer the tax categorisation, so a genuinely
/// uncosted sale is named there instead of quietly adding a zero to an aggregate.
/// </summary>
internal static class FoldedCostSql
{
    /// <summary>
    /// Sums each movement's effects from successful runs, outcome 1. HAVING count(cost_effect_e4)
    /// &gt; 0 drops a movement whose effects are all NULL, so it reads as NULL rather than zero.
    /// For example, effects 5 and NULL give 5, while NULL alone gives no row.
    /// </summary>
    internal const string MovementCost = """
        (
            SELECT i.stock_ledger_uid AS movement_uid, sum(i.cost_effect_e4) AS effect_e4
            FROM cost_fold_input AS i
            JOIN cost_fold_run AS r ON r.uid = i.run_uid
            WHERE r.outcome = 1
            GROUP BY i.stock_ledger_uid
            HAVING count(i.cost_effect_e4) > 0)
        """;
}
