/*
 * Keeps one row (id 0) in datastore_edition that holds the current product edition, when it took
 * effect and the highest edition ever recorded. Reads run a single SELECT through the writer's
 * Read path. Record submits an upsert to the writer and blocks until it completes. Editions are
 * stored as their integer values and cast back to the enum on read.
 */
using System.Globalization;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Owns the datastore's edition residence profile.
/// </summary>
public sealed class SqliteDatastoreEditionStore : IDatastoreEditionStore
{
    /// <summary>
    /// Every read and write of this store goes through this writer, and the store opens no
    /// connection of its own.
    /// </summary>
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Creates the edition store over the datastore writer.
    /// </summary>
    /// <param name="writer">The serialized datastore writer.</param>
    public SqliteDatastoreEditionStore(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <inheritdoc />
    public ProductEdition? Read() =>
        writer.Read(connection => ReadColumn(connection, "edition"));

    /// <inheritdoc />
    public ProductEdition? ReadHighest() =>
        writer.Read(connection => ReadColumn(connection, "COALESCE(highest_edition, edition)"));

    /// <inheritdoc />
    public void Record(ProductEdition edition, DateTimeOffset openedAt) =>
        writer.Submit(connection =>
        {
            // Upsert on id 0. since_utc changes only when the edition actually changes, and
            // highest_edition keeps the larger of the stored peak and the new value. For example,
            // a stored edition 3 with peak 3, recording 1, gives edition 1, a new since_utc and
            // peak 3. The WHERE clause skips the update when the edition is unchanged and the peak
            // is not exceeded, so recording the same edition again keeps the original since_utc.
            const string upsert =
                "INSERT INTO datastore_edition (id, edition, since_utc, highest_edition) " +
                "VALUES (0, ?1, ?2, ?1)\n" +
                "ON CONFLICT(id) DO UPDATE SET\n" +
                "    edition = excluded.edition,\n" +
                "    since_utc = CASE WHEN edition <> excluded.edition THEN excluded.since_utc ELSE since_utc END,\n" +
                "    highest_edition = MAX(COALESCE(highest_edition, edition), excluded.highest_edition)\n" +
                "WHERE edition <> excluded.edition\n" +
                "   OR COALESCE(highest_edition, 0) < excluded.highest_edition;";
            var statement = SqliteCall.PrepareForRead(connection.Handle, upsert);
            try
            {
                raw.sqlite3_bind_int(statement, 1, (int)edition);
                // The timestamp is converted to UTC and written in the round-trip "O" format.
                raw.sqlite3_bind_text(statement, 2, openedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                var step = raw.sqlite3_step(statement);
                // Any result other than SQLITE_DONE is treated as a failed write, including a
                // returned row.
                if (step != raw.SQLITE_DONE)
                    throw new InvalidOperationException("datastore_edition write failed.");
            }
            finally
            {
                // Finalizing in finally releases the statement even when binding or stepping
                // throws.
                raw.sqlite3_finalize(statement);
            }
        }).GetAwaiter().GetResult();

    private static ProductEdition? ReadColumn(DatastoreConnection connection, string columnExpression)
    {
        // The column expression is pasted into the SQL text, so only the two fixed expressions
        // used by Read and ReadHighest reach it.
        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT " + columnExpression + " FROM datastore_edition WHERE id = 0;");
        try
        {
            // A missing row yields null. Otherwise column 0 is read as an integer and cast to the
            // enum, and SQLite reads a NULL column as 0.
            return SqliteCall.Step(statement, connection.Handle)
                ? (ProductEdition)raw.sqlite3_column_int(statement, 0)
                : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}
