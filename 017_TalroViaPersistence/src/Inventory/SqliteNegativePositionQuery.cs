/*
 * Lists stock positions that have gone below zero, deepest deficit first, up to a number of rows
 * the caller gives. It prepares one statement on the connection the writer's Read supplies,
 * collects every row into a list, and finalises the statement before returning.
 */
using TalroVia.Application.Inventory;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Reads negative positions from the single-writer datastore.
/// </summary>
public sealed class SqliteNegativePositionQuery : INegativePositionQuery
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Creates the query over its datastore.
    /// </summary>
    /// <param name="writer">The datastore writer.</param>
    public SqliteNegativePositionQuery(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<NegativeStockRow> BelowZero(int limit)
        => this.writer.Read(connection =>
        {
            List<NegativeStockRow> rows = [];
            // Ascending order on the quantity puts the most negative first, so with limit 5 and
            // positions of -3, -10 and -1, the rows come back as -10, -3, -1.
            SQLitePCL.sqlite3_stmt statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT product_uid, location_uid, total_qty_e6\n"
                + "FROM stock_position\n"
                + "WHERE total_qty_e6 < 0\n"
                + "ORDER BY total_qty_e6\n"
                + "LIMIT ?1;");
            try
            {
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, limit);
                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // The quantity is passed on as the raw stored integer, with no unit attached.
                    rows.Add(new NegativeStockRow(
                        InventoryRead.Uid(statement, 0),
                        InventoryRead.Uid(statement, 1),
                        SQLitePCL.raw.sqlite3_column_int64(statement, 2)));
                }
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(statement);
            }

            return rows;
        });
}
