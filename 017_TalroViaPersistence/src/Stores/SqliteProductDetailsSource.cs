/*
 * Builds the product details view by running a series of SQLite queries inside a single
 * `writer.Read` callback, so every query shares one connection. `ReadOn` loads the requested
 * product and, for a variation, its parent (the "heading"). It then gathers stock per location,
 * price and cost spans, the option grid, packs, barcodes, brand, category path, lots and supplier.
 * Queries that cover a whole family bind the heading's uid into `ScopeSql`, which reaches the
 * heading and its direct children. Stored quantities are divided by one million and by the unit
 * factor in `InOwnUnit`, while stored amounts go through `Priced` into `Money`.
 */
namespace TalroVia.Persistence.Stores;

using System.Globalization;

using SQLitePCL;

using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;

/// <summary>The direct read source behind the product details page: one product by
/// UID, its barcodes, its restock supplier and the location breakdown of its ready stock.
/// One connection through the shared writer gives one consistent read.</summary>
public sealed partial class SqliteProductDetailsSource(DatastoreWriter writer, Currency currency) : IProductDetailsSource
{
    /// <summary>
    /// Returns the requested row plus its parent row when it has one, with `?1` bound once and used
    /// twice. For a product without a parent the subquery yields NULL, `p.uid = NULL` matches
    /// nothing, and only one row comes back. An unknown uid returns no rows.
    /// </summary>
    private const string ProductsSql =
        """
        SELECT p.uid, p.name, p.sku, p.unit_code, p.retail_price_e4, p.mrp_e4, p.category_uid, p.brand_uid, p.state,
               p.parent_uid, p.image_hash, p.image IS NOT NULL, p.batch_tracked, p.expiry_tracked, p.serial_capture_mode,
               p.generic_name, p.salt_composition, p.strength, p.dosage_form, p.storage_conditions,
               p.cost_price_e4, p.min_selling_price_e4
        FROM product p
        WHERE p.uid = ?1 OR p.uid = (SELECT parent_uid FROM product WHERE uid = ?1);
        """;

    /// <summary>
    /// Skips children whose state is 2, the value `ProductRow` reads as archived. This keeps the
    /// cost and minimum-price spans limited to the same live variations as the price loop.
    /// </summary>
    private const string ChildrenCostSql =
        """
        SELECT cost_price_e4, min_selling_price_e4 FROM product WHERE parent_uid = ?1 AND state <> 2;
        """;

    /// <summary>
    /// This subquery fragment is spliced into `StockSql`, `BarcodesSql` and `BarcodeCountSql`
    /// through interpolated constant strings. Bound to the heading's uid, it covers the heading and
    /// its direct children, one level deep only.
    /// </summary>
    private const string ScopeSql =
        """
        (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)
        """;

    /// <summary>
    /// Lists children including archived ones. The archived flag is used both by the price loop and
    /// by `ReadOptions`, which keeps an archived option only while it still holds stock.
    /// </summary>
    private const string ChildrenSql =
        """
        SELECT uid, state, retail_price_e4, mrp_e4 FROM product WHERE parent_uid = ?1;
        """;

    /// <summary>
    /// Looks up the unit by code. A factor of zero or below is raised to 1 when read, and a missing
    /// unit row is replaced by a fallback in `ReadOn`.
    /// </summary>
    private const string UnitSql =
        """
        SELECT name, abbreviation, factor_to_base FROM unit WHERE code = ?1;
        """;

    /// <summary>
    /// Returns one row per product and location across the family. Grouping and summing happen in
    /// C#, so the heading page and a variation page can share these rows.
    /// </summary>
    private const string StockSql =
        $"""
        SELECT sp.product_uid, sp.location_uid, sp.total_qty_e6, sp.total_value_e4
        FROM stock_position sp
        WHERE sp.product_uid IN {ScopeSql};
        """;

    /// <summary>
    /// Locations come back in name order, and that order carries straight into the places list.
    /// Locations where the product holds zero quantity are dropped later.
    /// </summary>
    private const string LocationsSql =
        """
        SELECT uid, name, is_archived FROM location ORDER BY name;
        """;

    /// <summary>
    /// Returns one row per variation and attribute, together with the chosen value. Sorting by
    /// option uid and then attribute display order keeps each option's words in attribute order
    /// when they are grouped in `ReadOptions`.
    /// </summary>
    private const string OptionWordsSql =
        """
        SELECT p.uid, a.uid, a.name, a.display_order, val.uid, val.name, val.display_order
        FROM product p
        JOIN variant_attribute_value v ON v.product_uid = p.uid
        JOIN product_attribute a ON a.uid = v.attribute_uid
        JOIN product_attribute_value val ON val.uid = v.value_uid
        WHERE p.parent_uid = ?1
        ORDER BY p.uid, a.display_order, a.uid;
        """;

    /// <summary>
    /// `?2` limits how many barcodes are listed, while `BarcodeCountSql` reports the full total
    /// regardless of that limit.
    /// </summary>
    private const string BarcodesSql =
        $"""
        SELECT b.value, b.product_uid, b.pack_uid
        FROM product_barcode b
        WHERE b.product_uid IN {ScopeSql}
        ORDER BY b.product_uid, b.value
        LIMIT ?2;
        """;

    /// <summary>How many barcodes scan this product or any of its variations, regardless
    /// of the limit on the barcode listing.</summary>
    private const string BarcodeCountSql =
        $"""
        SELECT count(*) FROM product_barcode WHERE product_uid IN {ScopeSql};
        """;

    /// <summary>Any preferred live supplier of the product or one of its variations, the
    /// product's own link first.</summary>
    private const string SupplierSql =
        """
        SELECT ps.uid, ps.supplier_uid, s.name, s.company_name
        FROM product_supplier ps
        JOIN supplier s ON s.uid = ps.supplier_uid
        WHERE ps.product_uid IN (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)
          AND ps.is_preferred = 1 AND ps.is_archived = 0
        ORDER BY (ps.product_uid = ?1) DESC
        LIMIT 1;
        """;

    /// <summary>The agreed cost with the newest effective day, the latest recorded one
    /// winning within a day.</summary>
    private const string AgreedCostSql =
        """
        SELECT cost_e4
        FROM product_supplier_cost
        WHERE product_supplier_uid = ?1
        ORDER BY effective_day DESC, occurred_at_utc DESC
        LIMIT 1;
        """;

    /// <summary>
    /// Finds the latest business day on any goods-receipt line from supplier `?2` for the product
    /// or its variations, ignoring voided receipts. With no matching receipts, `max` yields NULL
    /// and no date is shown. The value is a day number passed to `DateOnly.FromDayNumber`.
    /// </summary>
    private const string LastSuppliedSql =
        """
        SELECT max(r.business_day)
        FROM goods_receipt_line l
        JOIN goods_receipt r ON r.uid = l.receipt_uid
        WHERE r.supplier_uid = ?2 AND l.product_uid IN (SELECT uid FROM product WHERE uid = ?1 OR parent_uid = ?1)
          AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid);
        """;

    /// <summary>
    /// Lists live packs of this exact product, not of its heading, smallest factor first. The LEFT
    /// JOIN keeps a pack whose unit code has no unit row; its name comes back NULL and `ReadPacks`
    /// uses the unit code instead.
    /// </summary>
    private const string PacksSql =
        """
        SELECT pk.uid, pk.unit_code, u.name, u.abbreviation, pk.factor, pk.sell_price_e4, pk.cost_e4, pk.is_sold, pk.is_bought,
               pk.is_default_sell
        FROM product_pack pk
        LEFT JOIN unit u ON u.code = pk.unit_code
        WHERE pk.product_uid = ?1 AND pk.is_archived = 0
        ORDER BY pk.factor, pk.ordinal;
        """;

    /// <summary>
    /// Rejects a null writer at construction, so `Read` never has to check it.
    /// </summary>
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    public Currency Currency { get; } = currency;

    /// <summary>
    /// Validates the request, then runs `ReadOn` through the writer so the whole page is read on
    /// one connection.
    /// </summary>
    public ProductDetails Read(ProductDetailsRequest request, string country)
    {
        ArgumentNullException.ThrowIfNull(request);
        var money = Currency;
        return writer.Read(connection => ReadOn(connection, request, money));
    }

    private const string BrandSql =
        """
        SELECT name FROM brand WHERE uid = ?1;
        """;

    /// <summary>
    /// `parent_uid` is returned so the category path can be walked upward one row at a time.
    /// </summary>
    private const string CategorySql =
        """
        SELECT name, parent_uid FROM category WHERE uid = ?1;
        """;

    /// <summary>
    /// Each lot's quantity is the sum of its batch positions, or 0 when it has none. `expires_on IS
    /// NULL` sorts false first, so dated lots come earliest-expiry first and undated lots last.
    /// </summary>
    private const string LotsSql =
        """
        SELECT b.uid, b.batch_no, b.expires_on, b.mrp_e4, b.received_cost_e4,
               COALESCE((SELECT sum(bp.qty_e6) FROM batch_position bp WHERE bp.batch_uid = b.uid), 0)
        FROM batch b
        WHERE b.product_uid = ?1
        ORDER BY b.expires_on IS NULL, b.expires_on, b.batch_no;
        """;

    /// <summary>
    /// Reads the product and, when it is an option, the product it belongs to, then everything
    /// the page shows, all on the one connection.
    /// </summary>
    private static ProductDetails ReadOn(DatastoreConnection connection, ProductDetailsRequest request, Currency currency)
    {
        // Maps the 22 columns of `ProductsSql` in order. A state of 2 means archived, any nonzero
        // serial capture mode means serial-tracked, and a NULL image hash stays null rather than
        // becoming an empty string.
        var rows = CatalogRead.Many(connection, ProductsSql, statement => SecurityRowStamp.BindUid(statement, 1, request.ProductUid),
            statement => new ProductRow(
                InventoryRead.Uid(statement, 0), Text(statement, 1), Text(statement, 2), Text(statement, 3),
                NullableLong(statement, 4), NullableLong(statement, 5), InventoryRead.OptionalUid(statement, 6),
                InventoryRead.OptionalUid(statement, 7), raw.sqlite3_column_int(statement, 8) == 2,
                InventoryRead.OptionalUid(statement, 9), raw.sqlite3_column_type(statement, 10) == raw.SQLITE_NULL ? null : Text(statement, 10),
                raw.sqlite3_column_int(statement, 11) == 1, raw.sqlite3_column_int(statement, 12) == 1,
                raw.sqlite3_column_int(statement, 13) == 1, raw.sqlite3_column_int(statement, 14) != 0,
                Text(statement, 15), Text(statement, 16), Text(statement, 17), Text(statement, 18), Text(statement, 19),
                NullableLong(statement, 20), NullableLong(statement, 21)));
        // Picks the requested row by uid, because the result can also contain the parent row. No
        // rows at all means the product does not exist.
        var product = rows.FirstOrDefault(row => row.Uid == request.ProductUid)
            ?? throw new KeyNotFoundException(FormattableString.Invariant($"No product {request.ProductUid} is recorded."));
        // The heading is the parent row when the product has a parent and that row loaded;
        // otherwise it is the product itself. Records compare by value, and distinct rows differ
        // in `Uid`, so `product == heading` tests whether this is a variation.
        var heading = product.ParentUid is { } parentUid ? rows.FirstOrDefault(row => row.Uid == parentUid) ?? product : product;

        // If no unit row exists, the unit code stands in for both name and abbreviation, with
        // factor 1.
        var unit = CatalogRead.One(connection, UnitSql, statement => raw.sqlite3_bind_text(statement, 1, product.UnitCode),
            statement => new UnitBox(Text(statement, 0), Text(statement, 1), Math.Max(1L, raw.sqlite3_column_int64(statement, 2))))
            ?? new UnitBox(product.UnitCode, product.UnitCode, 1);

        // Stock covers the heading and every option under it; an option's page shows its own.
        var stock = CatalogRead.Many(connection, StockSql, statement => SecurityRowStamp.BindUid(statement, 1, heading.Uid),
            statement => (Product: InventoryRead.Uid(statement, 0), Location: InventoryRead.Uid(statement, 1),
                Quantity: raw.sqlite3_column_int64(statement, 2), Value: raw.sqlite3_column_int64(statement, 3)));
        // Totals each product's stock across locations. `ReadOptions` uses these totals for cell
        // stock and to decide whether an archived option stays visible.
        var stockByProduct = stock.GroupBy(row => row.Product).ToDictionary(group => group.Key, group => group.Sum(row => row.Quantity));
        // A heading page counts the whole family, while a variation page counts only itself. For
        // example, with option A holding 5 and option B holding 3, the heading shows 8 and A's
        // page shows 5.
        var ownStock = product == heading ? stock : [.. stock.Where(row => row.Product == product.Uid)];
        var locations = CatalogRead.Many(connection, LocationsSql, null,
            statement => (Uid: InventoryRead.Uid(statement, 0), Name: Text(statement, 1)));
        // Produces one entry per location in name order, in the product's unit. Only exact zeros
        // are removed, so negative stock still appears.
        var places = locations
            .Select(location => new ProductPlaceStock(location.Uid, location.Name,
                InOwnUnit(ownStock.Where(row => row.Location == location.Uid).Sum(row => row.Quantity), unit.Factor)))
            .Where(place => place.Quantity != 0)
            .ToList();
        // This total stays in stored scale; it is converted once for `TotalStock` and again inside
        // `ReadPacks`.
        var totalQty = ownStock.Sum(row => row.Quantity);

        // A heading's prices span its live options; a simple product or an option is one point.
        var children = product == heading
            ? CatalogRead.Many(connection, ChildrenSql, statement => SecurityRowStamp.BindUid(statement, 1, heading.Uid),
                statement => (Uid: InventoryRead.Uid(statement, 0), Archived: raw.sqlite3_column_int(statement, 1) == 2,
                    Price: NullableLong(statement, 2), Mrp: NullableLong(statement, 3)))
            : [];
        // Every span starts as null, and `Widen` only folds in non-null values. A span with no
        // source value therefore stays null, and `Priced` turns it into a null `Money`.
        long? priceLow = null, priceHigh = null, mrpLow = null, mrpHigh = null, costLow = null, costHigh = null, minLow = null, minHigh = null;
        // The child count includes archived children. A heading whose children are all archived
        // still takes this branch, so its spans stay null instead of falling back to its own
        // prices. A variation always has an empty list here.
        if (children.Count > 0)
        {
            foreach (var child in children.Where(child => !child.Archived))
            {
                Widen(child.Price, ref priceLow, ref priceHigh);
                Widen(child.Mrp, ref mrpLow, ref mrpHigh);
            }

            // Costs are read by a second query because `ChildrenSql` does not select the cost
            // columns.
            foreach (var (cost, minimum) in CatalogRead.Many(connection, ChildrenCostSql,
                         statement => SecurityRowStamp.BindUid(statement, 1, heading.Uid),
                         statement => (NullableLong(statement, 0), NullableLong(statement, 1))))
            {
                Widen(cost, ref costLow, ref costHigh);
                Widen(minimum, ref minLow, ref minHigh);
            }
        }
        else
        {
            // A simple product or a variation contributes a single value, so each low equals its
            // high.
            Widen(product.Price, ref priceLow, ref priceHigh);
            Widen(product.Mrp, ref mrpLow, ref mrpHigh);
            Widen(product.Cost, ref costLow, ref costHigh);
            Widen(product.MinPrice, ref minLow, ref minHigh);
        }

        // The grid is built only for a heading that has children. A simple product gets no grid
        // and an empty word map.
        var (grid, optionWords) = product == heading && children.Count > 0
            ? ReadOptions(connection, heading.Uid, children, stockByProduct, unit.Factor, currency)
            : (null, new Dictionary<Guid, IReadOnlyList<string>>());
        if (product != heading)
        {
            // A variation page still needs its own option words, so the family's words are read
            // and the grid built alongside them is discarded.
            optionWords = ReadOptions(connection, heading.Uid, [], stockByProduct, unit.Factor, currency).OptionWords;
        }

        // Packs use this product's own stock total, so a variation's pack quantities reflect only
        // that variation.
        var packs = ReadPacks(connection, product, unit.Name, unit.Abbreviation, unit.Factor, totalQty, currency);
        var barcodes = CatalogRead.Many(connection, BarcodesSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, heading.Uid);
                // A negative barcode limit becomes 0. `LIMIT 0` returns no rows, while
                // `BarcodeCount` still reports the total.
                raw.sqlite3_bind_int(statement, 2, Math.Max(0, request.MaxBarcodes));
            },
            statement => (Value: Text(statement, 0), Product: InventoryRead.Uid(statement, 1), Pack: InventoryRead.OptionalUid(statement, 2)));
        var barcodeCount = CatalogRead.Count(connection, BarcodeCountSql, statement => SecurityRowStamp.BindUid(statement, 1, heading.Uid));

        // The brand comes from the heading. A missing brand link or a missing brand row both give
        // an empty string.
        var brand = heading.BrandUid is { } brandUid
            ? CatalogRead.One(connection, BrandSql, statement => SecurityRowStamp.BindUid(statement, 1, brandUid),
                statement => new NameBox(Text(statement, 0)))?.Name ?? string.Empty
            : string.Empty;

        // The category path is walked up to the root; a loop in the parents stops the walk.
        var path = new List<string>();
        // `seen.Add` returns false on a repeated category, so a cycle such as A→B→A stops after
        // collecting A and B once.
        var seen = new HashSet<Guid>();
        for (var category = heading.CategoryUid; category is { } current && seen.Add(current);)
        {
            var box = CatalogRead.One(connection, CategorySql, statement => SecurityRowStamp.BindUid(statement, 1, current),
                statement => new CategoryBox(Text(statement, 0), InventoryRead.OptionalUid(statement, 1)));
            // A category row that no longer exists ends the walk, keeping the names gathered so
            // far.
            if (box is null) break;
            // Inserting at the front leaves the root first. For example, walking from child C to
            // parent P yields [P, C].
            path.Insert(0, box.Name);
            category = box.Parent;
        }

        // Expiry status and days-left are measured against the local calendar date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Lots are read only for batch- or expiry-tracked products, and always for the product
        // itself rather than its heading.
        var lots = product.BatchTracked || product.ExpiryTracked
            ? CatalogRead.Many(connection, LotsSql, statement => SecurityRowStamp.BindUid(statement, 1, product.Uid),
                statement =>
                {
                    // `expires_on` is stored as a day number; NULL means the lot has no expiry
                    // date.
                    DateOnly? expires = raw.sqlite3_column_type(statement, 2) == raw.SQLITE_NULL
                        ? null
                        : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2));
                    // Days-left is the expiry day number minus today's. For example, expiry 100
                    // with today 95 gives 5; an already expired lot gives a negative number.
                    return new ProductLotDetail(
                        InventoryRead.Uid(statement, 0),
                        raw.sqlite3_column_type(statement, 1) == raw.SQLITE_NULL ? null : Text(statement, 1),
                        expires,
                        InOwnUnit(raw.sqlite3_column_int64(statement, 5), unit.Factor),
                        ExpiryClassification.Classify(expires, today, null, null),
                        expires is { } day ? day.DayNumber - today.DayNumber : null,
                        Priced(NullableLong(statement, 3), currency),
                        Priced(NullableLong(statement, 4), currency));
                })
            : [];
        // Medicine details come from the heading and appear only when a generic name is present.
        // Empty salt and strength become null, while form and storage pass through even when
        // empty.
        var medicine = heading.Generic.Length > 0
            ? new ProductMedicineDetails(heading.Generic, heading.Salt.Length > 0 ? heading.Salt : null,
                heading.Strength.Length > 0 ? heading.Strength : null, heading.Form, heading.Storage)
            : null;

        // Name, SKU, unit and lot data come from the product itself; brand, category, medicine and
        // supplier come from the heading. The picture falls back to the heading's hash only when
        // the product's hash is NULL, not when it is empty. `Lots` is capped by `MaxLots`, but
        // `LotCount` and both quantity sums cover every lot.
        return new ProductDetails
        {
            ProductUid = product.Uid,
            HeadingUid = heading.Uid,
            Name = product.Name,
            OptionWords = optionWords.GetValueOrDefault(product.Uid) ?? [],
            IsOption = product != heading,
            HasOptions = grid is not null,
            IsArchived = product.IsArchived,
            PictureHash = product.ImageHash ?? heading.ImageHash,
            Brand = brand,
            CategoryPath = path,
            Sku = product.Sku,
            UnitCode = product.UnitCode,
            UnitName = unit.Name,
            UnitAbbreviation = unit.Abbreviation,
            IsLotTracked = product.BatchTracked,
            IsSerialTracked = product.SerialTracked,
            PriceFrom = Priced(priceLow, currency),
            PriceTo = Priced(priceHigh, currency),
            MrpFrom = Priced(mrpLow, currency),
            MrpTo = Priced(mrpHigh, currency),
            CostFrom = Priced(costLow, currency),
            CostTo = Priced(costHigh, currency),
            MinPriceFrom = Priced(minLow, currency),
            MinPriceTo = Priced(minHigh, currency),
            PriceUnitName = unit.Name,
            Places = places,
            TotalStock = InOwnUnit(totalQty, unit.Factor),
            StockValue = Money.FromScaledUnits(ownStock.Sum(row => row.Value), currency),
            Options = grid,
            Barcodes = [.. barcodes.Select(code => new ProductBarcodeDetail(code.Value, code.Product,
                optionWords.GetValueOrDefault(code.Product) ?? [],
                code.Pack is { } pack ? packs.FirstOrDefault(level => level.PackUid == pack)?.Name : null))],
            BarcodeCount = barcodeCount,
            Supplier = ReadSupplier(connection, heading.Uid, currency),
            Medicine = medicine,
            Packs = packs,
            Lots = [.. lots.Take(Math.Max(0, request.MaxLots))],
            LotCount = lots.Count,
            LotsOnHand = lots.Sum(lot => lot.Quantity),
            LotsSellable = lots.Where(lot => lot.Status != ExpiryStatus.Expired).Sum(lot => lot.Quantity),
            ShowsCost = true,
        };
    }

    /// <summary>
    /// Returns the words for every variation of the heading and, when enough data exists, a grid of
    /// options. The grid's rows follow one attribute's values and its columns follow the
    /// combinations of the remaining attributes.
    /// </summary>
    private static (ProductOptionsGrid? Grid, Dictionary<Guid, IReadOnlyList<string>> OptionWords) ReadOptions(
        DatastoreConnection connection, Guid headingUid, IReadOnlyList<(Guid Uid, bool Archived, long? Price, long? Mrp)> children,
        Dictionary<Guid, long> stockByProduct, long unitFactor, Currency currency)
    {
        var optionWords = CatalogRead.Many(
            connection, OptionWordsSql, statement => SecurityRowStamp.BindUid(statement, 1, headingUid),
            statement => (Option: InventoryRead.Uid(statement, 0), Attribute: InventoryRead.Uid(statement, 1),
                AttributeName: Text(statement, 2), AttributeOrder: raw.sqlite3_column_int(statement, 3),
                Value: InventoryRead.Uid(statement, 4), ValueName: Text(statement, 5),
                ValueOrder: raw.sqlite3_column_int(statement, 6)));
        // Words keep the query's attribute order. A variation with no attribute values gets no
        // entry, and callers then fall back to an empty list.
        var wordsByOption = optionWords.GroupBy(word => word.Option).ToDictionary(
            group => group.Key, group => (IReadOnlyList<string>)[.. group.Select(word => word.ValueName)]);
        // Reuses the children the caller already read; an empty list, passed in by the variation
        // page, triggers a fresh query.
        var shown = children.Count > 0
            ? children
            : CatalogRead.Many(connection, ChildrenSql, statement => SecurityRowStamp.BindUid(statement, 1, headingUid),
                statement => (Uid: InventoryRead.Uid(statement, 0), Archived: raw.sqlite3_column_int(statement, 1) == 2,
                    Price: NullableLong(statement, 2), Mrp: NullableLong(statement, 3)));
        // Archived options are kept only while they hold nonzero stock, so sold-out archived
        // options disappear from the grid.
        var options = shown.Where(option => !option.Archived || stockByProduct.GetValueOrDefault(option.Uid) != 0)
            .Select(option => new Option(option.Uid, option.Archived, option.Price, stockByProduct.GetValueOrDefault(option.Uid),
                Label: string.Empty)).ToList();
        // With no options or no attribute values there is no grid, but the words are still
        // returned.
        if (options.Count == 0 || optionWords.Count == 0) return (null, wordsByOption);
        var shownUids = new HashSet<Guid>();
        foreach (var option in options.Select(option => option.Uid)) shownUids.Add(option);
        // Collects the attributes used by shown options, each with its distinct values sorted by
        // display order and then by name in the current culture. Attributes are ordered by display
        // order, then uid. Names and orders are taken from the first row of each group.
        var attributes = optionWords.Where(word => shownUids.Contains(word.Option)).GroupBy(word => word.Attribute)
            .Select(group => (Attribute: group.Key, Name: group.First().AttributeName, Order: group.First().AttributeOrder,
                Values: group.GroupBy(word => word.Value).Select(values => (Value: values.Key, Name: values.First().ValueName,
                    Order: values.First().ValueOrder)).OrderBy(value => value.Order)
                    .ThenBy(value => value.Name, StringComparer.CurrentCulture).ToList()))
            .OrderBy(attribute => attribute.Order).ThenBy(attribute => attribute.Attribute).ToList();
        if (attributes.Count == 0) return (null, wordsByOption);
        // Rows split by the attribute with the most values — the widest family leads
        // down the left edge — columns by the rest, in attribute order.
        var rowAttribute = attributes.OrderByDescending(attribute => attribute.Values.Count).ThenBy(attribute => attribute.Order).First();
        var columnAttributes = attributes.Where(attribute => attribute.Attribute != rowAttribute.Attribute).ToList();
        // Maps option → attribute → value. `ToDictionary` throws on a duplicate key, so this
        // requires each option to have at most one value per attribute.
        var valueOf = optionWords.Where(word => shownUids.Contains(word.Option))
            .GroupBy(word => word.Option).ToDictionary(group => group.Key,
                group => group.ToDictionary(word => word.Attribute, word => word.Value));
        // Sorting options by their column key makes columns appear in the attributes' value order
        // rather than in option order.
        var ordered = options.OrderBy(option => ColumnSortKey(option.Uid, columnAttributes, valueOf)).ToList();
        var columns = new List<(string Label, List<string> Words, List<Guid> Values)>();
        var byKey = new Dictionary<string, int>();
        // Each distinct combination of column values becomes one column, created by the first
        // option that has it. An option missing a value for a column attribute simply omits it
        // from the key.
        foreach (var option in ordered)
        {
            var values = new List<Guid>();
            foreach (var attribute in columnAttributes)
                if (valueOf.TryGetValue(option.Uid, out var own) && own.TryGetValue(attribute.Attribute, out var value)) values.Add(value);
            var key = string.Join('|', values);
            if (byKey.ContainsKey(key)) continue;
            byKey[key] = columns.Count;
            columns.Add((key, [.. values.Select(value => ValueName(columnAttributes, value))], values));
        }
        // Row labels follow the row attribute's sorted values, and `rowIndex` maps each value uid
        // back to its row position.
        var rows = rowAttribute.Values.Select(value => value.Name).ToList();
        var rowIndex = rowAttribute.Values.Select((value, index) => (value.Value, index)).ToDictionary(pair => pair.Value, pair => pair.index);
        // Cells no option lands in remain null.
        var cells = rows.Select(_ => new ProductOptionCell[columns.Count]).ToArray();
        foreach (var option in options)
        {
            // An option without a value for the row attribute is not placed in the grid.
            if (!valueOf.TryGetValue(option.Uid, out var own) || !own.TryGetValue(rowAttribute.Attribute, out var rowValue)) continue;
            // The key is built the same way as the column keys above, so it matches an entry in
            // `byKey`.
            var context = string.Join('|', columnAttributes.Where(attribute => own.ContainsKey(attribute.Attribute)).Select(attribute => own[attribute.Attribute]));
            if (!rowIndex.TryGetValue(rowValue, out var rowCell) || !byKey.TryGetValue(context, out var columnCell)) continue;
            // If two options share the same row value and column key, the later one overwrites the
            // earlier one's cell.
            cells[rowCell][columnCell] = new ProductOptionCell(option.Uid, InOwnUnit(option.Stock, unitFactor),
                Priced(option.Price, currency), option.IsArchived);
        }
        // The final count is the number of shown options, including any that could not be placed
        // in a cell.
        return (new ProductOptionsGrid(
            rowAttribute.Name,
            [.. columnAttributes.Select(attribute => attribute.Name)],
            rows,
            [.. columns.Select(column => (IReadOnlyList<string>)column.Words)],
            [.. cells.Select(IReadOnlyList<ProductOptionCell> (row) => row)],
            options.Count), wordsByOption);
    }

    /// <summary>Each column attribute's value index, zero-padded so that the concatenated
    /// keys sort in the attributes' value order.</summary>
    private static string ColumnSortKey(Guid option,
        IReadOnlyList<(Guid Attribute, string Name, int Order, List<(Guid Value, string Name, int Order)> Values)> columnAttributes,
        Dictionary<Guid, Dictionary<Guid, Guid>> valueOf) =>
        valueOf.TryGetValue(option, out var own)
            ? string.Concat(columnAttributes.Select(attribute =>
                (own.TryGetValue(attribute.Attribute, out var value) ? attribute.Values.FindIndex(candidate => candidate.Value == value) : 0)
                    .ToString("D6", CultureInfo.InvariantCulture)))
            : string.Empty;

    /// <summary>
    /// Returns the name of the first matching value across all attributes, or an empty string when
    /// the uid is not found.
    /// </summary>
    private static string ValueName(
        IReadOnlyList<(Guid Attribute, string Name, int Order, List<(Guid Value, string Name, int Order)> Values)> attributes, Guid value)
    {
        foreach (var attribute in attributes) foreach (var word in attribute.Values) if (word.Value == value) return word.Name;
        return string.Empty;
    }

    private static List<ProductPackDetail> ReadPacks(
        DatastoreConnection connection, ProductRow product, string unitName, string unitAbbreviation, long unitFactor, long totalQty, Currency currency)
    {
        var levels = CatalogRead.Many(connection, PacksSql, statement => SecurityRowStamp.BindUid(statement, 1, product.Uid),
            statement => (Uid: InventoryRead.Uid(statement, 0), Name: raw.sqlite3_column_type(statement, 2) == raw.SQLITE_NULL ? Text(statement, 1) : Text(statement, 2),
                Abbreviation: Text(statement, 3), Factor: raw.sqlite3_column_int64(statement, 4), Sell: NullableLong(statement, 5), Cost: NullableLong(statement, 6),
                IsSold: raw.sqlite3_column_int(statement, 7) == 1, Bought: raw.sqlite3_column_int(statement, 8) == 1, Chosen: raw.sqlite3_column_int(statement, 9) == 1));
        // A product with no live packs gets no pack table at all, not even the base-unit row.
        if (levels.Count == 0) return [];
        var hasDefaultLevel = levels.Any(level => level.Chosen);
        // Converts stock to the product's unit once; each pack's quantity is then this value
        // divided by the pack factor.
        var ownQty = InOwnUnit(totalQty, unitFactor);
        // The base-unit row comes first with factor 1 and no pack uid. It is the default sell
        // level only when no pack is marked as default.
        var rows = new List<ProductPackDetail>(1)
        {
            new(null, unitName, unitAbbreviation, 1, string.Empty, 0,
                Priced(product.Price, currency), Priced(product.Mrp, currency), true, true, !hasDefaultLevel,
                Math.Floor(ownQty), null),
        };
        foreach (var level in levels)
        {
            // A pack's parent is the largest smaller pack whose factor divides it evenly. For
            // example, with packs of 10 and 100, the 100 pack's parent is the 10 pack, holding 10
            // each. A pack with no such parent gets the default tuple, whose factor of 0 yields an
            // empty name and a count of 0.
            var parent = levels.Where(candidate => candidate.Factor < level.Factor && level.Factor % candidate.Factor == 0)
                .OrderByDescending(candidate => candidate.Factor).FirstOrDefault();
            // Pack MRP is the product's MRP times the factor, with `checked` making an overflow
            // throw. Pack quantity is floored, so 125 units in packs of 12 gives 10.
            rows.Add(new ProductPackDetail(level.Uid, level.Name, level.Abbreviation, level.Factor, parent.Factor > 0 ? parent.Name : string.Empty,
                parent.Factor > 0 ? level.Factor / parent.Factor : 0,
                Priced(level.Sell, currency), Priced(product.Mrp is { } mrp ? checked(mrp * level.Factor) : null, currency),
                level.IsSold, level.Bought, level.Chosen, Math.Floor(ownQty / level.Factor), Priced(level.Cost, currency)));
        }
        return rows;
    }

    /// <summary>
    /// Called with the heading's uid, so the supplier reflects the whole family, preferring the
    /// heading's own link.
    /// </summary>
    private static ProductSupplierDetail? ReadSupplier(DatastoreConnection connection, Guid productUid, Currency currency)
    {
        var link = CatalogRead.One(connection, SupplierSql, statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => new LinkBox(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1),
                Text(statement, 2).Length > 0 ? Text(statement, 2) : Text(statement, 3)));
        if (link is null) return null;
        // The product-supplier link uid, not the supplier uid, selects the agreed cost.
        var agreed = CatalogRead.One(connection, AgreedCostSql, statement => SecurityRowStamp.BindUid(statement, 1, link.Link),
            statement => new CostBox(NullableLong(statement, 0)))?.Cost;
        var lastSupplied = CatalogRead.One(connection, LastSuppliedSql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, productUid);
            SecurityRowStamp.BindUid(statement, 2, link.Supplier);
        }, statement => new CostBox(NullableLong(statement, 0)))?.Cost;
        return new ProductSupplierDetail(link.Supplier, link.Name,
            lastSupplied is { } day ? DateOnly.FromDayNumber((int)day) : null,
            Priced(agreed, currency));
    }

    /// <summary>
    /// For example, a stored 2,500,000 with factor 1 gives 2.5, and with factor 2 gives 1.25. A
    /// factor below 1 is treated as 1.
    /// </summary>
    private static decimal InOwnUnit(long scaled, long unitFactor) =>
        scaled / 1_000_000m / Math.Max(1, unitFactor);

    /// <summary>Folds one child's price-or-MRP into the running low/high envelope.</summary>
    private static void Widen(long? value, ref long? low, ref long? high)
    {
        // A null value leaves the span unchanged. Folding 5 and then 3 into an empty span gives
        // low 3 and high 5.
        if (value is not { } v) return;
        low = Math.Min(low ?? v, v);
        high = Math.Max(high ?? v, v);
    }

    /// <summary>A scaled-e4 amount back into Money, or null when the column is NULL.</summary>
    private static Money? Priced(long? scaled, Currency currency) =>
        scaled is { } value ? Money.FromScaledUnits(value, currency) : null;

    /// <summary>A column as a long, or null when it came back SQL NULL.</summary>
    private static long? NullableLong(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    /// <summary>
    /// SQL NULL reads as an empty string. Callers that need to keep null check the column type
    /// before calling.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Fields follow the column order of `ProductsSql`.
    /// </summary>
    private sealed record ProductRow(
        Guid Uid, string Name, string Sku, string UnitCode, long? Price, long? Mrp, Guid? CategoryUid, Guid? BrandUid, bool IsArchived,
        Guid? ParentUid, string? ImageHash, bool HasOwnImageBlob, bool BatchTracked, bool ExpiryTracked, bool SerialTracked,
        string Generic, string Salt, string Strength, string Form, string Storage, long? Cost, long? MinPrice);

    /// <summary>
    /// `Label` is always empty where options are built in this class.
    /// </summary>
    private sealed record Option(Guid Uid, bool IsArchived, long? Price, long Stock, string Label);

    private sealed record UnitBox(string Name, string Abbreviation, long Factor);

    private sealed record CategoryBox(string Name, Guid? Parent);

    private sealed record NameBox(string Name);

    /// <summary>
    /// `Link` is the product-supplier uid used for the cost lookup, and `Supplier` is the supplier
    /// uid used for receipts.
    /// </summary>
    private sealed record LinkBox(Guid Link, Guid Supplier, string Name);

    private sealed record CostBox(long? Cost);
}
