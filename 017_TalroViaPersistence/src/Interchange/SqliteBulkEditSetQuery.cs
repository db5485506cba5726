/*
 * Builds a bulk-edit sheet for a batch of products at one location. LoadCore reads the requested
 * products and the heads of any variants among them, then their stock records, then gathers every
 * other fact into one Facts accumulator inside a single datastore read. Which facts are read
 * depends on the columns that the current permissions and edition show, and the choice lists are
 * skipped when only rows are wanted. ColumnsFor turns the shown columns into specs, with one
 * group-price column per customer group and one pack column per pack unit. RowOf then fills each
 * cell through ValueOf and LockOf, and Order places each head before its variants.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using SQLitePCL;
using static TalroVia.Persistence.Procurement.ProcurementRead;
using static TalroVia.Persistence.Procurement.SqlitePurchaseOrderReads;

namespace TalroVia.Persistence.Interchange;

/// <summary>
/// <para>
/// The read behind <see cref="IBulkEditSetQuery"/> — it fills a spreadsheet with a batch of products at
/// one location and one moment, with the columns the operator may see and the lock on every cell.
/// </para>
/// <para>
/// The catalogue is read by the existing port, the stock on hand by the standing read, and the rest —
/// packs, barcodes, positions, reorder levels, group prices, preferred suppliers and variant words — in
/// bounded reads here, a chunk at a time.
/// </para>
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class SqliteBulkEditSetQuery : IBulkEditSetQuery
{
    /// <summary>
    /// The largest number of ids bound into one IN list. ReadPositions, ReadOptionPositions and
    /// ReadLevels also bind the location, so one of their statements carries at most 501
    /// parameters; product reads through the store are split at the same size.
    /// </summary>
    internal const int Chunk = 500;

    /// <summary>
    /// Supplies the connection for both the facts read and the lots read; all SQL in this class
    /// runs inside its Read callback.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IProductStore products;
    private readonly IStockedProductQuery stocked;
    private readonly IPermissionSet permissions;
    /// <summary>
    /// Asked once per load; a false answer locks every cell that passes the earlier checks in
    /// LockOf with ClientComputer.
    /// </summary>
    private readonly Func<bool> isCoordinator;
    /// <summary>
    /// Used only when a load is given no location.
    /// </summary>
    private readonly Func<Guid> defaultLocation;
    private readonly Currency currency;
    /// <summary>
    /// Called once per tax group by RatesByGroup with a null second argument; when null, the rate
    /// map stays empty.
    /// </summary>
    private readonly Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>>? taxRatesOf;
    /// <summary>
    /// Passed straight into the lookups; a null argument becomes an empty list, so the lookups
    /// never carry null lists.
    /// </summary>
    private readonly IReadOnlyList<string> dosageForms;
    private readonly IReadOnlyList<string> storageConditions;

    /// <param name="taxRatesOf">
    /// The tax in force for a tax group — absent where no tax module is composed, in which case the set
    /// carries no rates.
    /// </param>
    public SqliteBulkEditSetQuery(DatastoreWriter writer, IClock clock, IProductStore products,
        IStockedProductQuery stocked, IPermissionSet permissions, Func<bool> isCoordinator,
        Func<Guid> defaultLocation, Currency currency,
        Func<Guid?, Guid?, IReadOnlyList<Core.Monetary.TaxRate>>? taxRatesOf = null,
        IReadOnlyList<string>? dosageForms = null, IReadOnlyList<string>? storageConditions = null)
    {
        // Only the required collaborators are checked; taxRatesOf may stay null, and the two word
        // lists fall back to empty.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(stocked);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(isCoordinator);
        ArgumentNullException.ThrowIfNull(defaultLocation);

        this.writer = writer;
        this.clock = clock;
        this.products = products;
        this.stocked = stocked;
        this.permissions = permissions;
        this.isCoordinator = isCoordinator;
        this.defaultLocation = defaultLocation;
        this.currency = currency;
        this.taxRatesOf = taxRatesOf;
        this.dosageForms = dosageForms ?? Array.Empty<string>();
        this.storageConditions = storageConditions ?? Array.Empty<string>();
    }

    /// <summary>
    /// The full load: rows plus choice lists, code and barcode owners, and the rates of each tax
    /// group.
    /// </summary>
    public BulkEditSet Load(IReadOnlyList<Guid> productUids, Guid? locationUid) =>
        LoadCore(productUids, locationUid, rowsOnly: false);

    /// <summary>
    /// The same set without what choosing a value needs — the choice lists, the owners of a code or a
    /// barcode, and with the tax groups the rates behind them.
    /// </summary>
    public BulkEditSet LoadRows(IReadOnlyList<Guid> productUids, Guid? locationUid) =>
        LoadCore(productUids, locationUid, rowsOnly: true);

    /// <summary>
    /// Ids the store does not return drop out silently, because ReadProducts keeps only what it
    /// gets back. The clock is read once, so the whole set carries a single as-of moment. Columns
    /// are computed after the facts because the group-price and pack columns depend on the customer
    /// groups and pack units that were found.
    /// </summary>
    private BulkEditSet LoadCore(IReadOnlyList<Guid> productUids, Guid? locationUid, bool rowsOnly)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var location = locationUid ?? defaultLocation();
        var coordinator = isCoordinator();
        var asOf = clock.Effective;

        // Duplicates are removed first, so ids [A, B, A] become [A, B] and no product is fetched
        // twice or given two rows.
        var uids = productUids.Distinct().ToArray();
        var loaded = ReadProducts(uids);
        // Complete the picture with the heads of any loaded variant that were not asked for themselves.
        var heads = loaded.Values.Where(product => product.ParentUid is { } head && !loaded.ContainsKey(head))
            .Select(product => product.ParentUid!.Value).Distinct().ToArray();
        // Heads go through the same chunked read; a head the store does not return stays absent,
        // and its variants then sort as top-level rows in Order. Only one level is climbed: a
        // loaded head's own parent is not fetched.
        foreach (var (uid, product) in ReadProducts(heads))
        {
            loaded[uid] = product;
        }

        // The stock read covers the added heads too; a product missing from this map counts as no
        // head in RowOf and gets a base unit built from its unit code.
        var stock = stocked.FindMany(loaded.Keys.ToArray());
        // One shot for the whole batch.
        var facts = writer.Read(connection => ReadFacts(connection, loaded.Keys.ToArray(), stock, location, rowsOnly));
        // Columns come from the facts rather than the products, because group-price and pack
        // columns are laid out once per customer group and once per pack unit found.
        var columns = ColumnsFor(facts);
        // Every row gets a value and a lock for exactly these keys, so all rows share one column
        // set.
        var shown = new HashSet<BulkEditColumnKey>(columns.Select(column => column.Key));

        // Rows are built in dictionary order; Order sets the display order afterwards.
        var rows = loaded.Values.Select(product => RowOf(product, loaded, stock, facts, shown, coordinator))
            .ToList();

        // Lookups are built for LoadRows too, but then hold only customer groups, the fixed lists
        // and empty owner and rate maps.
        return new BulkEditSet(location, facts.LocationName, asOf, Order(rows), columns, LookupsOf(facts));
    }

    public IReadOnlyList<BulkEditLot> LotsOf(Guid productUid, Guid locationUid)
    {
        // The product must be known to the stock read, because its base unit scales each quantity;
        // otherwise the result is empty and the datastore is not queried.
        if (stocked.Find(productUid) is not { } product)
        {
            return Array.Empty<BulkEditLot>();
        }

        return writer.Read(connection =>
        {
            // Lots with an expiry date come first, earliest first, because (expires_on IS NULL)
            // sorts 0 before 1; undated lots follow, and ties go to batch number and then uid, so
            // the order is stable.
            var lots = new List<BulkEditLot>();
            var arguments = new SqlArguments();
            // The markers are placeholders bound through the arguments; the values themselves are
            // never spliced into the SQL text.
            var productMarker = arguments.Add(productUid);
            var locationMarker = arguments.Add(locationUid);

            // Positive position only — a batch holding nothing offers no lot.
            Read(connection, FormattableString.Invariant($"""
                SELECT b.uid, b.batch_no, b.expires_on, bp.qty_e6, r.document_number
                FROM batch b
                JOIN batch_position bp ON bp.batch_uid = b.uid AND bp.location_uid = {locationMarker}
                LEFT JOIN goods_receipt r ON r.uid = b.receipt_uid
                WHERE b.product_uid = {productMarker} AND bp.qty_e6 > 0
                ORDER BY (b.expires_on IS NULL), b.expires_on, b.batch_no, b.uid;
                """), arguments, row => lots.Add(new BulkEditLot(
                    Uid(row, 0), Text(row, 1), OptionalDay(row, 2),
                    Quantity.FromScaledUnits(raw.sqlite3_column_int64(row, 3), product.BaseUnit),
                    raw.sqlite3_column_type(row, 4) == raw.SQLITE_NULL ? null : Text(row, 4))));
            return lots;
        });
    }

    // === The reads =====================================================================================

    private Dictionary<Guid, Product> ReadProducts(IReadOnlyList<Guid> uids)
    {
        // A later product with the same uid overwrites an earlier one. Ids the store does not
        // return leave no entry, so the result may be smaller than the input.
        var found = new Dictionary<Guid, Product>();
        // Each store query receives at most 500 ids; an empty input makes no call at all.
        foreach (var chunk in uids.Chunk(Chunk))
        {
            foreach (var product in products.FindMany(chunk))
            {
                found[product.Uid] = product;
            }
        }
        return found;
    }

    /// <summary>
    /// All reads share one connection and fill one Facts. Moves, packs and option words are read no
    /// matter which columns show, because locks, labels and row facts depend on them; the other
    /// reads run only when a column that needs them passes IsShown.
    /// </summary>
    private Facts ReadFacts(DatastoreConnection connection, IReadOnlyList<Guid> uids,
        IReadOnlyDictionary<Guid, StockedProduct> stock, Guid location, bool rowsOnly)
    {
        // The heads among the batch — the goods whose variants' positions are read along with their own.
        var managed = new List<Guid>();
        // Only ids the stock read marks as having variants; the positions of their variants are
        // summed into the head's row.
        managed.AddRange(uids.Where(uid => stock.TryGetValue(uid, out var product) && product.HasVariants));
        IReadOnlyList<Guid> variants = managed;

        // LocationName is filled later by ReadLookups.
        var facts = new Facts { LocationUid = location };
        // Lookups come first because needsGroups depends on the customer groups they load.
        ReadLookups(connection, facts, location, rowsOnly);

        // Each flag is worked out once per load rather than once per chunk.
        var needsPositions = IsShown(BulkEditColumn.OnHand) || IsShown(BulkEditColumn.AverageCost)
            || IsShown(BulkEditColumn.StockValue);
        var needsLevels = IsShown(BulkEditColumn.WarnAt) || IsShown(BulkEditColumn.ReorderAt)
            || IsShown(BulkEditColumn.ReorderQuantity);
        // With no customer groups there are no group-price columns, so the prices are not read.
        var needsGroups = facts.CustomerGroups.Count > 0 && IsShown(BulkEditColumn.GroupPrice);
        var needsLinks = IsShown(BulkEditColumn.PreferredSupplier) || IsShown(BulkEditColumn.SupplierCode)
            || IsShown(BulkEditColumn.AgreedCost);
        var barcode = IsShown(BulkEditColumn.Barcode);

        // Every chunk adds to the same Facts collections, so results from earlier chunks are kept.
        foreach (var chunk in uids.Chunk(Chunk))
        {
            // Read unconditionally, because the Unit, Kind and tracking locks depend on it even
            // when no stock column shows.
            ReadMoved(connection, chunk, facts.Moved);
            // Also unconditional: pack facts feed the pack columns, the Unit and Kind locks and
            // the row facts.
            ReadPacks(connection, chunk, facts);

            if (barcode)
            {
                ReadBarcodes(connection, chunk, facts.PrimaryBarcode);
            }

            if (needsPositions)
            {
                ReadPositions(connection, chunk, location, facts.Positions);
            }

            if (needsLevels)
            {
                ReadLevels(connection, chunk, location, facts.Levels);
            }

            if (needsGroups)
            {
                ReadGroupPrices(connection, chunk, facts.GroupPrices);
            }

            if (needsLinks)
            {
                ReadPreferredLinks(connection, chunk, facts.Preferred);
            }
        }

        // Only heads need their variants' positions, and these are skipped when no stock column
        // needs positions.
        foreach (var heads in variants.Chunk(Chunk))
        {
            if (needsPositions)
            {
                ReadOptionPositions(connection, heads, location, facts.OptionPositions);
            }
        }

        // Option words chunk themselves and always run, since every variant's label is built from
        // them.
        ReadOptionWords(connection, uids, facts.OptionWords);
        return facts;
    }

    /// <summary>
    /// A column with a view grant the user lacks is hidden; one with no view grant, or a held
    /// grant, shows if the edition carries its feature. ColumnsFor and ReadFacts both use this, so
    /// a hidden column is neither read nor laid out.
    /// </summary>
    private bool IsShown(BulkEditColumn column)
    {
        if (BulkEditColumns.ViewGrant(column) is { } grant && !permissions.Has(grant))
        {
            return false;
        }

        return EditionFeatures.Has(BulkEditColumns.EditionFeature(column));
    }

    /// <summary>
    /// With rowsOnly the choice lists and owner maps stay empty; customer groups and the location
    /// name are read either way, because the group-price columns and the set's header need them.
    /// </summary>
    private static void ReadLookups(DatastoreConnection connection, Facts facts, Guid location, bool rowsOnly)
    {
        if (!rowsOnly)
        {
            ReadChoiceLists(connection, facts);
        }

        // Customer groups are read wherever the edition carries them.
        if (EditionFeatures.Has(Feature.CustomerGroups))
        {
            // Archived groups are left out, so their prices get no column; the name order here is
            // also the order of the group-price columns.
            Read(connection, """
                SELECT uid, name FROM customer_group WHERE is_archived = 0 ORDER BY name COLLATE NOCASE;
                """, _ => { }, row => facts.CustomerGroups.Add(new BulkEditChoice(Uid(row, 0), null, Text(row, 1), null)));
        }

        // Skipped for LoadRows. SkuOwners compares case-insensitively, so codes that differ only
        // in case share one entry and the first owner returned keeps it; barcode owners compare
        // exactly.
        if (!rowsOnly)
        {
            // A product's code is a product's alone — the set carries every product's code so a claim
            // that would collide can be refused up front.
            Read(connection, "SELECT sku, uid FROM product WHERE sku <> '';", _ => { },
                row => facts.SkuOwners.TryAdd(Text(row, 0), Uid(row, 1)));

            // The same for barcodes.
            Read(connection, "SELECT value, product_uid FROM product_barcode;", _ => { },
                row => facts.BarcodeOwners.TryAdd(Text(row, 0), Uid(row, 1)));
        }

        // The name of the location the set is read at.
        var arguments = new SqlArguments();
        // When the location has no row, LocationName stays empty.
        var locationMarker = arguments.Add(location);
        Read(connection, FormattableString.Invariant($"SELECT name FROM location WHERE uid = {locationMarker};"),
            arguments, row => facts.LocationName = Text(row, 0));
    }

    /// <summary>
    /// The lists a cell offers to choose from.
    /// </summary>
    private static void ReadChoiceLists(DatastoreConnection connection, Facts facts)
    {
        // Every category in the tree: a child is chosen by its full path, "Parent › Child".
        var categories = new Dictionary<Guid, (string Name, Guid? Parent, bool Archived)>();
        // Archived categories are read as well, so a live child's path can still name an archived
        // parent; only unarchived ones become choices.
        Read(connection, "SELECT uid, name, parent_uid, is_archived FROM category;", _ => { },
            row => categories[Uid(row, 0)] = (Text(row, 1), OptionalUid(row, 2), raw.sqlite3_column_int(row, 3) == 1));
        foreach (var (uid, (_, _, archived)) in categories)
        {
            if (!archived)
            {
                facts.Categories.Add(new BulkEditChoice(uid, null, PathOf(uid, categories), null));
            }
        }

        // The sort runs after the paths are built, so a child follows its parent alphabetically:
        // "Food" comes before "Food › Fruit".
        facts.Categories.Sort((left, right) => string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase));

        Read(connection, "SELECT uid, name FROM brand WHERE is_archived = 0 ORDER BY name COLLATE NOCASE;", _ => { },
            row => facts.Brands.Add(new BulkEditChoice(Uid(row, 0), null, Text(row, 1), null)));

        // Archived units are filtered in code rather than in SQL; a unit choice carries its code,
        // not a uid.
        Read(connection, "SELECT code, name, decimal_places, is_archived FROM unit ORDER BY name COLLATE NOCASE;",
            _ => { }, row =>
            {
                var code = Text(row, 0);
                if (raw.sqlite3_column_int(row, 3) == 0)
                {
                    facts.Units.Add(new BulkEditChoice(null, code, Text(row, 1), null));
                }
            });

        Read(connection, "SELECT uid, name FROM tax_group WHERE is_archived = 0 ORDER BY name COLLATE NOCASE;", _ => { },
            row => facts.TaxGroups.Add(new BulkEditChoice(Uid(row, 0), null, Text(row, 1), null)));

        // Only suppliers whose status is 1 are offered.
        Read(connection, "SELECT uid, name FROM supplier WHERE status = 1 ORDER BY name COLLATE NOCASE;", _ => { },
            row => facts.Suppliers.Add(new BulkEditChoice(Uid(row, 0), null, Text(row, 1), null)));
    }

    /// <summary>A category's full path — ancestors first, joined with ' › '.</summary>
    private static string PathOf(Guid uid, Dictionary<Guid, (string Name, Guid? Parent, bool Archived)> categories)
    {
        // Walks parent links upward from the category, collecting names, then reverses them.
        // Example: C under B under A collects [C, B, A] and returns "A › B › C". The walk stops
        // after 16 names, which also ends any cycle in the parent links.
        var segments = new List<string>();
        Guid? current = uid;
        for (var depth = 0; depth < 16 && current is { } found; depth++)
        {
            if (!categories.TryGetValue(found, out var category))
            {
                break; // a missing parent ends the path
            }

            segments.Add(category.Name);
            current = category.Parent;
        }

        segments.Reverse();
        return string.Join(" › ", segments);
    }

    /// <summary>Which of these goods have ever moved — the line the stock columns lock past.</summary>
    private static void ReadMoved(DatastoreConnection connection, Guid[] chunk, HashSet<Guid> moved)
    {
        // DISTINCT keeps one row per product, so a single ledger entry is enough to count as
        // moved; a product absent from the ledger stays out of the set.
        var arguments = new SqlArguments();
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant(
            $"SELECT DISTINCT product_uid FROM stock_ledger WHERE product_uid IN {inList};"), arguments,
            row => moved.Add(Uid(row, 0)));
    }

    /// <summary>
    /// The packs of these goods, and whether each pack's unit has already been used on a line.
    /// </summary>
    private void ReadPacks(DatastoreConnection connection, Guid[] chunk, Facts facts)
    {
        // Every pack unit these goods have been used in — on a sale, a return, a cart, a held order, a
        // receipt, an order or a bill.
        var arguments = new SqlArguments();
        // Every arm of the UNION reuses these same markers, so the statement binds only the
        // chunk's ids.
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";
        // Keyed by product, unit and factor; UNION and the set both drop duplicate triples.
        var used = new HashSet<(Guid Product, string Unit, long Factor)>();

        // Only factors above 1 count, so lines in the base unit never mark a pack as used.
        Read(connection, FormattableString.Invariant($"""
            SELECT product_uid, unit_name, unit_factor FROM sale_line WHERE unit_factor > 1 AND product_uid IN {inList}
            UNION SELECT product_uid, unit_name, unit_factor FROM return_line WHERE unit_factor > 1 AND product_uid IN {inList}
            UNION SELECT product_uid, unit_code, unit_factor_to_base FROM cart_state_line WHERE unit_factor_to_base > 1
                AND product_uid IN {inList}
            UNION SELECT product_uid, unit_code, unit_factor_to_base FROM held_order_line WHERE unit_factor_to_base > 1
                AND product_uid IN {inList}
            UNION SELECT product_uid, unit_code, unit_factor FROM goods_receipt_line WHERE unit_code IS NOT NULL
                AND unit_factor > 1 AND product_uid IN {inList}
            UNION SELECT product_uid, unit_code, unit_factor FROM purchase_order_line WHERE unit_code IS NOT NULL
                AND unit_factor > 1 AND product_uid IN {inList}
            UNION SELECT product_uid, unit_code, unit_factor FROM purchase_bill_line WHERE unit_code IS NOT NULL
                AND unit_factor > 1 AND product_uid IN {inList};
            """), arguments, row => used.Add((Uid(row, 0), Text(row, 1), raw.sqlite3_column_int64(row, 2))));

        // Every pack, whether a column over it is showing or not.
        arguments = new SqlArguments();
        // The second statement gets its own argument set, bound to the same chunk.
        inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        // The owner's unit factor comes from the product's own unit row.
        Read(connection, FormattableString.Invariant($"""
            SELECT p.product_uid, p.uid, p.unit_code, p.factor, p.sell_price_e4, p.is_sold, u.name, pu.factor_to_base
            FROM product_pack p
            LEFT JOIN unit u ON u.code = p.unit_code
            LEFT JOIN product owner ON owner.uid = p.product_uid
            LEFT JOIN unit pu ON pu.code = owner.unit_code
            WHERE p.is_archived = 0 AND p.product_uid IN {inList}
            ORDER BY p.product_uid, p.ordinal, p.factor, p.uid;
            """), arguments, row =>
        {
            var product = Uid(row, 0);
            var code = Text(row, 2);
            // The unit's name, or its code where the unit is not on the books.
            var link = raw.sqlite3_column_type(row, 6) == raw.SQLITE_NULL ? code : Text(row, 6);
            var factor = raw.sqlite3_column_int64(row, 3);
            // A missing factor_to_base defaults to 1, the same default that RowOf and ValueOf use
            // for a product with no packs.
            var effectiveFactor = raw.sqlite3_column_type(row, 7) == raw.SQLITE_NULL ? 1L : raw.sqlite3_column_int64(row, 7);
            var qualifier = BulkEditPackPriceKey.QualifierOf(code);
            // Any unarchived pack puts the product in WithPacks, which later locks its Unit and
            // Kind cells.
            facts.WithPacks.Add(product);
            if (!facts.PackLevels.TryGetValue(product, out var levels))
            {
                levels = new List<BulkEditPackFact>();
                facts.PackLevels[product] = levels;
            }

            var at = Uid(row, 1);
            // A null or zero sell price reads as no pack price. InUse holds only when TryRootSize
            // yields a root size for this pack factor and owner factor, and some line recorded
            // this product, this unit code and that root size.
            levels.Add(new BulkEditPackFact(at, qualifier, code, link.Length == 0 ? code : link, factor,
                raw.sqlite3_column_int(row, 5) == 1,
                raw.sqlite3_column_type(row, 4) == raw.SQLITE_NULL || raw.sqlite3_column_int64(row, 4) == 0
                    ? null : Money.FromScaledUnits(raw.sqlite3_column_int64(row, 4), currency),
                BulkEditPackStock.TryRootSize(factor, effectiveFactor, out var root)
                    && used.Contains((product, code, root))));
            // The same value is written for every pack row of a product, because it comes from the
            // owner's unit.
            facts.UnitFactors[product] = effectiveFactor;
        });
    }

    /// <summary>
    /// Pack-level barcodes are skipped. TryAdd keeps each product's first row, which the ORDER BY
    /// makes the oldest; rows recorded at the same time fall to the smaller value.
    /// </summary>
    private static void ReadBarcodes(DatastoreConnection connection, Guid[] chunk, Dictionary<Guid, string> primary)
    {
        var arguments = new SqlArguments();
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        // The earliest product-level code in each product's collection — the goods' primary.
        Read(connection, FormattableString.Invariant($"""
            SELECT product_uid, value FROM product_barcode
            WHERE pack_uid IS NULL AND product_uid IN {inList}
            ORDER BY product_uid, occurred_at_utc, value;
            """), arguments, row => primary.TryAdd(Uid(row, 0), Text(row, 1)));
    }

    /// <summary>
    /// Quantities arrive in millionths (qty_e6) and values in their stored scale; both stay raw
    /// here and are scaled in ValueOf. A product with no row at the location gets no entry and
    /// shows zero on hand.
    /// </summary>
    private static void ReadPositions(DatastoreConnection connection, Guid[] chunk, Guid location,
        Dictionary<Guid, (long Qty, long Value)> positions)
    {
        var arguments = new SqlArguments();
        var locationMarker = arguments.Add(location);
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant($"""
            SELECT product_uid, total_qty_e6, total_value_e4 FROM stock_position
            WHERE location_uid = {locationMarker} AND product_uid IN {inList};
            """), arguments,
            row => positions[Uid(row, 0)] = (raw.sqlite3_column_int64(row, 1), raw.sqlite3_column_int64(row, 2)));
    }

    /// <summary>
    /// The quantity and value of a head's <i>variants</i>, on hand at one location (
    /// <see cref="Facts.OptionPositions"/>).
    /// </summary>
    private static void ReadOptionPositions(DatastoreConnection connection, Guid[] heads, Guid location,
        Dictionary<Guid, List<(long Qty, long Value)>> optionPositions)
    {
        // Every variant whose parent is in the list counts, loaded or not. A variant with no
        // position row adds nothing, and a head with no variant position gets no entry at all.
        var arguments = new SqlArguments();
        var locationMarker = arguments.Add(location);
        var inList = "(" + string.Join(",", heads.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant($"""
            SELECT p.parent_uid, sp.total_qty_e6, sp.total_value_e4
            FROM product p
            JOIN stock_position sp ON sp.product_uid = p.uid AND sp.location_uid = {locationMarker}
            WHERE p.parent_uid IN {inList};
            """), arguments, row =>
        {
            var head = Uid(row, 0);
            if (!optionPositions.TryGetValue(head, out var sums))
            {
                sums = new List<(long Qty, long Value)>();
                optionPositions[head] = sums;
            }

            sums.Add((raw.sqlite3_column_int64(row, 1), raw.sqlite3_column_int64(row, 2)));
        });
    }

    /// <summary>
    /// One replenishment row per product and location; without one, LevelOf leaves the three level
    /// cells empty.
    /// </summary>
    private static void ReadLevels(DatastoreConnection connection, Guid[] chunk, Guid location,
        Dictionary<Guid, (long Minimum, long Reorder, long Quantity)> levels)
    {
        var arguments = new SqlArguments();
        var locationMarker = arguments.Add(location);
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant($"""
            SELECT product_uid, minimum_e6, reorder_point_e6, reorder_quantity_e6 FROM replenishment
            WHERE location_uid = {locationMarker} AND product_uid IN {inList};
            """), arguments,
            row => levels[Uid(row, 0)] = (raw.sqlite3_column_int64(row, 1), raw.sqlite3_column_int64(row, 2), raw.sqlite3_column_int64(row, 3)));
    }

    /// <summary>
    /// Every customer group price set on the chunk's products.
    /// </summary>
    private static void ReadGroupPrices(DatastoreConnection connection, Guid[] chunk,
        Dictionary<(Guid Product, Guid Group), long> prices)
    {
        // Rows with a null price are filtered out, so a missing key means no group price and an
        // empty cell.
        var arguments = new SqlArguments();
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant($"""
            SELECT product_uid, group_uid, price_e4 FROM group_price
            WHERE price_e4 IS NOT NULL AND product_uid IN {inList};
            """), arguments, row => prices[(Uid(row, 0), Uid(row, 1))] = raw.sqlite3_column_int64(row, 2));
    }

    /// <summary>
    /// The preferred, unarchived supplier link of each product, with its latest agreed cost.
    /// </summary>
    private static void ReadPreferredLinks(DatastoreConnection connection, Guid[] chunk,
        Dictionary<Guid, PreferredLink> preferred)
    {
        // The subquery takes the newest cost by effective day, then recording time, then uid; the
        // LEFT JOIN leaves the cost null when there is none. If a product has several preferred
        // links, the row read last replaces the others.
        var arguments = new SqlArguments();
        var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

        Read(connection, FormattableString.Invariant($"""
            SELECT ps.product_uid, ps.uid, ps.supplier_uid, ps.supplier_code, c.cost_e4
            FROM product_supplier ps
            LEFT JOIN product_supplier_cost c ON c.uid = (
                SELECT n.uid FROM product_supplier_cost n
                WHERE n.product_supplier_uid = ps.uid
                ORDER BY n.effective_day DESC, n.occurred_at_utc DESC, n.uid DESC
                LIMIT 1)
            WHERE ps.is_preferred = 1 AND ps.is_archived = 0 AND ps.product_uid IN {inList};
            """), arguments, row =>
        {
            preferred[Uid(row, 0)] = new PreferredLink(Uid(row, 1), Uid(row, 2), Text(row, 3),
                OptionalInteger(row, 4));
        });
    }

    /// <summary>
    /// The words of a product's variant selection: every attribute value on the product's own selection,
    /// in attribute display order.
    /// </summary>
    private static void ReadOptionWords(DatastoreConnection connection, IReadOnlyList<Guid> uids,
        Dictionary<Guid, List<string>> words)
    {
        // Chunked here because it is called once with every id rather than once per chunk.
        foreach (var chunk in uids.Chunk(Chunk))
        {
            var arguments = new SqlArguments();
            var inList = "(" + string.Join(",", chunk.Select(arguments.Add)) + ")";

            Read(connection, FormattableString.Invariant($"""
                SELECT v.product_uid, val.name
                FROM variant_attribute_value v
                JOIN product_attribute a ON a.uid = v.attribute_uid
                JOIN product_attribute_value val ON val.uid = v.value_uid
                WHERE v.product_uid IN {inList}
                ORDER BY v.product_uid, a.display_order, v.attribute_uid;
                """), arguments, row =>
            {
                var name = Text(row, 1);
                if (name.Length == 0)
                {
                    return; // a blank value adds no word
                }

                // Words collect per product in attribute display order, the order in which RowOf
                // joins them into the label.
                var product = Uid(row, 0);
                if (!words.TryGetValue(product, out var list))
                {
                    list = new List<string>();
                    words[product] = list;
                }

                list.Add(name);
            });
        }
    }

    // === The columns, the rows, the locks ==============================================================

    private List<BulkEditColumnSpec> ColumnsFor(Facts facts)
    {
        // Walks BulkEditColumns.All in its own order and keeps only shown columns. A column is
        // editable only when it has an edit grant and the user holds it; a column with no edit
        // grant is read-only.
        var columns = new List<BulkEditColumnSpec>();

        foreach (var column in BulkEditColumns.All)
        {
            if (!IsShown(column))
            {
                continue;
            }

            var mayEdit = BulkEditColumns.EditGrant(column) is { } editGrant && permissions.Has(editGrant);
            // With no customer groups this adds no column at all.
            if (column == BulkEditColumn.GroupPrice)
            {
                // One column per customer group.
                columns.AddRange(facts.CustomerGroups.Select(group =>
                    Spec(new BulkEditColumnKey(column, group.Uid), column, mayEdit, group.Title)));
                continue;
            }

            // Pack facts from the whole batch are grouped by unit code. Example: BOX packs of 12
            // and 24 and a CASE of 48 give BOX (minimum 12) before CASE (48); ties fall to title,
            // then code. A group's title is the unit name of its first pack. With no packs in the
            // batch no pack column appears.
            if (column is BulkEditColumn.PackPrice or BulkEditColumn.PackSize or BulkEditColumn.PackStock)
            {
                // One column per pack unit any product in the batch uses, the smallest first.
                columns.AddRange(facts.PackLevels.Values.SelectMany(levels => levels)
                    .GroupBy(level => level.UnitCode, StringComparer.Ordinal)
                    .Select(unit => (Unit: unit.Key, Title: unit.First().UnitName, Minimum: unit.Min(level => level.Factor)))
                    .OrderBy(unit => unit.Minimum).ThenBy(unit => unit.Title, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(unit => unit.Unit, StringComparer.Ordinal)
                    .Select(unit => Spec(new BulkEditColumnKey(column,
                        BulkEditPackPriceKey.QualifierOf(unit.Unit)), column, mayEdit, unit.Title)));
                continue;
            }

            columns.Add(Spec(new BulkEditColumnKey(column), column, mayEdit, qualifierTitle: null));
        }

        return columns;
    }

    /// <summary>
    /// Group, kind, family sharing and derivation come from BulkEditColumns; only editability and
    /// the qualifier title vary between columns built from the same kind.
    /// </summary>
    private static BulkEditColumnSpec Spec(BulkEditColumnKey key, BulkEditColumn column, bool mayEdit,
        string? qualifierTitle) => new(key, BulkEditColumns.GroupOf(column), BulkEditColumns.KindOf(column),
        mayEdit, BulkEditColumns.IsFamilyShared(column), BulkEditColumns.IsDerived(column), qualifierTitle);

    /// <summary>
    /// Maps a column key to one product's cell value. Stock cells hold a value only on stocked
    /// lines or heads and are null otherwise, with a missing position read as zero. Any column
    /// without a case throws, so every column in BulkEditColumns.All needs one here.
    /// </summary>
    private BulkEditValue ValueOf(BulkEditColumnKey key, Product product, Unit baseUnit, bool stocks,
        bool isHead, (long Qty, long Value)? position, Facts facts, PreferredLink? link)
    {
        switch (key.Column)
        {
            case BulkEditColumn.Name:
                return BulkEditValue.OfText(product.Name);
            case BulkEditColumn.ReceiptName:
                return BulkEditValue.OfText(product.ReceiptName);
            case BulkEditColumn.Sku:
                return BulkEditValue.OfText(product.Sku);
            case BulkEditColumn.Barcode:
                // A product with no product-level barcode shows empty text.
                return BulkEditValue.OfText(facts.PrimaryBarcode.GetValueOrDefault(product.Uid, string.Empty));
            case BulkEditColumn.Description:
                return BulkEditValue.OfText(product.Description);
            case BulkEditColumn.ShelfLocation:
                return BulkEditValue.OfText(product.ShelfLocation);
            case BulkEditColumn.Category:
                return BulkEditValue.OfReference(product.CategoryUid);
            case BulkEditColumn.Brand:
                return BulkEditValue.OfReference(product.BrandUid);
            case BulkEditColumn.Unit:
                return BulkEditValue.OfCode(product.UnitCode);
            case BulkEditColumn.Status:
                return BulkEditValue.OfState(product.State);
            case BulkEditColumn.SalePrice:
                return BulkEditValue.OfMoney(product.RetailPrice);
            case BulkEditColumn.Cost:
                return BulkEditValue.OfMoney(product.CostPrice);
            case BulkEditColumn.MinPrice:
                return BulkEditValue.OfMoney(product.MinSellingPrice);
            case BulkEditColumn.Mrp:
                return BulkEditValue.OfMoney(product.Mrp);
            case BulkEditColumn.PriceIncludesTax:
                return BulkEditValue.OfFlag(product.PriceIsTaxInclusive);
            case BulkEditColumn.TaxGroup:
                return BulkEditValue.OfReference(product.TaxGroupUid);
            case BulkEditColumn.NoDiscount:
                return BulkEditValue.OfFlag(product.DiscountProhibited);
            case BulkEditColumn.PriceChangeAllowed:
                return BulkEditValue.OfFlag(product.PriceChangeAllowed);
            case BulkEditColumn.GroupPrice:
                // The key's qualifier is the customer group uid; a missing price gives an empty
                // cell.
                return BulkEditValue.OfMoney(key.Qualifier is { } group && facts.GroupPrices.TryGetValue((product.Uid, group), out var cell)
                    ? Money.FromScaledUnits(cell, currency) : null);
            case BulkEditColumn.PackPrice:
            {
                // FindIn picks the product's pack that matches the column's unit; it is null when
                // the product has no such pack.
                var level = BulkEditPackPriceKey.FindIn(
                    facts.PackLevels.GetValueOrDefault(product.Uid), key);
                return BulkEditValue.OfMoney(level?.SellPrice);
            }
            case BulkEditColumn.PackSize:
            {
                var level = BulkEditPackPriceKey.FindIn(
                    facts.PackLevels.GetValueOrDefault(product.Uid), key);
                return level is null ? BulkEditValue.OfQuantity(null) : BulkEditPackStock.ValueOfCount(level.Factor);
            }
            case BulkEditColumn.PackStock:
            {
                var levels = facts.PackLevels.GetValueOrDefault(product.Uid);
                // Only on a stocked line or a head.
                var strength = levels is not null && (stocks || isHead)
                    ? BulkEditPackPriceKey.FindIn(levels, key) : null;
                if (strength is null)
                {
                    return BulkEditValue.OfQuantity(null);
                }

                // The on-hand quantity, with a missing position counted as 0, is split across the
                // root sizes of the product's packs; the cell shows the count at this pack's index
                // in the pack list.
                var roots = BulkEditPackStock.RootSizes(levels!, facts.UnitFactors.GetValueOrDefault(product.Uid, 1L));
                var split = BulkEditPackStock.Split(position?.Qty ?? 0, roots);
                return BulkEditPackStock.ValueOfCount(split.Counts[levels!.IndexOf(strength)]);
            }
            case BulkEditColumn.Profit:
                return BulkEditValue.OfMoney(BulkEditProfit.Of(product.RetailPrice, product.CostPrice));
            case BulkEditColumn.Kind:
                return BulkEditValue.OfCode(BulkEditKindRules.WordOf(product.Type));
            case BulkEditColumn.OnHand:
                // A head shows the summed variant position that RowOf builds.
                return BulkEditValue.OfQuantity(stocks || isHead
                    ? Quantity.FromScaledUnits(position?.Qty ?? 0L, baseUnit) : null);
            case BulkEditColumn.WarnAt:
                return BulkEditValue.OfQuantity(LevelOf(product, isHead, stocks, facts, baseUnit, level => level.Minimum));
            case BulkEditColumn.ReorderAt:
                return BulkEditValue.OfQuantity(LevelOf(product, isHead, stocks, facts, baseUnit, level => level.Reorder));
            case BulkEditColumn.ReorderQuantity:
                return BulkEditValue.OfQuantity(LevelOf(product, isHead, stocks, facts, baseUnit, level => level.Quantity));
            case BulkEditColumn.PreferredSupplier:
                return BulkEditValue.OfReference(link?.SupplierUid);
            case BulkEditColumn.SupplierCode:
                return BulkEditValue.OfText(link?.Code ?? string.Empty);
            case BulkEditColumn.AgreedCost:
                return BulkEditValue.OfMoney(link?.AgreedCostE4 is { } agreed ? Money.FromScaledUnits(agreed, currency) : null);
            case BulkEditColumn.GenericName:
                return BulkEditValue.OfText(product.GenericName);
            case BulkEditColumn.SaltComposition:
                return BulkEditValue.OfText(product.SaltComposition);
            case BulkEditColumn.Strength:
                return BulkEditValue.OfText(product.Strength);
            case BulkEditColumn.DosageForm:
                return BulkEditValue.OfText(product.DosageForm);
            case BulkEditColumn.StorageConditions:
                return BulkEditValue.OfText(product.StorageConditions);
            case BulkEditColumn.Medicine:
                return BulkEditValue.OfFlag(product.IsMedicine || product.CarriesMedicineDetails);
            case BulkEditColumn.BatchTracked:
                return BulkEditValue.OfFlag(product.BatchTracked);
            case BulkEditColumn.ExpiryTracked:
                return BulkEditValue.OfFlag(product.ExpiryTracked);
            case BulkEditColumn.Markup:
                // Basis points become a percent, so 1250 becomes 12.5.
                return BulkEditValue.OfPercent(product.MarkupBasisPoints is { } basis ? basis / 100m : null);
            case BulkEditColumn.AverageCost:
                // The quantity is stored in millionths, so it is turned into whole units first.
                // Example: Qty 2_500_000 becomes 2.5, and the stored value is divided by 2.5 and
                // rounded half up. A zero or negative quantity leaves the cell empty.
                return BulkEditValue.OfMoney(position is { Qty: > 0 } held
                    ? Money.FromScaledUnits(held.Value, currency).Divide(held.Qty / 1_000_000m, RoundingMode.HalfUp)
                    : null);
            case BulkEditColumn.StockValue:
                return BulkEditValue.OfMoney(stocks || isHead
                    ? Money.FromScaledUnits(position?.Value ?? 0L, currency) : null);
            default:
                throw new ArgumentOutOfRangeException(nameof(key), key.Column, "Unknown bulk edit column.");
        }
    }

    /// <summary>
    /// One product's row: a value and a lock for every shown column, and the facts the rules check
    /// against. A head's position is the sum of its variants' positions at the location.
    /// </summary>
    private BulkEditRow RowOf(Product product, IReadOnlyDictionary<Guid, Product> loaded,
        IReadOnlyDictionary<Guid, StockedProduct> stock, Facts facts, HashSet<BulkEditColumnKey> shown, bool coordinator)
    {
        // A head is whatever the stock read marks as having variants.
        var uid = product.Uid;
        var stocked = stock.TryGetValue(uid, out var found) ? found : (StockedProduct?)null;
        var isHead = stocked?.HasVariants == true;
        var isVariant = product.ParentUid is not null;
        // A head never stocks in its own right, even when its type is Stocked; this flag gates
        // on-hand, levels and pack stock.
        var stocks = !isHead && product.Type == ProductType.Stocked;
        // Without a stock record, the base unit is built from the product's unit code.
        var baseUnit = stocked?.BaseUnit ?? Unit.CreateBase(product.UnitCode, 0);
        var deviceTracked = product.SerialCaptureMode != SerialCaptureMode.Off;
        var moved = facts.Moved.Contains(uid);
        var hasPacks = facts.WithPacks.Contains(uid);
        var ownPacks = (IReadOnlyList<BulkEditPackFact>?)facts.PackLevels.GetValueOrDefault(uid) ?? Array.Empty<BulkEditPackFact>();
        (long Qty, long Value)? position = isHead
            ? facts.OptionPositions.TryGetValue(uid, out var sums)
                ? (sums.Sum(sum => sum.Qty), sums.Sum(sum => sum.Value)) : null
            : facts.Positions.TryGetValue(uid, out var held) ? held : null;
        var link = facts.Preferred.GetValueOrDefault(uid);

        var values = new Dictionary<BulkEditColumnKey, BulkEditValue>();
        var locks = new Dictionary<BulkEditColumnKey, BulkEditLockReason>();
        // Every row covers exactly the shown keys, so all rows line up with the column set.
        foreach (var key in shown)
        {
            values[key] = ValueOf(key, product, baseUnit, stocks, isHead, position, facts, link);
            locks[key] = LockOf(key, stocks, isHead, deviceTracked, moved, hasPacks, coordinator, ownPacks,
                product.BatchTracked, isVariant);
        }

        // Only variants get a label; words ["Red", "L"] become "Red / L", and a variant with no
        // words gets an empty label.
        var label = isVariant && facts.OptionWords.TryGetValue(uid, out var words) ? string.Join(" / ", words) : string.Empty;
        // Counts only the variants loaded in this set; a head with none loaded still reports 1,
        // and a non-head reports 0.
        var options = isHead ? Math.Max(1, loaded.Values.Count(other => other.ParentUid == uid)) : 0;
        var rowFacts = new BulkEditRowFacts(
            product.UnitCode,
            baseUnit.DecimalPlaces,
            product.Type,
            moved,
            hasPacks,
            product.BatchTracked,
            product.ExpiryTracked,
            deviceTracked,
            product.IsIncomplete,
            link?.LinkUid,
            ownPacks,
            facts.UnitFactors.GetValueOrDefault(uid, 1L),
            IsMedicine: product.IsMedicine || product.CarriesMedicineDetails, BaseUnitCode: baseUnit.Code);
        return new BulkEditRow(uid, product.ParentUid, options, product.Name, label, values, locks, rowFacts);
    }

    /// <summary>The reorder row behind a cell, where this location runs one at all.</summary>
    private static Quantity? LevelOf(Product product, bool isHead, bool stocks, Facts facts, Unit baseUnit,
        Func<(long Minimum, long Reorder, long Quantity), long> pick) =>
        !isHead && stocks && facts.Levels.TryGetValue(product.Uid, out var level)
            ? Quantity.FromScaledUnits(pick(level), baseUnit) : null;

    /// <summary>
    /// Why a cell may not be written, decided in the same fixed order for every row.
    /// </summary>
    private BulkEditLockReason LockOf(BulkEditColumnKey key, bool stocks, bool isHead,
        bool deviceTracked, bool moved, bool hasPacks, bool coordinator,
        IReadOnlyList<BulkEditPackFact> ownPacks, bool lotTracked, bool isVariant)
    {
        // The checks run in a fixed order and the first that applies wins, so the order decides
        // which reason is shown. Example: a derived column reports Derived even to a user without
        // edit rights, and a variant's name reports VariantNameComposed before any permission
        // check.
        var column = key.Column;
        if (BulkEditColumns.IsDerived(column))
        {
            return BulkEditLockReason.Derived;
        }

        // A variant's name is composed — the cell reads it and writes nothing back.
        if (isVariant && column == BulkEditColumn.Name)
        {
            return BulkEditLockReason.VariantNameComposed;
        }

        // A column with no edit grant is never writable.
        if (BulkEditColumns.EditGrant(column) is not { } grant || !permissions.Has(grant))
        {
            return BulkEditLockReason.NoPermission;
        }

        // On any computer that is not the coordinator, every cell that passed the checks above is
        // locked with ClientComputer.
        if (!coordinator)
        {
            return BulkEditLockReason.ClientComputer;
        }

        // On a head only family-shared columns stay open; OnHand points to the sum of the
        // variants, and every other column to setting it on each variant.
        if (isHead && !BulkEditColumns.IsFamilyShared(column))
        {
            return column == BulkEditColumn.OnHand
                ? BulkEditLockReason.FamilySumOfOptions : BulkEditLockReason.SetOnEachOption;
        }

        switch (column)
        {
            // Pack cells are open only where the product itself has a pack in the column's unit.
            case BulkEditColumn.PackPrice:
                return BulkEditPackPriceKey.FindIn(ownPacks, key) is not null
                    ? BulkEditLockReason.None : BulkEditLockReason.NoSuchPack;
            case BulkEditColumn.PackSize:
            {
                if (BulkEditPackPriceKey.FindIn(ownPacks, key) is not { } level)
                {
                    return BulkEditLockReason.NoSuchPack;
                }

                // A size already used on a recorded line, as worked out in ReadPacks, cannot be
                // changed.
                return level.InUse ? BulkEditLockReason.PackInUse : BulkEditLockReason.None;
            }
            case BulkEditColumn.PackStock:
            {
                // Reasons are checked in this order: no such pack, not stocked, device tracked,
                // lot tracked.
                return BulkEditPackPriceKey.FindIn(ownPacks, key) is null
                    ? BulkEditLockReason.NoSuchPack
                    : !stocks
                        ? BulkEditLockReason.NotStocked
                        : deviceTracked
                            ? BulkEditLockReason.DeviceTracked
                            : lotTracked ? BulkEditLockReason.TrackedByLot : BulkEditLockReason.None;
            }
            case BulkEditColumn.Unit:
                // A unit under packs, or one stock has already moved in, stays as it is.
                return hasPacks ? BulkEditLockReason.PackLevelsExist
                    : moved ? BulkEditLockReason.StockHasMoved : BulkEditLockReason.None;
            // Kind applies the same checks as Unit and adds device tracking.
            case BulkEditColumn.Kind:
                return hasPacks ? BulkEditLockReason.PackLevelsExist
                    : moved ? BulkEditLockReason.StockHasMoved
                    : deviceTracked ? BulkEditLockReason.DeviceTracked : BulkEditLockReason.None;
            case BulkEditColumn.BatchTracked:
            case BulkEditColumn.ExpiryTracked:
                return moved ? BulkEditLockReason.StockHasMoved : BulkEditLockReason.None;
            // OnHand is writable only on a stocked line that is not device tracked.
            case BulkEditColumn.OnHand:
                return stocks
                    ? (deviceTracked ? BulkEditLockReason.DeviceTracked : BulkEditLockReason.None)
                    : BulkEditLockReason.NotStocked;
            case BulkEditColumn.WarnAt:
            case BulkEditColumn.ReorderAt:
            case BulkEditColumn.ReorderQuantity:
                return stocks ? BulkEditLockReason.None : BulkEditLockReason.NotStocked;
            default:
                return BulkEditLockReason.None;
        }
    }

    /// <summary>
    /// Families interleave: each head first, in name order, its variants after it in label order.
    /// </summary>
    private static List<BulkEditRow> Order(List<BulkEditRow> rows)
    {
        // One hash of the loaded rows decides whether a row is a variant of a loaded head.
        var present = new HashSet<Guid>();
        // Only rows present in this set count as heads, so a variant whose head was not loaded is
        // placed as a top-level row.
        foreach (var uid in rows.Select(row => row.ProductUid))
        {
            present.Add(uid);
        }

        // The lookup yields an empty sequence for a head with no loaded variants.
        var optionsByHead = rows.Where(row => row.ParentUid is { } head && present.Contains(head))
            .ToLookup(row => row.ParentUid!.Value);

        var ordered = new List<BulkEditRow>(rows.Count);
        // Top-level rows sort by name case-insensitively, with ties broken by uid, so the order
        // stays the same across loads.
        foreach (var row in rows.Where(row => row.ParentUid is not { } head || !present.Contains(head))
                     .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.ProductUid))
        {
            ordered.Add(row);
            // Variants sort by label, then by name, then by uid.
            ordered.AddRange(optionsByHead[row.ProductUid]
                .OrderBy(option => option.VariantLabel ?? option.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(option => option.Name, StringComparer.OrdinalIgnoreCase).ThenBy(option => option.ProductUid));
        }

        return ordered;
    }

    /// <summary>
    /// SkuOwners is copied into a new case-insensitive dictionary, while barcode owners are passed
    /// as they are. Under LoadRows the owner maps and the rate map are empty.
    /// </summary>
    private BulkEditLookups LookupsOf(Facts facts) => new(facts.Categories, facts.Brands, facts.Units,
        facts.TaxGroups, facts.Suppliers, facts.CustomerGroups, Domain.Inventory.AdjustmentReasons.Selectable,
        dosageForms, storageConditions,
        new Dictionary<string, Guid>(facts.SkuOwners, StringComparer.OrdinalIgnoreCase), RatesByGroup(facts.TaxGroups),
        taxRatesOf, facts.BarcodeOwners);

    /// <summary>
    /// Each tax group's rates, read once and carried with the lookups.
    /// </summary>
    private Dictionary<Guid, IReadOnlyList<Core.Monetary.TaxRate>> RatesByGroup(IReadOnlyList<BulkEditChoice> taxGroups)
    {
        // Empty when no tax function was given, and also under LoadRows, because the tax-group
        // list is empty then.
        var rates = new Dictionary<Guid, IReadOnlyList<Core.Monetary.TaxRate>>();
        if (taxRatesOf is null)
        {
            return rates;
        }

        foreach (var group in taxGroups)
        {
            // Choices without a uid are skipped.
            if (group.Uid is { } uid)
            {
                rates[uid] = taxRatesOf(uid, null);
            }
        }

        return rates;
    }

    /// <summary>
    /// One preferred supplier link: its own uid, the supplier, the supplier's code for the product,
    /// and the latest agreed cost in stored units, or null.
    /// </summary>
    private sealed record PreferredLink(Guid LinkUid, Guid SupplierUid, string Code, long? AgreedCostE4);

    /// <summary>
    /// A mutable accumulator made fresh for each load. ReadFacts fills it on the datastore
    /// connection, and then ColumnsFor, RowOf and LookupsOf read it.
    /// </summary>
    private sealed class Facts
    {
        public Guid LocationUid { get; init; }

        public string LocationName { get; set; } = string.Empty;

        public List<BulkEditChoice> Categories { get; } = new();

        public List<BulkEditChoice> Brands { get; } = new();

        public List<BulkEditChoice> Units { get; } = new();

        public List<BulkEditChoice> TaxGroups { get; } = new();

        public List<BulkEditChoice> Suppliers { get; } = new();

        public List<BulkEditChoice> CustomerGroups { get; } = new();

        /// <summary>
        /// Case-insensitive, so "ab1" and "AB1" count as one SKU.
        /// </summary>
        public Dictionary<string, Guid> SkuOwners { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal, so barcodes that differ only in case count as distinct.
        /// </summary>
        public Dictionary<string, Guid> BarcodeOwners { get; } = new(StringComparer.Ordinal);

        public HashSet<Guid> Moved { get; } = new();

        public HashSet<Guid> WithPacks { get; } = new();

        /// <summary>
        /// Per product, its unarchived packs in ordinal, factor and uid order; PackStock indexes
        /// into this list.
        /// </summary>
        public Dictionary<Guid, List<BulkEditPackFact>> PackLevels { get; } = new();

        /// <summary>
        /// The factor of the product's own unit to base; readers default a missing product to 1.
        /// </summary>
        public Dictionary<Guid, long> UnitFactors { get; } = new();

        public Dictionary<Guid, string> PrimaryBarcode { get; } = new();

        /// <summary>
        /// Raw stored units, with the quantity in millionths.
        /// </summary>
        public Dictionary<Guid, (long Qty, long Value)> Positions { get; } = new();

        /// <summary>
        /// One entry per variant position; RowOf sums them for each head.
        /// </summary>
        public Dictionary<Guid, List<(long Qty, long Value)>> OptionPositions { get; } = new();

        public Dictionary<Guid, (long Minimum, long Reorder, long Quantity)> Levels { get; } = new();

        public Dictionary<(Guid Product, Guid Group), long> GroupPrices { get; } = new();

        public Dictionary<Guid, PreferredLink> Preferred { get; } = new();

        public Dictionary<Guid, List<string>> OptionWords { get; } = new();
    }
}
