using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finance;
using SQLitePCL;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// The stock records.
/// </summary>
/// <remarks>
/// <para>
/// This is the part where a shortcut loses money, so it is the part where the reasoning
/// is laid out in full.
/// </para>
///
/// <para>
/// <strong>What happened before the stock came off.</strong> The stock on hand is the sum
/// of a ledger — every receipt, sale, transfer, adjustment and count line that ever
/// moved a product. Delete the old rows without a stand-in and the stock on hand quietly
/// becomes wrong.
/// </para>
///
/// <para>
/// <strong>What is wrong when you add them up.</strong> The ledger also carries a value —
/// the cost effect of each movement — and there is a stock position row and a batch
/// position row holding the cached sums. The conservation checks compare both before and
/// after the purge.
/// </para>
///
/// <para>
/// <strong>Why deleting changes the cost, not just the stock on hand.</strong> This is the
/// trap. The cost a movement is deducted at is computed by a fold of the ledger in order.
/// Remove an early receipt and the average afterwards can be different, which changes
/// what a later issue was deducted at. <strong>The stock on hand is the same to the last
/// gram and the profit is wrong.</strong>
/// </para>
///
/// <para>
/// <strong>The fold is why only a prefix can go.</strong> Every value a receipt carries
/// into a later movement was computed from the movements before it. So the rows of a
/// product at a location can be deleted only when every row that stays comes after every
/// row that goes.
/// </para>
///
/// <para>
/// <strong>The rule.</strong> Replay the key's whole history through the real fold —
/// <see cref="CostFold.Run"/> — and replay it again with the deleted rows replaced by
/// opening rows. Only if every remaining row, and a probe that drains the key at the end,
/// comes out with exactly the same cost effect and basis does the history go. Otherwise
/// the key's whole history stays.
/// </para>
///
/// <para>
/// <strong>Opening rows.</strong> For the keys that go through, one row per lot is
/// written for exactly what the deleted rows held — dated the day before the cut, timed
/// just before the first row that stays, with the lowest device of the rows it replaces.
/// </para>
/// </remarks>
[EditionFeature(Feature.Purge)]
internal static class StockSteps
{
    /// <summary>The kind the ledger gives an adjustment.</summary>
    internal const string AdjustmentKind = "adjustment";

    /// <summary>The kind the ledger gives a transfer.</summary>
    internal const string TransferKind = "transfer";

    /// <summary>The kind the ledger gives a transfer event.</summary>
    internal const string TransferEventKind = "transfer_event";

    /// <summary>The kind the ledger gives a stock count.</summary>
    internal const string CountKind = "stock_count";

    /// <summary>The kind the ledger gives a cost-fold run row.</summary>
    internal const string CostFoldRunKind = "cost_fold_run";

    /// <summary>One unit of quantity in the ledger — six decimal places, written out once.</summary>
    private const long OneUnitScaled = 1_000_000L;

    /// <summary>
    /// The steps run in this order. Documents must be selected before the plan reads purge_doc, and
    /// the opening rows are inserted before the history they replace is deleted.
    /// </summary>
    internal static IReadOnlyList<IPurgeStep> Create() =>
    [
        new SelectStockDocumentsStep(),
        new PlanStockLedgerStep(),
        new InsertOpeningRowsStep(),
        new DeleteStockHistoryStep(),
        new DeleteStockDocumentsStep(),
        new HousekeepStep(),
    ];

    /// <summary>
    /// Each check is compared before and after the purge. The HAVING clauses leave out groups that
    /// net to zero, so a key that drains to nothing on both sides still matches.
    /// </summary>
    internal static IReadOnlyList<ConservationCheck> Checks() =>
    [
        new(
            Name: "stock on hand and value per product, location and lot",
            Query: """
                SELECT hex(product_uid) || '/' || hex(location_uid) || '/' || coalesce(hex(batch_uid), '') AS k,
                       sum(qty_delta_e6) AS a, sum(cost_effect_e4) AS b
                FROM stock_ledger
                GROUP BY product_uid, location_uid, batch_uid
                HAVING sum(qty_delta_e6) <> 0 OR sum(cost_effect_e4) <> 0
                """),

        new(
            Name: "stock on hand and value per product and location",
            Query: """
                SELECT hex(product_uid) || '/' || hex(location_uid) AS k, sum(qty_delta_e6) AS a, sum(cost_effect_e4) AS b
                FROM stock_ledger
                GROUP BY product_uid, location_uid
                HAVING sum(qty_delta_e6) <> 0 OR sum(cost_effect_e4) <> 0
                """),

        new(
            Name: "stock value per product",
            Query: """
                SELECT hex(product_uid) AS k, sum(qty_delta_e6) AS a, sum(cost_effect_e4) AS b
                FROM stock_ledger
                GROUP BY product_uid
                HAVING sum(qty_delta_e6) <> 0 OR sum(cost_effect_e4) <> 0
                """),

        new(
            Name: "quantity per lot and location",
            Query: """
                SELECT hex(batch_uid) || '/' || hex(location_uid) AS k, sum(qty_delta_e6) AS a, 0 AS b
                FROM stock_ledger
                WHERE batch_uid IS NOT NULL
                GROUP BY batch_uid, location_uid
                HAVING sum(qty_delta_e6) <> 0
                """),

        new(
            Name: "cached stock position",
            Query: "SELECT hex(product_uid) || '/' || hex(location_uid) AS k, total_qty_e6 AS a, total_value_e4 AS b FROM stock_position"),

        new(
            Name: "cached lot position",
            Query: "SELECT hex(batch_uid) || '/' || hex(location_uid) AS k, qty_e6 AS a, 0 AS b FROM batch_position"),

        // Serial-tracked ledger rows are never deleted, so their count and their value
        // must come out of the purge exactly as they went in.
        new(
            Name: "serial-tracked stock rows kept",
            Query: "SELECT 'serial' AS k, count(*) AS a, coalesce(sum(cost_effect_e4), 0) AS b FROM stock_ledger WHERE serial_uid IS NOT NULL"),
    ];

    // ─── Shared ──────────────────────────────────────────────────────────────

    internal static DatastoreConnection ConnectionOf(PurgeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Connection;
    }

    internal static long Microseconds(long cutoffMicros)
    {
        // A cutoff of zero or less, or one already at 10^14 or more, is taken as microseconds and
        // returned unchanged. Anything smaller is scaled up by 1_000_000, so 1_700_000_000 becomes
        // 1_700_000_000_000_000.
        if (cutoffMicros <= 0 || cutoffMicros >= 100_000_000_000_000L)
        {
            return cutoffMicros;
        }

        return cutoffMicros * OneUnitScaled;
    }

    /// <summary>
    /// The instant housekeeping ages rows out by: the cutoff in microseconds, or earlier
    /// when a stock row on or after the cutoff day occurred before it.
    /// </summary>
    internal static long HousekeepingInstant(PurgeContext context)
    {
        long business = Microseconds(context.CutoffMicros);

        // A stock row from the cutoff day onward can carry an occurred time earlier than the
        // cutoff instant. Housekeeping then ages out only what came before that row.
        long stockArrival = context.Scalar(
            "SELECT coalesce(min(occurred_at_utc), 0) FROM stock_ledger WHERE business_day >= " + N(context.CutoffDay) + ";");

        // Zero means no stock row on or after the cutoff day, since coalesce turns an empty set
        // into 0.
        if (stockArrival <= 0)
        {
            return business;
        }

        return Math.Min(business, stockArrival);
    }

    internal static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

    internal static string Hex(ReadOnlySpan<byte> value) => "X'" + Convert.ToHexString(value) + "'";

    /// <summary>
    /// Drops the named temp tables, if they exist.
    /// </summary>
    internal static void Drop(PurgeContext context, params string[] tables)
    {
        foreach (string table in tables)
        {
            context.Run("DROP TABLE IF EXISTS temp." + table + ";");
        }
    }

    /// <summary>
    /// How many days the cost fold considers out of date, with
    /// <see cref="CostFoldReasons.ReplayedReasonList"/> read out of the fold rather than
    /// written twice.
    /// </summary>
    private static string StaleCountSql =>
        // Only the newest replayed run of each day is counted, and only when this purge
        // keeps it: such a run is out of date when the number of replayed ledger rows on
        // or before its day differs from the inputs its horizon records.
        "(WITH per AS (\n"
         + "     SELECT business_day AS d, count(*) AS c FROM stock_ledger\n"
         + "     WHERE reason IN (" + CostFoldReasons.ReplayedReasonList + ") GROUP BY business_day)\n"
         + " SELECT count(*) FROM cost_fold_run r\n"
         + " JOIN cost_fold_horizon h ON h.run_uid = r.uid\n"
         + " WHERE r.outcome = 1\n"
         + "   AND r.uid NOT IN (SELECT uid FROM purge_stock_run)\n"
         + "   AND r.generation = (SELECT max(r2.generation) FROM cost_fold_run r2 WHERE r2.business_day = r.business_day AND r2.outcome = 1)\n"
         + "   AND h.replay_inputs <> (SELECT coalesce(sum(c), 0) FROM per WHERE d <= r.business_day))";

    /// <summary>The uid of the probe receipt appended to every replay.</summary>
    private static readonly Guid ProbeReceiptUid = new("00000000-0000-0000-0000-000000000001");

    /// <summary>The uid of the probe issue that drains the key at the end of every replay.</summary>
    private static readonly Guid ProbeDrainUid = new("00000000-0000-0000-0000-000000000002");

    // ─── Select ──────────────────────────────────────────────────────────────

    /// <summary>
    /// The documents: committed or cancelled stock counts before the cutoff day,
    /// adjustments and transfers that touched no serial, and the events of the transfers
    /// selected. An adjustment that touched a serial is <em>kept</em>: its serial ledger
    /// rows are kept, and the document stays with them rather than leaving them pointing
    /// at nothing.
    /// </summary>
    private sealed class SelectStockDocumentsStep : IPurgeStep
    {
        public string Name =>
            "stock documents: select";

        public PurgePhase Phase =>
            PurgePhase.Select;

        public void Execute(PurgeContext context)
        {
            string day = N(context.CutoffDay);
            // The cancelled-at time is compared in whole seconds, so the microsecond instant is
            // divided back by 1_000_000.
            string instant = N(HousekeepingInstant(context) / OneUnitScaled);

            // Leftover temp tables from an earlier run in the same connection are dropped so the
            // CREATEs below do not fail.
            Drop(context, "purge_stock_cnt", "purge_stock_adj");

            context.Run("CREATE TEMP TABLE purge_stock_cnt (uid BLOB PRIMARY KEY) WITHOUT ROWID;");
            context.Run("CREATE TEMP TABLE purge_stock_adj (uid BLOB PRIMARY KEY) WITHOUT ROWID;");

            context.Run(
                $"""
                INSERT INTO purge_stock_cnt
                SELECT uid FROM stock_count
                WHERE status IN ({N((long)StockCountStatus.Applied)}, {N((long)StockCountStatus.Cancelled)}) AND business_day < {day};
                """);

            // Stock counts are written first. The adjustment select below needs purge_stock_cnt to
            // know which counts stay.
            context.Run("INSERT OR IGNORE INTO purge_doc SELECT uid, '" + CountKind + "' FROM purge_stock_cnt;");

            // An adjustment goes only when it is before the cutoff day, touched no serial,
            // and belongs to no stock count that stays.
            context.Run(
                $"""
                INSERT INTO purge_stock_adj
                SELECT a.uid FROM adjustment_document a
                WHERE a.business_day < {day}
                  AND NOT EXISTS (SELECT 1 FROM adjustment_line l WHERE l.document_uid = a.uid AND l.serial_uid IS NOT NULL)
                  AND NOT EXISTS (SELECT 1 FROM stock_ledger s
                                  WHERE s.source_type = {N((long)StockSourceType.Adjustment)} AND s.source_uid = a.uid AND s.serial_uid IS NOT NULL)
                  AND NOT EXISTS (SELECT 1 FROM stock_count c
                                  WHERE c.adjustment_uid = a.uid AND c.uid NOT IN (SELECT uid FROM purge_stock_cnt));
                """);

            // An adjustment and its reversal go together or stay together. Re-checked
            // until the set stops shrinking, so a chain where keeping one makes another
            // unsafe is followed to its end.
            int pruned = 0;
            // Each pass drops the adjustments whose reversal, or whose reversed original, is not
            // in the set. It repeats while a pass deletes anything, because one drop can make
            // another adjustment's partner missing.
            while (context.Run(
                """
                DELETE FROM purge_stock_adj WHERE uid IN (
                    SELECT a.uid FROM adjustment_document a
                    WHERE a.uid IN (SELECT uid FROM purge_stock_adj)
                      AND (EXISTS (SELECT 1 FROM adjustment_document x
                                   WHERE x.reverses_uid = a.uid AND x.uid NOT IN (SELECT uid FROM purge_stock_adj))
                           OR (a.reverses_uid IS NOT NULL AND a.reverses_uid NOT IN (SELECT uid FROM purge_stock_adj))));
                """) != 0)
            {
                // The loop allows 64 passes beyond the first. After that the purge is refused
                // instead of looping on.
                if (pruned >= 64)
                {
                    throw new PurgeFailedException(
                        "The chain of reversed adjustments did not settle. Nothing was deleted.");
                }

                pruned++;
            }

            context.Run("INSERT OR IGNORE INTO purge_doc SELECT uid, '" + AdjustmentKind + "' FROM purge_stock_adj;");

            // A transfer's serial lines are deleted with it, and its stock-bearing ledger
            // rows carry no serial, so nothing else guards a serial transfer. A received
            // one is old; a cancelled one has no stock in it.
            context.Run(
                $"""
                INSERT OR IGNORE INTO purge_doc
                SELECT t.uid, '{TransferKind}' FROM transfer_document t
                WHERE ((t.status = {N((long)TransferStatus.Received)}
                        AND coalesce(t.received_business_day, t.dispatched_business_day) < {day})
                       OR (t.status = {N((long)TransferStatus.Cancelled)} AND t.cancelled_at_utc < {instant}))
                  AND NOT EXISTS (SELECT 1 FROM transfer_line l WHERE l.document_uid = t.uid AND l.serial_uid IS NOT NULL)
                  AND NOT EXISTS (SELECT 1 FROM stock_ledger s
                                  WHERE s.source_type = {N((long)StockSourceType.Transfer)} AND s.source_uid = t.uid AND s.serial_uid IS NOT NULL);
                """);

            // Transfer events go only for the transfers selected above, so this must follow the
            // transfer insert.
            context.Run("INSERT OR IGNORE INTO purge_doc SELECT e.uid, '" + TransferEventKind + "' FROM transfer_event e WHERE e.transfer_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + TransferKind + "');");
        }
    }

    // ─── Plan ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Decides, product by product and location by location, which ledger rows go and
    /// which opening rows stand in for them.
    ///
    /// A key's rows go only when every row that stays is on or after the cutoff day and
    /// comes after every row that goes, every reason is one the fold replays, the key's
    /// stock is not negative, every lot left holds a positive quantity at a cost that is
    /// not negative, and the fold reproduces the cost effect of every row that stays —
    /// and of a probe that drains the key at the end — exactly. Anything else keeps the
    /// key's whole history.
    ///
    /// The cost-fold runs before the cutoff day whose inputs all go are let go with them.
    /// </summary>
    private sealed class PlanStockLedgerStep : IPurgeStep
    {
        public string Name =>
            "stock ledger: plan";

        public PurgePhase Phase =>
            PurgePhase.Select;

        public void Execute(PurgeContext context)
        {
            DatastoreConnection connection = ConnectionOf(context);
            string day = N(context.CutoffDay);

            Drop(context,
                "purge_stock_serial", "purge_stock_cand", "purge_stock_key",
                "purge_stock_bad", "purge_stock_ok", "purge_stock_open",
                "purge_stock_row", "purge_stock_run", "purge_stock_day", "purge_stock_stale");

            // Every scratch table is dropped again in HousekeepStep, and the earlier steps read
            // them in the order Create lists them.
            context.Run("CREATE TEMP TABLE purge_stock_serial (product_uid BLOB PRIMARY KEY) WITHOUT ROWID;");
            context.Run("CREATE TEMP TABLE purge_stock_cand (uid BLOB PRIMARY KEY) WITHOUT ROWID;");
            context.Run(
                "CREATE TEMP TABLE purge_stock_key" +
                " (product_uid BLOB NOT NULL, location_uid BLOB NOT NULL, PRIMARY KEY (product_uid, location_uid)) WITHOUT ROWID;");
            context.Run(
                "CREATE TEMP TABLE purge_stock_bad" +
                " (product_uid BLOB NOT NULL, location_uid BLOB NOT NULL, PRIMARY KEY (product_uid, location_uid)) WITHOUT ROWID;");
            context.Run(
                "CREATE TEMP TABLE purge_stock_ok" +
                " (product_uid BLOB NOT NULL, location_uid BLOB NOT NULL, PRIMARY KEY (product_uid, location_uid)) WITHOUT ROWID;");
            context.Run(
                "CREATE TEMP TABLE purge_stock_open (\n" +
                "    uid BLOB PRIMARY KEY, product_uid BLOB NOT NULL, location_uid BLOB NOT NULL, batch_uid BLOB,\n" +
                "    qty_e6 INTEGER NOT NULL, cost_e4 INTEGER NOT NULL, unit_cost_e4 INTEGER NOT NULL,\n" +
                "    occurred_at_utc INTEGER NOT NULL, device_ordinal INTEGER NOT NULL) WITHOUT ROWID;");
            context.Run("CREATE TEMP TABLE purge_stock_row (uid BLOB PRIMARY KEY) WITHOUT ROWID;");
            context.Run("CREATE TEMP TABLE purge_stock_run (uid BLOB PRIMARY KEY) WITHOUT ROWID;");
            context.Run("CREATE TEMP TABLE purge_stock_day (day INTEGER PRIMARY KEY, delta INTEGER NOT NULL);");
            context.Run("CREATE TEMP TABLE purge_stock_stale (n INTEGER NOT NULL);");

            // A product with any serial history is left alone in its entirety. The value
            // of its serial rows cannot be removed, so a serial row in the deleted range
            // would be unbalanced against the bound this purge records.
            context.Run(
                """
                INSERT OR IGNORE INTO purge_stock_serial
                SELECT product_uid FROM stock_ledger WHERE serial_uid IS NOT NULL
                UNION SELECT product_uid FROM serial;
                """);

            // A row is a candidate when its document is being purged, or when it is an
            // opening row from before the cutoff day.
            string purge = "(m.source_uid IN (SELECT uid FROM purge_doc)"
                         + " OR (m.source_type = " + N((long)StockSourceType.OpeningBalance) + " AND m.business_day < " + day + "))";

            // This is only counted, for the report. These candidate rows are kept because their
            // product has serial history.
            context.Note("kept.stock_serial_product_rows", context.Scalar(
                "SELECT count(*) FROM stock_ledger m\n"
                + "WHERE " + purge + " AND m.product_uid IN (SELECT product_uid FROM purge_stock_serial);"));

            // The rows of products without serial history become candidates, and their
            // products and locations the keys to judge.
            context.Run(
                "INSERT INTO purge_stock_cand\n"
                + "SELECT m.uid FROM stock_ledger m\n"
                + "WHERE " + purge + " AND m.product_uid NOT IN (SELECT product_uid FROM purge_stock_serial);");
            // Keys come only from candidates, so a product and location with nothing to delete is
            // never judged.
            context.Run(
                "INSERT OR IGNORE INTO purge_stock_key\n"
                + "SELECT m.product_uid, m.location_uid FROM stock_ledger m JOIN purge_stock_cand c ON c.uid = m.uid;");

            // Both arms of the link, because a correction whose original is not a
            // candidate is itself a candidate — its link is what keeps the original
            // whole, and the same holds the other way round.
            context.Run(
                "INSERT OR IGNORE INTO purge_stock_bad\n"
                + "SELECT r.product_uid, r.location_uid FROM stock_ledger r JOIN stock_ledger t ON t.uid = r.corrects_uid\n"
                + "WHERE (r.uid IN (SELECT uid FROM purge_stock_cand)) <> (t.uid IN (SELECT uid FROM purge_stock_cand));");
            context.Run(
                "INSERT OR IGNORE INTO purge_stock_bad\n"
                + "SELECT t.product_uid, t.location_uid FROM stock_ledger r JOIN stock_ledger t ON t.uid = r.corrects_uid\n"
                + "WHERE (r.uid IN (SELECT uid FROM purge_stock_cand)) <> (t.uid IN (SELECT uid FROM purge_stock_cand));");
            // Keys in purge_stock_bad are never judged, so both keys of a split correction keep
            // their whole history.
            context.Run(
                "DELETE FROM purge_stock_key WHERE (product_uid, location_uid) IN (SELECT product_uid, location_uid FROM purge_stock_bad);",
                "kept.stock_linked_correction");

            Dictionary<Guid, ProductFacts> products = ReadProducts(connection, context.BaseCurrency);
            var verdicts = new Verdicts();
            var whole = new List<(byte[] product, byte[] location)>();
            var openings = new List<Opening>();

            // Opening rows and accepted keys are only gathered here and written afterwards,
            // because inserting while the read statement is open contends with it.
            ReadCandidateKeys(connection, context, products, verdicts, whole, openings);

            InsertAccepted(context, whole, openings);

            // Only candidates of accepted keys are deleted. The non-candidate rows of an accepted
            // key stay and are the rows the replay checked.
            context.Run(
                "INSERT INTO purge_stock_row\n"
                + "SELECT m.uid FROM stock_ledger m\n"
                + "JOIN purge_stock_ok k ON k.product_uid = m.product_uid AND k.location_uid = m.location_uid\n"
                + "JOIN purge_stock_cand c ON c.uid = m.uid;");

            context.Note("selected.stock_movement", context.Scalar("SELECT count(*) FROM purge_stock_row;"));
            context.Note("kept.stock_remaining_before_cutoff", verdicts.RemainingBeforeCutoff);
            context.Note("kept.stock_cost_not_reproducible", verdicts.CostNotReproducible);

            foreach (var (verdict, rows) in verdicts.Detail)
            {
                context.Note("kept.stock_cost_not_reproducible." + verdict, rows);
            }

            context.Note("skipped.stock_already_opening", verdicts.AlreadyOpening);

            SelectCostFoldRuns(context, day);
        }

        /// <summary>
        /// Which runs the cut lets go.
        /// </summary>
        /// <remarks>
        /// A run before the cutoff day is let go when no run on its day read a ledger row
        /// that stays. The count of days the fold considers out of date is then recorded,
        /// so the delete step can prove the purge did not change it.
        /// </remarks>
        private static void SelectCostFoldRuns(PurgeContext context, string day)
        {
            context.Run(
                "INSERT INTO purge_stock_run\n"
                + "SELECT r.uid FROM cost_fold_run r\n"
                + "WHERE r.business_day < " + day + "\n"
                + "  AND NOT EXISTS (\n"
                + "        SELECT 1 FROM cost_fold_run r2\n"
                + "        JOIN cost_fold_input i ON i.run_uid = r2.uid\n"
                + "        JOIN stock_ledger m ON m.uid = i.stock_ledger_uid\n"
                + "        WHERE r2.business_day = r.business_day AND m.uid NOT IN (SELECT uid FROM purge_stock_row));");

            context.Run("INSERT OR IGNORE INTO purge_doc SELECT uid, '" + CostFoldRunKind + "' FROM purge_stock_run;");

            // The stale count is taken before any deletion. DeleteStockHistoryStep compares it
            // after the deletion.
            context.Run("INSERT INTO purge_stock_stale SELECT " + StaleCountSql + ";");
        }

        /// <summary>Every product's base unit and, if it has one, its cost price.</summary>
        private static Dictionary<Guid, ProductFacts> ReadProducts(DatastoreConnection connection, Currency currency)
        {
            var products = new Dictionary<Guid, ProductFacts>();
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT p.uid,\n"
                + "       coalesce((SELECT b.code FROM unit AS u JOIN unit AS b ON b.code = u.base_code WHERE u.code = p.unit_code LIMIT 1), p.unit_code),\n"
                + "       coalesce((SELECT b.decimal_places FROM unit AS u JOIN unit AS b ON b.code = u.base_code WHERE u.code = p.unit_code LIMIT 1), 0),\n"
                + "       p.cost_price_e4\n"
                + "FROM product AS p;");
            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // The map is keyed by Guid, but the ledger read gives raw bytes. Judge
                    // converts them the same way before the lookup.
                    var uid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0));
                    Unit unit = Unit.CreateBase(raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty, raw.sqlite3_column_int(statement, 2));
                    Money? fallback = raw.sqlite3_column_type(statement, 3) is raw.SQLITE_NULL
                        ? null
                        : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency);

                    products[uid] = new ProductFacts(unit, fallback);
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            return products;
        }

        /// <summary>
        /// Reads the candidate keys and hands every group to the certifying pass.
        /// </summary>
        /// <remarks>
        /// Walked one key at a time so that no more than one key's rows are held at once.
        /// The rows are ordered by product and location, then by the earliest oplog clock
        /// of their source document (or their own time when there is none), so every key
        /// arrives contiguous and in the fold's own order, each row marked as going or
        /// staying.
        /// </remarks>
        private static void ReadCandidateKeys(
            DatastoreConnection connection,
            PurgeContext context,
            Dictionary<Guid, ProductFacts> products,
            Verdicts verdicts,
            List<(byte[] product, byte[] location)> whole,
            List<Opening> openings)
        {
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT m.product_uid, m.location_uid, m.uid, m.source_uid, m.qty_delta_e6, m.cost_effect_e4, m.business_day, m.reason,\n"
                + "       m.corrects_uid, m.source_type, m.cost_basis, m.batch_uid, m.device_ordinal, m.occurred_at_utc,\n"
                + "       coalesce(o.hlc_micros, m.occurred_at_utc) AS sk,\n"
                + "       CASE WHEN c.uid IS NULL THEN 0 ELSE 1 END AS del\n"
                + "FROM purge_stock_key k\n"
                + "JOIN stock_ledger m ON m.product_uid = k.product_uid AND m.location_uid = k.location_uid\n"
                + "LEFT JOIN purge_stock_cand c ON c.uid = m.uid\n"
                + "LEFT JOIN (\n"
                + "    SELECT entity_uid, hlc_micros, hlc_counter, device_ordinal, install_epoch, seq\n"
                + "    FROM (\n"
                + "        SELECT entity_uid, hlc_micros, hlc_counter, device_ordinal, install_epoch, seq,\n"
                + "               row_number() OVER (\n"
                + "                   PARTITION BY entity_uid\n"
                + "                   ORDER BY hlc_micros, hlc_counter, device_ordinal, install_epoch, seq) AS ordinal\n"
                + "        FROM oplog)\n"
                + "    WHERE ordinal = 1) AS o\n"
                + "  ON o.entity_uid = m.source_uid\n"
                + " AND NOT (m.reason = 4 AND m.source_type <> 4)\n"
                + "ORDER BY m.product_uid, m.location_uid,\n"
                + "         coalesce(o.hlc_micros, m.occurred_at_utc),\n"
                + "         coalesce(o.hlc_counter, 0),\n"
                + "         coalesce(o.device_ordinal, m.device_ordinal),\n"
                + "         coalesce(o.install_epoch, 0),\n"
                + "         coalesce(o.seq, 0),\n"
                + "         m.uid;");

            byte[]? currentProduct = null;
            byte[]? currentLocation = null;
            var currentRows = new List<KeyRow>();

            try
            {
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    byte[] product = raw.sqlite3_column_blob(statement, 0).ToArray();
                    byte[] location = raw.sqlite3_column_blob(statement, 1).ToArray();

                    // Rows are sorted by product then location, so a change in either ends the
                    // current key and hands it to Finish.
                    if (currentProduct is not null && currentLocation is not null
                        && (!((ReadOnlySpan<byte>)product).SequenceEqual(currentProduct)
                            || !((ReadOnlySpan<byte>)location).SequenceEqual(currentLocation)))
                    {
                        Finish(context, products, verdicts, whole, openings, currentProduct, currentLocation, currentRows);
                        currentRows = [];
                    }

                    currentProduct = product;
                    currentLocation = location;
                    currentRows.Add(new KeyRow(
                        Uid: raw.sqlite3_column_blob(statement, 2).ToArray(),
                        Source: raw.sqlite3_column_blob(statement, 3).ToArray(),
                        Qty: raw.sqlite3_column_int64(statement, 4),
                        Cost: raw.sqlite3_column_int64(statement, 5),
                        Day: raw.sqlite3_column_int(statement, 6),
                        Reason: raw.sqlite3_column_int(statement, 7),
                        Corrects: raw.sqlite3_column_type(statement, 8) is raw.SQLITE_NULL ? null : raw.sqlite3_column_blob(statement, 8).ToArray(),
                        SourceType: raw.sqlite3_column_int(statement, 9),
                        Basis: raw.sqlite3_column_int(statement, 10),
                        Batch: raw.sqlite3_column_type(statement, 11) is raw.SQLITE_NULL ? null : raw.sqlite3_column_blob(statement, 11).ToArray(),
                        Device: raw.sqlite3_column_int(statement, 12),
                        Occurred: raw.sqlite3_column_int64(statement, 13),
                        Sk: raw.sqlite3_column_int64(statement, 14),
                        Deleted: raw.sqlite3_column_int(statement, 15) == 1));
                }

                // The last key has no following row to trigger it, so it is finished here.
                if (currentProduct is not null && currentLocation is not null)
                {
                    Finish(context, products, verdicts, whole, openings, currentProduct, currentLocation, currentRows);
                }
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }

        /// <summary>Judges one key and files the result into the verdict tally.</summary>
        private static void Finish(
            PurgeContext context,
            Dictionary<Guid, ProductFacts> products,
            Verdicts verdicts,
            List<(byte[] product, byte[] location)> whole,
            List<Opening> openings,
            byte[] product,
            byte[] location,
            List<KeyRow> rows)
        {
            Verdict verdict = Judge(context, products, product, location, rows, out List<Opening> found);
            switch (verdict)
            {
                case Verdict.Accepted:
                    whole.Add((product, location));
                    openings.AddRange(found);
                    break;
                case Verdict.AlreadyOpening:
                    verdicts.AlreadyOpening++;
                    break;
                case Verdict.RemainingBeforeCutoff:
                    verdicts.RemainingBeforeCutoff++;
                    break;
                default:
                    verdicts.CostNotReproducible++;
                    // Each refusal reason other than the three counted above is also tallied by
                    // name under the reported total.
                    verdicts.Detail[verdict] = verdicts.Detail.GetValueOrDefault(verdict) + 1;
                    break;
            }
        }

        /// <summary>
        /// The keys whose history goes, and the opening rows that carry what the deleted
        /// rows held, written in batches.
        /// </summary>
        private static void InsertAccepted(
            PurgeContext context,
            List<(byte[] product, byte[] location)> whole,
            List<Opening> openings)
        {
            const int batch = 200;
            for (int index = 0; index < whole.Count; index += batch)
            {
                string values = string.Join(',', whole.Skip(index).Take(batch)
                    .Select(key => $"({Hex(key.product)},{Hex(key.location)})"));
                context.Run("INSERT INTO purge_stock_ok VALUES " + values + ";");
            }

            for (int index = 0; index < openings.Count; index += batch)
            {
                string values = string.Join(',', openings.Skip(index).Take(batch)
                    .Select(o => $"({Hex(o.Uid)},{Hex(o.Product)},{Hex(o.Location)},"
                        + $"{(o.Batch is null ? "NULL" : Hex(o.Batch))},{N(o.Quantity)},{N(o.Cost)},{N(o.UnitCost)},{N(o.OccurredAt)},{N(o.Device)})"));
                context.Run(
                    "INSERT INTO purge_stock_open"
                    + " (uid, product_uid, location_uid, batch_uid, qty_e6, cost_e4, unit_cost_e4, occurred_at_utc, device_ordinal) VALUES "
                    + values + ";");
            }
        }

        /// <summary>
        /// Whether this key's history can be deleted, with the opening rows that keep
        /// its balances if so.
        /// </summary>
        private static Verdict Judge(
            PurgeContext context,
            Dictionary<Guid, ProductFacts> products,
            byte[] productBytes,
            byte[] locationBytes,
            List<KeyRow> rows,
            out List<Opening> openings)
        {
            openings = [];
            List<KeyRow> deleted = rows.Where(row => row.Deleted).ToList();
            List<KeyRow> remaining = rows.Where(row => !row.Deleted).ToList();

            // This key has no rows to delete. That happens when all of its candidate rows were
            // removed by the correction check or belonged to other keys.
            if (deleted.Count == 0)
            {
                return Verdict.AlreadyOpening;
            }

            // Every row before the cutoff day has to go. A kept early row would sit inside the
            // history that the opening rows replace.
            if (remaining.Any(row => row.Day < context.CutoffDay))
            {
                return Verdict.RemainingBeforeCutoff;
            }

            var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
            foreach (KeyRow row in deleted)
            {
                // Rows are grouped per lot. A null lot uses the empty string, which never equals a
                // hex lot id.
                string key = row.Batch is null ? string.Empty : Convert.ToHexString(row.Batch);
                Group group = groups.GetValueOrDefault(key) ?? new Group(row.Batch);
                // The sums are checked, so an overflow throws here. That happens outside
                // JudgeCost's catch and fails the purge.
                group.Quantity = checked(group.Quantity + row.Qty);
                group.Cost = checked(group.Cost + row.Cost);
                group.Device = group.Count == 0 ? row.Device : Math.Min(group.Device, row.Device);
                group.Count++;
                groups[key] = group;
            }

            // Already one opening row per lot: deleting them would write them back.
            if (deleted.All(row => row.SourceType == (int)StockSourceType.OpeningBalance) && deleted.Count == groups.Count)
            {
                return Verdict.AlreadyOpening;
            }

            Guid productUid = Uuid7Storage.FromBytes(productBytes);
            Guid locationUid = Uuid7Storage.FromBytes(locationBytes);
            if (!products.TryGetValue(productUid, out ProductFacts? facts))
            {
                return Verdict.UnknownProduct;
            }

            return JudgeCost(context, facts, productUid, locationUid, productBytes, locationBytes, rows, deleted, remaining, groups, out openings);
        }

        /// <summary>
        /// Builds the opening rows and replays the key twice — once with its history, once
        /// with the opening rows in its place — and accepts only when every row that stays,
        /// and the drain probe, comes out with the same cost effect and basis.
        /// </summary>
        private static Verdict JudgeCost(
            PurgeContext context,
            ProductFacts facts,
            Guid productUid,
            Guid locationUid,
            byte[] productBytes,
            byte[] locationBytes,
            List<KeyRow> rows,
            List<KeyRow> deleted,
            List<KeyRow> remaining,
            Dictionary<string, Group> groups,
            out List<Opening> openings)
        {
            openings = [];
            try
            {
                long closing = 0;
                foreach (KeyRow row in rows)
                {
                    // The whole key, not just the deleted rows, must use reasons the fold replays,
                    // or the replay would not match what the fold does later.
                    if (!CostFoldReasons.IsReplayed((MovementReason)row.Reason))
                    {
                        return Verdict.UnknownReason;
                    }

                    closing = checked(closing + row.Qty);
                }

                // Stock below zero at the end of the key is refused before any replay.
                if (closing < 0)
                {
                    return Verdict.NegativePool;
                }

                // A prefix means every row that goes sorts strictly before every row that stays in
                // the fold's order key. One row that goes sorting at or after one that stays would
                // make the opening rows stand in for a movement the fold reads later, so the whole
                // key is kept.
                if (remaining.Count > 0 && deleted.Max(row => row.Sk) >= remaining.Min(row => row.Sk))
                {
                    return Verdict.NotAPrefix;
                }

                // The opening rows are timed one microsecond before the first row that stays, so
                // they sort ahead of it. When nothing stays, they go one microsecond before the
                // cutoff instant.
                long openingAt = remaining.Count > 0
                    ? remaining.Min(row => row.Sk) - 1
                    : Microseconds(context.CutoffMicros) - 1;

                foreach (Group group in groups.Values.OrderBy(g => g.Batch is null ? string.Empty : Convert.ToHexString(g.Batch), StringComparer.Ordinal))
                {
                    // A lot whose deleted rows net to zero quantity and zero cost leaves nothing
                    // to carry, so it gets no opening row.
                    if (group.Quantity == 0 && group.Cost == 0)
                    {
                        continue;
                    }

                    // An opening row acts as a receipt, so it must carry a positive quantity at a
                    // cost that is not negative. Any other net keeps the key whole.
                    if (group.Quantity <= 0 || group.Cost < 0)
                    {
                        openings = [];
                        return Verdict.LotNotAReceipt;
                    }

                    // This is the unit cost per whole unit in cost scale, half away from zero.
                    // Worked example: a cost of 12_345 over a quantity of 2_500_000 (2.5 units)
                    // gives 12_345 × 1_000_000 / 2_500_000 = 4_938.
                    long unitCost = (long)decimal.Round((decimal)group.Cost * OneUnitScaled / group.Quantity, 0, MidpointRounding.AwayFromZero);
                    openings.Add(new Opening(
                        OpeningUid(context.RunUid, productBytes, locationBytes, group.Batch),
                        productBytes, locationBytes, group.Batch, group.Quantity, group.Cost, unitCost, openingAt, group.Device));
                }

                // The first replay is the key's full history in stored order, with the probes
                // appended. It gives the cost effects that the deleted history produced.
                List<FoldMovement> before = rows.Select(row => Movement(row, productUid, locationUid, facts, context.BaseCurrency)).ToList();
                before.AddRange(Probes(productUid, locationUid, facts, closing, context.BaseCurrency));

                var after = new List<FoldMovement>();
                // Opening rows are put in uid order, so the second replay sees them in a fixed
                // order on every node.
                foreach (Opening opening in openings.OrderBy(o => Convert.ToHexString(o.Uid), StringComparer.Ordinal))
                {
                    Guid uid = Uuid7Storage.FromBytes(opening.Uid);
                    after.Add(new FoldMovement(
                        uid, productUid, locationUid, uid, facts.Unit,
                        Quantity.FromScaledUnits(opening.Quantity, facts.Unit),
                        Money.FromScaledUnits(opening.Cost, context.BaseCurrency),
                        context.CutoffDay - 1, facts.Fallback, null, true, CostBasis.Opening));
                }

                after.AddRange(remaining.Select(row => Movement(row, productUid, locationUid, facts, context.BaseCurrency)));
                after.AddRange(Probes(productUid, locationUid, facts, closing, context.BaseCurrency));

                CostFoldResult expected = CostFold.Run(before, context.BaseCurrency, RoundingMode.HalfAwayFromZero);
                CostFoldResult actual = CostFold.Run(after, context.BaseCurrency, RoundingMode.HalfAwayFromZero);

                var expectedEffects = expected.MovementEffects.ToDictionary(e => e.StockLedgerUid, e => (e.CostEffect.ScaledUnits, e.Basis));
                var actualEffects = actual.MovementEffects.ToDictionary(e => e.StockLedgerUid, e => (e.CostEffect.ScaledUnits, e.Basis));

                // Only the rows that stay and the drain are compared. The drain's effect is the
                // cost the key ends with, so a mismatch there means later issues would be deducted
                // differently even if every row that stays matched.
                foreach (Guid uid in remaining.Select(row => Uuid7Storage.FromBytes(row.Uid)).Append(ProbeDrainUid))
                {
                    // A row missing from either result counts as a mismatch, not as a match.
                    if (expectedEffects.TryGetValue(uid, out var was)
                        && actualEffects.TryGetValue(uid, out var now)
                        && was.ScaledUnits == now.ScaledUnits
                        && was.Basis == now.Basis)
                    {
                        continue;
                    }

                    openings = [];
                    return Verdict.FoldMismatch;
                }

                return Verdict.Accepted;
            }
            catch (Exception exception) when (exception is ArgumentOutOfRangeException or InvalidOperationException or OverflowException)
            {
                Faults.Report(exception, "StockSteps.Ledger.Replay");
                openings = [];
                return Verdict.ReplayFailed;
            }
        }

        /// <summary>One ledger row as the fold sees it.</summary>
        private static FoldMovement Movement(KeyRow row, Guid product, Guid location, ProductFacts facts, Currency currency) =>
            new(
                Uuid7Storage.FromBytes(row.Uid),
                product,
                location,
                Uuid7Storage.FromBytes(row.Source),
                facts.Unit,
                Quantity.FromScaledUnits(row.Qty, facts.Unit),
                Money.FromScaledUnits(row.Cost, currency),
                row.Day,
                facts.Fallback,
                row.Corrects is null ? null : Uuid7Storage.FromBytes(row.Corrects),
                true,
                (CostBasis)row.Basis);

        /// <summary>
        /// A free receipt of one unit after everything, then an issue that drains the key:
        /// the drain's cost effect is the cost the key ends with.
        /// </summary>
        private static IEnumerable<FoldMovement> Probes(Guid product, Guid location, ProductFacts facts, long closingQuantity, Currency currency)
        {
            // The probe receipt is one unit at zero cost on the latest possible day. It makes the
            // drain non-zero even when the key closes at zero stock.
            yield return new FoldMovement(
                ProbeReceiptUid, product, location, ProbeReceiptUid, facts.Unit,
                Quantity.FromScaledUnits(OneUnitScaled, facts.Unit),
                Money.Zero(currency), int.MaxValue, null, null, false, CostBasis.Opening);

            yield return new FoldMovement(
                ProbeDrainUid, product, location, ProbeDrainUid, facts.Unit,
                Quantity.FromScaledUnits(checked(-(closingQuantity + OneUnitScaled)), facts.Unit),
                Money.Zero(currency), int.MaxValue, null, null, true, CostBasis.WeightedAverage);
        }

        /// <summary>
        /// The opening row's uid: the run's first eight bytes, then eight bytes of a hash
        /// of the product, location and lot, so every node derives the same one.
        /// </summary>
        private static byte[] OpeningUid(byte[] runUid, byte[] product, byte[] location, byte[]? batch)
        {
            // The lot is omitted when null. The key is then product and location alone, so the
            // lot-less group of a key still gets a uid that is stable on every node.
            byte[] key = [.. product, .. location, .. batch ?? Array.Empty<byte>()];
            byte[] hash = SHA256.HashData(key);
            var uid = new byte[16];
            // The first eight bytes come from the run, so opening rows from different runs never
            // share a uid.
            Array.Copy(runUid, 0, uid, 0, 8);
            Array.Copy(hash, 0, uid, 8, 8);
            return uid;
        }

        /// <summary>
        /// What the plan decided for one key.
        /// </summary>
        private enum Verdict
        {
            /// <summary>Rows to delete and opening rows to keep.</summary>
            Accepted = 1,

            /// <summary>Nothing to delete, or the rows to delete are already one opening row per lot.</summary>
            AlreadyOpening,

            /// <summary>A row that stays is from before the cutoff day.</summary>
            RemainingBeforeCutoff,

            UnknownProduct,
            UnknownReason,
            NegativePool,
            NotAPrefix,

            /// <summary>A lot's deleted rows leave a quantity that is not positive or a cost that is negative.</summary>
            LotNotAReceipt,

            /// <summary>The certifying replay did not reproduce the cost the product presents without the deleted rows.</summary>
            FoldMismatch,

            /// <summary>The certifying replay refused the row set, so its work cannot be accepted.</summary>
            ReplayFailed,
        }

        /// <summary>One movement row, exactly as the ledger stores it.</summary>
        private sealed record KeyRow(
            byte[] Uid,
            byte[] Source,
            long Qty,
            long Cost,
            int Day,
            int Reason,
            byte[]? Corrects,
            int SourceType,
            int Basis,
            byte[]? Batch,
            int Device,
            long Occurred,
            long Sk,
            bool Deleted);

        /// <summary>One lot's receipts and issues, summed.</summary>
        private sealed class Group
        {
            public Group(byte[]? batch)
            {
                Batch = batch;
            }

            public byte[]? Batch { get; }
            public long Quantity { get; set; }
            public long Cost { get; set; }
            public int Device { get; set; }
            public int Count { get; set; }
        }

        /// <summary>A product's base unit and the cost price it falls back to, which may be unknown.</summary>
        private sealed record ProductFacts(Unit Unit, Money? Fallback);

        /// <summary>
        /// One opening row's values, computed in <see cref="PlanStockLedgerStep.JudgeCost"/> and written in a batch —
        /// inserting while a read is open contends with it.
        /// </summary>
        private sealed record Opening(byte[] Uid, byte[] Product, byte[] Location, byte[]? Batch, long Quantity, long Cost, long UnitCost, long OccurredAt, int Device);

        /// <summary>
        /// How many keys each verdict kept whole.
        /// </summary>
        private sealed class Verdicts
        {
            public long AlreadyOpening { get; set; }
            public long RemainingBeforeCutoff { get; set; }
            public long CostNotReproducible { get; set; }

            public Dictionary<Verdict, long> Detail { get; } = [];
        }
    }

    // ─── Delete and repair ───────────────────────────────────────────────────

    /// <summary>
    /// Writes the planned opening rows into the ledger, dated the day before the cutoff
    /// and sourced from this purge run.
    /// </summary>
    /// <remarks>
    /// Their uids are derived from the run, product, location and lot, so the same plan
    /// writes the same rows. They are inserted before the old rows go.
    /// </remarks>
    private sealed class InsertOpeningRowsStep : IPurgeStep
    {
        public string Name =>
            "stock ledger: opening rows";

        public PurgePhase Phase =>
            PurgePhase.Conserve;

        public void Execute(PurgeContext context)
        {
            context.Run(
                $$"""
                INSERT INTO stock_ledger (
                    uid, product_uid, batch_uid, serial_uid, location_uid, qty_delta_e6, unit_cost_e4, cost_effect_e4,
                    reason, source_type, source_uid, user_uid, register_uid, business_day, device_ordinal,
                    occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence,
                    cost_basis, corrects_uid, layer_uid, layer_receipt_uid, layer_remaining_e6)
                SELECT
                    uid, product_uid, batch_uid, NULL, location_uid, qty_e6, unit_cost_e4, cost_e4,
                    {{N((long)MovementReason.OpeningStock)}}, {{N((long)StockSourceType.OpeningBalance)}}, {{context.RunUidLiteral}}, zeroblob(16), NULL,
                    {{N(context.CutoffDay - 1)}}, device_ordinal,
                    occurred_at_utc, {{N(context.RunMicros)}}, zeroblob(16), 0, 0,
                    {{N((long)CostBasis.Opening)}}, NULL, NULL, NULL, NULL
                FROM purge_stock_open;
                """, "opening.stock_ledger");
        }
    }

    /// <summary>
    /// The ledger rows for the keys the plan let go — and no other rows at all — with
    /// the cost-fold runs whose inputs all went.
    /// </summary>
    /// <remarks>
    /// The runs that stay have their recorded replay inputs moved by the rows deleted and
    /// the opening rows added, and the purge fails if the number of days the cost fold
    /// considers out of date changes.
    /// </remarks>
    private sealed class DeleteStockHistoryStep : IPurgeStep
    {
        public string Name =>
            "stock ledger: delete";

        public PurgePhase Phase =>
            PurgePhase.Delete;

        public void Execute(PurgeContext context)
        {
            string reasons = CostFoldReasons.ReplayedReasonList;

            // The replayed rows that go, per day, and the opening rows added the day
            // before the cutoff.
            context.Run(
                "INSERT INTO purge_stock_day\n"
                + "SELECT m.business_day, -count(*) FROM stock_ledger m JOIN purge_stock_row r ON r.uid = m.uid\n"
                + "WHERE m.reason IN (" + reasons + ") GROUP BY m.business_day;");

            // Opening rows change the fold's inputs only when opening balances are a replayed
            // reason. Otherwise only the removed rows count.
            long kept = CostFoldReasons.IsReplayed(MovementReason.OpeningStock)
                ? context.Scalar("SELECT count(*) FROM purge_stock_open;")
                : 0;

            if (kept > 0)
            {
                // The opening rows land on the day before the cutoff, which may already hold a
                // negative delta from deleted rows. The upsert adds the two together.
                context.Run(
                    $"INSERT INTO purge_stock_day VALUES ({N(context.CutoffDay - 1)}, {N(kept)}) ON CONFLICT (day) DO UPDATE SET delta = delta + excluded.delta;");
            }

            // Each run that stays has its recorded input count moved by the net delta of every day
            // up to its own, which keeps the stale comparison in StaleCountSql unchanged.
            context.Run(
                "UPDATE cost_fold_horizon\n"
                + "SET replay_inputs = replay_inputs + (\n"
                + "    SELECT coalesce(sum(d.delta), 0) FROM purge_stock_day d\n"
                + "    WHERE d.day <= (SELECT r.business_day FROM cost_fold_run r WHERE r.uid = cost_fold_horizon.run_uid))\n"
                + "WHERE run_uid NOT IN (SELECT uid FROM purge_stock_run);");

            // Inputs, lines and horizons are deleted before their run.
            context.Run("DELETE FROM cost_fold_input WHERE run_uid IN (SELECT uid FROM purge_stock_run);", "deleted.cost_fold_input");
            context.Run("DELETE FROM cost_fold_line WHERE run_uid IN (SELECT uid FROM purge_stock_run);", "deleted.cost_fold_line");
            context.Run("DELETE FROM cost_fold_horizon WHERE run_uid IN (SELECT uid FROM purge_stock_run);", "deleted.cost_fold_horizon");
            context.Run("DELETE FROM cost_fold_run WHERE uid IN (SELECT uid FROM purge_stock_run);", "deleted.cost_fold_run");
            // Ledger rows go after the day deltas above are read, because those deltas are
            // computed from the rows still present.
            context.Run("DELETE FROM stock_ledger WHERE uid IN (SELECT uid FROM purge_stock_row);", "deleted.stock_ledger");

            // Conservation cannot see a day the fold would rebuild, so the number of days
            // it considers out of date must come out of the purge unchanged.
            long beforeStale = context.Scalar("SELECT n FROM purge_stock_stale;");
            long afterStale = context.Scalar("SELECT " + StaleCountSql + ";");

            // Throwing here relies on the surrounding purge undoing this step's writes, as the
            // message states.
            if (beforeStale != afterStale)
            {
                throw new PurgeFailedException(
                    $"The purge would have changed how many days the cost fold considers out of date ({beforeStale} before, {afterStale} after). Nothing was deleted.");
            }
        }
    }

    /// <summary>
    /// The selected adjustments, transfers and stock counts, with their lines.
    /// </summary>
    private sealed class DeleteStockDocumentsStep : IPurgeStep
    {
        public string Name =>
            "stock documents: delete";

        public PurgePhase Phase =>
            PurgePhase.Delete;

        public void Execute(PurgeContext context)
        {
            // Lines are deleted before their documents in each group, and readings before the
            // count lines they hang from.
            context.Run("DELETE FROM adjustment_line WHERE document_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + AdjustmentKind + "');", "deleted.adjustment_line");
            context.Run("DELETE FROM adjustment_document WHERE uid IN (SELECT uid FROM purge_doc WHERE kind = '" + AdjustmentKind + "');", "deleted.adjustment_document");
            context.Run("DELETE FROM transfer_line WHERE document_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + TransferKind + "');", "deleted.transfer_line");
            context.Run("DELETE FROM transfer_event WHERE uid IN (SELECT uid FROM purge_doc WHERE kind = '" + TransferEventKind + "');", "deleted.transfer_event");
            context.Run("DELETE FROM transfer_document WHERE uid IN (SELECT uid FROM purge_doc WHERE kind = '" + TransferKind + "');", "deleted.transfer_document");
            context.Run(
                "DELETE FROM stock_count_reading WHERE line_uid IN (\n"
                + "    SELECT l.uid FROM stock_count_line l WHERE l.count_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + CountKind + "'));",
                "deleted.stock_count_reading");
            context.Run("DELETE FROM stock_count_line WHERE count_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + CountKind + "');", "deleted.stock_count_line");
            context.Run("DELETE FROM stock_count_import WHERE count_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + CountKind + "');", "deleted.stock_count_import");
            context.Run("DELETE FROM stock_count_assignee WHERE count_uid IN (SELECT uid FROM purge_doc WHERE kind = '" + CountKind + "');", "deleted.stock_count_assignee");
            context.Run("DELETE FROM stock_count WHERE uid IN (SELECT uid FROM purge_doc WHERE kind = '" + CountKind + "');", "deleted.stock_count");
        }
    }

    /// <summary>
    /// Sync, print, alert and outbox rows that belong to purged documents or are older
    /// than the housekeeping instant, then the scratch tables.
    /// </summary>
    private sealed class HousekeepStep : IPurgeStep
    {
        public string Name =>
            "housekeeping";

        public PurgePhase Phase =>
            PurgePhase.Housekeep;

        public void Execute(PurgeContext context)
        {
            string instant = N(HousekeepingInstant(context));
            string day = N(context.CutoffDay);
            // expires_at_utc is compared as ISO text, so the microsecond instant is turned into
            // seconds and formatted to match.
            string expiry = "strftime('%Y-%m-%dT%H:%M:%S', " + instant + " / 1000000, 'unixepoch')";

            // The newest oplog entry of each device and install stays.
            context.Run(
                "DELETE FROM oplog\n"
                + "WHERE entity_uid IN (SELECT uid FROM purge_doc)\n"
                + "  AND seq < (SELECT max(o2.seq) FROM oplog o2\n"
                + "             WHERE o2.device_ordinal = oplog.device_ordinal AND o2.install_epoch = oplog.install_epoch);",
                "deleted.oplog");
            // A conflict row goes only when both of its entities are purged.
            context.Run("DELETE FROM oplog_conflict WHERE entity_uid IN (SELECT uid FROM purge_doc) AND occupant_entity_uid IN (SELECT uid FROM purge_doc);", "deleted.oplog_conflict");
            context.Run("DELETE FROM refused_document WHERE refused_at_utc < " + instant + ";", "deleted.refused_document");
            context.Run("DELETE FROM outbox WHERE state = 2 AND occurred_at_utc < " + instant + ";", "deleted.outbox");
            context.Run("DELETE FROM print_job WHERE state IN (3, 4, 5) AND occurred_at_utc < " + instant + ";", "deleted.print_job");
            context.Run("DELETE FROM reprint_log WHERE document_uid IN (SELECT uid FROM purge_doc);", "deleted.reprint_log");
            context.Run("DELETE FROM alert_history WHERE fixed_at_utc < " + instant + ";", "deleted.alert_history");
            // Acknowledgements are aged by business day, not by the housekeeping instant.
            context.Run("DELETE FROM alert_acknowledgement WHERE occurrence < " + day + ";", "deleted.alert_acknowledgement");
            context.Run("DELETE FROM stock_integrity_finding WHERE is_rebuilt = 1 AND occurred_at_utc < " + instant + ";", "deleted.stock_integrity_finding");
            context.Run("DELETE FROM audit_write_failure WHERE acknowledged = 1 AND occurred_at_utc < " + instant + ";", "deleted.audit_write_failure");
            context.Run("DELETE FROM sync_incident WHERE acknowledged_at_utc IS NOT NULL AND detected_at_utc < " + instant + ";", "deleted.sync_incident");
            context.Run("DELETE FROM cloud_device_event_outbox WHERE expires_at_utc < " + expiry + ";", "deleted.cloud_device_event_outbox");
            context.Run("DELETE FROM cloud_analytics_batch_outbox WHERE expires_at_utc < " + expiry + ";", "deleted.cloud_analytics_batch_outbox");
            context.Run("DELETE FROM cloud_analytics_record_outbox WHERE expires_at_utc < " + expiry + ";", "deleted.cloud_analytics_record_outbox");

            // The newest event of each lot stays.
            context.Run(
                "DELETE FROM batch_event\n"
                + "WHERE occurred_at_utc < " + instant + "\n"
                + "  AND uid <> (SELECT e2.uid FROM batch_event e2 WHERE e2.batch_uid = batch_event.batch_uid ORDER BY e2.uid DESC LIMIT 1);",
                "deleted.batch_event");

            // Operation rows are never deleted here. The count before the instant is only
            // reported.
            context.Note("kept.operation_rows", context.Scalar("SELECT count(*) FROM operation WHERE occurred_at_utc < " + instant + ";"));

            // purge_stock_cnt and purge_stock_adj come from the select step, and the rest from the
            // plan. All of them are dropped once the delete steps no longer need them.
            Drop(context,
                "purge_stock_serial", "purge_stock_cand", "purge_stock_key", "purge_stock_bad", "purge_stock_ok", "purge_stock_open",
                "purge_stock_row", "purge_stock_run", "purge_stock_day", "purge_stock_stale", "purge_stock_cnt", "purge_stock_adj");
        }
    }
}
