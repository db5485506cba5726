using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Migrations;

/// <summary>
/// Applies the registry's migrations in version order, each in its own transaction, recording every applied version in
/// <c>schema_version</c> so an already-applied version is never applied twice. Work runs on the
/// <c>DatastoreWriter</c> thread, so migration transactions and ordinary writes never overlap.
/// </summary>
/// <remarks>
/// Applied versions are the only facts trusted. <see cref="PendingAsync"/> and
/// <see cref="UnknownAppliedVersionsAsync"/> are the read-only half of the
/// startup coordinator; <see cref="ApplyAsync"/> is the applying half. Backups, minimum-recognized-version checks
/// and disk-policy decisions are the caller's business because each needs an external fact this class does not own.
/// </remarks>
public sealed class MigrationRunner
{
    // schema_version exists before any registry migration: it is bootstrap plumbing, not a registry entry, so its own small
    // creation lives beside the runner rather than being numbered into the series the runner then iterates.
    internal const string SchemaVersionTable = """
        CREATE TABLE IF NOT EXISTS schema_version (
          version         INTEGER NOT NULL PRIMARY KEY,
          name            TEXT    NOT NULL,
          classification  INTEGER NOT NULL CHECK (classification IN (1,2)),
          applied_at_utc  INTEGER NOT NULL
        ) STRICT;
        """;

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IReadOnlyList<Migration> migrations;

    public MigrationRunner(DatastoreWriter writer, IClock clock, IReadOnlyList<Migration> migrations)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(migrations);

        // Duplicates are rejected because a version is the only key in schema_version. A second
        // migration with the same version would count as applied and never run.
        var twice = migrations.GroupBy(m => m.Version).FirstOrDefault(g => g.Count() > 1);
        if (twice is not null)
        {
            throw new ArgumentException(FormattableString.Invariant($"Two migrations share version {twice.Key}; versions are unique and never renumbered."), nameof(migrations));
        }

        this.writer = writer;
        this.clock = clock;
        // This takes a sorted copy, so later changes to the caller's list cannot alter the order
        // or contents.
        this.migrations = [.. migrations.OrderBy(m => m.Version)];
    }

    /// <summary>The registry, in version order.</summary>
    public IReadOnlyList<Migration> Migrations => migrations;

    /// <summary>The migrations this datastore has not yet applied, in version order and without applying anything.</summary>
    public Task<IReadOnlyList<Migration>> PendingAsync(CancellationToken cancellationToken = default) =>
        writer.Submit(connection =>
        {
            // This creates the table before reading, so a fresh database reports every migration
            // as pending instead of failing on a missing table.
            SqliteCall.Execute(connection.Handle, SchemaVersionTable);
            var applied = AppliedVersions(connection);
            return (IReadOnlyList<Migration>)migrations.Where(m => !applied.Contains(m.Version)).ToArray();
        }, cancellationToken);

    /// <summary>
    /// Applied versions no registered migration owns — a downgrade. Never altered; the caller refuses to write.
    /// </summary>
    public Task<IReadOnlyList<int>> UnknownAppliedVersionsAsync(CancellationToken cancellationToken = default) =>
        writer.Submit(connection =>
        {
            // This checks for the table without creating it, so the downgrade check never writes.
            // A bare database has nothing applied, so nothing can be unknown.
            var isBare = SqliteCall.ScalarInteger(connection.Handle,
                "SELECT count(*) FROM sqlite_schema WHERE type = 'table' AND name = 'schema_version';") is null or 0;
            if (isBare)
            {
                return Array.Empty<int>();
            }

            var known = migrations.Select(m => m.Version).ToHashSet();
            return (IReadOnlyList<int>)AppliedVersions(connection).Where(v => !known.Contains(v)).Order().ToArray();
        }, cancellationToken);

    /// <summary>
    /// Applies every pending migration in version order, one transaction each. Reports progress before each one.
    /// </summary>
    public Task<IReadOnlyList<Migration>> ApplyAsync(IProgress<MigrationProgress>? progress = null, CancellationToken cancellationToken = default) =>
        writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, SchemaVersionTable);
            var alreadyApplied = AppliedVersions(connection);
            var pending = migrations.Where(m => !alreadyApplied.Contains(m.Version)).ToArray();
            var applied = new List<Migration>(pending.Length);
            for (var index = 0; index < pending.Length; index++)
            {
                var migration = pending[index];
                // Progress is reported before the migration runs. The index is zero-based over the
                // pending batch, so three pending steps report 0/3, 1/3 and 2/3.
                progress?.Report(new MigrationProgress(migration, index, pending.Length));
                Apply(connection, migration);
                applied.Add(migration);
            }

            return (IReadOnlyList<Migration>)applied;
        }, cancellationToken);

    private void Apply(DatastoreConnection connection, Migration migration)
    {
        // IMMEDIATE takes the write lock before the preflight runs, so what the preflight reads
        // cannot change before COMMIT.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            // A preflight may say "stop", in the caller's language, before any schema change runs.
            var refusal = migration.Preflight?.Invoke(connection);
            if (refusal is not null)
            {
                // This is thrown inside the try, so a refusal also goes through rollback and
                // reaches the caller wrapped in MigrationFailedException.
                throw new MigrationRefusedException(refusal);
            }

            SqliteCall.Execute(connection.Handle, migration.Sql);

            // Recorded in microseconds since the Unix epoch, at millisecond precision.
            var appliedAt = clock.Effective.ToUnixTimeMilliseconds() * 1000L;
            // For example, 1700000000123 ms is stored as 1700000000123000.
            SqliteCall.Execute(connection.Handle, FormattableString.Invariant(
                $"INSERT INTO schema_version (version, name, classification, applied_at_utc) VALUES ({migration.Version}, '{migration.Name.Replace("'", "''", StringComparison.Ordinal)}', {(int)migration.Classification}, {appliedAt});"));

            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch (Exception exception)
        {
            // Every failure rolls the whole transaction back and surfaces recovery language — refusal included.
            Rollback(connection);
            // Migrations committed earlier in this batch stay applied. The exception discards the
            // applied list, so the caller learns the current state from PendingAsync.
            throw new MigrationFailedException(migration, exception);
        }
    }

    private static void Rollback(DatastoreConnection connection)
    {
        try
        {
            // Only SqliteOperationException is swallowed here, so the original failure is the one
            // rethrown by Apply.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // The connection may already be out of its transaction; recovery proceeds from the database.
        }
    }

    private static HashSet<int> AppliedVersions(DatastoreConnection connection)
    {
        var applied = new HashSet<int>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT version FROM schema_version ORDER BY version;");
        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                applied.Add((int)raw.sqlite3_column_int64(statement, 0));
            }
        }
        finally
        {
            // The statement is finalized even when Step throws, so a failed read never leaves a
            // prepared statement open on the connection.
            raw.sqlite3_finalize(statement);
        }

        return applied;
    }
}

/// <summary>What the runner is about to do: which migration, where it sits in the batch, and whether its class warrants a warning.</summary>
public sealed record MigrationProgress(Migration Migration, int Index, int Total)
{
    /// <summary>Heavy migrations warn first; normal ones report progress without a pre-action warning.</summary>
    public bool RequiresWarning => Migration.Classification == MigrationClassification.Heavy;
}
