namespace TalroVia.Persistence.Finance;

/// <summary>
/// The business days the cost fold still has to settle, shared by the fold runner and the
/// books check so both read the same backlog.
/// </summary>
internal static class CostFoldPending
{
    /// <summary>
    /// Pending days come from two branches. The first covers movements of reasons 2, 3, 4 and 20
    /// that have no fold input row and no financial posting under the bound account and source
    /// type; reason 4 with source type 4 is never picked. The second covers days whose latest
    /// successful run saw a different replay input count than the ledger now holds up to that day.
    /// </summary>
    internal static readonly string PendingDaysSql =
        "SELECT business_day FROM (" + "\n"
        + "    SELECT DISTINCT m.business_day AS business_day" + "\n"
        + "    FROM stock_ledger AS m" + "\n"
        + "    WHERE m.reason IN (2, 3, 4, 20)" + "\n"
        + "      AND NOT (m.reason = 4 AND m.source_type = 4)" + "\n"
        + "      AND NOT EXISTS (" + "\n"
        + "            SELECT 1 FROM cost_fold_input AS i WHERE i.stock_ledger_uid = m.uid)" + "\n"
        + "      AND NOT EXISTS (" + "\n"
        + "            SELECT 1 FROM financial_ledger AS f" + "\n"
        + "            WHERE f.source_uid = m.source_uid" + "\n"
        + "              AND f.account_code = ?1" + "\n"
        + "              AND f.source_type = ?2)" + "\n"
        + "    UNION" + "\n"
        + "    SELECT DISTINCT r.business_day" + "\n"
        + "    FROM cost_fold_run AS r" + "\n"
        + "    JOIN cost_fold_horizon AS h ON h.run_uid = r.uid" + "\n"
        + "    WHERE r.outcome = 1" + "\n"
        + "      AND r.generation = (" + "\n"
        + "            SELECT max(r2.generation) FROM cost_fold_run AS r2" + "\n"
        + "            WHERE r2.business_day = r.business_day AND r2.outcome = 1)" + "\n"
        + "      AND h.replay_inputs <> (" + "\n"
        + "            SELECT count(*) FROM stock_ledger AS m2" + "\n"
        + "            WHERE m2.business_day <= r.business_day" + "\n"
        + "              AND m2.reason IN (" + CostFoldReasons.ReplayedReasonList + ")))" + "\n"
        + "ORDER BY business_day" + "\n"
        + "LIMIT ?3;";
}
