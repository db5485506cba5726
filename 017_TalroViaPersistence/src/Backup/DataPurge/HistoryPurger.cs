using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>Drives a purge's phases: select, conserve, delete and housekeep, then checks what must not change.</summary>
[EditionFeature(Feature.JournalArchive)]
public static class HistoryPurger
{
    /// <summary>Tells an operator what a purge of everything on or before <paramref name="cutoffDay" /> WOULD do, without
    /// deleting anything.</summary>
    /// <remarks>
    /// <para>Only the select phase runs, with an empty run uid; the conservation checks are left to a real purge.</para>
    /// </remarks>
    public static HistoryPurgeSummary Preview(
        DatastoreConnection connection,
        int cutoffDay,
        long nowMicros,
        Currency baseCurrency) =>
        Preview(connection, cutoffDay, nowMicros, PurgeSteps.Create(), baseCurrency);

    internal static HistoryPurgeSummary Preview(
        DatastoreConnection connection,
        int cutoffDay,
        long nowMicros,
        IReadOnlyList<IPurgeStep> steps,
        Currency? baseCurrency = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var context = new PurgeContext(
            connection,
            cutoffDay,
            FirstKeptMicros(connection, cutoffDay, nowMicros),
            new byte[16],
            nowMicros,
            baseCurrency);
        try
        {
            // Select steps fill purge_doc, so the table must exist before the phase runs.
            CreateTemp(connection);
            RunPhase(context, steps, PurgePhase.Select);
            NoteSelected(connection, context);
        }
        finally
        {
            // The temp tables are dropped even if a select step fails, which keeps a preview from
            // leaving state behind for the next run.
            DropTemp(connection);
        }

        return new HistoryPurgeSummary(context.Counts, cutoffDay);
    }

    /// <summary>Removes everything on or before <paramref name="cutoffDay" />, then proves that every conservation
    /// check still gives the result it gave before.</summary>
    /// <remarks>
    /// <para>A check whose result changed stops the purge with a <see cref="PurgeFailedException" />.</para>
    /// </remarks>
    public static HistoryPurgeSummary Purge(
        DatastoreConnection connection,
        int cutoffDay,
        byte[] runUid,
        long nowMicros,
        Currency baseCurrency) =>
        Purge(connection, cutoffDay, runUid, nowMicros, PurgeSteps.Create(), PurgeSteps.Checks(), baseCurrency);

    internal static HistoryPurgeSummary Purge(
        DatastoreConnection connection,
        int cutoffDay,
        byte[] runUid,
        long nowMicros,
        IReadOnlyList<IPurgeStep> steps,
        IReadOnlyList<ConservationCheck> checks,
        Currency? baseCurrency = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(runUid);
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(checks);

        var context = new PurgeContext(
            connection, cutoffDay, FirstKeptMicros(connection, cutoffDay, nowMicros), runUid, nowMicros, baseCurrency);
        try
        {
            CreateTemp(connection);

            // A conservation check must be measured BEFORE anything is deleted, because what it verifies is a
            // relationship that deleting a row destroys: "what is left is worth the same as it was".
            for (var index = 0; index < checks.Count; index++)
            {
                // Snapshot tables are named by the check's position in the list, so the before and
                // after tables of one check pair up by index.
                SqliteCall.Execute(
                    connection.Handle,
                    $"CREATE TEMP TABLE purge_before_{index} AS {checks[index].Query};");
            }

            // The phase order is fixed. Conserve and Delete depend on purge_doc having been filled
            // by Select, and Housekeep runs once rows are gone.
            foreach (PurgePhase phase in new[]
            {
                PurgePhase.Select, PurgePhase.Conserve, PurgePhase.Delete, PurgePhase.Housekeep,
            })
            {
                RunPhase(context, steps, phase);
                if (phase == PurgePhase.Select)
                {
                    // Counts are taken right after Select, while purge_doc holds exactly the
                    // selected documents.
                    NoteSelected(connection, context);
                }
            }

            for (var index = 0; index < checks.Count; index++)
            {
                // The after snapshot runs the same query text once every phase has finished, so
                // the two tables have the same columns and can be compared with EXCEPT.
                SqliteCall.Execute(connection.Handle, $"CREATE TEMP TABLE purge_after_{index} AS {checks[index].Query};");

                // EXCEPT deduplicates and ignores order, so genuinely identical changes compare equal; one row in
                // one set with no match in the other is a change, and it is reported in both directions.
                long changed = context.Scalar(
                    $"""
                    SELECT (SELECT count(*) FROM (SELECT * FROM purge_before_{index} EXCEPT SELECT * FROM purge_after_{index}))
                         + (SELECT count(*) FROM (SELECT * FROM purge_after_{index} EXCEPT SELECT * FROM purge_before_{index}));
                    """);

                if (changed > 0)
                {
                    // This looks for one example by column k in both directions. It is only used
                    // for the message, and a null falls back to the placeholder text.
                    string? offender = SqliteCall.ScalarText(
                        connection.Handle,
                        $"SELECT k FROM (SELECT * FROM (SELECT k FROM purge_before_{index} EXCEPT SELECT k FROM purge_after_{index}) " +
                        $"UNION SELECT * FROM (SELECT k FROM purge_after_{index} EXCEPT SELECT k FROM purge_before_{index})) LIMIT 1;");
                    throw new PurgeFailedException(
                        $"The purge would have changed '{checks[index].Name}' on {changed} row(s), for example {offender ?? "(a value, not a key)"}. Nothing was deleted.",
                        null);
                }
            }
        }
        finally
        {
            // This runs on success and on failure, and drops exactly the snapshot tables this call
            // could have created.
            DropTemp(connection, checks.Count);
        }

        return new HistoryPurgeSummary(context.Counts, cutoffDay);
    }

    /// <summary>Runs the steps that belong to one phase, in registration order.</summary>
    private static void RunPhase(PurgeContext context, IReadOnlyList<IPurgeStep> steps, PurgePhase phase)
    {
        foreach (IPurgeStep step in steps)
        {
            // Steps are filtered rather than sorted, so steps within a phase keep their list
            // order.
            if (step.Phase != phase)
            {
                continue;
            }

            try
            {
                step.Execute(context);
            }
            catch (PurgeFailedException)
            {
                // A purge failure raised by a step keeps its own message instead of being wrapped
                // a second time.
                throw;
            }
            catch (Exception exception)
            {
                // A single named message; the detail is still there as the inner exception.
                throw new PurgeFailedException(
                    $"The purge step '{step.Name}' failed: {exception.Message}. Nothing was deleted.",
                    exception);
            }
        }
    }

    private static void CreateTemp(DatastoreConnection connection)
    {
        // This clears any temp tables left on this connection by an earlier run, so that CREATE
        // does not fail because the table already exists.
        DropTemp(connection);
        SqliteCall.Execute(
            connection.Handle,
            "CREATE TEMP TABLE purge_doc (uid BLOB PRIMARY KEY, kind TEXT NOT NULL) WITHOUT ROWID;");
    }

    /// <summary>
    /// The default covers snapshot indices 0 to 63 for callers that do not pass a check count.
    /// </summary>
    private static void DropTemp(DatastoreConnection connection, int checks = 64)
    {
        SqliteCall.Execute(connection.Handle, "DROP TABLE IF EXISTS temp.purge_doc;");
        for (var index = 0; index < checks; index++)
        {
            SqliteCall.Execute(connection.Handle, $"DROP TABLE IF EXISTS temp.purge_before_{index};");
            SqliteCall.Execute(connection.Handle, $"DROP TABLE IF EXISTS temp.purge_after_{index};");
        }
    }

    /// <summary>When the first business day KEPT began, in microseconds; <paramref name="nowMicros" /> when nothing
    /// is kept.</summary>
    private static long FirstKeptMicros(DatastoreConnection connection, int cutoffDay, long nowMicros)
    {
        // Invariant culture keeps the day a plain run of digits, so it can be placed directly in
        // the SQL text.
        string day = cutoffDay.ToString(CultureInfo.InvariantCulture);
        long? seconds = SqliteCall.ScalarInteger(
            connection.Handle,
            $"""
            SELECT MIN(CASE WHEN t < 100000000000 THEN t * 1000000 ELSE t END) FROM
                (SELECT MIN(occurred_at_utc) AS t FROM sale WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM return_document WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM return_void WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM purchase_bill WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM expense WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM financial_ledger WHERE business_day >= {day}
                 UNION ALL SELECT MIN(occurred_at_utc) FROM stock_ledger WHERE business_day >= {day});
            """);

        // A NULL result means no table has a row on or after the cutoff day, so nothing is kept
        // and the first kept moment is now.
        return seconds ?? nowMicros;
    }

    /// <summary>Notes how many documents of each kind were selected.</summary>
    private static void NoteSelected(DatastoreConnection connection, PurgeContext context)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT kind, count(*) FROM purge_doc GROUP BY kind;");
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Each count is stored under "selected." followed by the kind text, one entry per
                // kind present in purge_doc.
                context.Note("selected." + raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                    raw.sqlite3_column_int64(statement, 1));
            }
        }
        finally
        {
            // The statement is finalized even when stepping throws, so the prepared statement is
            // never left open on the connection.
            raw.sqlite3_finalize(statement);
        }
    }
}
