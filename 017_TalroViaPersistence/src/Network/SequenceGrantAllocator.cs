using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The numbered blocks a branch grants its tills in <c>sequence_grant</c>, and the issuing of
/// numbers from them: a till only ever hands out numbers from a block granted to its own ordinal
/// and install epoch, so two offline tills can never issue the same customer code, barcode or held
/// order reference.
/// </summary>
/// <remarks>
/// Blocks of one sequence (branch, kind and scope) never overlap: each new block starts after the
/// highest number any block of that sequence has reached. Runs on the caller's connection, inside
/// the caller's transaction.
/// </remarks>
[EditionFeature(Feature.Sync)]
public sealed class SequenceGrantAllocator
{
    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    public SequenceGrantAllocator(DatastoreConnection connection, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>How many numbers one block of a sequence holds.</summary>
    public static long BlockSize(SequenceKind kind) => kind switch
    {
        SequenceKind.Barcode => 1_000,
        SequenceKind.CustomerCode => 500,
        SequenceKind.HeldOrderReference => 1_000,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown sequence."),
    };

    /// <summary>
    /// Grants the holder a new block of <paramref name="blockSize"/> numbers, after every number the
    /// sequence has granted so far, as the holder's next generation.
    /// </summary>
    public SequenceGrant Allocate(Guid branchUid, int holderOrdinal, long holderEpoch, SequenceKind kind, string scope, long blockSize)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(blockSize);

        long highest = 0;
        int generation = 0;
        Query("""
            SELECT coalesce(max(block_end), 0),
                   coalesce(max(CASE WHEN holder_ordinal = ?4 AND holder_epoch = ?5 THEN generation END), 0)
            FROM sequence_grant WHERE branch_uid = ?1 AND kind = ?2 AND scope = ?3;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branchUid);
                sqlite3_bind_int(statement, 2, (int)kind);
                sqlite3_bind_text(statement, 3, scope);
                sqlite3_bind_int(statement, 4, holderOrdinal);
                sqlite3_bind_int64(statement, 5, holderEpoch);
            },
            statement =>
            {
                highest = sqlite3_column_int64(statement, 0);
                generation = sqlite3_column_int(statement, 1);
            });

        var grant = new SequenceGrant(holderOrdinal, holderEpoch, kind, scope, generation + 1,
            highest + 1, highest + blockSize, highest);
        var stamped = stamp.Take();
        SecurityRowStamp.Execute(connection, """
            INSERT INTO sequence_grant (branch_uid, holder_ordinal, holder_epoch, kind, scope, generation,
              block_start, block_end, consumed_through,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, branchUid);
                sqlite3_bind_int(statement, 2, grant.HolderOrdinal);
                sqlite3_bind_int64(statement, 3, grant.HolderEpoch);
                sqlite3_bind_int(statement, 4, (int)grant.Kind);
                sqlite3_bind_text(statement, 5, grant.Scope);
                sqlite3_bind_int(statement, 6, grant.Generation);
                sqlite3_bind_int64(statement, 7, grant.BlockStart);
                sqlite3_bind_int64(statement, 8, grant.BlockEnd);
                sqlite3_bind_int64(statement, 9, grant.ConsumedThrough);
                stamp.BindDeviceAndTime(statement, 10, stamped);
            });
        return grant;
    }

    /// <summary>Takes the next number of the holder's open block, or says why there is none.</summary>
    public SequenceIssue IssueNext(int holderOrdinal, long holderEpoch, SequenceKind kind, string scope) =>
        Next(holderOrdinal, holderEpoch, kind, scope, take: true);

    /// <summary>The number <see cref="IssueNext"/> would take, without taking it.</summary>
    public SequenceIssue PeekNext(int holderOrdinal, long holderEpoch, SequenceKind kind, string scope) =>
        Next(holderOrdinal, holderEpoch, kind, scope, take: false);

    private SequenceIssue Next(int holderOrdinal, long holderEpoch, SequenceKind kind, string scope, bool take)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var held = false;
        long? rowId = null;
        long next = 0;
        // The oldest generation with numbers left is spent first, so blocks are used in the order
        // they were granted.
        Query("""
            SELECT rowid, consumed_through, block_end FROM sequence_grant
            WHERE holder_ordinal = ?1 AND holder_epoch = ?2 AND kind = ?3 AND scope = ?4
            ORDER BY generation;
            """,
            statement =>
            {
                sqlite3_bind_int(statement, 1, holderOrdinal);
                sqlite3_bind_int64(statement, 2, holderEpoch);
                sqlite3_bind_int(statement, 3, (int)kind);
                sqlite3_bind_text(statement, 4, scope);
            },
            statement =>
            {
                held = true;
                var consumed = sqlite3_column_int64(statement, 1);
                if (rowId is null && consumed < sqlite3_column_int64(statement, 2))
                {
                    rowId = sqlite3_column_int64(statement, 0);
                    next = consumed + 1;
                }
            });

        if (rowId is not { } row)
        {
            return SequenceIssue.Refused(held ? SequenceIssueVerdict.Exhausted : SequenceIssueVerdict.NotGranted);
        }

        if (take)
        {
            SecurityRowStamp.Execute(connection, "UPDATE sequence_grant SET consumed_through = ?1 WHERE rowid = ?2;",
                statement =>
                {
                    sqlite3_bind_int64(statement, 1, next);
                    sqlite3_bind_int64(statement, 2, row);
                });
        }

        return new SequenceIssue(SequenceIssueVerdict.Issued, next);
    }

    private void Query(string sql, Action<SQLitePCL.sqlite3_stmt> bind, Action<SQLitePCL.sqlite3_stmt> row)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                row(statement);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }
}
