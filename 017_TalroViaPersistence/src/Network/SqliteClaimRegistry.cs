/*
 * Keeps one claim row per held order in held_order_claim, with every access going through the
 * datastore's single writer. Claim reads the current holder and, inside the same submission,
 * either refuses or upserts the row with a fence one above the stored value. Release deletes the
 * row only when the given device ordinal holds it. Both block the caller until the writer's task
 * finishes. Each written row carries this registry's branch and a device and time stamp from the
 * SecurityRowStamp built at construction.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Commercial on-server claim registry: leases over the
/// datastore's <c>held_order_claim</c> rows, where every till can reach them.
/// </summary>
/// <remarks>
/// <para>The read and the write of a claim run as ONE datastore submission, so
/// no interleaved claim can observe a half-written lease; the
/// <c>ON CONFLICT (held_order_uid)</c> upsert is defence in depth against a
/// read/write race.</para>
/// <para>The time columns stamp this datastore's own clock; the fence and the
/// holder are what the protocol compares.</para>
/// </remarks>
[EditionFeature(Feature.MultiTill)]
public sealed class SqliteClaimRegistry : IClaimRegistry
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the constructor's clock, confidence and ordinal; Claim calls Take on it for
    /// every request.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// Written into branch_uid when a claim row is first inserted; reads and deletes do not filter
    /// on it.
    /// </summary>
    private readonly Guid branchUid;

    /// <summary>Initializes the registry over the datastore's single writer.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is null.</exception>
    public SqliteClaimRegistry(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.branchUid = branchUid;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public ClaimOutcome Claim(ClaimRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The timestamps are taken on the calling thread before the work is queued, so they record
        // when the claim was asked for, not when the writer ran it.
        DocumentTimestamps timestamps = stamp.Take();
        return writer.Submit(
                   connection =>
                   {
                       // A holder counts as the same till only when both ordinal and install epoch
                       // match, so the same ordinal with a new epoch is refused.
                       Holder? current = Read(connection, request.HeldOrderUid);
                       if (current is { } holder
                           && (holder.Ordinal != request.DeviceOrdinal || holder.Epoch != request.InstallEpoch))
                       {
                           // The refusal reports the existing holder and a zero fence, and the
                           // stored row is left untouched.
                           return new ClaimOutcome(
                               ClaimVerdict.HeldByAnother,
                               holder.Ordinal,
                               holder.UserUid,
                               0L,
                               holder.Epoch);
                       }

                       // With no row, the fence becomes 1 and the verdict is Granted. If the same
                       // till claims again over a stored fence of 1, it writes 2 and gets
                       // AlreadyHeld, so every accepted claim raises the fence.
                       long fence = (current?.Fence ?? 0L) + 1L;
                       // On conflict, the stored branch_uid is kept and every holder and stamp
                       // column is replaced.
                       SecurityRowStamp.Execute(
                           connection,
                           "INSERT INTO held_order_claim (\n"
                           + "  held_order_uid, holder_ordinal, holder_epoch, holder_user_uid, fence, branch_uid,\n"
                           + "  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks,"
                           + " time_confidence)\n"
                           + "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12)\n"
                           + "ON CONFLICT (held_order_uid) DO UPDATE SET\n"
                           + "  holder_ordinal = excluded.holder_ordinal,\n"
                           + "  holder_epoch = excluded.holder_epoch,\n"
                           + "  holder_user_uid = excluded.holder_user_uid,\n"
                           + "  fence = excluded.fence,\n"
                           + "  device_ordinal = excluded.device_ordinal,\n"
                           + "  occurred_at_utc = excluded.occurred_at_utc,\n"
                           + "  sys_clock_utc = excluded.sys_clock_utc,\n"
                           + "  boot_session_id = excluded.boot_session_id,\n"
                           + "  mono_ticks = excluded.mono_ticks,\n"
                           + "  time_confidence = excluded.time_confidence;",
                           statement =>
                           {
                               SecurityRowStamp.BindUid(statement, 1, request.HeldOrderUid);
                               raw.sqlite3_bind_int(statement, 2, request.DeviceOrdinal);
                               raw.sqlite3_bind_int64(statement, 3, request.InstallEpoch);
                               SecurityRowStamp.BindUid(statement, 4, request.UserUid);
                               raw.sqlite3_bind_int64(statement, 5, fence);
                               SecurityRowStamp.BindUid(statement, 6, branchUid);
                               // Binds the device ordinal and time columns into parameters 7
                               // through 12.
                               stamp.BindDeviceAndTime(statement, 7, timestamps);
                           });
                       return new ClaimOutcome(
                           current is null ? ClaimVerdict.Granted : ClaimVerdict.AlreadyHeld,
                           request.DeviceOrdinal,
                           request.UserUid,
                           fence,
                           request.InstallEpoch);
                   })
              .GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public bool Release(Guid heldOrderUid, int deviceOrdinal) => writer.Submit(connection =>
    {
        // Matching on holder_ordinal lets a device drop only a claim recorded under its own
        // ordinal; any other ordinal deletes nothing and returns false.
        SecurityRowStamp.Execute(
            connection,
            "DELETE FROM held_order_claim WHERE held_order_uid = ?1 AND holder_ordinal = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, heldOrderUid);
                raw.sqlite3_bind_int(statement, 2, deviceOrdinal);
            });
        // The change count is read inside the same submission, so it belongs to this DELETE.
        // Because held_order_uid is the upsert's conflict key, at most one row can match.
        return raw.sqlite3_changes(connection.Handle) == 1;
    }).GetAwaiter().GetResult();

    private static Holder? Read(DatastoreConnection connection, Guid heldOrderUid)
    {
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT holder_ordinal, holder_epoch, holder_user_uid, fence FROM held_order_claim WHERE held_order_uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, heldOrderUid);
            // No row means the order is unclaimed, and Claim then starts the fence at 1.
            if (!SqliteCall.Step(statement, connection.Handle))
            {
                return null;
            }

            int ordinal = raw.sqlite3_column_int(statement, 0);
            long epoch = raw.sqlite3_column_int64(statement, 1);
            // A NULL holder_user_uid becomes a null Guid instead of being decoded.
            Guid? userUid = raw.sqlite3_column_type(statement, 2) is not raw.SQLITE_NULL
                                ? Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2))
                                : null;
            return new Holder(ordinal, epoch, userUid, raw.sqlite3_column_int64(statement, 3));
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Holds the four claim columns that Claim compares and reports.
    /// </summary>
    private readonly record struct Holder(int Ordinal, long Epoch, Guid? UserUid, long Fence);
}
