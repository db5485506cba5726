using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;

/// <summary>
/// What <see cref="OplogWriter.Append"/> found at the coordinate and left the disagreement behind as.
///
/// The row is what the server will drain on pairing, so one written on a conflict would
/// replicate the very disagreement the local stream refused to take on. On a conflict the record names
/// the entity the coordinate already holds.
/// </summary>
public sealed record OplogAppendResult(
    OplogCoordinate Coordinate,
    HybridLogicalTimestamp Stamp,
    Guid? OccupantEntityUid,
    OplogPlacement Placement = OplogPlacement.Inserted)
{
    /// <summary>
    /// Whether the clock was taken forward from the time it read and the datastore's last clock.
    ///
    /// Surfaced from the same receipt the conflict-free path would otherwise discard, so a caller that
    /// materialises an applied bundle can carry the device fact up to the replicated clock fact.
    /// A normal local stamp never sets it.
    /// </summary>
    public bool StampClamped { get; init; }
}

/// <summary>
/// Appends to the local oplog: the one row the sync server drains and stores
/// verbatim.
///
/// <b>The stream belongs to the device that holds it. It never belongs to the desk that happened to
/// drive the work.</b> A bundle applied here arrives with <i>its own</i> device and install epoch, and
/// that stream is appended to under those numbers: under this device's name, the oplog is no longer
/// three coordinates into the oplog that exists but four coordinates into the one that does not, and
/// the manifest's per-origin accepted ranges — the thing that makes a resend harmless — would be
/// placing the sender's work under this device's history. A server that accepted one would re-send it
/// forever, and one that refused the sender's own row would wedge that peer.
/// </summary>
public sealed class OplogWriter
{
    private readonly int deviceOrdinal;
    private readonly long installEpoch;
    private readonly HybridLogicalClock clock;
    private readonly IIdGenerator ids;

    public OplogWriter(int deviceOrdinal, long installEpoch, HybridLogicalClock clock, IIdGenerator ids)
    {
        // Zero or negative ordinals and epochs are rejected here because the oplog key treats them
        // as corruption; SelfStream falls back to these values.
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(installEpoch, 1L);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);

        this.deviceOrdinal = deviceOrdinal;
        this.installEpoch = installEpoch;
        this.clock = clock;
        this.ids = ids;
    }

    /// <summary>
    /// Stream state: a caller that stamped the entity's
    /// own row and this oplog row from one stamp supplies a value far above this writer's clock, and
    /// every write after it would inherit that stamp and lose every remaining conflict resolution —
    /// which in a multi-writer datastore is every resolution.
    /// </summary>
    public OplogAppendResult Append(
        DatastoreConnection connection, OplogEntityKind kind, Guid entityUid, OperationKey key,
        DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Checked before the clock ticks, so a rejected call does not advance the clock.
        if (entityUid == Guid.Empty)
        {
            // The reference is the whole of what an oplog entry stores, so an
            // empty one names no document — and a stream holding one could not be drained past, because
            // it would place its one row twice in the manifest, replacing a real entry and orphaning it.
            throw new ArgumentOutOfRangeException(nameof(entityUid),
                "An oplog entry with no reference names no document, and D10 makes the reference the "
                + "whole of what it stores.");
        }

        // Every local write, under any label, takes its stamp from the one clock — the
        // entity row and the oplog entry describe the same change and must never diverge.
        var stamp = clock.Tick();

        // The stream this entry belongs to: the device whose work it records and that device's
        // install epoch. The desk that wrote it above is the actor on those bytes; it is not the
        // stream. See the class summary for why the two must never be confused.
        var (streamOrdinal, streamEpoch) = SelfStream(connection);

        // The next sequence is the stream's current maximum plus one, 1 for an empty stream;
        // reading and inserting must share one transaction or two writers can take the same seq
        // and land in Place's conflict branch.
        var coordinate = new OplogCoordinate(
            streamOrdinal, streamEpoch, NextSequence(connection, streamOrdinal, streamEpoch));

        // A local append goes through the same placement as a received one, so a seq collision is
        // recorded, not overwritten.
        return Place(
            connection, coordinate, kind, entityUid, stamp, key, occurredAtUtc);
    }

    /// <summary>
    /// Apply a bundle's oplog row under its origin's own numbers and stamp.
    ///
    /// <b>This is the whole of what peer replication requires:</b> a row shipped verbatim takes
    /// its origin ordinal, install epoch and sequence, which is why the receiving device's manifest can
    /// only name the device whose stream the entry is in. The numbers are the datastore's to
    /// place and are never re-numbered by who happened to receive the bundle.
    ///
    /// The stamp is the constraint and the one thing that violates it is a bundle authored under a
    /// stamp this clock has already taken from: <see cref="HybridLogicalClock.Receive"/> then moves
    /// past the one the bundle carries, the two stamps the same change rightly shares diverge, and a
    /// conflict that must resolve one way resolves two ways — on different datastores.
    /// </summary>
    /// <param name="coordinate">The <b>origin's</b> coordinate, as the bundle records it. Never this
    /// datastore's own — see the class summary.</param>
    public OplogAppendResult Apply(
        DatastoreConnection connection, OplogCoordinate coordinate, OplogEntityKind kind, Guid entityUid,
        HybridLogicalTimestamp stamp, OperationKey key, DateTimeOffset occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Origin numbers below 1 are refused before the clock takes the stamp, so a malformed row
        // moves nothing.
        ArgumentOutOfRangeException.ThrowIfLessThan(coordinate.DeviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(coordinate.InstallEpoch, 1L);
        ArgumentOutOfRangeException.ThrowIfLessThan(coordinate.Seq, 1L);

        // The clock rule, materialised rather than discarded: the clamp is the datastore's own last-seen
        // clock taking the time it read from ahead of a stamp that already carries one, and
        // Receive below is what keeps the entity row and this entry from disagreeing. The
        // receipt is the only thing that says whether that happened — and Place's
        // three returns construct the same record, so this is the single place to carry the
        // fact out of rather than one per branch.
        var receipt = clock.Receive(stamp);

        // Place runs with the bundle's own stamp, not the received clock value; only the clamp
        // flag comes from the receipt.
        return Place(connection, coordinate, kind, entityUid, stamp, key, occurredAtUtc) with
        {
            StampClamped = receipt.WasClamped,
        };
    }

    /// <summary>
    /// Place one entry at its own coordinate, refusing what is already there holding something else.
    ///
    /// <b>Resend is the common case, and it is what the design promises:</b> the coordinate is the
    /// entity's position, so shipping it a second time names the same place and must not mint a second
    /// row. What is held there is the <i>entity</i>, not its content — columns that have
    /// since moved on are the LWW apply's business, downstream of this one — so the three meaningful
    /// outcomes are <i>absent</i> (insert), <i>present, same entity</i> (the stream already has it;
    /// acknowledge) and <i>present, other entity</i> (refuse). The last is a collision, and
    /// its answer is to halt this stream rather than choose a side.
    /// </summary>
    private OplogAppendResult Place(
        DatastoreConnection connection, OplogCoordinate coordinate, OplogEntityKind kind, Guid entityUid,
        HybridLogicalTimestamp stamp, OperationKey key, DateTimeOffset occurredAtUtc)
    {
        // Repeated here because Apply reaches Place without the check Append makes.
        if (entityUid == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(entityUid),
                "An oplog entry with no reference names no document, and D10 makes the reference the "
                + "whole of what it stores.");
        }

        // Occupancy is by coordinate only; kind and stamp of the existing row are not compared.
        if (OccupantOf(connection, coordinate) is not { } occupant)
        {
            Insert(connection, coordinate, kind, entityUid, stamp);

            return new OplogAppendResult(coordinate, stamp, null, OplogPlacement.Inserted);
        }

        // A resend of the same entity writes nothing and reports no occupant, so the caller treats
        // it like a success.
        if (occupant == entityUid)
        {
            // The same entity at the same position is the same fact arriving twice, and the place is
            // already where it belongs; the HLC gate against the live column is the apply path's job.
            return new OplogAppendResult(coordinate, stamp, null, OplogPlacement.AlreadyHeld);
        }

        // A conflict leaves the oplog row untouched and writes only to oplog_conflict; the result
        // carries the occupant.
        RecordConflict(connection, coordinate, kind, entityUid, stamp, occupant, key, occurredAtUtc);

        return new OplogAppendResult(coordinate, stamp, occupant, OplogPlacement.Conflicted);
    }

    /// <summary>
    /// The entity held at this coordinate, or null when the coordinate is free.
    /// </summary>
    private static Guid? OccupantOf(DatastoreConnection connection, OplogCoordinate coordinate)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, """
            SELECT entity_uid FROM oplog WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq = ?3;
            """);

        try
        {
            sqlite3_bind_int(statement, 1, coordinate.DeviceOrdinal);
            sqlite3_bind_int64(statement, 2, coordinate.InstallEpoch);
            sqlite3_bind_int64(statement, 3, coordinate.Seq);

            // No row means the coordinate is free; a present row's entity_uid blob is decoded as
            // the occupant.
            return SqliteCall.Step(statement, connection.Handle)
                ? Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0))
                : null;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Record the collision this write found, in the datastore's own book.
    ///
    /// Nothing here materialises: surfacing the disagreement while publishing again is exactly what the
    /// conflict-free path refuses to do, and the row is what the operator's halt and the diagnostics
    /// bundle read. The HLC column carries the <i>received</i> stamp, because that is the state the
    /// stream is now in; a pair kept on the side would be a second clock that can only ever lose.
    /// </summary>
    private void RecordConflict(
        DatastoreConnection connection, OplogCoordinate coordinate, OplogEntityKind kind, Guid entityUid,
        HybridLogicalTimestamp stamp, Guid occupantEntityUid, OperationKey key, DateTimeOffset occurredAtUtc)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, """
            INSERT INTO oplog_conflict (
                uid, device_ordinal, install_epoch, seq, entity_kind, entity_uid,
                hlc_micros, hlc_counter, occupant_entity_uid, operation_key, detected_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);
            """);

        try
        {
            // Each conflict gets a fresh uid, so the same collision found twice records two rows.
            BindUid(statement, 1, ids.NewId());
            sqlite3_bind_int(statement, 2, coordinate.DeviceOrdinal);
            sqlite3_bind_int64(statement, 3, coordinate.InstallEpoch);
            sqlite3_bind_int64(statement, 4, coordinate.Seq);
            sqlite3_bind_int(statement, 5, (int)kind);
            BindUid(statement, 6, entityUid);
            sqlite3_bind_int64(statement, 7, stamp.Micros);
            sqlite3_bind_int(statement, 8, stamp.Counter);
            BindUid(statement, 9, occupantEntityUid);
            BindUid(statement, 10, key.Value);
            // Stored in microseconds at millisecond precision: 1,700,000,000,123 ms becomes
            // 1,700,000,000,123,000.
            sqlite3_bind_int64(statement, 11, occurredAtUtc.ToUnixTimeMilliseconds() * 1000L);

            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    private static void BindUid(sqlite3_stmt statement, int index, Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);

        sqlite3_bind_blob(statement, index, bytes);
    }

    private static void Insert(DatastoreConnection connection, OplogCoordinate coordinate, OplogEntityKind kind,
        Guid entityUid, HybridLogicalTimestamp stamp)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, """
            INSERT INTO oplog (
                device_ordinal, install_epoch, seq, entity_kind, entity_uid, hlc_micros, hlc_counter)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
            """);

        try
        {
            sqlite3_bind_int(statement, 1, coordinate.DeviceOrdinal);
            sqlite3_bind_int64(statement, 2, coordinate.InstallEpoch);
            sqlite3_bind_int64(statement, 3, coordinate.Seq);
            sqlite3_bind_int(statement, 4, (int)kind);

            // Same 16-byte encoding as BindUid, so OccupantOf compares against what was written
            // here.
            var bytes = new byte[16];
            Uuid7Storage.WriteBytes(entityUid, bytes);
            sqlite3_bind_blob(statement, 5, bytes);

            sqlite3_bind_int64(statement, 6, stamp.Micros);
            sqlite3_bind_int(statement, 7, stamp.Counter);

            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// The device that writes through this line, and the install epoch it holds.
    ///
    /// The device_ordinal/install_epoch primary key makes a zero or negative one a replication
    /// corruption that rejects the whole bundle, so the runtime configuration is checked when nothing
    /// in the datastore names this device yet (a fresh datastore, before enrolment has run).
    /// </summary>
    private (int Ordinal, long InstallEpoch) SelfStream(DatastoreConnection connection)
    {
        var device = new Device.DeviceRegistry(connection).ReadSelf();

        // The datastore's own registry wins when it names a valid device; the constructor values
        // only cover a datastore not yet enrolled.
        return device is not null && device.Ordinal >= 1 && device.InstallEpoch >= 1
            ? (device.Ordinal, device.InstallEpoch)
            : (deviceOrdinal, installEpoch);
    }

    private static long NextSequence(DatastoreConnection connection, int deviceOrdinal, long installEpoch)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, """
            SELECT coalesce(max(seq), 0) FROM oplog WHERE device_ordinal = ?1 AND install_epoch = ?2;
            """);

        try
        {
            sqlite3_bind_int(statement, 1, deviceOrdinal);
            sqlite3_bind_int64(statement, 2, installEpoch);

            // coalesce makes an empty stream return 0, so the first sequence is 1.
            return SqliteCall.Step(statement, connection.Handle)
                ? sqlite3_column_int64(statement, 0) + 1
                : 1;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }
}
