/*
 * Maps Product records to and from the product table and its tag, warranty-cover and search_term
 * rows through a DatastoreWriter. Reads go through Select, which runs one query, maps rows with
 * ReadRow and then loads each row's tags and covers. Writes go through Write, which runs InsertOn
 * or UpdateOn and ReplaceTermsFor inside one transaction, then raises the optional
 * SearchTermsChanged signal. The Columns array fixes column order for SelectColumns, InsertSql,
 * UpdateSql, ReadRow and Bind, with six device and time columns appended on writes.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Search;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The product catalogue in <c>product</c>, with each product's tags (<c>product_tag</c>) and
/// warranty covers (<c>product_warranty_cover</c>). Prices are held in this shop's currency as
/// scaled integers; an empty picture hash is stored as NULL so a picture attach can test for it.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteProductStore : IProductStore, IProductWithBarcodeWriter
{
    /// <summary>The product columns in the order <see cref="ReadRow"/> reads and <see cref="Bind"/> binds them.</summary>
    private static readonly string[] Columns =
    [
        "uid", "name", "name_urdu", "receipt_name", "unit_code", "retail_price_e4",
        "price_tax_inclusive", "cost_price_e4", "sku", "product_code", "category_uid", "brand_uid",
        "tax_group_uid", "type", "state", "is_incomplete", "is_weighed", "description", "kitchen_name",
        "is_loose_sale_allowed", "markup_bp", "min_selling_price_e4", "price_change_allowed",
        "discount_prohibited", "is_favourite", "tile_colour", "expiry_tracked", "batch_tracked",
        "expiry_return_days", "expiry_discount_days", "on_expiry_action", "returnable_to_supplier",
        "warranty_months", "warranty_terms", "generic_name", "salt_composition", "strength",
        "dosage_form", "shelf_location", "parent_uid", "variant_key", "serial_capture_mode",
        "image_hash", "device_type", "mrp_e4", "storage_conditions", "is_medicine", "image",
        "image_media_type",
    ];

    /// <summary>
    /// Joined once when the type loads; the select lists, InsertSql and UpdateSql all build on this
    /// same order.
    /// </summary>
    private static readonly string SelectColumns = string.Join(", ", Columns);

    /// <summary>
    /// Produces ?1 to ?55: the 49 product columns at ?1 to ?49 in Columns order, then
    /// device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks and
    /// time_confidence at ?50 to ?55. InsertOn hands these to BindDeviceAndTime from Columns.Length
    /// + 1.
    /// </summary>
    private static readonly string InsertSql = FormattableString.Invariant(
        $"INSERT INTO product ({SelectColumns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) VALUES ({string.Join(", ", Enumerable.Range(1, Columns.Length + 6).Select(index => FormattableString.Invariant($"?{index}")))});");

    /// <summary>
    /// Leaves uid out of SET but keeps numbering by array position. After Skip(1), name has index 0
    /// and becomes ?2, matching Bind's position 2, and uid stays at ?1 for the WHERE clause. The
    /// stamp columns take ?50 to ?55, so UpdateOn binds as an insert does and then overwrites
    /// occurred_at_utc at ?51.
    /// </summary>
    private static readonly string UpdateSql = FormattableString.Invariant(
        $"UPDATE product SET {string.Join(", ", Columns.Skip(1).Select((column, index) => FormattableString.Invariant($"{column} = ?{index + 2}")))}, device_ordinal = ?{Columns.Length + 1}, occurred_at_utc = ?{Columns.Length + 2}, sys_clock_utc = ?{Columns.Length + 3}, boot_session_id = ?{Columns.Length + 4}, mono_ticks = ?{Columns.Length + 5}, time_confidence = ?{Columns.Length + 6} WHERE uid = ?1;");

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Every price is read back in this currency; only the scaled integer is stored, so rows carry
    /// no currency of their own.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Shared by InsertOn, UpdateOn and AddWithBarcode for the device and time values on written
    /// rows.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// When null, TermsCommitted does nothing and writes still commit.
    /// </summary>
    private readonly SearchTermsChanged? searchTermsChanged;

    public SqliteProductStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        SearchTermsChanged? searchTermsChanged = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.searchTermsChanged = searchTermsChanged;
        // Built from the clock, the confidence callback and the device ordinal, so every row this
        // instance writes carries the same device.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public Product? Find(Guid productUid) => writer.Read(connection => FindOn(connection, productUid));

    /// <summary>One product read on the caller's connection, so it sees the caller's open transaction.</summary>
    internal Product? FindOn(DatastoreConnection connection, Guid productUid) => ReadOn(connection, productUid, currency);

    /// <summary>The stamp this store's rows carry, for a writer that lands product rows with others in one transaction.</summary>
    internal SecurityRowStamp Stamp => stamp;

    /// <inheritdoc />
    public IReadOnlyList<Product> FindMany(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty list returns at once without a read.
        if (productUids.Count == 0)
        {
            return [];
        }

        return writer.Read(connection =>
        {
            var found = new List<Product>();
            // Bound in chunks, so a long list never passes SQLite's parameter limit.
            foreach (var chunk in productUids.Distinct().Chunk(500))
            {
                // Ordering holds only within a chunk: with more than 500 distinct uids the result
                // is a run of name-sorted chunks, not one sorted list. Uids with no row are simply
                // absent, so the result can be shorter than the input.
                found.AddRange(Select(connection, FormattableString.Invariant(
                    $"SELECT {SelectColumns} FROM product WHERE uid IN ({Holes(chunk.Length)}) ORDER BY name COLLATE NOCASE, uid;"),
                    statement => BindUids(statement, chunk), currency));
            }

            return found;
        });
    }

    /// <inheritdoc />
    public Product? FindBySku(string sku)
    {
        ArgumentNullException.ThrowIfNull(sku);
        // Trimming means " A1 " finds sku "A1". The stored value is compared as it is, ignoring
        // case only, so a stored sku with spaces would not match.
        var wanted = sku.Trim();
        if (wanted.Length == 0)
        {
            return null;
        }

        // When several rows share a sku, the one with the lowest state number wins, then the
        // lowest uid.
        return writer.Read(connection => Select(connection,
            FormattableString.Invariant($"SELECT {SelectColumns} FROM product WHERE sku = ?1 COLLATE NOCASE ORDER BY state, uid LIMIT 1;"),
            statement => sqlite3_bind_text(statement, 1, wanted), currency).FirstOrDefault());
    }

    /// <inheritdoc />
    public (IReadOnlyList<Product> Items, bool Truncated) List(bool activeOnly, int ceiling)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ceiling);
        // One row past the ceiling is read, so a list that fills it exactly is not reported as cut.
        var rows = writer.Read(connection => Select(connection,
            FormattableString.Invariant(
                $"SELECT {SelectColumns} FROM product {(activeOnly ? "WHERE state = ?2 " : string.Empty)}ORDER BY name COLLATE NOCASE, uid LIMIT ?1;"),
            statement =>
            {
                // Bound as 64-bit so int.MaxValue plus one cannot overflow. With ceiling 100, up
                // to 101 rows are read: 101 return the first 100 with Truncated true, and exactly
                // 100 return with Truncated false. Ceiling 0 returns no items, and Truncated is
                // true if any row exists.
                sqlite3_bind_int64(statement, 1, (long)ceiling + 1);
                // ?2 appears in the SQL only when activeOnly is set, so it is bound only then.
                if (activeOnly) sqlite3_bind_int(statement, 2, (int)ProductState.Active);
            },
            currency));
        return rows.Count > ceiling ? (rows.Take(ceiling).ToList(), true) : (rows, false);
    }

    /// <inheritdoc />
    public bool HasVariants(Guid productUid) => writer.Read(connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM product WHERE parent_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, productUid)) > 0);

    /// <inheritdoc />
    public IReadOnlyList<Product> VariantsOf(Guid parentUid, bool includeArchived) => writer.Read(connection => Select(connection,
        FormattableString.Invariant(
            $"SELECT {SelectColumns} FROM product WHERE parent_uid = ?1 {(includeArchived ? string.Empty : "AND state = ?2 ")}ORDER BY variant_key, name COLLATE NOCASE, uid;"),
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, parentUid);
            // With includeArchived false only ProductState.Active rows return, so every other
            // state is left out.
            if (!includeArchived) sqlite3_bind_int(statement, 2, (int)ProductState.Active);
        },
        currency));

    /// <inheritdoc />
    public IReadOnlyList<Product> VariantsOfMany(IReadOnlyCollection<Guid> parentUids)
    {
        ArgumentNullException.ThrowIfNull(parentUids);
        if (parentUids.Count == 0)
        {
            return [];
        }

        return writer.Read(connection =>
        {
            var found = new List<Product>();
            foreach (var chunk in parentUids.Distinct().Chunk(500))
            {
                // Unlike VariantsOf there is no state filter: variants in every state return,
                // grouped by parent_uid within each chunk of 500 parents.
                found.AddRange(Select(connection, FormattableString.Invariant(
                    $"SELECT {SelectColumns} FROM product WHERE parent_uid IN ({Holes(chunk.Length)}) ORDER BY parent_uid, variant_key, name COLLATE NOCASE, uid;"),
                    statement => BindUids(statement, chunk), currency));
            }

            return found;
        });
    }

    /// <inheritdoc />
    public IReadOnlySet<Guid> ParentsAmong(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var parents = new HashSet<Guid>();
        if (productUids.Count == 0)
        {
            return parents;
        }

        writer.Read(connection =>
        {
            foreach (var chunk in productUids.Distinct().Chunk(500))
            {
                // Yields those given uids that some product names as its parent_uid. A uid with no
                // variants, or no row at all, is left out.
                foreach (var uid in CatalogRead.Many(connection, FormattableString.Invariant(
                    $"SELECT DISTINCT parent_uid FROM product WHERE parent_uid IN ({Holes(chunk.Length)});"),
                    statement => BindUids(statement, chunk),
                    statement => Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0))))
                {
                    parents.Add(uid);
                }
            }

            // The read needs a result; the set is filled along the way and returned afterwards.
            return 0;
        });
        return parents;
    }

    /// <inheritdoc />
    public void Add(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        Write(connection =>
        {
            // The insert comes before the terms rebuild because ReplaceTermsFor reads the product
            // back from the table. On this connection that read sees the uncommitted row.
            InsertOn(connection, product);
            ReplaceTermsFor(connection, product.Uid, currency);
        });
    }

    /// <summary>Adds the product and its first barcode in one transaction: neither lands without the other.</summary>
    public void AddWithBarcode(Product product, BarcodeAssignment barcode)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(barcode);
        Write(connection =>
        {
            InsertOn(connection, product);
            // The barcode is stored with this store's device ordinal and the stamp's effective
            // time in microseconds. It goes in before the terms rebuild, which reads
            // product_barcode.
            SqliteBarcodeStore.InsertOn(connection, barcode, stamp.DeviceOrdinal, SecurityRowStamp.ToMicroseconds(stamp.EffectiveUtc));
            // Found by its name and barcode from the moment it is added.
            ReplaceTermsFor(connection, product.Uid, currency);
        });
    }

    /// <inheritdoc />
    public void Update(Product product)
    {
        ArgumentNullException.ThrowIfNull(product);
        Write(connection =>
        {
            // A uid with no row makes UpdateOn throw. Commit then rolls back, and the exception
            // reaches the caller before any terms signal.
            UpdateOn(connection, product);
            ReplaceTermsFor(connection, product.Uid, currency);
        });
    }

    /// <inheritdoc />
    public void UpdateMany(IReadOnlyList<Product> products)
    {
        ArgumentNullException.ThrowIfNull(products);
        if (products.Count == 0)
        {
            return;
        }

        // Every product lands in one transaction, or none does.
        Write(connection =>
        {
            foreach (var product in products)
            {
                // Unlike Update, this loop rewrites rows, tags and covers but no search_term rows,
                // though Write still raises the terms signal after commit. One missing uid throws
                // and rolls back every earlier product in the list.
                UpdateOn(connection, product);
            }
        });
    }

    /// <summary>Inserts the product, its tags and its covers on the caller's connection and transaction.</summary>
    internal void InsertOn(DatastoreConnection connection, Product product)
    {
        // Stamp values are taken once, then bound from ?50 onward after Bind has filled ?1 to ?49.
        var timestamps = stamp.Take();
        SecurityRowStamp.Execute(connection, InsertSql, statement =>
        {
            Bind(statement, product);
            stamp.BindDeviceAndTime(statement, Columns.Length + 1, timestamps);
        });
        // Tags and covers are written after the row on the same connection, so they fall with the
        // insert if the caller rolls back.
        WriteChildren(connection, product);
    }

    /// <summary>
    /// Rewrites the product's row, tags and covers on the caller's connection and transaction.
    /// </summary>
    /// <exception cref="InvalidOperationException">No product has the uid.</exception>
    internal void UpdateOn(DatastoreConnection connection, Product product)
    {
        // Fresh stamp values are taken first; the created time is read before the update
        // overwrites it.
        var timestamps = stamp.Take();
        // occurred_at_utc keeps the insert's time: the product list shows it as the product's Created time.
        var created = CatalogRead.One(connection, "SELECT occurred_at_utc FROM product WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, product.Uid), statement => (long?)sqlite3_column_int64(statement, 0));
        SecurityRowStamp.Execute(connection, UpdateSql, statement =>
        {
            Bind(statement, product);
            stamp.BindDeviceAndTime(statement, Columns.Length + 1, timestamps);
            // Bound after BindDeviceAndTime, so it replaces the fresh time at ?51 with the stored
            // insert time. With no row, nothing is read and the zero-change check below throws.
            if (created is { } insertedAt) sqlite3_bind_int64(statement, Columns.Length + 2, insertedAt);
        });
        // Zero changes from the UPDATE just run means no row had this uid, so no children are
        // written.
        if (sqlite3_changes(connection.Handle) == 0)
        {
            throw new InvalidOperationException(FormattableString.Invariant($"No product {product.Uid} to update."));
        }

        WriteChildren(connection, product);
    }

    /// <summary>
    /// Rebuilds one product's search terms from its stored row, barcodes, category, brand and
    /// option words, on the caller's connection inside the caller's transaction.
    /// </summary>
    internal static void ReplaceTermsFor(DatastoreConnection connection, Guid productUid, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Old terms are cleared before anything is read, so rebuilding twice leaves one set, not
        // two.
        SecurityRowStamp.Execute(connection, "DELETE FROM search_term WHERE kind = ?1 AND entity_id = ?2;", statement =>
        {
            sqlite3_bind_int(statement, 1, (int)SearchEntityKind.Product);
            SecurityRowStamp.BindUid(statement, 2, productUid);
        });
        // A uid with no product row ends here, with its terms deleted and none inserted.
        if (ReadOn(connection, productUid, currency) is not { } product)
        {
            return;
        }

        // One binder serves all four reads below, each with the product uid as its only parameter
        // ?1.
        Action<sqlite3_stmt> own = statement => SecurityRowStamp.BindUid(statement, 1, productUid);
        var barcodes = CatalogRead.Many(connection, "SELECT value FROM product_barcode WHERE product_uid = ?1 ORDER BY value;", own,
            statement => sqlite3_column_text(statement, 0).utf8_to_string());
        // The join returns no row when the product has no category (or brand, below), and ?? turns
        // that into an empty string.
        var category = CatalogRead.One(connection, "SELECT c.name FROM category c JOIN product p ON p.category_uid = c.uid WHERE p.uid = ?1;", own,
            statement => sqlite3_column_text(statement, 0).utf8_to_string()) ?? string.Empty;
        var brand = CatalogRead.One(connection, "SELECT b.name FROM brand b JOIN product p ON p.brand_uid = b.uid WHERE p.uid = ?1;", own,
            statement => sqlite3_column_text(statement, 0).utf8_to_string()) ?? string.Empty;
        // Option value names come in the attributes' display order and reach ProductSearchTerms
        // that way.
        var options = CatalogRead.Many(connection, """
            SELECT val.name FROM variant_attribute_value v
            JOIN product_attribute a ON a.uid = v.attribute_uid
            JOIN product_attribute_value val ON val.uid = v.value_uid
            WHERE v.product_uid = ?1 ORDER BY a.display_order, v.attribute_uid;
            """, own, statement => sqlite3_column_text(statement, 0).utf8_to_string());
        // ProductSearchTerms.For decides the terms and weights; this loop only inserts each entry
        // as a row of kind Product.
        foreach (var entry in ProductSearchTerms.For(product, barcodes, category, brand, options))
        {
            SecurityRowStamp.Execute(connection, "INSERT INTO search_term (kind, entity_id, term, weight) VALUES (?1, ?2, ?3, ?4);", statement =>
            {
                sqlite3_bind_int(statement, 1, (int)SearchEntityKind.Product);
                SecurityRowStamp.BindUid(statement, 2, productUid);
                sqlite3_bind_text(statement, 3, entry.Term);
                sqlite3_bind_int(statement, 4, (int)entry.Weight);
            });
        }
    }

    private static Product? ReadOn(DatastoreConnection connection, Guid productUid, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return Select(connection, FormattableString.Invariant($"SELECT {SelectColumns} FROM product WHERE uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, productUid), currency).FirstOrDefault();
    }

    /// <inheritdoc />
    public int ReindexSearchTerms(IProgress<SearchReindexProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Uids are read once up front. A product added later is not visited here, and one deleted
        // meanwhile ends with no terms.
        var uids = writer.Read(connection => CatalogRead.Many(connection, "SELECT uid FROM product ORDER BY uid;", _ => { },
            statement => Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0))));
        // Progress starts at 0 of N and steps by one after each product: 3 products report 0/3,
        // 1/3, 2/3 and 3/3.
        progress.Report(new SearchReindexProgress(0, uids.Count));
        for (int done = 0; done < uids.Count; done++)
        {
            // Cancellation is checked between products. Products already rebuilt stay committed,
            // because each runs in its own transaction.
            cancellationToken.ThrowIfCancellationRequested();
            Guid uid = uids[done];
            // Each product goes through Write, so the terms signal is raised once per product
            // rather than once per run.
            Write(connection => ReplaceTermsFor(connection, uid, currency));
            progress.Report(new SearchReindexProgress(done + 1, uids.Count));
        }

        return uids.Count;
    }

    /// <summary>
    /// Rebuilds one product's search terms in the caller's transaction, for a writer that lands
    /// product rows with others; the search catalogue is told once that transaction commits.
    /// </summary>
    internal void ReplaceTermsOn(DatastoreConnection connection, Guid productUid) =>
        ReplaceTermsFor(connection, productUid, currency);

    /// <summary>Tells the search catalogue that committed product rows changed its terms.</summary>
    internal void TermsCommitted() => searchTermsChanged?.Raise();

    private void Write(Action<DatastoreConnection> work)
    {
        // Raised once the write is committed, so the search catalogue rebuilds over the product's
        // new name, terms and state.
        Commit(work);
        // Reached only when Commit returned; a failed, rolled-back write raises nothing.
        TermsCommitted();
    }

    private void Commit(Action<DatastoreConnection> work) => writer.Submit(connection =>
    {
        // BEGIN IMMEDIATE takes the write lock before work runs, so all of work's statements
        // commit or roll back together.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            work(connection);
            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            // GetAwaiter().GetResult() below blocks the calling thread, so the rethrown exception
            // reaches the caller as itself, not wrapped in an AggregateException.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }

        return 0;
    }).GetAwaiter().GetResult();

    /// <summary>Tags and covers are replaced wholesale: the product's lists are the whole truth.</summary>
    private static void WriteChildren(DatastoreConnection connection, Product product)
    {
        // Deleting first makes this serve insert and update alike; a product with no tags ends
        // with no tag rows.
        SecurityRowStamp.Execute(connection, "DELETE FROM product_tag WHERE product_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, product.Uid));
        // Tags are trimmed, blanks dropped and repeats removed by ordinal comparison. " red " and
        // "red" are stored once, but "Red" and "red" become two rows.
        foreach (var tag in product.Tags.Select(tag => tag.Trim()).Where(tag => tag.Length > 0).Distinct(StringComparer.Ordinal))
        {
            SecurityRowStamp.Execute(connection, "INSERT INTO product_tag (product_uid, tag) VALUES (?1, ?2);", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, product.Uid);
                sqlite3_bind_text(statement, 2, tag);
            });
        }

        // A null cover list is written as an empty one.
        SqliteWarrantyCovers.Write(connection, product.Uid, product.WarrantyCovers ?? []);
    }

    private static List<Product> Select(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind, Currency currency)
    {
        var rows = CatalogRead.Many(connection, sql, bind, statement => ReadRow(statement, currency)).ToList();
        // Tags and covers are read after the rows, so no two statements step at once.
        for (var index = 0; index < rows.Count; index++)
        {
            // Each row costs two more reads, one for tags and one for covers, so N products take
            // 2N + 1 queries.
            var uid = rows[index].Uid;
            rows[index] = rows[index] with
            {
                Tags = CatalogRead.Many(connection, "SELECT tag FROM product_tag WHERE product_uid = ?1 ORDER BY tag;",
                    statement => SecurityRowStamp.BindUid(statement, 1, uid),
                    statement => sqlite3_column_text(statement, 0).utf8_to_string()),
                WarrantyCovers = SqliteWarrantyCovers.Read(connection, uid),
            };
        }

        return rows;
    }

    private static Product ReadRow(sqlite3_stmt statement, Currency currency)
    {
        // NULL text reads back as empty, matching Bind, which stores null strings as empty text.
        string Text(int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
        bool Flag(int index) => sqlite3_column_int(statement, index) != 0;
        // Nullable ints keep NULL as null, so an unset markup or warranty length does not turn
        // into 0.
        int? Number(int index) => SecurityRowStamp.ReadNullableInt(statement, index);

        // Indexes follow Columns exactly. ImageHash reads NULL as empty, and Image reads NULL as
        // null; otherwise the blob is copied out, since the column buffer belongs to the
        // statement. WarrantyCovers starts empty because Select fills it afterwards.
        return new Product
        {
            Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Name = Text(1),
            NameUrdu = Text(2),
            ReceiptName = Text(3),
            UnitCode = Text(4),
            RetailPrice = CatalogRead.NullableMoney(statement, 5, currency),
            PriceIsTaxInclusive = Flag(6),
            CostPrice = CatalogRead.NullableMoney(statement, 7, currency),
            Sku = Text(8),
            ProductCode = Text(9),
            CategoryUid = CatalogRead.NullableUid(statement, 10),
            BrandUid = CatalogRead.NullableUid(statement, 11),
            TaxGroupUid = CatalogRead.NullableUid(statement, 12),
            Type = (ProductType)sqlite3_column_int(statement, 13),
            State = (ProductState)sqlite3_column_int(statement, 14),
            IsIncomplete = Flag(15),
            IsWeighed = Flag(16),
            Description = Text(17),
            KitchenName = Text(18),
            IsLooseSaleAllowed = Flag(19),
            MarkupBasisPoints = Number(20),
            MinSellingPrice = CatalogRead.NullableMoney(statement, 21, currency),
            PriceChangeAllowed = Flag(22),
            DiscountProhibited = Flag(23),
            IsFavourite = Flag(24),
            TileColour = Text(25),
            ExpiryTracked = Flag(26),
            BatchTracked = Flag(27),
            ExpiryReturnDays = Number(28),
            ExpiryDiscountDays = Number(29),
            OnExpiry = (ExpiryAction)sqlite3_column_int(statement, 30),
            ReturnableToSupplier = Flag(31),
            WarrantyMonths = Number(32),
            WarrantyTerms = Text(33),
            GenericName = Text(34),
            SaltComposition = Text(35),
            Strength = Text(36),
            DosageForm = Text(37),
            ShelfLocation = Text(38),
            ParentUid = CatalogRead.NullableUid(statement, 39),
            VariantKey = Text(40),
            SerialCaptureMode = (SerialCaptureMode)sqlite3_column_int(statement, 41),
            ImageHash = Text(42),
            DeviceType = (DeviceType)sqlite3_column_int(statement, 43),
            Mrp = CatalogRead.NullableMoney(statement, 44, currency),
            StorageConditions = Text(45),
            IsMedicine = Flag(46),
            Image = sqlite3_column_type(statement, 47) == SQLITE_NULL ? null : sqlite3_column_blob(statement, 47).ToArray(),
            ImageMediaType = Text(48),
            WarrantyCovers = [],
        };
    }

    /// <summary>
    /// Positions are the Columns index plus one, from uid at 1 to image_media_type at 49, the
    /// layout InsertSql and UpdateSql expect.
    /// </summary>
    private static void Bind(sqlite3_stmt statement, Product product)
    {
        void Text(int index, string? value) => sqlite3_bind_text(statement, index, value ?? string.Empty);
        void Flag(int index, bool value) => sqlite3_bind_int(statement, index, value ? 1 : 0);
        void Number(int index, int? value)
        {
            // A null number becomes SQL NULL rather than 0, and ReadRow's Number turns it back
            // into null.
            if (value is { } number) sqlite3_bind_int(statement, index, number);
            else sqlite3_bind_null(statement, index);
        }

        void Price(int index, Money? value)
        {
            // Only ScaledUnits is stored; the currency is supplied again on read.
            if (value is { } money) sqlite3_bind_int64(statement, index, money.ScaledUnits);
            else sqlite3_bind_null(statement, index);
        }

        SecurityRowStamp.BindUid(statement, 1, product.Uid);
        Text(2, product.Name);
        Text(3, product.NameUrdu);
        Text(4, product.ReceiptName);
        Text(5, product.UnitCode);
        Price(6, product.RetailPrice);
        Flag(7, product.PriceIsTaxInclusive);
        Price(8, product.CostPrice);
        Text(9, product.Sku);
        Text(10, product.ProductCode);
        CatalogRead.BindNullableUid(statement, 11, product.CategoryUid);
        CatalogRead.BindNullableUid(statement, 12, product.BrandUid);
        CatalogRead.BindNullableUid(statement, 13, product.TaxGroupUid);
        sqlite3_bind_int(statement, 14, (int)product.Type);
        sqlite3_bind_int(statement, 15, (int)product.State);
        Flag(16, product.IsIncomplete);
        Flag(17, product.IsWeighed);
        Text(18, product.Description);
        Text(19, product.KitchenName);
        Flag(20, product.IsLooseSaleAllowed);
        Number(21, product.MarkupBasisPoints);
        Price(22, product.MinSellingPrice);
        Flag(23, product.PriceChangeAllowed);
        Flag(24, product.DiscountProhibited);
        Flag(25, product.IsFavourite);
        Text(26, product.TileColour);
        Flag(27, product.ExpiryTracked);
        Flag(28, product.BatchTracked);
        Number(29, product.ExpiryReturnDays);
        Number(30, product.ExpiryDiscountDays);
        sqlite3_bind_int(statement, 31, (int)product.OnExpiry);
        Flag(32, product.ReturnableToSupplier);
        Number(33, product.WarrantyMonths);
        Text(34, product.WarrantyTerms);
        Text(35, product.GenericName);
        Text(36, product.SaltComposition);
        Text(37, product.Strength);
        Text(38, product.DosageForm);
        Text(39, product.ShelfLocation);
        CatalogRead.BindNullableUid(statement, 40, product.ParentUid);
        Text(41, product.VariantKey);
        sqlite3_bind_int(statement, 42, (int)product.SerialCaptureMode);
        // An empty hash is stored as NULL, the state a picture attach tests for.
        if (string.IsNullOrEmpty(product.ImageHash)) sqlite3_bind_null(statement, 43);
        else sqlite3_bind_text(statement, 43, product.ImageHash);
        sqlite3_bind_int(statement, 44, (int)product.DeviceType);
        Price(45, product.Mrp);
        Text(46, product.StorageConditions);
        Flag(47, product.IsMedicine);
        // An empty image array is stored as NULL, so it reads back as null rather than as an empty
        // array.
        if (product.Image is { Length: > 0 } image) sqlite3_bind_blob(statement, 48, image);
        else sqlite3_bind_null(statement, 48);
        Text(49, product.ImageMediaType);
    }

    /// <summary>
    /// Numbers placeholders from 1: Holes(3) gives "?1, ?2, ?3", which BindUids fills in array
    /// order.
    /// </summary>
    private static string Holes(int count) =>
        string.Join(", ", Enumerable.Range(1, count).Select(index => FormattableString.Invariant($"?{index}")));

    private static void BindUids(sqlite3_stmt statement, Guid[] uids)
    {
        for (var index = 0; index < uids.Length; index++)
        {
            // Array index i goes to parameter i + 1 because SQLite parameter numbers start at 1.
            SecurityRowStamp.BindUid(statement, index + 1, uids[index]);
        }
    }
}
