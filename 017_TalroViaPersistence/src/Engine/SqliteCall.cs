using System.Runtime.CompilerServices;
using SQLitePCL;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// Uniform result-code and extended-code reporting.
/// </summary>
internal static class SqliteCall
{
    /// <summary>Throws unless the result code is <c>SQLITE_OK</c>.</summary>
    internal static void Ok(int resultCode, sqlite3? database, string operation)
    {
        if (resultCode != raw.SQLITE_OK)
        {
            throw Failure(resultCode, database, operation);
        }
    }

    /// <summary>Builds the failure exception, carrying the extended code (e.g. SQLITE_CONSTRAINT_UNIQUE) beside the primary category.</summary>
    internal static SqliteOperationException Failure(int resultCode, sqlite3? database, string operation)
    {
        // Without a handle there is no engine message or extended code, so they become an empty
        // string and 0.
        var message = database is null ? string.Empty : raw.sqlite3_errmsg(database).utf8_to_string();
        var extended = database is null ? 0 : raw.sqlite3_extended_errcode(database);

        return new SqliteOperationException(operation, resultCode, extended, message);
    }

    /// <summary>Executes a statement that returns no rows, such as a pragma set or a one-step DML statement.</summary>
    internal static void Execute(sqlite3 database, string sql)
    {
        // sqlite3_exec runs every statement in the string, not only the first.
        var result = raw.sqlite3_exec(database, sql);
        Ok(result, database, sql);
    }

    /// <summary>Runs a query expected to yield at most one integer, returning null when no row is produced.</summary>
    internal static long? ScalarInteger(sqlite3 database, string sql)
    {
        var statement = Prepare(database, sql);
        try
        {
            // Only the first row is read; any later rows are dropped when the statement is
            // finalised.
            var step = raw.sqlite3_step(statement);
            return step switch
            {
                raw.SQLITE_ROW => raw.sqlite3_column_int64(statement, 0),
                raw.SQLITE_DONE => null,
                _ => throw Failure(step, database, sql),
            };
        }
        finally
        {
            // Finalised on every path, including a step failure, so no prepared statement outlives
            // the call.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Runs a query expected to yield at most one text value, returning null when no row is produced.</summary>
    internal static string? ScalarText(sqlite3 database, string sql)
    {
        var statement = Prepare(database, sql);
        try
        {
            var step = raw.sqlite3_step(statement);
            return step switch
            {
                raw.SQLITE_ROW => raw.sqlite3_column_text(statement, 0).utf8_to_string(),
                raw.SQLITE_DONE => null,
                _ => throw Failure(step, database, sql),
            };
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>Prepares a statement for repeated stepping by a caller that owns the step loop.</summary>
    internal static sqlite3_stmt PrepareForRead(sqlite3 database, string sql) =>
        Prepare(database, sql);

    /// <summary>Steps a prepared statement once, reporting whether a row is available, for a caller using <see cref="PrepareForRead"/>.</summary>
    internal static bool Step(sqlite3_stmt statement, sqlite3 database)
    {
        // Any code other than ROW or DONE, such as BUSY or INTERRUPT, becomes a
        // SqliteOperationException.
        var result = raw.sqlite3_step(statement);

        return result switch
        {
            raw.SQLITE_ROW => true,
            raw.SQLITE_DONE => false,
            _ => throw Failure(result, database, "step"),
        };
    }

    private static sqlite3_stmt Prepare(sqlite3 database, string sql)
    {
        var result = raw.sqlite3_prepare_v2(database, sql, out var statement);
        if (result != raw.SQLITE_OK)
        {
            throw Failure(result, database, sql);
        }

        // A prepare that returns OK on SQL with no statement in it yields a null handle, which is
        // passed on as is.
        return statement!;
    }
}
