using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Where a SQL statement lands when it is executed by code that serves both callers: the
/// procurement domain operations (<see cref="DatastoreConnection"/> — executed straight
/// onto the connection) and a finalisation transaction (a row list — the statement is
/// appended to its rows).
///
/// Execution goes through <see cref="SecurityRowStamp.Execute"/> so every row is stamped
/// with the attributed user and ambient branch from the same code path the rest of the
/// persistence layer uses.
/// </summary>
internal readonly struct RowTarget
{
    /// <summary>
    /// At most one of connection and rows is set; the connection wins if both were, and
    /// default(RowTarget) has neither.
    /// </summary>
    private readonly DatastoreConnection? connection;
    private readonly List<FinalisationRow>? rows;

    private RowTarget(DatastoreConnection? connection, List<FinalisationRow>? rows)
    {
        this.connection = connection;
        this.rows = rows;
    }

    /// <summary>Execute onto the connection directly.</summary>
    public static implicit operator RowTarget(DatastoreConnection connection) => new(connection, null);

    /// <summary>The finalisation path: append to the transaction's rows.</summary>
    public static RowTarget Into(List<FinalisationRow> rows) => new(null, rows);

    /// <summary>
    /// bind runs now on the connection path, but on the row path it is stored and runs later, so it
    /// must not capture state that changes before the transaction writes.
    /// </summary>
    public void Execute(string sql, Action<SQLitePCL.sqlite3_stmt> bind)
    {
        if (connection is not null)
        {
            SecurityRowStamp.Execute(connection, sql, bind);
            return;
        }

        (rows ?? throw new InvalidOperationException("A RowTarget must name a connection or a row list."))
            .Add(new FinalisationRow(sql, bind));
    }
}
