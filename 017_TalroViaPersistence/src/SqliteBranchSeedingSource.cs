using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence;

/// <summary>
/// One reader of what a branch owes its peers.
/// </summary>
/// <remarks>
/// <para>
/// The same <c>sync_backfill</c> ledger a restore keeps is read for the branch's seeding
/// runs. A branch with no runs is <c>complete</c> outright — it owes nothing, and converging with master is
/// what the workflow was for. One with open runs is <c>seeding</c>; one with an unacknowledged deferred
/// incident is <c>incomplete</c>.
/// </para>
/// </remarks>
public sealed class SqliteBranchSeedingSource : IBranchSeedingSource
{
    /// <summary>How many runs exist, and how many have been updated.</summary>
    private const string RunsSql = """
        SELECT count(*),
               coalesce(sum(CASE WHEN updated_at_utc > 0 THEN 1 ELSE 0 END), 0)
        FROM sync_backfill;
        """;

    /// <summary>
    /// Unacknowledged incidents of reason code 3 raised by a peer the branch has a seeding run with.
    /// </summary>
    private const string DeferredSql = """
        SELECT count(*)
        FROM sync_incident AS i
        WHERE i.reason_code = 3
          AND i.acknowledged_at_utc IS NULL
          AND EXISTS (
            SELECT 1 FROM sync_backfill AS b
            WHERE b.peer_device_ordinal = i.peer_device_ordinal);
        """;

    private readonly DatastoreWriter writer;
    private readonly IBranchTopologyQuery directory;

    /// <summary>Reads the branch's own database.</summary>
    /// <param name="writer">The datastore writer.</param>
    /// <param name="directory">The committed branch directory.</param>
    public SqliteBranchSeedingSource(DatastoreWriter writer, IBranchTopologyQuery directory)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(directory);
        this.writer = writer;
        this.directory = directory;
    }

    /// <inheritdoc />
    public BranchSeeding Read()
    {
        (int runs, int open, int deferred) = writer.Submit(Count).GetAwaiter().GetResult();
        // With no runs, incidents and the directory are not consulted at all.
        if (runs == 0)
        {
            // A branch with nothing to copy is complete: converging with the master is what the workflow
            // was for.
            return BranchSeeding.Complete;
        }

        int branches = 0;
        // Only the number of directory rows is used, not their contents.
        foreach (BranchDeviceRow ignored in directory.Read())
        {
            branches++;
        }

        // The total is never taken as less than the runs already known plus one.
        branches = Math.Max(branches, runs + 1);

        // A deferred incident outranks open runs, so a branch with both reports deferred.
        SeedingState state = deferred > 0 ? SeedingState.Deferred
            : open > 0 ? SeedingState.InProgress : SeedingState.Complete;
        return new BranchSeeding(state, runs, Math.Max(branches - runs, 0), branches);
    }

    private static (int Runs, int Open, int Deferred) Count(DatastoreConnection connection)
    {
        int runs = 0;
        int open = 0;
        var statement = SqliteCall.PrepareForRead(connection.Handle, RunsSql);
        try
        {
            // An aggregate always yields one row. If no row is stepped, both counts stay 0.
            if (SqliteCall.Step(statement, connection.Handle))
            {
                runs = SQLitePCL.raw.sqlite3_column_int(statement, 0);
                open = SQLitePCL.raw.sqlite3_column_int(statement, 1);
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }

        // A branch without runs has no deferred incident to count.
        int deferred = runs == 0 ? 0
            : (int)SqliteCall.ScalarInteger(connection.Handle, DeferredSql).GetValueOrDefault();
        return (runs, open, deferred);
    }
}
