/*
 * Turns the shared catalogue into one tagged payload per row and applies incoming payloads back to
 * SQLite. The catalogue covers brands, categories, units, attributes, attribute values and
 * products, and a product carries its barcodes, tags, variant values, packs and warranty covers.
 * Rows rebuilds every payload from the tables on each call: Manifest hashes them, and Read filters
 * them by uid. Write reads the leading root number to pick a table and checks that the uid in the
 * body matches the envelope key. It then upserts the row inside a savepoint and, for a product,
 * rewrites the children and trailing fields in the same order EncodeProducts wrote them. The
 * reader is consumed strictly in sequence, so the encode and decode orders must stay in step value
 * for value.
 */
using System.Globalization;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The one catalogue region the sync flag unlocks together, since a product's variant values and
/// prices mean nothing without the attributes and the packs they point at.
///
/// <para>Eleven tables travel under one manifest, and nothing here is a mirror of them. A product
/// is one row of <c>product</c> plus its barcodes, tags, variant values, packs and cover in one
/// envelope. Stock, batches, serials and movements are each one
/// store's own and are not in the manifest at all: a sale in Peshawar must not arrive in Karachi
/// as a Karachi sale.</para>
/// </summary>
[EditionFeature(Feature.MultiStoreSync)]
public sealed class SqliteProductSharedHandler : ISharedEntityHandler
{
    // The six roots a catalogue payload can open with.
    private const int RootProduct = 1;
    /// <summary>
    /// Each root is the first value Encode or EncodeProducts writes and the value Write switches on
    /// to choose the target table, so both sides of a sync must agree on these numbers.
    /// </summary>
    private const int RootBrand = 2;
    private const int RootCategory = 3;
    private const int RootUnit = 4;
    private const int RootAttribute = 5;
    private const int RootAttributeValue = 6;

    private readonly DatastoreConnection connection;
    /// <summary>
    /// Supplies the device ordinal and time values bound after the shared columns of each upserted
    /// root row and each stamped child row.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    /// <summary>
    /// Bound directly into pack rows and barcode rows, next to the time taken from the stamp.
    /// </summary>
    private readonly int deviceOrdinal;

    /// <summary>
    /// These are positions in Product's column list: "name" is index 1 and "sku" is index 8.
    /// ClashOf reads the decoded values by them, so reordering Product's columns means moving these
    /// too.
    /// </summary>
    private const int NameColumn = 1;
    private const int SkuColumn = 8;

    /// <summary>
    /// Column order here is the wire order of a product payload. "uid" must stay first, because
    /// Write reads values[0] as the 16-byte uid and EncodeProducts reads the uid from result column
    /// 0.
    /// </summary>
    private static readonly SharedTable Product = new("product", "uid",
    [
        "uid", "name", "name_urdu", "receipt_name", "unit_code", "retail_price_e4",
        "price_tax_inclusive", "cost_price_e4", "sku", "product_code", "category_uid", "brand_uid",
        "tax_group_uid", "type", "state", "is_incomplete", "is_weighed", "description", "kitchen_name",
        "is_loose_sale_allowed", "markup_bp", "min_selling_price_e4", "price_change_allowed",
        "discount_prohibited", "is_favourite", "tile_colour", "expiry_tracked", "batch_tracked",
        "expiry_return_days", "expiry_discount_days", "on_expiry_action", "returnable_to_supplier",
        "warranty_months", "warranty_terms", "generic_name", "salt_composition", "strength",
        "dosage_form", "shelf_location", "parent_uid", "variant_key", "serial_capture_mode",
        "image_hash", "device_type"
    ]);

    private static readonly SharedTable Brand = new("brand", "uid",
        ["uid", "name", "name_urdu", "is_archived"]);

    private static readonly SharedTable Category = new("category", "uid",
    [
        "uid", "name", "name_urdu", "parent_uid", "colour", "display_order",
        "default_tax_group_uid", "is_archived", "expiry_tracked_default", "batch_tracked_default",
        "expiry_return_days", "expiry_discount_days", "on_expiry_action"
    ]);

    private static readonly SharedTable Unit = new("unit", "uid",
        ["uid", "code", "name", "name_urdu", "abbreviation", "decimal_places", "is_weight",
        "base_code", "factor_to_base", "is_archived", "class"]);

    private static readonly SharedTable Attribute = new("product_attribute", "uid",
        ["uid", "name", "name_urdu", "code", "display_order", "state"]);

    private static readonly SharedTable AttributeValue = new("product_attribute_value", "uid",
        ["uid", "attribute_uid", "name", "name_urdu", "code", "display_order", "state"]);

    /// <summary>
    /// Child tables are keyed by product_uid rather than their own uid. ReadChildren uses that key
    /// column to rebind each child row to the product being written.
    /// </summary>
    private static readonly SharedTable Barcode = new("product_barcode", "product_uid",
        ["value", "product_uid", "symbology", "quantity_multiplier", "pack_uid"]);

    /// <summary>
    /// Pack rows are upserted on their own uid in ReplaceChildren, and that upsert skips the first
    /// column when building its assignments, so "uid" must stay first here.
    /// </summary>
    private static readonly SharedTable Pack = new("product_pack", "product_uid",
        ["uid", "product_uid", "unit_code", "factor", "sell_price_e4", "cost_e4",
        "is_sold", "is_bought", "is_default_sell", "is_default_buy", "is_archived", "ordinal"]);

    private static readonly SharedTable Tag = new("product_tag", "product_uid",
        ["product_uid", "tag"]);

    private static readonly SharedTable Cover = new("product_warranty_cover", "product_uid",
        ["product_uid", "position", "kind", "name", "length", "unit", "start_rule"]);

    private static readonly SharedTable VariantValue = new("variant_attribute_value", "product_uid",
        ["product_uid", "attribute_uid", "value_uid"]);

    /// <summary>
    /// Lists the eleven tables carried under this handler's single manifest kind, namely the six
    /// root tables and the five product child tables.
    /// </summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } =
    [
        Product, Brand, Category, Unit, Attribute, AttributeValue,
        Barcode, Tag, VariantValue, Pack, Cover
    ];

    public SqliteProductSharedHandler(DatastoreConnection connection, IClock clock,
        Func<TimeConfidence> confidence, int deviceOrdinal, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        this.deviceOrdinal = deviceOrdinal;
        this.currency = currency;
        // The stamp uses the same device ordinal that ReadChildren and the pack upsert bind
        // directly, so every row written by this handler carries one device identity.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public SharedEntityKind Kind => SharedEntityKind.Product;

    /// <summary>
    /// The hash covers the whole payload, so a change to any barcode, pack, cover, MRP or pharmacy
    /// field changes the owning product's manifest entry.
    /// </summary>
    public IReadOnlyList<SharedManifestEntry> Manifest() =>
        Rows().Select(row => new SharedManifestEntry(Kind,
            SharedEntityKey.ForUid(row.Uid),
            SharedRowCodec.ContentHash(row.Payload))).ToList();

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Composite keys are dropped, and a uid with no matching row yields nothing. For example,
        // asking for two uids of which only one exists returns one row.
        var wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
        return Rows().Where(row => wanted.Contains(row.Uid))
            .Select(row => new SharedRow(Kind, SharedEntityKey.ForUid(row.Uid),
                SharedRowCodec.ContentHash(row.Payload), row.Payload)).ToList();
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException(
                $"A {row.Kind} row reached the product handler.");
        }
        if (row.Key.IsComposite)
        {
            throw new InvalidOperationException(
                "A catalogue row is named by its uid, never by a composite key.");
        }

        // The reader is consumed front to back. The root comes first, then the table's columns,
        // then, for products, the children and trailing fields.
        var reader = new SharedRowCodec.Reader(row.Payload);
        var root = reader.ReadNumber() ?? throw new InvalidOperationException(
            "A catalogue payload declares no root.");
        var table = root switch
        {
            RootProduct => Product,
            RootBrand => Brand,
            RootCategory => Category,
            RootUnit => Unit,
            RootAttribute => Attribute,
            RootAttributeValue => AttributeValue,
            _ => throw new InvalidOperationException(
                $"A catalogue payload declares root {root}, which this build does not carry.")
        };
        // Decodes exactly as many values as the chosen table has columns, leaving the reader at
        // the first child count when the root is a product.
        var values = SharedTableRows.Decode(reader, table.Columns.Count);
        var bytes = values[0] as byte[];
        // A uid is carried as 16 raw bytes in the first column. Anything else, including null,
        // aborts the write before the savepoint is opened.
        if (bytes is not { Length: 16 })
        {
            throw new InvalidOperationException(
                "A catalogue payload carries no uid in its first column.");
        }
        var uid = new Guid(bytes, bigEndian: true);
        if (uid != row.Key.Uid)
        {
            throw new InvalidOperationException(
                $"A {table.Name} payload describes {uid:N} and arrived keyed {row.Key}. " +
                "A body and its envelope naming two rows is never applied to either.");
        }

        // Taken once, so the root row and every stamped child row written for it share one device
        // ordinal and one occurred-at time.
        var timestamps = stamp.Take();
        // The savepoint makes the root row, its children and its trailing updates succeed or roll
        // back as one unit.
        SqliteCall.Execute(connection.Handle, "SAVEPOINT shared_apply_row;");
        try
        {
            // Upsert, never replace: REPLACE removes a row as well as rewriting it, and removing a
            // product or a pack row is a cascade (a barcode, a serial, a batch, a cover and the
            // rows that still count them), which is local state this store legitimately holds.
            SharedTableRows.Execute(connection, SharedTableRows.Upsert(table, [table.KeyColumn]),
                statement =>
                {
                    // Shared columns bind to ?1 through ?n, and the device and time stamps follow
                    // at n+1 onwards.
                    SharedTableRows.Bind(statement, values);
                    stamp.BindDeviceAndTime(statement, table.Columns.Count + 1, timestamps);
                });

            if (root == RootProduct)
            {
                // Consumes the rest of the payload. Search terms are rebuilt only after the
                // product row and its children are in place.
                ReplaceChildren(uid, reader, timestamps);
                // The product's search terms follow its new words.
                SqliteProductStore.ReplaceTermsFor(connection, uid, currency);
            }
            else if (root == RootAttributeValue && !reader.AtEnd)
            {
                // Runs only when bytes remain after the shared columns. A payload that ends there
                // leaves the stored label_code as it was.
                WriteAttributeValueLabelCode(uid, reader);
            }
            // Releasing folds the row's changes into whatever transaction encloses the savepoint.
            SqliteCall.Execute(connection.Handle, "RELEASE shared_apply_row;");
            return null;
        }
        catch (SqliteOperationException exception) when (root == RootProduct && exception.ResultCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // Only product writes turn a constraint failure into a refusal. The same failure on
            // any other root reaches the catch below and is rethrown.
            RollBackSavepoint();
            // A product that breaks a constraint arrived sharing a SKU with one already here. It is
            // refused, never merged: a shelf of two kinds of thing is a defect either way.
            return ClashOf(uid, values);
        }
        catch
        {
            // Any other failure undoes everything written for this row before the exception
            // propagates.
            RollBackSavepoint();
            throw;
        }
    }

    private void RollBackSavepoint()
    {
        // ROLLBACK TO undoes the changes but leaves the savepoint open, so the RELEASE that
        // follows is needed to close it.
        SqliteCall.Execute(connection.Handle, "ROLLBACK TO shared_apply_row;");
        SqliteCall.Execute(connection.Handle, "RELEASE shared_apply_row;");
    }

    /// <summary>
    /// Looks for another product already holding the incoming SKU. If one is found, the refusal
    /// names that product's uid and the SKU. Otherwise it carries Guid.Empty and the incoming name.
    /// </summary>
    private SharedRefusal ClashOf(Guid uid, IReadOnlyList<object?> values)
    {
        // A null or non-text SKU becomes empty, which skips the lookup below. For example, a
        // product with no SKU is refused by its name with no other uid.
        var sku = values[SkuColumn] as string ?? string.Empty;
        var name = values[NameColumn] as string ?? string.Empty;
        var other = Guid.Empty;
        if (sku.Length > 0)
        {
            var found = CatalogRead.Many(connection,
                "SELECT uid FROM product WHERE sku = ?1 AND uid <> ?2 LIMIT 1;",
                statement =>
                {
                    SQLitePCL.raw.sqlite3_bind_text(statement, 1, sku);
                    SecurityRowStamp.BindUid(statement, 2, uid);
                },
                statement => SharedTableRows.ReadUid(statement, 0));
            if (found.Count > 0)
            {
                other = found[0];
            }
        }
        return new SharedRefusal(Kind, uid, other,
            other != Guid.Empty ? sku : name, SharedRefusalReason.NaturalKeyClash);
    }

    /// <summary>
    /// Reads, in order: barcodes, tags, variant values, packs, covers, cover audiences, then the
    /// MRP, storage conditions and medicine flag. This matches the write order in EncodeProducts.
    /// </summary>
    private void ReplaceChildren(Guid productUid, SharedRowCodec.Reader reader,
        DocumentTimestamps timestamps)
    {
        // Barcodes, tags and variant values are replaced wholesale. Packs are merged row by row by
        // uid, so a pack this store's own rows point at is never deleted.
        for (var table = 0; table < 3; table++)
        {
            // One DELETE per table, run in the order barcode, tag, variant value.
            SharedTableRows.Execute(connection,
                string.Create(CultureInfo.InvariantCulture, $"DELETE FROM {new[] { Barcode, Tag, VariantValue }[table].Name} WHERE product_uid = ?1;"),
                statement => SecurityRowStamp.BindUid(statement, 1, productUid));
        }

        // Barcodes take two extra stamp columns (device ordinal and time). Tags and variant values
        // take none.
        ReadChildren(Barcode, reader, timestamps, 2, productUid);
        ReadChildren(Tag, reader, timestamps, 0, productUid);
        ReadChildren(VariantValue, reader, timestamps, 0, productUid);
        // A missing count reads as zero.
        var packs = reader.ReadNumber() ?? 0L;
        // With zero packs carried, the product's existing packs keep their archived and default
        // flags untouched.
        if (packs > 0)
        {
            // Every pack is archived and loses its defaults first; the carried packs then restate
            // their own.
            SharedTableRows.Execute(connection,
                "UPDATE product_pack SET is_archived = 1, is_default_sell = 0, is_default_buy = 0 WHERE product_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, productUid));

            // For Pack's 12 columns this yields placeholders ?1 to ?14, where ?13 is the device
            // ordinal and ?14 is the occurred-at time.
            var columns = string.Join(", ", Pack.Columns);
            var values = string.Join(", ", Enumerable.Range(1, Pack.Columns.Count + 2)
                .Select(i => string.Create(CultureInfo.InvariantCulture, $"?{i}")));
            // Every column but uid is overwritten on conflict, so a carried pack comes back
            // un-archived with the payload's default flags.
            var assignments = string.Join(", ", Pack.Columns.Skip(1)
                .Concat(["device_ordinal", "occurred_at_utc"])
                .Select(column => string.Create(CultureInfo.InvariantCulture, $"{column} = excluded.{column}")));
            for (var i = 0L; i < packs; i++)
            {
                // Each pack's values are decoded in place, so all of them must be read before the
                // cover count that follows.
                var pack = SharedTableRows.Decode(reader, Pack.Columns.Count);
                SharedTableRows.Execute(connection,
                    string.Create(CultureInfo.InvariantCulture, $"INSERT INTO product_pack ({columns}, device_ordinal, occurred_at_utc) VALUES ({values}) " +
                    $"ON CONFLICT (uid) DO UPDATE SET {assignments};"),
                    statement =>
                    {
                        SharedTableRows.Bind(statement, pack);
                        SQLitePCL.raw.sqlite3_bind_int(statement, Pack.Columns.Count + 1, deviceOrdinal);
                        SQLitePCL.raw.sqlite3_bind_int64(statement, Pack.Columns.Count + 2,
                            SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                    });
            }
        }

        // The warranty cover rows are replaced wholesale.
        SharedTableRows.Execute(connection, "DELETE FROM product_warranty_cover WHERE product_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid));
        // Covers, like tags and variant values, take no stamp columns.
        ReadChildren(Cover, reader, timestamps, 0, productUid);
        // Each cover row's audience trails as one number per row, in position order; an older peer
        // sends none.
        if (!reader.AtEnd)
        {
            // Each audience sets applies_to on the cover whose position equals its index in the
            // list. A missing value defaults to 1.
            var priced = reader.ReadNumber() ?? 0L;
            for (var i = 0L; i < priced; i++)
            {
                var applies = reader.ReadNumber() ?? 1L;
                // The lambda binds this copy of the index as the position.
                var pos = i;
                SharedTableRows.Execute(connection, "UPDATE product_warranty_cover SET applies_to = ?3 WHERE product_uid = ?1 AND position = ?2;",
                    statement => { SecurityRowStamp.BindUid(statement, 1, productUid); SQLitePCL.raw.sqlite3_bind_int64(statement, 2, pos); SQLitePCL.raw.sqlite3_bind_int64(statement, 3, applies); });
            }
        }
        // The MRP is carried as one trailing number.
        if (!reader.AtEnd)
        {
            // A null MRP binds SQL NULL and so clears any stored MRP. The encoder writes null when
            // the column is unset.
            var mrp = reader.ReadNumber();
            SharedTableRows.Execute(connection, "UPDATE product SET mrp_e4 = ?2 WHERE uid = ?1;",
                statement => { SecurityRowStamp.BindUid(statement, 1, productUid); if (mrp is long v) SQLitePCL.raw.sqlite3_bind_int64(statement, 2, v); else SQLitePCL.raw.sqlite3_bind_null(statement, 2); });
        }
        // The pharmacy profile: the storage guidance and the medicine flag.
        if (!reader.AtEnd)
        {
            // A missing storage text is stored as an empty string.
            var storage = reader.ReadText() ?? string.Empty;
            SharedTableRows.Execute(connection, "UPDATE product SET storage_conditions = ?2 WHERE uid = ?1;",
                statement => { SecurityRowStamp.BindUid(statement, 1, productUid); SQLitePCL.raw.sqlite3_bind_text(statement, 2, storage); });
        }
        if (!reader.AtEnd)
        {
            // Any nonzero number is stored as 1.
            var medicine = reader.ReadNumber() ?? 0L;
            SharedTableRows.Execute(connection, "UPDATE product SET is_medicine = ?2 WHERE uid = ?1;",
                statement => { SecurityRowStamp.BindUid(statement, 1, productUid); SQLitePCL.raw.sqlite3_bind_int64(statement, 2, medicine == 0 ? 0 : 1); });
        }
        // A product carrying any medicine identity is flagged as a medicine, also when an older
        // peer sent no flag.
        SharedTableRows.Execute(connection,
            "UPDATE product SET is_medicine = 1 WHERE uid = ?1 AND is_medicine = 0 AND (trim(generic_name) <> '' OR trim(salt_composition) <> '' OR trim(strength) <> '' OR trim(dosage_form) <> '' OR trim(storage_conditions) <> '');",
            statement => SecurityRowStamp.BindUid(statement, 1, productUid));
    }

    /// <summary>
    /// stampColumns is either 2 (the device ordinal and occurred-at time are appended) or 0 (no
    /// stamp columns).
    /// </summary>
    private void ReadChildren(SharedTable child, SharedRowCodec.Reader reader,
        DocumentTimestamps timestamps, int stampColumns, Guid productUid)
    {
        var count = reader.ReadNumber() ?? 0L;
        for (var i = 0L; i < count; i++)
        {
            // Values are decoded first, because the count prefix says how many rows follow and
            // each row consumes exactly one value per column.
            var values = SharedTableRows.Decode(reader, child.Columns.Count);
            var columns = string.Join(", ", child.Columns);
            var placeholders = child.Columns.Select((_, index) => string.Create(CultureInfo.InvariantCulture, 
                $"?{index + 1}")).ToList();
            // For Barcode's 5 columns with two stamp columns, the placeholders run ?1 to ?7.
            for (var column = 0; column < stampColumns; column++)
            {
                placeholders.Add(string.Create(CultureInfo.InvariantCulture, 
                    $"?{child.Columns.Count + column + 1}"));
            }
            var stamping = stampColumns == 2 ? ", device_ordinal, occurred_at_utc" : string.Empty;
            SharedTableRows.Execute(connection,
                string.Create(CultureInfo.InvariantCulture, 
                    $"INSERT INTO {child.Name} ({columns}{stamping}) VALUES ({string.Join(", ", placeholders)});"),
                statement =>
                {
                    SharedTableRows.Bind(statement, values);
                    // The child's product_uid is rebound to the product's own uid, whatever the payload carried.
                    SecurityRowStamp.BindUid(statement, child.Columns.ToList().IndexOf(child.KeyColumn) + 1, productUid);
                    if (stampColumns == 2)
                    {
                        SQLitePCL.raw.sqlite3_bind_int(statement, child.Columns.Count + 1,
                            deviceOrdinal);
                        SQLitePCL.raw.sqlite3_bind_int64(statement, child.Columns.Count + 2,
                            SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                    }
                });
        }
    }

    // An attribute value's label code is not among its shared columns, so it trails the payload.
    private void WriteAttributeValueLabelCode(Guid uid, SharedRowCodec.Reader reader)
    {
        // A null or non-text label code is written as an empty string.
        var labelCode = reader.ReadValue() as string ?? string.Empty;
        SharedTableRows.Execute(connection,
            "UPDATE product_attribute_value SET label_code = ?2 WHERE uid = ?1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SQLitePCL.raw.sqlite3_bind_text(statement, 2, labelCode);
            });
    }

    /// <summary>
    /// Brands, categories, units, attributes and attribute values come first, then products. Within
    /// each table rows are sorted by uid.
    /// </summary>
    private List<(Guid Uid, byte[] Payload)> Rows()
    {
        var rows = new List<(Guid, byte[])>();
        rows.AddRange(Encode(Brand, RootBrand));
        rows.AddRange(Encode(Category, RootCategory));
        rows.AddRange(Encode(Unit, RootUnit));
        rows.AddRange(Encode(Attribute, RootAttribute));
        rows.AddRange(Encode(AttributeValue, RootAttributeValue, trailingColumn: "label_code"));
        rows.AddRange(EncodeProducts());
        return rows;
    }

    /// <summary>
    /// An optional trailing column is selected after the shared ones and written after them, which
    /// is where Write looks for it.
    /// </summary>
    private List<(Guid Uid, byte[] Payload)> Encode(SharedTable table, int root,
        string? trailingColumn = null) => CatalogRead.Many(connection,
            $"SELECT {string.Join(", ", table.Columns)}{(trailingColumn is null ? string.Empty : ", " + trailingColumn)} FROM {table.Name} ORDER BY uid;",
            null,
            statement =>
            {
                var writer = new SharedRowCodec.Writer();
                writer.Write(root);
                SharedTableRows.Encode(statement, table.Columns.Count, writer);
                if (trailingColumn is not null)
                {
                    // The trailing column's index equals the shared column count, because it is
                    // selected right after them.
                    writer.Write(SQLitePCL.raw.sqlite3_column_text(statement, table.Columns.Count).utf8_to_string());
                }
                return (SharedTableRows.ReadUid(statement, 0), writer.ToArray());
            }).ToList();

    /// <summary>
    /// Loads every child table into memory keyed by product before the single product query, then
    /// assembles each payload in the order ReplaceChildren reads it.
    /// </summary>
    private List<(Guid Uid, byte[] Payload)> EncodeProducts()
    {
        var barcodes = Children(Barcode);
        var tags = Children(Tag);
        var variants = Children(VariantValue);
        var packs = Children(Pack);
        var covers = Children(Cover);
        // Each product's cover audiences, in position order, sent as a count-prefixed list.
        var coverAppliesTo = CoverAudiences();

        // The MRP, storage conditions and the medicine flag trail the payload, after the children.
        return CatalogRead.Many(connection,
            $"SELECT {string.Join(", ", Product.Columns)}, mrp_e4, storage_conditions, is_medicine FROM product ORDER BY uid;",
            null,
            statement =>
            {
                var uid = SharedTableRows.ReadUid(statement, 0);
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootProduct);
                SharedTableRows.Encode(statement, Product.Columns.Count, writer);
                Append(writer, barcodes, uid);
                Append(writer, tags, uid);
                Append(writer, variants, uid);
                Append(writer, packs, uid);
                Append(writer, covers, uid);
                // A product without covers writes an audience count of zero.
                var audiences = coverAppliesTo.TryGetValue(uid, out var list) ? list : [];
                writer.Write(audiences.Count);
                foreach (var applies in audiences) writer.Write(applies);
                // The MRP, or null when unset.
                var mrpColumn = Product.Columns.Count;
                // The MRP is selected right after Product's columns, followed by storage
                // conditions and the medicine flag.
                if (SQLitePCL.raw.sqlite3_column_type(statement, mrpColumn) == SQLitePCL.raw.SQLITE_NULL)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.Write(SQLitePCL.raw.sqlite3_column_int64(statement, mrpColumn));
                }
                // The pharmacy profile: storage guidance and the medicine flag, after the MRP.
                writer.Write(SQLitePCL.raw.sqlite3_column_text(statement, mrpColumn + 1).utf8_to_string() ?? string.Empty);
                writer.Write(SQLitePCL.raw.sqlite3_column_int64(statement, mrpColumn + 2));
                return (uid, writer.ToArray());
            }).ToList();
    }

    /// <summary>
    /// Ordering by position makes each list's index line up with cover position order. The 0
    /// returned per row is only a placeholder for CatalogRead.
    /// </summary>
    private Dictionary<Guid, List<long>> CoverAudiences()
    {
        var byProduct = new Dictionary<Guid, List<long>>();
        CatalogRead.Many(connection, "SELECT product_uid, applies_to FROM product_warranty_cover ORDER BY product_uid, position;",
            null, statement =>
            {
                var uid = SharedTableRows.ReadUid(statement, 0);
                if (!byProduct.TryGetValue(uid, out var list)) byProduct[uid] = list = [];
                list.Add(SQLitePCL.raw.sqlite3_column_int64(statement, 1));
                return 0;
            });
        return byProduct;
    }

    /// <summary>
    /// Writes a row count, then every cell of each row. The four cases mirror the four types
    /// Children produces.
    /// </summary>
    private static void Append(SharedRowCodec.Writer writer,
        Dictionary<Guid, List<IReadOnlyList<object?>>> children, Guid productUid)
    {
        var rows = children.TryGetValue(productUid, out var value) ? value : [];
        writer.Write(rows.Count);
        foreach (var row in rows)
        {
            foreach (var cell in row)
            {
                switch (cell)
                {
                    case null:
                        writer.WriteNull();
                        break;
                    case long number:
                        writer.Write(number);
                        break;
                    case string text:
                        writer.Write(text);
                        break;
                    default:
                        writer.WriteBlob((byte[])cell);
                        break;
                }
            }
        }
    }

    private Dictionary<Guid, List<IReadOnlyList<object?>>> Children(SharedTable child)
    {
        var byProduct = new Dictionary<Guid, List<IReadOnlyList<object?>>>();
        // Finds where product_uid sits in this child table, so each row can be grouped under its
        // owning product.
        var productAt = child.Columns.ToList().IndexOf("product_uid");
        // Sorting on every column gives the child rows a fixed order, so identical rows always
        // encode to identical bytes and hashes.
        var order = string.Join(", ", child.Columns);
        CatalogRead.Many(connection,
            $"SELECT {string.Join(", ", child.Columns)} FROM {child.Name} ORDER BY {order};",
            null,
            statement =>
            {
                var row = new object?[child.Columns.Count];
                for (var i = 0; i < child.Columns.Count; i++)
                {
                    // Each cell is kept as null, a long, a string or a byte array. Append switches
                    // on exactly these types.
                    row[i] = SQLitePCL.raw.sqlite3_column_type(statement, i) switch
                    {
                        SQLitePCL.raw.SQLITE_NULL => null,
                        SQLitePCL.raw.SQLITE_INTEGER => SQLitePCL.raw.sqlite3_column_int64(statement, i),
                        SQLitePCL.raw.SQLITE_TEXT => SQLitePCL.raw.sqlite3_column_text(statement, i).utf8_to_string(),
                        _ => SQLitePCL.raw.sqlite3_column_blob(statement, i).ToArray()
                    };
                }
                // The owning product's uid is read from the product_uid column found above.
                var owner = SharedTableRows.ReadUid(statement, productAt);
                if (!byProduct.TryGetValue(owner, out var rows))
                {
                    rows = [];
                    byProduct[owner] = rows;
                }
                rows.Add(row);
                return 0;
            });
        return byProduct;
    }
}
