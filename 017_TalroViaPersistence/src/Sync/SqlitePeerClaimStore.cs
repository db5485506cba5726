/*
 * Stores peers' claims about how far each stream reaches, one row per stream and source device,
 * and reads them back. Record checks a claim and runs a guarded upsert, returning whether a row
 * was written. About and All both read through ReadAll, which relies on the shared column list.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Persists what peers claim about each stream, one row per stream and
/// source.
/// </summary>
[EditionFeature(Feature.Sync3d)]
public sealed class SqlitePeerClaimStore : IPeerClaimStore
{
    /// <summary>
    /// Shared by both read queries, so the positional reads in ReadAll match whichever query ran.
    /// </summary>
    private const string Columns =
        "stream_device_ordinal, stream_install_epoch, source_device_ordinal, " +
        "claimed_latest_seq, outbox_depth, claimed_at_utc";

    // One row per (stream, source) claim. The row keeps the furthest seq any
    // source has claimed: a claim only lands when it moves the seq forward or
    // reports a different outbox depth, and a claim without a depth keeps the
    // depth already held.
    private const string UpsertSql = """
        INSERT INTO peer_claim (
          stream_device_ordinal, stream_install_epoch, source_device_ordinal,
          claimed_latest_seq, outbox_depth, claimed_at_utc)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6)
        ON CONFLICT (stream_device_ordinal, stream_install_epoch, source_device_ordinal) DO UPDATE SET
          claimed_latest_seq = max(excluded.claimed_latest_seq, peer_claim.claimed_latest_seq),
          outbox_depth = coalesce(excluded.outbox_depth, peer_claim.outbox_depth),
          claimed_at_utc = excluded.claimed_at_utc
        WHERE excluded.claimed_latest_seq > peer_claim.claimed_latest_seq
           OR (excluded.outbox_depth IS NOT NULL
               AND excluded.outbox_depth IS NOT peer_claim.outbox_depth);
        """;

    private readonly DatastoreConnection connection;

    public SqlitePeerClaimStore(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// With a row at seq 50 and depth 4, a claim of seq 40 with no depth meets neither guard branch
    /// and returns false; seq 40 with depth 7 updates the row, keeping seq 50 and taking depth 7
    /// and the new claim time.
    /// </summary>
    public bool Record(PeerClaim claim)
    {
        // Ordinals and epoch must be at least 1, the seq non-negative and any given depth
        // non-negative; a bad value throws before any SQL runs.
        ArgumentOutOfRangeException.ThrowIfLessThan(claim.Stream.DeviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(claim.Stream.InstallEpoch, 1L);
        ArgumentOutOfRangeException.ThrowIfLessThan(claim.SourceDeviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(claim.ClaimedLatestSeq);

        if (claim.OutboxDepth is { } depth)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(depth);
        }

        var statement = SqliteCall.PrepareForRead(connection.Handle, UpsertSql);
        try
        {
            sqlite3_bind_int(statement, 1, claim.Stream.DeviceOrdinal);
            sqlite3_bind_int64(statement, 2, claim.Stream.InstallEpoch);
            sqlite3_bind_int(statement, 3, claim.SourceDeviceOrdinal);
            sqlite3_bind_int64(statement, 4, claim.ClaimedLatestSeq);
            // A missing depth binds NULL, which coalesce replaces with the held depth on update
            // and which is stored as NULL on a first insert; IS NOT treats a held NULL and a new
            // depth as different.
            if (claim.OutboxDepth is { } bounded)
            {
                sqlite3_bind_int64(statement, 5, bounded);
            }
            else
            {
                sqlite3_bind_null(statement, 5);
            }

            sqlite3_bind_int64(statement, 6, claim.ClaimedAtUtc);
            // The step's return value is not used; the change count below decides the result.
            SqliteCall.Step(statement, connection.Handle);

            // The guard suppresses the write rather than failing it, so the
            // change count tells whether the claim landed.
            return sqlite3_changes(connection.Handle) > 0;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Claims about one stream, ordered by source device; a stream with no claims gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<PeerClaim> About(StreamIdentity stream)
    {
        var sql = FormattableString.Invariant($"""
            SELECT {Columns} FROM peer_claim
            WHERE stream_device_ordinal = ?1 AND stream_install_epoch = ?2
            ORDER BY source_device_ordinal;
            """);
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            sqlite3_bind_int(statement, 1, stream.DeviceOrdinal);
            sqlite3_bind_int64(statement, 2, stream.InstallEpoch);
            return ReadAll(statement);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Every stored claim, ordered by stream and then by source.
    /// </summary>
    public IReadOnlyList<PeerClaim> All()
    {
        var sql = FormattableString.Invariant($"""
            SELECT {Columns} FROM peer_claim
            ORDER BY stream_device_ordinal, stream_install_epoch, source_device_ordinal;
            """);
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            return ReadAll(statement);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Reads rows until the step reports none left; the caller owns and finalizes the statement.
    /// </summary>
    private List<PeerClaim> ReadAll(sqlite3_stmt statement)
    {
        var claims = new List<PeerClaim>();
        while (SqliteCall.Step(statement, connection.Handle))
        {
            // A null depth reads back as no claim about the outbox.
            claims.Add(new PeerClaim(
                new StreamIdentity(sqlite3_column_int(statement, 0), sqlite3_column_int64(statement, 1)),
                sqlite3_column_int(statement, 2),
                sqlite3_column_int64(statement, 3),
                sqlite3_column_type(statement, 4) == SQLITE_NULL ? null : sqlite3_column_int64(statement, 4),
                sqlite3_column_int64(statement, 5)));
        }

        return claims;
    }
}
