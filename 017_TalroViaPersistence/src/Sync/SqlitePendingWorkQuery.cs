/*
 * Reports the unsent local outbox to the operator as one summary line per kind. Read runs a single
 * grouped query through the shared DatastoreWriter and drops any kind that PendingWorkPolicy
 * hides. Each remaining group becomes a PendingWorkLine, with its label from LabelKeyFor and its
 * reason from ReasonFor. ReadRow reads the aggregates by position into Row, so the SELECT list and
 * ReadRow must stay in the same order.
 */
using System.Runtime.CompilerServices;
using TalroVia.Persistence.Stores;
using TalroVia.Application.Sync;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Shapes the unsent local outbox for the operator.
/// </summary>
public sealed class SqlitePendingWorkQuery : IPendingWorkQuery
{
    private readonly DatastoreWriter writer;

    /// <summary>Creates an outbox reader.</summary>
    public SqlitePendingWorkQuery(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>The resource key for an outbox kind.</summary>
    public static string LabelKeyFor(OutboxKind kind)
        => kind switch
        {
            OutboxKind.Rollup => "settings.pending.kind.rollup",
            OutboxKind.Sync => "settings.pending.kind.sync",
            OutboxKind.Fbr => "settings.pending.kind.fbr",
            OutboxKind.Backup => "settings.pending.kind.backup",
            OutboxKind.Message => "settings.pending.kind.message",
            OutboxKind.LanUpstream => "settings.pending.kind.lan_upstream",
            _ => "settings.pending.kind.unknown"
        };

    /// <summary>Reads visible current rows grouped by kind.</summary>
    public PendingWorkSummary Read()
    {
        // Done rows are left out. LanUpstream rows count only while at least one device other than
        // this one is Authorised, so that kind drops out when no such peer exists. For each kind
        // the query returns the row count, the earliest occurred_at_utc, the highest attempts and
        // the highest state value.
        var rows = writer.Read(connection => CatalogRead.Many(
            connection,
            """
            SELECT kind, COUNT(*), MIN(occurred_at_utc), MAX(attempts), MAX(state) FROM outbox WHERE state <> ?1 AND (kind <> ?2 OR EXISTS (SELECT 1 FROM device WHERE is_self = 0 AND auth_state = ?3)) GROUP BY kind;
            """,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, (int)OutboxState.Done);
                raw.sqlite3_bind_int(statement, 2, (int)OutboxKind.LanUpstream);
                raw.sqlite3_bind_int(statement, 3, (int)TalroVia.Persistence.Device.DeviceAuthState.Authorised);
            },
            ReadRow));

        var lines = new List<PendingWorkLine>();
        foreach (var (kind, count, oldest, attempts, urgentState) in rows)
        {
            OutboxKind outboxKind = (OutboxKind)kind;
            if (!PendingWorkPolicy.IsVisible(outboxKind))
                continue;

            // Failed as the group's highest state gives SetAside whatever the attempts. Otherwise
            // attempts 0 gives NotYetAttempted and 3 gives Retrying. Because attempts is the group
            // maximum, a group counts as not yet attempted only when none of its rows has been
            // tried.
            lines.Add(new PendingWorkLine(
                LabelKeyFor(outboxKind),
                count,
                oldest,
                attempts,
                ReasonFor((OutboxState)urgentState, attempts)));
        }
        // When every group is excluded, the shared Empty summary is returned instead of an empty
        // line list.
        return lines.Count == 0 ? PendingWorkSummary.Empty : new PendingWorkSummary(lines);
    }

    /// <summary>The honest reason for an unfinished outbox group.</summary>
    public static PendingWorkReason ReasonFor(OutboxState state, int attempts)
        => state == OutboxState.Failed ? PendingWorkReason.SetAside
            : attempts <= 0 ? PendingWorkReason.NotYetAttempted
            : PendingWorkReason.Retrying;

    /// <summary>
    /// Columns 0 to 4 follow the SELECT list, and only the oldest timestamp is read as 64-bit.
    /// </summary>
    private static Row ReadRow(sqlite3_stmt statement)
        => new(
            raw.sqlite3_column_int(statement, 0),
            raw.sqlite3_column_int(statement, 1),
            raw.sqlite3_column_int64(statement, 2),
            raw.sqlite3_column_int(statement, 3),
            raw.sqlite3_column_int(statement, 4));

    private readonly record struct Row(
        int Kind,
        int Count,
        long OldestOccurredAtUtc,
        int Attempts,
        int MostUrgentState);
}
