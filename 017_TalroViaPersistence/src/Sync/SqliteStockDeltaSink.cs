using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Applies one per-aggregate <c>COUNTER_ADD</c>.<br/>
///
/// Integer, commutative and idempotent, so the ordering of partitions
/// never changes the result. The projection is written
/// here, inside the calling transaction, and never reaches the
/// services layer's transaction lock or the writer actor's queue.<br/>
///
/// The ledger row and the position it feeds move together or not at all,
/// and only when the ledger row was genuinely new: a redelivered
/// movement adds nothing (the INSERT did not persist it), and rebuilding
/// the position from the surviving ledger gives the same
/// answer a replay would.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class SqliteStockDeltaSink : IStockDeltaSink
{
    /// <summary>
    /// The upsert overwrites rather than adds: the caller computes the new totals from the row read
    /// by ReadPosition, so the read and this write must run in the same transaction.
    /// </summary>
    private const string UpsertPosition =
        """
        INSERT INTO stock_position (product_uid, location_uid, total_value_e4, total_qty_e6)
        VALUES (?1, ?2, ?3, ?4)
        ON CONFLICT (product_uid, location_uid) DO UPDATE SET
          total_value_e4 = excluded.total_value_e4,
          total_qty_e6 = excluded.total_qty_e6;
        """;

    private const string ReadPosition =
        """
        SELECT total_value_e4, total_qty_e6
        FROM stock_position
        WHERE product_uid = ?1 AND location_uid = ?2;
        """;

    private readonly DatastoreConnection connection;
    private readonly SaleDocumentWriter rows;

    /// <summary>Builds the sink over the apply path's own connection and writer.</summary>
    public SqliteStockDeltaSink(DatastoreConnection connection, SaleDocumentWriter rows)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(rows);
        this.connection = connection;
        this.rows = rows;
    }

    /// <inheritdoc />
    public StockDeltaOutcome Apply(StockDeltaOperation delta)
    {
        DocumentRow? row = delta.Row;
        if (row is null || row.Table != DocumentTable.StockLedger)
        {
            throw new ArgumentException(
                "A foreign stock movement must carry its stock_ledger row (INV-LDG-002).",
                nameof(delta));
        }

        // The position moves only when the ledger row was newly written; a false result means no
        // ledger row, so the totals stay untouched and a redelivery cannot count twice.
        if (!rows.WriteRow(row))
        {
            return StockDeltaOutcome.AlreadyApplied;
        }

        (long value, long quantity) = Position(delta.ProductUid, delta.LocationUid);
        // Checked arithmetic throws on overflow instead of wrapping, so a corrupt or extreme delta
        // aborts the apply rather than storing a wrapped total.
        long newQuantity = checked(quantity + delta.QuantityDeltaE6);
        long newValue = checked(value + delta.ValueDeltaE4);
        Write(delta.ProductUid, delta.LocationUid, newValue, newQuantity);
        return StockDeltaOutcome.Applied;
    }

    private (long Value, long Quantity) Position(Guid productUid, Guid locationUid)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, ReadPosition);
        try
        {
            raw.sqlite3_bind_blob(statement, 1, Uid(productUid));
            raw.sqlite3_bind_blob(statement, 2, Uid(locationUid));

            // A product never stocked at this location has no row and reads as zero, so the first
            // movement creates the position with exactly its own delta.
            return SqliteCall.Step(statement, connection.Handle)
                ? (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1))
                : (0L, 0L);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    private void Write(Guid productUid, Guid locationUid, long value, long quantity)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, UpsertPosition);
        try
        {
            raw.sqlite3_bind_blob(statement, 1, Uid(productUid));
            raw.sqlite3_bind_blob(statement, 2, Uid(locationUid));
            raw.sqlite3_bind_int64(statement, 3, value);
            raw.sqlite3_bind_int64(statement, 4, quantity);
            SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Uids are stored as 16-byte blobs in the layout Uuid7Storage writes; lookups must bind the
    /// same layout or they match nothing.
    /// </summary>
    private static byte[] Uid(Guid uid)
    {
        byte[] bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return bytes;
    }
}
