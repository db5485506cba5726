/*
 * Stores variant axes, their values and each variant's coordinates in SQLite through the shared
 * writer. Reads run through writer.Read and map rows by fixed column positions; saves go through
 * writer.Submit and block until the write finishes. Each save takes fresh timestamps from one
 * stamp and binds the device and time columns after the data columns. WriteCoordinates is static
 * and runs on a connection the caller supplies, so it joins whatever transaction that caller has
 * open rather than opening its own.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The variant axes (<c>product_attribute</c>), their values (<c>product_attribute_value</c>) and
/// where each variant sits on them (<c>variant_attribute_value</c>: one value per axis per variant).
/// An axis or value no longer used is archived, never deleted.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class SqliteVariantStore : IVariantStore
{
    /// <summary>
    /// ReadAttribute reads these columns by position (uid at 0 through state at 5), so any reorder
    /// here must be matched there.
    /// </summary>
    private const string AttributeColumns = "uid, name, name_urdu, code, display_order, state";
    /// <summary>
    /// The coalesce keeps column 5 from being NULL; ValuesWithUsage appends its usage count after
    /// these eight columns and reads it at index 8.
    /// </summary>
    private const string ValueColumns = "uid, attribute_uid, name, name_urdu, code, coalesce(label_code, ''), display_order, state";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// One stamp serves every save; each save calls Take for its own timestamps.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteVariantStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<ProductAttribute> Attributes(bool includeArchived = false) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {AttributeColumns} FROM product_attribute WHERE ?1 = 1 OR state = ?2 ORDER BY display_order, name COLLATE NOCASE, uid;"),
        statement => BindFilter(statement, includeArchived), ReadAttribute));

    /// <inheritdoc />
    public ProductAttribute? FindAttribute(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {AttributeColumns} FROM product_attribute WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadAttribute));

    /// <inheritdoc />
    public ProductAttribute? FindAttributeByCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The code match ignores case, and when several rows share a code the one with the lowest
        // stored state value, then the lowest uid, is returned.
        return writer.Read(connection => CatalogRead.One(connection,
            FormattableString.Invariant($"SELECT {AttributeColumns} FROM product_attribute WHERE code = ?1 COLLATE NOCASE ORDER BY state, uid LIMIT 1;"),
            statement => sqlite3_bind_text(statement, 1, code), ReadAttribute));
    }

    /// <inheritdoc />
    public IReadOnlyList<ProductAttributeValue> Values(Guid attributeUid, bool includeArchived = false) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {ValueColumns} FROM product_attribute_value WHERE attribute_uid = ?3 AND (?1 = 1 OR state = ?2) ORDER BY display_order, name COLLATE NOCASE, uid;"),
        statement =>
        {
            // ?1 and ?2 are the archive filter that BindFilter fills, so the attribute uid takes
            // ?3.
            BindFilter(statement, includeArchived);
            SecurityRowStamp.BindUid(statement, 3, attributeUid);
        },
        ReadValue));

    /// <inheritdoc />
    public ProductAttributeValue? FindValue(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {ValueColumns} FROM product_attribute_value WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadValue));

    /// <inheritdoc />
    public void SaveAttribute(ProductAttribute attribute)
    {
        ArgumentNullException.ThrowIfNull(attribute);
        // Timestamps are taken before the statement runs, so the row carries the moment of the
        // save.
        var timestamps = stamp.Take();
        // The upsert rewrites every column but uid on a clash, so the same call both creates a new
        // axis and updates an existing one, including its state when archiving.
        Execute("""
            INSERT INTO product_attribute (uid, name, name_urdu, code, display_order, state,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12)
            ON CONFLICT(uid) DO UPDATE SET name = excluded.name, name_urdu = excluded.name_urdu, code = excluded.code,
              display_order = excluded.display_order, state = excluded.state, device_ordinal = excluded.device_ordinal,
              occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, attribute.Uid);
                // Null text is stored as an empty string rather than NULL.
                sqlite3_bind_text(statement, 2, attribute.Name ?? string.Empty);
                sqlite3_bind_text(statement, 3, attribute.NameUrdu ?? string.Empty);
                sqlite3_bind_text(statement, 4, attribute.Code ?? string.Empty);
                sqlite3_bind_int(statement, 5, attribute.DisplayOrder);
                sqlite3_bind_int(statement, 6, (int)attribute.State);
                // The placeholders from ?7 through ?12 hold the device ordinal and the time
                // columns, in the order the column list names them.
                stamp.BindDeviceAndTime(statement, 7, timestamps);
            });
    }

    /// <inheritdoc />
    public void SaveValue(ProductAttributeValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var timestamps = stamp.Take();
        Execute("""
            INSERT INTO product_attribute_value (uid, attribute_uid, name, name_urdu, code, label_code, display_order, state,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14)
            ON CONFLICT(uid) DO UPDATE SET attribute_uid = excluded.attribute_uid, name = excluded.name, name_urdu = excluded.name_urdu,
              code = excluded.code, label_code = excluded.label_code, display_order = excluded.display_order, state = excluded.state,
              device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, value.Uid);
                // The attribute uid is also replaced on conflict, so saving a value with a
                // different AttributeUid moves it to that axis.
                SecurityRowStamp.BindUid(statement, 2, value.AttributeUid);
                sqlite3_bind_text(statement, 3, value.Name ?? string.Empty);
                sqlite3_bind_text(statement, 4, value.NameUrdu ?? string.Empty);
                sqlite3_bind_text(statement, 5, value.Code ?? string.Empty);
                sqlite3_bind_text(statement, 6, value.LabelCode ?? string.Empty);
                sqlite3_bind_int(statement, 7, value.DisplayOrder);
                sqlite3_bind_int(statement, 8, (int)value.State);
                // The device and time columns here start at ?9 because this table has two more
                // data columns than the attribute table.
                stamp.BindDeviceAndTime(statement, 9, timestamps);
            });
    }

    /// <summary>Every value, archived ones too, with how many variants sit on it.</summary>
    public IReadOnlyList<AttributeValueUsage> ValuesWithUsage() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"""
            SELECT {ValueColumns}, (SELECT count(*) FROM variant_attribute_value v WHERE v.value_uid = product_attribute_value.uid)
            FROM product_attribute_value ORDER BY attribute_uid, display_order, name COLLATE NOCASE, uid;
            """), null,
        statement => new AttributeValueUsage(ReadValue(statement), sqlite3_column_int(statement, 8))));

    /// <inheritdoc />
    public bool IsValueInUse(Guid valueUid) => ProductsCarrying(valueUid) > 0;

    /// <inheritdoc />
    public int ProductsCarrying(Guid valueUid) => writer.Read(connection => CatalogRead.Count(connection,
        "SELECT count(DISTINCT product_uid) FROM variant_attribute_value WHERE value_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, valueUid)));

    /// <inheritdoc />
    public IReadOnlyList<VariantCoordinate> CoordinatesOf(Guid productUid) => writer.Read(connection => CatalogRead.Many(connection, """
        SELECT v.attribute_uid, v.value_uid FROM variant_attribute_value v
        LEFT JOIN product_attribute a ON a.uid = v.attribute_uid
        WHERE v.product_uid = ?1 ORDER BY a.display_order, v.attribute_uid;
        """,
        statement => SecurityRowStamp.BindUid(statement, 1, productUid), ReadCoordinate));

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> CoordinatesUnder(Guid parentUid) => CoordinatesUnderMany([parentUid]);

    /// <summary>Every variant of the given parents, each with its coordinates in axis order.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> CoordinatesUnderMany(IReadOnlyList<Guid> parentUids)
    {
        ArgumentNullException.ThrowIfNull(parentUids);
        var coordinates = new Dictionary<Guid, List<VariantCoordinate>>();
        // Duplicate parent uids are dropped so none is bound twice; for example, [A, A, B] queries
        // only A and B.
        var parents = parentUids.Distinct().ToArray();
        // An empty input returns an empty dictionary without touching the datastore.
        if (parents.Length > 0)
        {
            writer.Read(connection =>
            {
                // Splitting into chunks of 500 bounds the number of parameters in each statement;
                // for example, 1,200 parents run as queries of 500, 500 and 200.
                foreach (var chunk in parents.Chunk(500))
                {
                    // Builds the placeholder list "?1, ?2, …" with one entry per uid in this
                    // chunk, matching the bind loop below.
                    var holes = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
                    // The LEFT JOINs keep a child product that has no coordinate rows; it comes
                    // back once with NULL coordinate columns.
                    foreach (var (product, coordinate) in CatalogRead.Many(connection, FormattableString.Invariant($"""
                        SELECT p.uid, v.attribute_uid, v.value_uid FROM product p
                        LEFT JOIN variant_attribute_value v ON v.product_uid = p.uid
                        LEFT JOIN product_attribute a ON a.uid = v.attribute_uid
                        WHERE p.parent_uid IN ({holes}) ORDER BY p.uid, a.display_order, v.attribute_uid;
                        """),
                        statement =>
                        {
                            for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                        },
                        statement => (Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                            sqlite3_column_type(statement, 1) == SQLITE_NULL ? (VariantCoordinate?)null
                                : new VariantCoordinate(Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)), Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 2))))))
                    {
                        // The entry is created before the null check, so a child product without
                        // coordinates still appears, with an empty list.
                        if (!coordinates.TryGetValue(product, out var list))
                        {
                            coordinates[product] = list = [];
                        }

                        // Rows come back ordered by product and then axis display order, so each
                        // list ends up in axis order.
                        if (coordinate is { } point)
                        {
                            list.Add(point);
                        }
                    }
                }

                // The return value of the read is unused; results are gathered in the dictionary
                // above.
                return 0;
            });
        }

        // Copies into a dictionary whose values are typed as read-only lists for the caller.
        return coordinates.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<VariantCoordinate>)pair.Value);
    }

    /// <summary>
    /// Each save is its own submission to the writer, with no explicit transaction around it, and
    /// the caller waits for it to complete.
    /// </summary>
    private void Execute(string sql, Action<sqlite3_stmt> bind) => writer.Submit(connection =>
    {
        SecurityRowStamp.Execute(connection, sql, bind);
        return 0;
    }).GetAwaiter().GetResult();

    /// <summary>
    /// With includeArchived true, ?1 = 1 matches every row; with false, only rows whose state
    /// equals Active pass, so any other state is left out.
    /// </summary>
    private static void BindFilter(sqlite3_stmt statement, bool includeArchived)
    {
        sqlite3_bind_int(statement, 1, includeArchived ? 1 : 0);
        sqlite3_bind_int(statement, 2, (int)ProductState.Active);
    }

    /// <summary>
    /// Reads the attribute uid from column 0 and the value uid from column 1, the order
    /// CoordinatesOf selects them in.
    /// </summary>
    private static VariantCoordinate ReadCoordinate(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)));

    private static ProductAttribute ReadAttribute(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Name = Text(statement, 1),
        NameUrdu = Text(statement, 2),
        Code = Text(statement, 3),
        DisplayOrder = sqlite3_column_int(statement, 4),
        State = (ProductState)sqlite3_column_int(statement, 5),
    };

    private static ProductAttributeValue ReadValue(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        AttributeUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Name = Text(statement, 2),
        NameUrdu = Text(statement, 3),
        Code = Text(statement, 4),
        LabelCode = Text(statement, 5),
        DisplayOrder = sqlite3_column_int(statement, 6),
        State = (ProductState)sqlite3_column_int(statement, 7),
    };

    /// <summary>
    /// Replaces one variant's coordinates (its value on each attribute) in
    /// <c>variant_attribute_value</c>, on the caller's connection.
    /// </summary>
    public static void WriteCoordinates(DatastoreConnection connection, Guid productUid, IReadOnlyList<VariantCoordinate> coordinates)
    {
        // Connection and coordinate list are both required; productUid is bound as given.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(coordinates);
        // All existing coordinates of the product are deleted first, so an empty list leaves the
        // variant with none, and a new list fully replaces the old one.
        SecurityRowStamp.Execute(connection, "DELETE FROM variant_attribute_value WHERE product_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid));
        // Each coordinate becomes one row; the rows become all-or-nothing only when the caller's
        // connection is inside a transaction.
        foreach (var coordinate in coordinates)
        {
            SecurityRowStamp.Execute(connection,
                "INSERT INTO variant_attribute_value (product_uid, attribute_uid, value_uid) VALUES (?1, ?2, ?3);",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, productUid);
                    SecurityRowStamp.BindUid(statement, 2, coordinate.AttributeUid);
                    SecurityRowStamp.BindUid(statement, 3, coordinate.ValueUid);
                });
        }
    }

    /// <summary>
    /// A NULL column reads as an empty string, so mapped names and codes are never null.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
