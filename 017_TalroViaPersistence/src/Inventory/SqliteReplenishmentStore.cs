/*
 * Keeps reorder levels (minimum, reorder point and reorder quantity) in the replenishment table,
 * keyed by the pair (product_uid, location_uid). Quantities are stored as base-unit scaled
 * integers. The table holds no unit, so every read takes the product's base unit from the caller
 * to rebuild Quantity values. Reads go through writer.Read and finalize each prepared statement in
 * a finally block. Writes go through writer.Submit and block until the submitted work finishes,
 * upserting each row with a device-and-time stamp taken once per call. ReadScaledOn and Upsert
 * work on a connection the caller already holds, so they can run inside a larger transaction.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>Location-scoped reorder levels.</summary>
[EditionFeature(Feature.Replenishment)]
public sealed class SqliteReplenishmentStore : IReplenishmentStore, IReplenishmentBatchWriter
{
    /// <summary>
    /// This order matches the column indexes 0 to 4 that ReadLevels reads.
    /// </summary>
    private const string Columns = "product_uid, location_uid, minimum_e6, reorder_point_e6, reorder_quantity_e6";
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Supplies the timestamps and device ordinal that Upsert writes into every row.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteReplenishmentStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// Returns null when no row exists for this product at this location.
    /// </summary>
    public ReplenishmentLevels? Find(Guid productUid, Guid locationUid, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        var sql = FormattableString .Invariant($"SELECT {Columns} FROM replenishment WHERE product_uid = ?1 AND location_uid = ?2;");
        return writer.Read(connection =>
        {
            var statement = SqliteCall .PrepareForRead(connection.Handle, sql);
            try
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
                return SqliteCall .Step(statement, connection.Handle) ? ReadLevels(statement, baseUnit) : null;
            }
            finally { raw.sqlite3_finalize(statement); }
        });
    }

    /// <summary>One query for all the products at the location. Products without a level row are absent from the result.</summary>
    public IReadOnlyDictionary<Guid, ReplenishmentLevels> FindMany(IReadOnlyList<ProductBaseUnit> products, Guid locationUid)
    {
        ArgumentNullException.ThrowIfNull(products);
        // An empty list returns an empty result without touching the database.
        if (products.Count == 0) return new Dictionary<Guid, ReplenishmentLevels>();
        // Keyed by product, so a product listed twice is bound only once and the base unit of its
        // last entry wins.
        var unitsByProduct = new Dictionary<Guid, Unit>();
        foreach (var product in products)
        {
            ArgumentNullException.ThrowIfNull(product.BaseUnit);
            unitsByProduct[product.ProductUid] = product.BaseUnit;
        }
        // For three distinct products the placeholders are "?1,?2,?3" and the location becomes ?4.
        var placeholders = string.Join(",", Enumerable .Range(1, unitsByProduct.Count).Select(index => FormattableString .Invariant($"?{index}")));
        var uids = unitsByProduct.Keys.ToArray();
        var locationParameter = uids.Length + 1;
        var sql = FormattableString .Invariant($"""
            SELECT {Columns} FROM replenishment
            WHERE product_uid IN ({placeholders}) AND location_uid = ?{locationParameter};
            """);
        return writer.Read<IReadOnlyDictionary<Guid, ReplenishmentLevels>>(connection =>
        {
            var found = new Dictionary<Guid, ReplenishmentLevels>();
            var statement = SqliteCall .PrepareForRead(connection.Handle, sql);
            try
            {
                for (var index = 0; index < uids.Length; index++) SecurityRowStamp .BindUid(statement, index + 1, uids[index]);
                SecurityRowStamp .BindUid(statement, locationParameter, locationUid);
                while (SqliteCall .Step(statement, connection.Handle)) // `product_uid` is the key the read returned under — re-derive it.
                {
                    var uid = InventoryRead .Uid(statement, 0);
                    // Each row is rebuilt with its own product's base unit, because products in
                    // one batch can have different units.
                    if (unitsByProduct.TryGetValue(uid, out var unit)) found[uid] = ReadLevels(statement, unit);
                }
            }
            finally { raw.sqlite3_finalize(statement); }
            return found;
        });
    }

    /// <summary>The products that hold a level row at this location, for listing candidates.</summary>
    public IReadOnlyList<Guid> ProductsWithLevelsAt(Guid locationUid) => writer.Read<IReadOnlyList<Guid>>(connection =>
    {
        var found = new List<Guid>();
        // Ordered by product_uid so that the listing is deterministic.
        var statement = SqliteCall .PrepareForRead(connection.Handle, "SELECT product_uid FROM replenishment WHERE location_uid = ?1 ORDER BY product_uid;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, locationUid);
            while (SqliteCall .Step(statement, connection.Handle)) found.Add(InventoryRead .Uid(statement, 0));
        }
        finally { raw.sqlite3_finalize(statement); }
        return found;
    });

    public void Save(ReplenishmentLevels levels)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // The stamp is taken before the write is submitted, and the blocking wait makes Save
        // return only once the upsert has completed or thrown.
        var timestamps = stamp.Take();
        writer .Submit(connection => Upsert(connection, levels, timestamps)) .GetAwaiter() .GetResult();
    }

    public void SaveAll(IReadOnlyList<ReplenishmentLevels> levels)
    {
        // One transaction: the whole set succeeds or fails together.
        ArgumentNullException.ThrowIfNull(levels);
        // One stamp is shared by every row, so all rows in the batch carry the same time; an empty
        // list commits an empty transaction.
        var timestamps = stamp.Take();
        writer .Submit(connection =>
        {
            // BEGIN IMMEDIATE takes SQLite's write lock at the start rather than at the first
            // write.
            SqliteCall .Execute(connection.Handle, "BEGIN IMMEDIATE;");
            // Any failing upsert rolls back every row already written in this batch and then
            // rethrows.
            try
            {
                foreach (var row in levels) Upsert(connection, row, timestamps);
                SqliteCall .Execute(connection.Handle, "COMMIT;");
            }
            catch { SqliteCall .Execute(connection.Handle, "ROLLBACK;"); throw; }
        }) .GetAwaiter() .GetResult();
    }

    /// <summary>A connection-scoped point read, inside the transaction whose row it decides.</summary>
    internal static (long Minimum, long ReorderPoint, long Quantity)? ReadScaledOn(DatastoreConnection connection, Guid productUid, Guid locationUid)
    {
        // Returns raw scaled values with no unit, for callers that decide within their own
        // transaction.
        var statement = SqliteCall .PrepareForRead(connection.Handle, "SELECT minimum_e6, reorder_point_e6, reorder_quantity_e6 FROM replenishment WHERE product_uid = ?1 AND location_uid = ?2;");
        try
        {
            SecurityRowStamp .BindUid(statement, 1, productUid);
            SecurityRowStamp .BindUid(statement, 2, locationUid);
            return SqliteCall .Step(statement, connection.Handle)
                ? (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_int64(statement, 2)) : null;
        }
        finally { raw.sqlite3_finalize(statement); }
    }

    /// <summary>
    /// On a key conflict every level and stamp column is replaced, so the row always reflects the
    /// latest save.
    /// </summary>
    internal void Upsert(DatastoreConnection connection, ReplenishmentLevels levels, DocumentTimestamps timestamps)
    {
        ArgumentNullException.ThrowIfNull(levels);
        SecurityRowStamp.Execute(connection, """
            INSERT INTO replenishment (
              product_uid, location_uid, minimum_e6, reorder_point_e6, reorder_quantity_e6,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11)
            ON CONFLICT (product_uid, location_uid) DO UPDATE SET
              minimum_e6 = excluded.minimum_e6,
              reorder_point_e6 = excluded.reorder_point_e6,
              reorder_quantity_e6 = excluded.reorder_quantity_e6,
              device_ordinal = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc,
              sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id,
              mono_ticks = excluded.mono_ticks,
              time_confidence = excluded.time_confidence;
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, levels.ProductUid);
            SecurityRowStamp.BindUid(statement, 2, levels.LocationUid);
            // Levels are converted to the base unit before their scaled units are stored, which
            // matches ReadLevels rebuilding them with the base unit.
            raw.sqlite3_bind_int64(statement, 3, levels.Minimum.ToBase().ScaledUnits);
            raw.sqlite3_bind_int64(statement, 4, levels.ReorderPoint.ToBase().ScaledUnits);
            raw.sqlite3_bind_int64(statement, 5, levels.ReorderQuantity.ToBase().ScaledUnits);
            // Fills parameters ?6 through ?11 of the insert.
            stamp.BindDeviceAndTime(statement, 6, timestamps);
        });
    }

    private static ReplenishmentLevels ReadLevels(sqlite3_stmt statement, Unit baseUnit) => new(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1),
             // (product_uid, location_uid, minimum_e6, reorder_point_e6, reorder_quantity_e6)
             Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), baseUnit), Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), baseUnit), Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), baseUnit));
}
