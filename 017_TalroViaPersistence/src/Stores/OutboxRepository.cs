using System;
using System.Collections.Generic;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The device's outbox of outgoing envelopes, in insertion order.
/// The caller composes and signs the envelope; this store holds the stored,
/// already-signed bytes and tracks drain state.
/// </summary>
public sealed class OutboxRepository
{
    private readonly DatastoreConnection connection;

    public OutboxRepository(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// Appends an item with the next sequence number for device_ordinal
    /// (max seq + 1 within that ordinal, first = 1, starting from the current
    /// max — never decreasing). attempts = 0, state = 1.
    /// Returns the assigned sequence.
    /// </summary>
    public long Enqueue(Guid uid, OutboxKind kind, byte[] payload, int deviceOrdinal, long occurredAtUtc)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // The sequence is read before the insert in a separate statement, so two enqueues for the
        // same ordinal must not interleave between this read and the insert, or both get the same
        // number.
        long sequence = NextSequence(deviceOrdinal);

        // The row is written through the same prepare helper the reads use; the insert still takes
        // effect because Step runs it to completion.
        sqlite3_stmt insert = SqliteCall.PrepareForRead(
            connection.Handle,
            """
            INSERT INTO outbox (uid, seq, kind, payload, attempts, state, device_ordinal, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, 0, ?5, ?6, ?7);
            """);

        try
        {
            // The uid is stored as a 16-byte blob, the same layout ReadAttempts and SetState bind
            // when they look the row up, so all three must keep encoding it the same way.
            byte[] uidBlob = new byte[16];
            Uuid7Storage.WriteBytes(uid, uidBlob);

            raw.sqlite3_bind_blob(insert, 1, uidBlob);
            raw.sqlite3_bind_int64(insert, 2, sequence);
            raw.sqlite3_bind_int(insert, 3, (int)kind);
            raw.sqlite3_bind_blob(insert, 4, payload);
            // A new item always starts Pending with zero attempts; ReadPending only ever returns
            // items in that state.
            raw.sqlite3_bind_int(insert, 5, (int)OutboxState.Pending);
            raw.sqlite3_bind_int(insert, 6, deviceOrdinal);
            raw.sqlite3_bind_int64(insert, 7, occurredAtUtc);

            SqliteCall.Step(insert, connection.Handle);
        }
        finally
        {
            // The statement is finalized even when binding or stepping throws, so a failed enqueue
            // leaks no prepared statement.
            raw.sqlite3_finalize(insert);
        }

        return sequence;
    }

    /// <summary>
    /// Pending items in seq order, up to maximumItems, after skipping the first skip of them.
    /// </summary>
    public IReadOnlyList<OutboxItem> ReadPending(int maximumItems, int skip = 0)
    {
        if (maximumItems <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumItems),
                maximumItems,
                "A drain batch must be positive.");
        }

        List<OutboxItem> items = new();

        // maximumItems is already checked positive and is an int, so formatting it invariantly
        // into LIMIT yields plain digits with no separators.
        sqlite3_stmt select = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant(
                $"""
                SELECT uid, seq, kind, payload, attempts, state, device_ordinal, occurred_at_utc
                FROM outbox WHERE state = {(int)OutboxState.Pending}
                ORDER BY seq LIMIT {maximumItems} OFFSET ?1;
                """));

        try
        {
            raw.sqlite3_bind_int(select, 1, skip);
            while (SqliteCall.Step(select, connection.Handle))
            {
                items.Add(new OutboxItem(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(select, 0)),
                    raw.sqlite3_column_int64(select, 1),
                    (OutboxKind)raw.sqlite3_column_int(select, 2),
                    raw.sqlite3_column_blob(select, 3).ToArray(),
                    raw.sqlite3_column_int(select, 4),
                    (OutboxState)raw.sqlite3_column_int(select, 5),
                    raw.sqlite3_column_int(select, 6),
                    raw.sqlite3_column_int64(select, 7)));
            }
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }

        return items;
    }

    /// <summary>
    /// Marks an item as delivered (done). If no item with that
    /// uid exists, throws — never report work as landed when the item is
    /// absent.
    /// </summary>
    public void MarkDone(Guid uid)
    {
        SetState(uid, OutboxState.Done, incrementAttempts: false);
    }

    /// <summary>
    /// Records a failed attempt. attempts = attempts + 1; if the
    /// new attempts count is >= maximumAttempts the state becomes Failed (3),
    /// otherwise it stays Pending. Returns the new state. If no item with
    /// that uid exists, throws. maximumAttempts must be > 0.
    /// </summary>
    public OutboxState RecordFailedAttempt(Guid uid, int maximumAttempts)
    {
        if (maximumAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumAttempts),
                maximumAttempts,
                "An attempt limit must be positive.");
        }

        // Reading attempts first makes a missing uid throw before any update runs, and gives the
        // count the new state is decided from. With a limit of 3: stored 2 becomes 3, so the state
        // is Failed; stored 1 becomes 2, so it stays Pending.
        int currentAttempts = ReadAttempts(uid);
        int newAttempts = currentAttempts + 1;
        OutboxState newState = newAttempts >= maximumAttempts ? OutboxState.Failed : OutboxState.Pending;

        // The stored count is incremented in SQL rather than written from newAttempts, so the
        // state decision and the stored value agree only while nothing else changes attempts
        // between the read and this update.
        SetState(uid, newState, incrementAttempts: true);
        return newState;
    }

    /// <summary>
    /// The next sequence number for deviceOrdinal: max(seq) + 1, or 1 if
    /// none exist for that ordinal. Never
    /// decreasing — computed from the persisted max. Sequence is per-ordinal;
    /// there is no global counter.
    /// </summary>
    private long NextSequence(int deviceOrdinal)
    {
        // coalesce turns "no rows for this ordinal" into 0, so the first item gets 1. Numbers
        // continue from the largest stored seq, for example 7 gives 8.
        sqlite3_stmt select = SqliteCall.PrepareForRead(
            connection.Handle,
            FormattableString.Invariant(
                $"SELECT coalesce(max(seq), 0) FROM outbox WHERE device_ordinal = {deviceOrdinal};"));

        try
        {
            // An aggregate query always returns one row, so the fallback to 1 is defensive; it
            // agrees with the coalesce result for an empty outbox.
            if (!SqliteCall.Step(select, connection.Handle))
            {
                return 1;
            }

            return raw.sqlite3_column_int64(select, 0) + 1;
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }
    }

    /// <summary>
    /// The attempts count for the item; throws OutboxItemMissingException if no
    /// item with that uid exists.
    /// </summary>
    private int ReadAttempts(Guid uid)
    {
        sqlite3_stmt select = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT attempts FROM outbox WHERE uid = ?1;");

        try
        {
            byte[] uidBlob = new byte[16];
            Uuid7Storage.WriteBytes(uid, uidBlob);
            raw.sqlite3_bind_blob(select, 1, uidBlob);

            if (!SqliteCall.Step(select, connection.Handle))
            {
                throw new OutboxItemMissingException(uid);
            }

            return raw.sqlite3_column_int(select, 0);
        }
        finally
        {
            raw.sqlite3_finalize(select);
        }
    }

    /// <summary>
    /// Updates state (and optionally attempts = attempts + 1) by uid. If no
    /// row matched (UPDATE affected 0 rows), throws OutboxItemMissingException
    /// — the state must not be altered as if successful.
    /// </summary>
    private void SetState(Guid uid, OutboxState state, bool incrementAttempts)
    {
        string sql = incrementAttempts
            ? "UPDATE outbox SET state = ?2, attempts = attempts + 1 WHERE uid = ?1;"
            : "UPDATE outbox SET state = ?2 WHERE uid = ?1;";

        sqlite3_stmt update = SqliteCall.PrepareForRead(connection.Handle, sql);

        try
        {
            byte[] uidBlob = new byte[16];
            Uuid7Storage.WriteBytes(uid, uidBlob);
            raw.sqlite3_bind_blob(update, 1, uidBlob);
            raw.sqlite3_bind_int(update, 2, (int)state);

            SqliteCall.Step(update, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(update);
        }

        // changes() is read after finalize; it reports the last completed statement on this
        // connection, which is this update as long as nothing else runs on the handle in between.
        if (raw.sqlite3_changes(connection.Handle) == 0)
        {
            throw new OutboxItemMissingException(uid);
        }
    }
}
