using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Core.Devices;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The SQLite adapter for the holding's read of the stocked product.
/// </summary>
/// <remarks>
/// It reads the full <c>product</c> row and resolves the unit the product names through the unit catalogue.
/// </remarks>
public sealed class SqliteStockedProductReader : IStockedProductQuery
{
    private readonly DatastoreWriter writer;
    private readonly IUnitStore units;
    private readonly Currency currency;

    /// <summary>Initialises the reader.</summary>
    /// <param name="writer">The single-writer actor whose connection the read runs on.</param>
    /// <param name="units">The unit catalogue that resolves the name a product gives its unit to the unit it names.</param>
    /// <param name="currency">The currency the store rounds money amounts in.</param>
    public SqliteStockedProductReader(DatastoreWriter writer, IUnitStore units, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(units);

        this.writer = writer;
        this.units = units;
        this.currency = currency;
    }

    /// <inheritdoc />
    public StockedProduct? Find(Guid productUid)
    {
        ProductRow? found = writer.Read<ProductRow?>(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT type, unit_code, cost_price_e4, batch_tracked, expiry_tracked, serial_capture_mode, warranty_months, device_type, parent_uid, EXISTS (SELECT 1 FROM product variant WHERE variant.parent_uid = product.uid) FROM product WHERE uid = ?1;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                // Step returns false when no row matches, and the null it produces becomes an
                // absent product in Find.
                return SqliteCall.Step(statement, connection.Handle) ? ReadRow(statement, 0) : null;
            }
            finally
            {
                // The statement is finalised in the finally block so it is released even when
                // binding, stepping or decoding throws.
                raw.sqlite3_finalize(statement);
            }
        });

        // A product that is not on file is an absent view rather than a null-filled one.
        return found is not { } row ? null : Build(productUid, row, units.Find);
    }

    /// <summary>The ceiling for one chunk of a multi-id read, kept well under SQLite's variable limit.</summary>
    private const int ManyChunk = 500;

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, StockedProduct> FindMany(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // Duplicate uids are dropped before chunking so no placeholder is spent twice on the same
        // product, and the returned dictionary holds one entry per distinct uid.
        var wanted = productUids.Distinct().ToArray();
        // An empty request returns at once, without opening a read or building an IN list with no
        // values.
        if (wanted.Length == 0)
        {
            return new Dictionary<Guid, StockedProduct>();
        }

        var found = writer.Read(connection =>
        {
            var rows = new Dictionary<Guid, ProductRow>();
            foreach (var chunk in wanted.Chunk(ManyChunk))
            {
                // Placeholders are numbered from 1 within each chunk, so a chunk of 500 uids binds
                // ?1 through ?500 and never runs past the chunk's own ids.
                var placeholders = string.Join(",", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
                var sql = FormattableString.Invariant(
                    $"SELECT uid, type, unit_code, cost_price_e4, batch_tracked, expiry_tracked, serial_capture_mode, warranty_months, device_type, parent_uid, EXISTS (SELECT 1 FROM product variant WHERE variant.parent_uid = product.uid) FROM product WHERE uid IN ({placeholders});");
                var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
                try
                {
                    for (var index = 0; index < chunk.Length; index++)
                    {
                        SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                    }

                    while (SqliteCall.Step(statement, connection.Handle))
                    {
                        // The product fields start at column 1 here, after the uid, where the
                        // single-product read starts them at column 0; ReadRow takes that offset
                        // so both queries share one decoder.
                        rows[InventoryRead.Uid(statement, 0)] = ReadRow(statement, 1);
                    }
                }
                finally
                {
                    raw.sqlite3_finalize(statement);
                }
            }

            return rows;
        });

        // One pass resolves each distinct unit name once, however many of the products name the same unit.
        var unitByCode = new Dictionary<string, Unit>();
        var views = new Dictionary<Guid, StockedProduct>();
        // Iterating the requested uids rather than the rows found leaves uids with no product row
        // out of the result instead of failing.
        foreach (var uid in wanted)
        {
            if (found.TryGetValue(uid, out var row))
            {
                views[uid] = Build(uid, row, units.Find, unitByCode);
            }
        }

        return views;
    }

    /// <summary>
    /// Reads one product row into its plain shape, preserving the SQL null of every nullable column as <c>null</c>.
    /// </summary>
    /// <param name="statement">The statement stepping over the product rows.</param>
    /// <param name="first">The column the product fields start at.</param>
    /// <returns>The raw row, with the cost still in its scaled amount and the hierarchy link as a raw column value.</returns>
    private static ProductRow ReadRow(sqlite3_stmt statement, int first)
    {
        return new ProductRow(
            (ProductType)raw.sqlite3_column_int(statement, first),
            raw.sqlite3_column_text(statement, first + 1).utf8_to_string(),
            raw.sqlite3_column_type(statement, first + 2) == raw.SQLITE_NULL
                ? null
                : raw.sqlite3_column_int64(statement, first + 2),
            raw.sqlite3_column_int(statement, first + 3) == 1,
            raw.sqlite3_column_int(statement, first + 4) == 1,
            (SerialCaptureMode)raw.sqlite3_column_int(statement, first + 5),
            raw.sqlite3_column_type(statement, first + 6) == raw.SQLITE_NULL
                ? null
                : raw.sqlite3_column_int(statement, first + 6),
            (DeviceType)raw.sqlite3_column_int(statement, first + 7),
            InventoryRead.OptionalUid(statement, first + 8),
            raw.sqlite3_column_int(statement, first + 9) == 1);
    }

    /// <summary>
    /// Assembles the holding's stocked product from one product row and its catalogue unit, converting the scaled
    /// cost to money.
    /// </summary>
    private StockedProduct Build(
        Guid productUid,
        ProductRow found,
        Func<string, UnitDefinition?> findUnit,
        Dictionary<string, Unit>? memo = null)
    {
        // The memo is only consulted when one is passed; the single-product read passes none and
        // resolves its unit afresh on every call.
        if (!(memo is not null && memo.TryGetValue(found.UnitCode, out var unit) && unit is not null))
        {
            // An unknown unit code throws rather than falling back, so a product row is never
            // turned into a view without a catalogue unit.
            unit = findUnit(found.UnitCode)?.ToUnit(findUnit)
                ?? throw new InvalidOperationException(FormattableString.Invariant(
                    $"Product {productUid} names unit '{found.UnitCode}', which is not in the unit catalogue. A stock movement cannot be sized without it, and guessing a unit would put a quantity of the wrong magnitude in an append-only ledger (CAT-UOM-002, CAT-UOM-005)."));

            // Only a unit that resolved is memoised; a failed lookup has already thrown and leaves
            // nothing behind for later products.
            if (memo is not null)
            {
                memo[found.UnitCode] = unit;
            }
        }

        // A SQL NULL cost stays a null Money rather than zero, so an unpriced product is told
        // apart from one that costs nothing.
        Money? cost = found.Cost is { } rawScaled
            ? Money.FromScaledUnits(rawScaled, currency)
            : null;
        return new StockedProduct(
            found.Type,
            unit.BaseUnit,
            cost,
            found.BatchTracked,
            found.ExpiryTracked,
            found.SerialCaptureMode,
            found.WarrantyMonths,
            unit,
            found.ParentUid,
            found.HasVariants,
            found.DeviceType);
    }

    /// <summary>One catalogue product exactly as the database holds it, the shape both reads share.</summary>
    /// <param name="Type">The product kind.</param>
    /// <param name="UnitCode">The catalogue unit the product was declared in.</param>
    /// <param name="Cost">The unit cost in its scaled amount, present exactly when the database stored one.</param>
    /// <param name="BatchTracked">Whether stock is received and issued under a batch of that product.</param>
    /// <param name="ExpiryTracked">Whether batches carry an expiry date.</param>
    /// <param name="SerialCaptureMode">How serialised units are captured.</param>
    /// <param name="WarrantyMonths">The warranty in months, present exactly when the database stored one.</param>
    /// <param name="DeviceType">The device class captured IMEIs describe.</param>
    /// <param name="ParentUid">The product this one is a variant of, if any.</param>
    /// <param name="HasVariants">Whether other products are variants of this one.</param>
    private readonly record struct ProductRow(
        ProductType Type,
        string UnitCode,
        long? Cost,
        bool BatchTracked,
        bool ExpiryTracked,
        SerialCaptureMode SerialCaptureMode,
        int? WarrantyMonths,
        DeviceType DeviceType,
        Guid? ParentUid,
        bool HasVariants);
}
