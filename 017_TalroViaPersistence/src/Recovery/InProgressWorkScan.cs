using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Counts what each restore loop will find, so a boot audit can record the work that was in flight.
/// </summary>
/// <remarks>
/// These are the same reads the stores' own scans perform; counting them here keeps the audit from
/// recording zeroes on a datastore that had a basket abandoned mid-sale and a hold left open.
/// </remarks>
public static class InProgressWorkScan
{
    /// <summary>Baskets and holds that were in flight when the datastore stopped.</summary>
    /// <remarks>
    /// A basket counts its <b>lines</b>: the sale never finalised, so there is no sale to count against.
    /// </remarks>
    public static RestoredCounter ReadCounter(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // This stays null when cart_state has no rows, so "no baskets" is distinguishable from
        // "baskets with zero lines".
        int? orphanedCarts = null; var foundInvalidCart = false;
        // Collected first: DeleteOn runs a statement and this loop steps another on the same connection.
        foreach (var registerUid in CatalogRead.Many(connection,
            "SELECT register_uid FROM cart_state;", bind: null,
            static statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))))
        {
            // A basket that reads back as null adds 0 but still turns the total from null into a
            // number.
            try { orphanedCarts = orphanedCarts.GetValueOrDefault() + (SqliteCartStateStore.ReadOn(connection, registerUid)?.Lines.Count ?? 0); }
            catch (Exception fault)
            {
                // A corrupt envelope is reported and deleted rather than refusing the whole scan.
                Core.Diagnostics.Faults.Report(fault, "InProgressWorkScan.ReadCounter");
                // The register uids were all collected before this loop started, so deleting one
                // here does not disturb the iteration.
                SqliteCartStateStore.DeleteOn(connection, registerUid);
                foundInvalidCart = true;
            }
        }
        // This aggregate with no GROUP BY always yields exactly one row, so [0] is safe even on an
        // empty table. COALESCE turns sum's NULL over zero rows into 0.
        var (openHolds, claimedHolds) = CatalogRead.Many(connection,
            "SELECT count(*), COALESCE(sum(claimed_by_uid IS NOT NULL), 0) FROM held_order;",
            bind: null, statement => (
                Count: raw.sqlite3_column_int(statement, 0),
                Claimed: raw.sqlite3_column_int(statement, 1)))[0];
        return new RestoredCounter(orphanedCarts, foundInvalidCart, openHolds, claimedHolds);
    }

    /// <summary>
    /// The register session the datastore still has open, and the two aggregates that confirm it stayed
    /// empty — or <c>null</c> when no session is open.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>An open session is reported, not reopened.</b> The database alone cannot say whether it was
    /// left open by a crash or by an ordinary close mid-shift.
    /// </para>
    /// <para>
    /// <b>The counts are the audit.</b> Sales still open and cash movements stamped against the session
    /// are counted so an owner can see what was carried against it.
    /// </para>
    /// </remarks>
    public static RestoredSession? ReadSession(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // If several sessions are open, only the earliest-opened one is reported. The others are
        // not counted.
        var session = CatalogRead.Many(connection, """
            SELECT uid, opened_at_utc
              FROM register_session
             WHERE closed_at_utc IS NULL
             ORDER BY opened_at_utc
             LIMIT 1;
            """, bind: null,
            statement => (
                Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                OpenedAtUtc: FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 1))))
            .Cast<(Guid Uid, DateTimeOffset OpenedAtUtc)?>()
            .FirstOrDefault();
        if (session is null)
        {
            return null;
        }
        // Status 0 is counted here as a sale still open against the session.
        var carriedSales = CatalogRead.Count(connection,
            "SELECT count(*) FROM sale WHERE session_uid = ?1 AND status = 0;",
            statement => SecurityRowStamp.BindUid(statement, 1, session.Value.Uid));
        var carriedCashMovements = CatalogRead.Count(connection,
            "SELECT count(*) FROM cash_movement WHERE session_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, session.Value.Uid));
        return new RestoredSession(session.Value.Uid, session.Value.OpenedAtUtc, carriedSales, carriedCashMovements);
    }

    /// <summary>
    /// Microseconds are truncated to milliseconds, matching how DatastoreSessionMarker writes them.
    /// </summary>
    private static DateTimeOffset FromEpochMicroseconds(long microseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000);
}
