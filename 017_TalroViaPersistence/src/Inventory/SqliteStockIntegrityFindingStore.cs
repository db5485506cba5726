/*
 * Stores stock integrity findings and lists the ones still open. Record passes Insert to the
 * DatastoreWriter as a submitted write and blocks until it finishes. Insert can also run directly
 * on a connection the caller already holds. Open uses the writer's read path and keeps rows with
 * is_rebuilt = 0. It rebuilds both valuations from their scaled integer columns, the currency
 * stored on the row, and a base unit the caller passes in, because the table stores no unit.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The stock integrity findings, in <c>stock_integrity_finding</c>: what each re-derivation found
/// between the ledger and the cached positions. A finding is evidence and is never revised; the
/// open ones are those whose cached row was not rebuilt.
/// </summary>
public sealed class SqliteStockIntegrityFindingStore : IStockIntegrityFindingStore
{
    /// <summary>
    /// Used both for the blocking write in Record and for the read in Open.
    /// </summary>
    private readonly DatastoreWriter writer;

    public SqliteStockIntegrityFindingStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public void Record(StockIntegrityFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Submit returns a task, and GetAwaiter().GetResult() blocks the caller until the write is
        // done, rethrowing any exception unwrapped. The delegate's 0 is a throwaway result.
        writer.Submit(connection =>
        {
            // The occurred time comes from the system clock in UTC when the write runs, not from
            // an injected clock.
            Insert(connection, finding, DateTimeOffset.UtcNow);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<StockIntegrityFinding> Open(Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        return writer.Read(connection => CatalogRead.Many(connection, """
            SELECT uid, product_uid, location_uid, ledger_qty_e6, ledger_value_e4, cached_qty_e6, cached_value_e4,
                   currency, currency_places, trigger_kind
            FROM stock_integrity_finding WHERE is_rebuilt = 0 AND uid IS NOT NULL ORDER BY occurred_at_utc, uid;
            """,
            statement =>
            {
                // The currency is rebuilt for each row from its stored code (column 7) and decimal
                // places (column 8), so each finding keeps the currency it was recorded with.
                var currency = Currency.Create(sqlite3_column_text(statement, 7).utf8_to_string(), sqlite3_column_int(statement, 8));
                // Null uid columns become Guid.Empty. FromStored takes the value column before the
                // quantity column: 4 then 3 for the ledger, 6 then 5 for the cache. The last
                // argument is false because the query returns only unrebuilt rows.
                return new StockIntegrityFinding(
                    CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                    CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                    CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
                    StockValuation.FromStored(sqlite3_column_int64(statement, 4), sqlite3_column_int64(statement, 3), baseUnit, currency),
                    StockValuation.FromStored(sqlite3_column_int64(statement, 6), sqlite3_column_int64(statement, 5), baseUnit, currency),
                    (IntegrityCheckTrigger)sqlite3_column_int(statement, 9),
                    false);
            }));
    }

    /// <summary>Writes one finding on a connection the caller holds (inside its transaction).</summary>
    internal static void Insert(DatastoreConnection connection, StockIntegrityFinding finding, DateTimeOffset occurred) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO stock_integrity_finding (uid, product_uid, location_uid, ledger_qty_e6, ledger_value_e4,
              cached_qty_e6, cached_value_e4, currency, currency_places, trigger_kind, is_rebuilt, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);
            """,
            statement =>
            {
                // Both valuations are written under the ledger valuation's currency. The cached
                // valuation's currency is not stored separately.
                var currency = finding.FromLedger.TotalValue.Currency;
                SecurityRowStamp.BindUid(statement, 1, finding.Uid);
                SecurityRowStamp.BindUid(statement, 2, finding.ProductUid);
                SecurityRowStamp.BindUid(statement, 3, finding.LocationUid);
                sqlite3_bind_int64(statement, 4, finding.FromLedger.TotalQuantity.ScaledUnits);
                sqlite3_bind_int64(statement, 5, finding.FromLedger.TotalValue.ScaledUnits);
                sqlite3_bind_int64(statement, 6, finding.Cached.TotalQuantity.ScaledUnits);
                sqlite3_bind_int64(statement, 7, finding.Cached.TotalValue.ScaledUnits);
                sqlite3_bind_text(statement, 8, currency.Code);
                sqlite3_bind_int(statement, 9, currency.DecimalPlaces);
                sqlite3_bind_int(statement, 10, (int)finding.Trigger);
                sqlite3_bind_int(statement, 11, finding.IsRebuilt ? 1 : 0);
                // Stored as integer microseconds, which is the column Open sorts by.
                sqlite3_bind_int64(statement, 12, SecurityRowStamp.ToMicroseconds(occurred));
            });
}
