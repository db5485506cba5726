/*
 * Stores one numbering counter per document type, branch and register in numbering_counter, using
 * a connection the caller owns. Read looks up the row by that key and rebuilds the counter's
 * period from the stored reset rule and first business day. It returns null when no row exists.
 * Write upserts the same key, so a later Write replaces the earlier values in place.
 */
using TalroVia.Core.Numbering;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite implementation of the core numbering-counter store boundary.
/// </summary>
public sealed class SqliteNumberingCounterStore : INumberingCounterStore
{
    /// <summary>
    /// A null register code is bound as this constant, because an SQL NULL never satisfies
    /// "register_code = ?3". Without it, an unscoped counter could never be found again.
    /// </summary>
    private const string UnscopedRegisterCode = "";

    private readonly DatastoreConnection _connection;
    private readonly int _deviceOrdinal;

    public SqliteNumberingCounterStore(DatastoreConnection connection, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        _deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    public NumberingCounter? Read(NumberingSeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);

        using var statement = SqliteCall.PrepareForRead(
            _connection.Handle,
            """
            SELECT reset_rule, first_business_day, last_allocated
            FROM numbering_counter
            WHERE document_type = ?1 AND branch_code = ?2 AND register_code = ?3;
            """);

        BindKey(statement, key);
        if (!SqliteCall.Step(statement, _connection.Handle))
        {
            return null;
        }

        var reset = (NumberingResetPeriod)SQLitePCL.raw.sqlite3_column_int(statement, 0);
        // The day is stored as DateOnly.DayNumber, where 1 January of year 1 is 0. A NULL column
        // stands for a counter with no first business day.
        DateOnly? firstBusinessDay =
            SQLitePCL.raw.sqlite3_column_type(statement, 1) == SQLitePCL.raw.SQLITE_NULL
                ? null
                : DateOnly.FromDayNumber(SQLitePCL.raw.sqlite3_column_int(statement, 1));
        var lastAllocated = SQLitePCL.raw.sqlite3_column_int64(statement, 2);

        // When the day is absent, the stored reset rule is ignored and the period is Continuous,
        // so a counter written with no first day comes back continuous.
        var period = firstBusinessDay is null
            ? NumberingPeriod.Continuous
            : NumberingPeriod.Beginning(reset, firstBusinessDay.Value);

        return NumberingCounter.For(key, period, lastAllocated);
    }

    /// <inheritdoc />
    public void Write(NumberingCounter counter)
    {
        ArgumentNullException.ThrowIfNull(counter);

        using var statement = SqliteCall.PrepareForRead(
            _connection.Handle,
            """
            INSERT INTO numbering_counter
              (document_type, branch_code, register_code, reset_rule, first_business_day, last_allocated, device_ordinal)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7)
            ON CONFLICT (document_type, branch_code, register_code) DO UPDATE SET
              reset_rule = excluded.reset_rule,
              first_business_day = excluded.first_business_day,
              last_allocated = excluded.last_allocated,
              device_ordinal = excluded.device_ordinal;
            """);

        BindKey(statement, counter.Key);
        SQLitePCL.raw.sqlite3_bind_int(statement, 4, (int)counter.Period.Reset);

        // This NULL is what Read turns back into a Continuous period.
        if (counter.Period.FirstBusinessDay is null)
        {
            SQLitePCL.raw.sqlite3_bind_null(statement, 5);
        }
        else
        {
            SQLitePCL.raw.sqlite3_bind_int(statement, 5, counter.Period.FirstBusinessDay.Value.DayNumber);
        }

        SQLitePCL.raw.sqlite3_bind_int64(statement, 6, counter.LastAllocatedNumber);
        SQLitePCL.raw.sqlite3_bind_int(statement, 7, _deviceOrdinal);

        // The result of Step is not examined; an upsert returns no rows either way.
        SqliteCall.Step(statement, _connection.Handle);
    }

    /// <summary>
    /// Parameter indexes 1 to 3 are the key in both the SELECT and the INSERT, so both statements
    /// share this binder.
    /// </summary>
    private static void BindKey(SQLitePCL.sqlite3_stmt statement, NumberingSeriesKey key)
    {
        SQLitePCL.raw.sqlite3_bind_int(statement, 1, (int)key.DocumentType);
        SQLitePCL.raw.sqlite3_bind_text(statement, 2, key.Scope.BranchCode);
        SQLitePCL.raw.sqlite3_bind_text(statement, 3, key.Scope.RegisterCode ?? UnscopedRegisterCode);
    }
}
