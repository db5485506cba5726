/*
 * Finds held handsets whose serial codes end with a typed tail and turns each into a display match
 * with price, brand, category, held count and, where the country calls for it, a PTA flag. Find
 * checks the tail, binds it into the static query with a clamped limit, and maps rows into the
 * private Row record inside writer.Read. It builds the matches after the read returns.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>The lookup's read: one joined scan of the serial codes ending in the typed tail, held pieces only, with the caption each needs - an exact code first, then the most recently added.</summary>
[EditionFeature(Feature.Inventory)]
public sealed class SqliteDeviceTailSource : IDeviceTailSource
{
    /// <summary>
    /// ?1 takes '%' plus the tail, so LIKE matches codes ending in it; ?2 takes the tail alone.
    /// Rows whose code equals the tail ignoring case sort first, then newer created_at_utc, then
    /// uid for a stable order. The subquery counts the product's serials in InStock or ToCheck, the
    /// same states the WHERE keeps.
    /// </summary>
    private static readonly string Sql = FormattableString.Invariant($"SELECT c.code, s.uid, s.product_uid, s.condition, s.selling_price_e4, s.facts_json,\n       p.name, p.sku, p.unit_code, p.retail_price_e4,\n       COALESCE(b.name, ''), COALESCE(cat.name, ''),\n       (SELECT count(*) FROM serial h WHERE h.product_uid = s.product_uid AND h.state IN ({(int)SerialState.InStock}, {(int)SerialState.ToCheck}))\nFROM serial_code c\nJOIN serial s ON s.uid = c.serial_uid\nJOIN product p ON p.uid = s.product_uid\nLEFT JOIN brand b ON b.uid = p.brand_uid\nLEFT JOIN category cat ON cat.uid = p.category_uid\nWHERE c.code LIKE ?1 AND s.state IN ({(int)SerialState.InStock}, {(int)SerialState.ToCheck})\nORDER BY (c.code = ?2 COLLATE NOCASE) DESC, s.created_at_utc DESC, s.uid\nLIMIT ?3;");

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    public SqliteDeviceTailSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <exception cref="ArgumentNullException"><paramref name="request"/> is <see langword="null"/>.</exception>
    public IReadOnlyList<DeviceTailMatch> Find(DeviceTailRequest request, string country)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A tail that DeviceTails cannot read yields an empty list without touching the database.
        if (!DeviceTails.TryRead(request.Tail, out var tail))
        {
            return [];
        }

        // The limit is kept within 1 to 200, so a Max of 0 becomes 1 and 500 becomes 200.
        var limit = Math.Clamp(request.Max, 1, 200);
        var currency = this.currency;
        var rows = writer.Read(connection => CatalogRead.Many(connection, Sql, statement =>
            {
                raw.sqlite3_bind_text(statement, 1, "%" + tail);
                raw.sqlite3_bind_text(statement, 2, tail);
                raw.sqlite3_bind_int(statement, 3, limit);
            },
            statement => new Row(
                Text(statement, 0), InventoryRead.Uid(statement, 1), InventoryRead.Uid(statement, 2),
                raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL ? null : (DeviceCondition)raw.sqlite3_column_int(statement, 3),
                Nullable(statement, 4), Text(statement, 5),
                Text(statement, 6), Text(statement, 7), Text(statement, 8), Nullable(statement, 9),
                Text(statement, 10), Text(statement, 11), raw.sqlite3_column_int(statement, 12))));
        // Evaluated once per call. When false, every match carries null for PTA and facts_json is
        // never parsed.
        var asks = DeviceFactsPolicy.AsksForPta(country);
        var result = new List<DeviceTailMatch>();
        // The deconstruction order must match Row's positional order, which follows column indexes
        // 0 to 12.
        foreach (var (code, unit, product, condition, unitPrice, facts, name, sku, unitCode, productPrice, brand, category, held) in rows)
        {
            // A unit price that is null, or zero or less, falls back to the product's retail
            // price. For example, unit 0 with retail 1500000 gives 1500000, and both null give no
            // money.
            var price = unitPrice is > 0 ? unitPrice : productPrice;
            result.Add(new DeviceTailMatch(unit, product, code, name, sku, unitCode,
                price is { } value ? Money.FromScaledUnits(value, currency) : null,
                brand, category, held, condition, asks ? Pta(facts) : null));
        }
        return result;
    }

    /// <summary>
    /// Only a FormatException from parsing is turned into null; other exception types propagate.
    /// </summary>
    private static bool? Pta(string json)
    {
        try
        {
            return DeviceFacts.Parse(json).PtaApproved;
        }
        catch (FormatException)
        {
            // A corrupt row reports UNSPECIFIED - never a screen crash.
            return null;
        }
    }

    private static long? Nullable(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// One record per result row, with fields in column order. Held is the product's count of
    /// InStock or ToCheck pieces.
    /// </summary>
    private sealed record Row(
        string Code,
        Guid Unit,
        Guid Product,
        DeviceCondition? Condition,
        long? UnitPrice,
        string Facts,
        string Name,
        string Sku,
        string UnitCode,
        long? ProductPrice,
        string Brand,
        string Category,
        int Held);
}
