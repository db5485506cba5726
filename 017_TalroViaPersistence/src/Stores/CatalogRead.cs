using TalroVia.Application.Catalog;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The small prepare-bind-step-finalise helpers the stores share: a list of mapped rows, the
/// first row or none, a <c>count(*)</c>, the nullable column decoders, and the search-term
/// rewrite of one entity.
/// </summary>
/// <remarks>
/// Every statement is finalised on every path, a failed step included, so no prepared statement
/// outlives the call on the shared connection.
/// </remarks>
internal static class CatalogRead
{
    /// <summary>Runs <paramref name="sql"/> and maps every row it yields, in the order stepped.</summary>
    /// <returns>The rows, as a read-only list so it meets an empty-array fallback in inference.</returns>
    /// <param name="connection">The connection the query runs on.</param>
    /// <param name="sql">The statement; its values are bound by <paramref name="bind"/>.</param>
    /// <param name="bind">Binds the statement's parameters, or <c>null</c> when it has none.</param>
    /// <param name="map">Reads one row while the statement is positioned on it.</param>
    internal static IReadOnlyList<T> Many<T>(
        DatastoreConnection connection,
        string sql,
        Action<sqlite3_stmt>? bind,
        Func<sqlite3_stmt, T> map)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(map);
        var rows = new List<T>();
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind?.Invoke(statement);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                rows.Add(map(statement));
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return rows;
    }

    /// <summary>Runs a statement with no parameters and maps every row it yields.</summary>
    internal static IReadOnlyList<T> Many<T>(DatastoreConnection connection, string sql, Func<sqlite3_stmt, T> step) =>
        Many(connection, sql, bind: null, step);

    /// <summary>The first row the query yields, mapped; <c>null</c> (the default) when it yields none.</summary>
    internal static T? One<T>(
        DatastoreConnection connection,
        string sql,
        Action<sqlite3_stmt>? bind,
        Func<sqlite3_stmt, T> map)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(map);
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind?.Invoke(statement);
            // Only the first row is read; any later rows are dropped when the statement is
            // finalised.
            return SqliteCall.Step(statement, connection.Handle) ? map(statement) : default;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>The integer in the first column of the first row, as a <c>count(*)</c> yields it; 0 with no row.</summary>
    internal static int Count(DatastoreConnection connection, string sql, Action<sqlite3_stmt>? bind)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind?.Invoke(statement);
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int(statement, 0) : 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Decodes a nullable 16-byte uid column; SQL NULL reads as <c>null</c>.</summary>
    internal static Guid? NullableUid(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    /// <summary>Decodes a nullable scaled-money column in <paramref name="currency"/>; SQL NULL reads as <c>null</c>.</summary>
    internal static Money? NullableMoney(sqlite3_stmt statement, int index, Currency currency) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? null
            : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, index), currency);

    /// <summary>Binds a uid as its 16 stored bytes, or SQL NULL when there is none.</summary>
    internal static void BindNullableUid(sqlite3_stmt statement, int index, Guid? uid)
    {
        if (uid is { } value)
        {
            SecurityRowStamp.BindUid(statement, index, value);
            return;
        }

        raw.sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// Replaces every search term of one entity with <paramref name="terms"/>, in one transaction,
    /// so a prefix scan never sees the entity half-indexed.
    /// </summary>
    internal static void ReplaceTerms(
        DatastoreConnection connection,
        SearchEntityKind kind,
        Guid entityUid,
        IReadOnlyList<SearchTermEntry> terms)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(terms);
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            SecurityRowStamp.Execute(
                connection,
                "DELETE FROM search_term WHERE kind = ?1 AND entity_id = ?2;",
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, (int)kind);
                    SecurityRowStamp.BindUid(statement, 2, entityUid);
                });
            foreach (var entry in terms)
            {
                SecurityRowStamp.Execute(
                    connection,
                    "INSERT INTO search_term (kind, entity_id, term, weight) VALUES (?1, ?2, ?3, ?4);",
                    statement =>
                    {
                        raw.sqlite3_bind_int(statement, 1, (int)kind);
                        SecurityRowStamp.BindUid(statement, 2, entityUid);
                        raw.sqlite3_bind_text(statement, 3, entry.Term);
                        raw.sqlite3_bind_int(statement, 4, (int)entry.Weight);
                    });
            }

            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }
}
