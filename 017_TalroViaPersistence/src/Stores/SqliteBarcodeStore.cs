/*
 * Maps barcode values to products and packs in product_barcode, with single and batched lookups, a
 * per-product listing, insert and delete. Lookups go through writer.Read, and Add and Remove are
 * submitted to the DatastoreWriter and waited on before returning. InsertOn is the shared insert
 * and can also run inside another caller's transaction. ReadRow is the shared reader for all three
 * queries, which select the same Columns list in the same order.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The barcodes in <c>product_barcode</c>: each value names one product (or one of its packs, with
/// the quantity a scan counts). The symbology is stored by name.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteBarcodeStore : IBarcodeStore
{
    /// <summary>
    /// ReadRow reads columns by position, so this order (value, product, symbology, multiplier,
    /// pack) must match its indices 0 to 4.
    /// </summary>
    private const string Columns = "value, product_uid, symbology, quantity_multiplier, pack_uid";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly int deviceOrdinal;

    public SqliteBarcodeStore(DatastoreWriter writer, IClock clock, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    public BarcodeAssignment? Find(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return writer.Read(connection => CatalogRead.One(connection,
            FormattableString.Invariant($"SELECT {Columns} FROM product_barcode WHERE value = ?1 LIMIT 1;"),
            statement => sqlite3_bind_text(statement, 1, value), ReadRow));
    }

    /// <inheritdoc />
    public IReadOnlyList<BarcodeAssignment> FindAny(IReadOnlyCollection<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Nulls and empty strings are dropped and repeats collapse under ordinal, case-sensitive
        // comparison, so ["A", "a", "A", ""] queries two values.
        var wanted = values.Where(value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.Ordinal).ToArray();
        if (wanted.Length == 0)
        {
            return [];
        }

        return writer.Read(connection =>
        {
            var found = new List<BarcodeAssignment>();
            // Values go in batches of at most 500 placeholders per statement; 1,200 values run
            // three queries of 500, 500 and 200. Rows are sorted by value within each batch only,
            // and values with no row are simply absent from the result.
            foreach (var chunk in wanted.Chunk(500))
            {
                found.AddRange(CatalogRead.Many(connection,
                    FormattableString.Invariant($"SELECT {Columns} FROM product_barcode WHERE value IN ({string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")))}) ORDER BY value;"),
                    statement =>
                    {
                        for (var index = 0; index < chunk.Length; index++) sqlite3_bind_text(statement, index + 1, chunk[index]);
                    },
                    ReadRow));
            }

            return (IReadOnlyList<BarcodeAssignment>)found;
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<BarcodeAssignment> ForProduct(Guid productUid) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM product_barcode WHERE product_uid = ?1 ORDER BY pack_uid IS NOT NULL, occurred_at_utc, value;"),
        statement => SecurityRowStamp.BindUid(statement, 1, productUid), ReadRow));

    /// <inheritdoc />
    public void Add(BarcodeAssignment assignment)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        // The time is read before queuing, so the row records when Add was called rather than when
        // the writer ran it.
        var now = SecurityRowStamp.ToMicroseconds(clock.Effective);
        writer.Submit(connection =>
        {
            InsertOn(connection, assignment, deviceOrdinal, now);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void Remove(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        writer.Submit(connection =>
        {
            // Removing a value that has no row deletes nothing and raises no error.
            SecurityRowStamp.Execute(connection, "DELETE FROM product_barcode WHERE value = ?1;",
                statement => sqlite3_bind_text(statement, 1, value));
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Inserts one barcode inside the caller's transaction.</summary>
    internal static void InsertOn(DatastoreConnection connection, BarcodeAssignment assignment, int deviceOrdinal, long nowMicroseconds) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO product_barcode (value, product_uid, symbology, quantity_multiplier, pack_uid, device_ordinal, occurred_at_utc)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);
            """,
            statement =>
            {
                sqlite3_bind_text(statement, 1, assignment.Value);
                SecurityRowStamp.BindUid(statement, 2, assignment.ProductUid);
                // The symbology is stored by its enum name, which ReadRow parses back.
                sqlite3_bind_text(statement, 3, assignment.Symbology.ToString());
                // A multiplier below 1 is stored as 1, so 0 or -3 become 1 and a stored row counts
                // at least one unit per scan.
                sqlite3_bind_int(statement, 4, Math.Max(1, assignment.QuantityMultiplier));
                CatalogRead.BindNullableUid(statement, 5, assignment.PackUid);
                sqlite3_bind_int(statement, 6, deviceOrdinal);
                sqlite3_bind_int64(statement, 7, nowMicroseconds);
            });

    /// <summary>The symbology a typed value most plainly is: thirteen digits read as EAN-13.</summary>
    internal static BarcodeSymbology SymbologyOf(string value) =>
        value.Length == 13 && value.All(char.IsAsciiDigit) ? BarcodeSymbology.Ean13 : BarcodeSymbology.Code128;

    /// <summary>
    /// A NULL symbology, or a name that does not parse, reads as Other; a NULL multiplier reads as
    /// 1, matching the floor InsertOn applies.
    /// </summary>
    private static BarcodeAssignment ReadRow(sqlite3_stmt statement) => new(
        sqlite3_column_text(statement, 0).utf8_to_string(),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Enum.TryParse<BarcodeSymbology>(sqlite3_column_type(statement, 2) == SQLITE_NULL ? null : sqlite3_column_text(statement, 2).utf8_to_string(), out var symbology)
            ? symbology : BarcodeSymbology.Other,
        sqlite3_column_type(statement, 3) == SQLITE_NULL ? 1 : sqlite3_column_int(statement, 3),
        CatalogRead.NullableUid(statement, 4));
}
