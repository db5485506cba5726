/*
 * Folds one business day's cost of goods sold and records the result as a new generation, all
 * inside one immediate transaction. Post opens the transaction; PostWithin reads the day's
 * movements, runs the fold, and compares the folded cost with the net 5100 debit that earlier
 * cost-fold postings already made for the day. It then writes the run, each movement's change in
 * effect, the replay horizon and, when the difference is nonzero, a balanced ledger pair. Because
 * each generation posts only the difference, the day's postings always add up to the latest folded
 * cost. When the stamp carries an operation, the run is also appended to the oplog, queued
 * upstream and its operation resolved, in the same transaction.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Sync;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Folds one business day's cost of goods and writes the fold's document on the caller's
/// connection: the run (<c>cost_fold_run</c>), what each of the day's movements' folded cost
/// changed by since the day's earlier generations wrote it (<c>cost_fold_input</c>: a movement's
/// first row holds its whole effect and a later row only a change, so its rows sum to its cost),
/// the replay count it was computed against (<c>cost_fold_horizon</c>), and the balanced
/// Dr 5100 / Cr 1300 pair for what the day's cost moved since the last generation posted,
/// sourced from the run (source type 9).
/// </summary>
internal static class SqliteCostFoldPoster
{
    /// <summary>
    /// Source type of the ledger rows written here, and also the filter used to read back the day's
    /// earlier postings.
    /// </summary>
    private const int CostFoldSource = 9;
    private const int CostOfGoodsSold = 5100;
    private const int Inventory = 1300;
    /// <summary>
    /// Outcome value stored on the run. The input query below, and the pending-days check, read
    /// only runs with outcome 1.
    /// </summary>
    private const int Posted = 1;

    /// <summary>Folds the day and writes its generation, all of it or nothing, in one transaction.</summary>
    internal static CostFoldOutcome Post(
        DatastoreConnection connection, int businessDay, Currency currency, CostFoldStamp stamp, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // IMMEDIATE takes the write lock before any read. The posted sum, the next generation
        // number and the replay count therefore cannot change before this generation is written.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var outcome = PostWithin(connection, businessDay, currency, stamp, mode);
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return outcome;
        }
        catch
        {
            // Any failure discards the run, its inputs, its horizon, its ledger pair and its
            // outbox entry together, and the exception still reaches the caller.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }

    private static CostFoldOutcome PostWithin(
        DatastoreConnection connection, int businessDay, Currency currency, CostFoldStamp stamp, RoundingMode mode)
    {
        var input = SqliteCostFoldSource.Read(connection, businessDay, currency);
        var result = CostFold.Run(input.Movements, currency, mode);
        // If the fold produced no entry for the day, the default element fails the day check and
        // the folded cost is zero. Earlier postings are then reversed in full.
        var day = result.Days.FirstOrDefault(each => each.BusinessDay == businessDay);
        var folded = day.BusinessDay == businessDay ? day.FoldedCost : Money.Zero(currency);
        // Net debit on 5100 under source type 9 for this day, summed over every earlier
        // generation's pair. It is 0 before the first generation.
        var alreadyPosted = Scalar(connection,
            "SELECT coalesce(sum(debit_e4 - credit_e4), 0) FROM financial_ledger WHERE source_type = ?1 AND account_code = ?2 AND business_day = ?3;",
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, CostFoldSource);
                raw.sqlite3_bind_int(statement, 2, CostOfGoodsSold);
                raw.sqlite3_bind_int(statement, 3, businessDay);
            });
        // Example: folded 120.0000 with 100.0000 already posted gives a delta of +20.0000. A later
        // fold of 90.0000 gives −30.0000.
        var delta = folded - Money.FromScaledUnits(alreadyPosted, currency);
        // One more than the day's highest generation across runs of any outcome, so the first run
        // of a day is generation 1.
        var generation = 1 + (int)Scalar(connection,
            "SELECT coalesce(max(generation), 0) FROM cost_fold_run WHERE business_day = ?1;",
            statement => raw.sqlite3_bind_int(statement, 1, businessDay));
        // Counts every replayed-reason movement up to and including the day. It is stored in the
        // horizon, so a later change in that count puts the day back on the pending list.
        var replayInputs = Scalar(connection,
            "SELECT count(*) FROM stock_ledger WHERE business_day <= ?1 AND reason IN (" + CostFoldReasons.ReplayedReasonList + ");",
            statement => raw.sqlite3_bind_int(statement, 1, businessDay));
        // The fold result can carry several days, so only this day's effects are written and
        // counted.
        var effects = result.MovementEffects.Where(effect => effect.BusinessDay == businessDay).ToList();
        var sales = input.Movements.Count(movement => movement.BusinessDay == businessDay && movement.PostsCostOfSales);
        var session = new byte[16];
        stamp.Timestamps.Monotonic.Session.WriteBytes(session);

        SecurityRowStamp.Execute(connection,
            """
            INSERT INTO cost_fold_run (
              uid, business_day, generation, device_ordinal, install_epoch, outcome, sale_count, movement_count,
              uncosted_count, folded_cost_e4, posted_delta_e4, awaiting_terminals, occurred_at_utc, sys_clock_utc,
              boot_session_id, mono_ticks, time_confidence, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, stamp.RunUid);
                raw.sqlite3_bind_int(statement, 2, businessDay);
                raw.sqlite3_bind_int(statement, 3, generation);
                raw.sqlite3_bind_int(statement, 4, stamp.DeviceOrdinal);
                raw.sqlite3_bind_int64(statement, 5, stamp.InstallEpoch);
                raw.sqlite3_bind_int(statement, 6, Posted);
                raw.sqlite3_bind_int(statement, 7, sales);
                raw.sqlite3_bind_int(statement, 8, effects.Count);
                raw.sqlite3_bind_int(statement, 9, result.UncostedMovements);
                raw.sqlite3_bind_int64(statement, 10, folded.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 11, delta.ScaledUnits);
                raw.sqlite3_bind_int(statement, 12, input.Uninstrumented);
                raw.sqlite3_bind_int64(statement, 13, SecurityRowStamp.ToMicroseconds(stamp.Timestamps.OccurredAtUtc));
                raw.sqlite3_bind_int64(statement, 14, SecurityRowStamp.ToMicroseconds(stamp.Timestamps.SystemClockUtc));
                raw.sqlite3_bind_blob(statement, 15, session);
                // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds.
                raw.sqlite3_bind_int64(statement, 16, stamp.Timestamps.Monotonic.Elapsed.Ticks / 10L);
                raw.sqlite3_bind_int(statement, 17, (int)stamp.Timestamps.Confidence);
                CatalogRead.BindNullableUid(statement, 18, stamp.Operation?.Key.Value);
            });

        // Per movement, the sum of the rows already written by the day's posted runs. This run has
        // no input rows yet, so it adds nothing to the sum.
        var written = CatalogRead.Many(connection,
                """
                SELECT i.stock_ledger_uid, sum(i.cost_effect_e4)
                FROM cost_fold_input AS i
                JOIN cost_fold_run AS r ON r.uid = i.run_uid
                WHERE r.outcome = 1 AND r.business_day = ?1
                GROUP BY i.stock_ledger_uid;
                """,
                statement => raw.sqlite3_bind_int(statement, 1, businessDay),
                statement => (Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Effect: raw.sqlite3_column_int64(statement, 1)))
            .ToDictionary(row => row.Uid, row => row.Effect);
        foreach (var effect in effects)
        {
            // A movement an earlier generation wrote gets a row only for what its effect changed by.
            var change = effect.CostEffect.ScaledUnits;
            // Example: earlier rows summing to −50000 and a new effect of −60000 give a row of
            // −10000. An unchanged effect writes no row, and a movement seen for the first time
            // gets its whole effect.
            if (written.TryGetValue(effect.StockLedgerUid, out var before))
            {
                if (change == before)
                {
                    continue;
                }

                change -= before;
            }

            SecurityRowStamp.Execute(connection,
                "INSERT INTO cost_fold_input (run_uid, stock_ledger_uid, cost_effect_e4) VALUES (?1, ?2, ?3);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, stamp.RunUid);
                    SecurityRowStamp.BindUid(statement, 2, effect.StockLedgerUid);
                    raw.sqlite3_bind_int64(statement, 3, change);
                });
        }

        SecurityRowStamp.Execute(connection,
            "INSERT INTO cost_fold_horizon (run_uid, replay_inputs) VALUES (?1, ?2);",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, stamp.RunUid);
                raw.sqlite3_bind_int64(statement, 2, replayInputs);
            });

        // A zero delta posts no ledger rows, but the run, its inputs and its horizon are still
        // recorded.
        if (!delta.IsZero)
        {
            // A rise in cost debits cost of goods sold out of inventory; a fall reverses the pair.
            var amount = delta.IsNegative ? -delta : delta;
            var zero = Money.Zero(currency);
            var journal = new TalroVia.Application.Finance.LedgerJournal(
            [
                new(CostOfGoodsSold, delta.IsNegative ? zero : amount, delta.IsNegative ? amount : zero, "Cost of goods sold"),
                new(Inventory, delta.IsNegative ? amount : zero, delta.IsNegative ? zero : amount, "Cost of goods sold"),
            ]).Assert("cost fold");
            // Two fresh ledger uids, one per posting. The run uid is the source uid, tying the
            // pair to this generation.
            var rows = LedgerRows.Described(journal, [stamp.Ids.NewId(), stamp.Ids.NewId()], CostFoldSource,
                stamp.RunUid, stamp.BranchUid, stamp.DeviceOrdinal, stamp.Timestamps.OccurredAtUtc,
                DateOnly.FromDayNumber(businessDay), stamp.Timestamps.SystemClockUtc, stamp.Timestamps.Monotonic,
                stamp.Timestamps.Confidence);
            foreach (var row in rows)
            {
                SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
            }
        }

        // Only runs that carry an operation travel to the branch network and get that operation
        // resolved.
        if (stamp.Operation is { } operation)
        {
            // The run travels as its own document; its coordinate is what the upstream item names.
            var appended = stamp.Oplog.Append(connection, OplogEntityKind.CostFoldRun, stamp.RunUid, operation.Key,
                stamp.Timestamps.OccurredAtUtc);
            new OutboxRepository(connection).Enqueue(
                stamp.Ids.NewId(),
                OutboxKind.LanUpstream,
                LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.CostFoldRun, stamp.RunUid)),
                stamp.DeviceOrdinal,
                SecurityRowStamp.ToMicroseconds(stamp.Timestamps.OccurredAtUtc));
            new SqliteOperationStore(connection).RecordResolution(operation.Complete(stamp.RunUid, stamp.Timestamps.OccurredAtUtc));
        }

        // The last field is the uninstrumented count as invariant text, and is empty when that
        // count is zero.
        return new CostFoldOutcome(true, generation, folded, delta, result.Variance, sales, effects.Count,
            result.UncostedMovements, input.ExcludedByReason, result.UnresolvedReversals,
            input.Uninstrumented > 0 ? input.Uninstrumented.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);
    }

    /// <summary>
    /// Takes the first column of the first row. Every query passed here is an aggregate that
    /// returns exactly one row.
    /// </summary>
    private static long Scalar(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind) =>
        CatalogRead.Many(connection, sql, bind, statement => raw.sqlite3_column_int64(statement, 0))[0];
}
