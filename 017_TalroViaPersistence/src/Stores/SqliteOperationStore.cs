using System;
using SQLitePCL;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite form of <see cref="IOperationStore"/> over the <c>operation</c> table. A row is recorded
/// open (<see cref="OpenOperation"/>), read back by its key, and resolved once
/// (<see cref="ResolvedOperation"/>).
/// </summary>
public sealed class SqliteOperationStore : IOperationStore
{
    private readonly DatastoreConnection connection;

    /// <summary>
    /// Binds the store to a connection that the caller already manages.
    /// </summary>
    public SqliteOperationStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>The instance form (<see cref="IOperationStore"/>) of recording an open, on the bound connection.</summary>
    public void RecordOpen(OpenOperation operation) => RecordOpen(connection, operation);

    /// <summary>The instance form (<see cref="IOperationStore"/>) of reading a row, on the bound connection.</summary>
    public OperationRecord? Read(OperationKey key) => Read(connection, key);

    /// <summary>The instance form (<see cref="IOperationStore"/>) of recording a resolution, on the bound connection.</summary>
    public void RecordResolution(ResolvedOperation resolution) => RecordResolution(connection, resolution);

    /// <summary>
    /// Records the open as a fresh row in state <c>1</c> that carries no resolution.
    /// </summary>
    /// <remarks>
    /// A key that is already present is not overwritten. The constraint violation surfaces as
    /// <see cref="DuplicateOperationKeyException"/>.
    /// </remarks>
    public static void RecordOpen(DatastoreConnection connection, OpenOperation operation)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(operation);

        // The statement is prepared with the read helper but runs an INSERT. It is stepped once
        // and finalized in every case.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            """
            INSERT INTO operation (uid, state, result_uid, device_ordinal, occurred_at_utc, resolved_at_utc, kind)
            VALUES (?1, 1, NULL, ?2, ?3, NULL, ?4);
            """);
        try
        {
            BindKey(statement, 1, operation.Key);
            raw.sqlite3_bind_int(statement, 2, operation.DeviceOrdinal);
            raw.sqlite3_bind_int64(statement, 3, ToEpochMicroseconds(operation.OpenedAtEffectiveUtc));
            // A null kind is stored as SQL NULL, not as 0, so Read can return it as null again.
            if (operation.Kind is { } kind)
            {
                raw.sqlite3_bind_int(statement, 4, (int)kind);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 4);
            }

            try
            {
                SqliteCall.Step(statement, connection.Handle);
            }
            catch (SqliteOperationException ex) when (ex.ResultCode == raw.SQLITE_CONSTRAINT)
            {
                throw new DuplicateOperationKeyException(operation.Key, ex);
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// The one row for <paramref name="key"/>, or <see langword="null"/> when there is none.
    /// </summary>
    public static OperationRecord? Read(DatastoreConnection connection, OperationKey key)
    {
        ArgumentNullException.ThrowIfNull(connection);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            """
            SELECT state, result_uid, device_ordinal, occurred_at_utc, resolved_at_utc, kind
            FROM operation WHERE uid = ?1;
            """);
        try
        {
            BindKey(statement, 1, key);
            if (!SqliteCall.Step(statement, connection.Handle))
            {
                return null;
            }

            OperationState state = (OperationState)raw.sqlite3_column_int(statement, 0);
            // Every nullable column is checked for NULL before it is read, because
            // sqlite3_column_int would turn NULL into 0.
            Guid? resultUid = raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL
                ? null
                : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1));
            int deviceOrdinal = raw.sqlite3_column_int(statement, 2);
            DateTimeOffset openedAt = FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 3));
            DateTimeOffset? resolvedAt = raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL
                ? null
                : FromEpochMicroseconds(raw.sqlite3_column_int64(statement, 4));
            OplogEntityKind? kind = raw.sqlite3_column_type(statement, 5) == raw.SQLITE_NULL
                ? null
                : (OplogEntityKind)raw.sqlite3_column_int(statement, 5);

            return OperationRecord.Restore(
                key,
                deviceOrdinal,
                openedAt,
                state,
                resultUid,
                resolvedAt,
                kind);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Records a resolution. It moves the row from open (state <c>1</c>) to the state that
    /// <paramref name="resolution"/> names, and it stores the result uid where there is one.
    /// </summary>
    /// <remarks>
    /// The <c>WHERE state = 1</c> clause leaves a row that is already resolved as it is. The loss is
    /// reported as <see cref="OperationNoLongerOpenException"/> rather than swallowed.
    /// </remarks>
    public static void RecordResolution(DatastoreConnection connection, ResolvedOperation resolution)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(resolution);

        // Only the Completed and Abandoned resolutions map to a stored state. Completed carries
        // its result uid, Abandoned stores NULL, and any other subtype throws before the database
        // is touched.
        var (state, resultUid) = resolution switch
        {
            CompletedOperation completed => (OperationState.Completed, (Guid?)completed.ResultUid),
            AbandonedOperation => (OperationState.Abandoned, null),
            _ => throw new ArgumentOutOfRangeException(
                nameof(resolution), resolution.GetType().Name, "No stored state is defined for this resolution type.")
        };

        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle,
            """
            UPDATE operation
            SET state = ?2, result_uid = ?3, resolved_at_utc = ?4
            WHERE uid = ?1 AND state = 1;
            """);
        try
        {
            BindKey(statement, 1, resolution.Key);
            raw.sqlite3_bind_int(statement, 2, (int)state);
            if (resultUid is { } resolved)
            {
                var bytes = new byte[16];
                Uuid7Storage.WriteBytes(resolved, bytes);
                raw.sqlite3_bind_blob(statement, 3, bytes);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 3);
            }

            raw.sqlite3_bind_int64(statement, 4, ToEpochMicroseconds(resolution.ResolvedAtEffectiveUtc));
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        // sqlite3_changes counts rows from the most recent statement on this connection, so this
        // check has to stay directly after the step. Zero means the key is missing or the row is
        // no longer in state 1.
        if (raw.sqlite3_changes(connection.Handle) == 0)
        {
            throw new OperationNoLongerOpenException(resolution.Key, state);
        }
    }

    /// <summary>
    /// Keys are stored as a 16-byte blob made by Uuid7Storage. Writes and lookups both go through
    /// this method, so the bytes match.
    /// </summary>
    private static void BindKey(sqlite3_stmt statement, int index, OperationKey key)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(key.Value, bytes);
        raw.sqlite3_bind_blob(statement, index, bytes);
    }

    /// <summary>
    /// This keeps millisecond precision only. For example, 1.2345 ms is stored as 1234 ms, which
    /// becomes 1234000 µs. Sub-millisecond parts are lost, so a round trip does not give back the
    /// same instant.
    /// </summary>
    private static long ToEpochMicroseconds(DateTimeOffset instant) =>
        instant.ToUnixTimeMilliseconds() * 1000L;

    /// <summary>
    /// Integer division drops any microseconds below a whole millisecond. For example, 1234567 µs
    /// is read as 1234 ms.
    /// </summary>
    private static DateTimeOffset FromEpochMicroseconds(long microseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000L);
}
