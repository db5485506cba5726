using TalroVia.Application.Catalog;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reads the newest catalogue additions from SQLite.
/// </summary>
public sealed class SqliteNewestProductReader : INewestProductReader
{
    private readonly DatastoreWriter _writer;

    /// <param name="writer">Reads share the write connection; see <see cref="DatastoreWriter"/>.</param>
    public SqliteNewestProductReader(DatastoreWriter writer)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
    }

    /// <inheritdoc/>
    public int CountAll()
    {
        const string sql = "SELECT COUNT(*) FROM product;";
        // The no-op binder is static because the count query has no parameters.
        return _writer.Read(connection => CatalogRead.Count(connection, sql, static _ => { }));
    }

    /// <inheritdoc/>
    public IReadOnlyList<Guid> Newest(int count)
    {
        // Guarded here as well: a negative LIMIT is SQLite's "no limit", which would hand the
        // caller the whole catalogue for a negative count rather than an empty Home page.
        if (count <= 0)
        {
            return Array.Empty<Guid>();
        }

        // Ordering by uid after the timestamp gives a fixed order when several products share an
        // occurred_at_utc, so repeated calls return the same list.
        const string sql =
            "SELECT uid FROM product ORDER BY occurred_at_utc DESC, uid DESC LIMIT ?1;";

        return _writer.Read(connection => CatalogRead.Many(
            connection,
            sql,
            statement => SQLitePCL.raw.sqlite3_bind_int(statement, 1, count),
            static statement => Uuid7Storage.FromBytes(
                SQLitePCL.raw.sqlite3_column_blob(statement, 0))));
    }
}
