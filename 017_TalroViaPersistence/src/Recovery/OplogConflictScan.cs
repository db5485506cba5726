using SQLitePCL;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Reads <c>oplog_conflict</c> for incidents the write path recorded and nothing else reads.
/// </summary>
/// <remarks>
/// <para>
/// The write path records a conflict when a second operation lands on an identity the log
/// already holds with a different operation key, which is what makes a twin of the
/// single write path a repairable fact rather than a silent half. Until recovery reads the
/// table, that fact is visible in no surface at all, which is the state named as the
/// reason a stored defect class cannot be left unscanned.
/// </para>
/// <para>
/// The conflict record does not carry the entity type or uid the colliding row named, so the
/// incident identifies the operation key that tried to write. Two-way replication
/// is the first writer able to produce one, so the reader is here
/// before the writer rather than the reverse.
/// </para>
/// </remarks>
public static class OplogConflictScan
{
    /// <summary>
    /// The most incidents one scan reads, for the same reason
    /// <see cref="DanglingReferenceScan.Limit"/> is:
    /// the first page already makes the open non-routine, and recovery builds an incident per row.
    /// </summary>
    public const int Limit = 50;

    /// <summary>
    /// Reads the conflicts (up to <see cref="Limit"/>) and whether at least one more exists.
    /// </summary>
    public static OplogConflictScanResult Read(DatastoreConnection connection)
    {
        // The remaining work reads the handle, so a null connection is rejected before any
        // statement is prepared.
        ArgumentNullException.ThrowIfNull(connection);

        var incidents = new List<IntegrityIncident>();

        // Limit is a constant interpolated with the invariant culture, so the SQL text is fixed
        // and no caller value reaches it; Limit + 1 is 51 rows, and the extra row exists only to
        // prove there is more.
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant($"""
                SELECT operation_key, detected_at_utc
                FROM oplog_conflict
                ORDER BY device_ordinal, install_epoch, seq
                LIMIT {Limit + 1};
                """));

        // The statement is finalised on every path, including the early return for a full page and
        // any exception from Step or the decoding.
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Checked before adding, so with 51 rows returned the first 50 become incidents
                // and the 51st only sets MoreThanReported; with exactly 50 the loop ends normally
                // and reports false.
                if (incidents.Count == Limit)
                {
                    return new OplogConflictScanResult(incidents, MoreThanReported: true);
                }

                // The ORDER BY on device_ordinal, install_epoch and seq makes the same rows fill
                // the page on every scan, so a repeated open reports the same first 50.
                incidents.Add(new IntegrityIncident(
                    IntegrityIncidentKind.DuplicateOplogCoordinate,
                    OperationKey.FromStoredValue(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))),
                    // oplog_conflict.detected_at_utc carries epoch microseconds.
                    DateTimeOffset.FromUnixTimeMilliseconds(raw.sqlite3_column_int64(statement, 1) / 1000L)));
            }
        }
        finally
        {
            // Finalising releases the prepared statement's resources whether the page filled, ran
            // out or threw.
            raw.sqlite3_finalize(statement);
        }

        return new OplogConflictScanResult(incidents, MoreThanReported: false);
    }
}

/// <summary>
/// The conflicts an <see cref="OplogConflictScan"/> found, and whether the scan stopped short.
/// </summary>
/// <param name="Incidents">At most <see cref="OplogConflictScan.Limit"/> incidents, one per conflicting write.</param>
/// <param name="MoreThanReported">The page was full and at least one more row exists.</param>
public sealed record OplogConflictScanResult(
    IReadOnlyList<IntegrityIncident> Incidents,
    bool MoreThanReported)
{
    /// <summary>An empty result, for recovery sessions opened without a competing pairing.</summary>
    public static OplogConflictScanResult Empty { get; } = new([], MoreThanReported: false);
}
