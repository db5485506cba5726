using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Interchange;

/// <summary>Resolves bulk edit sources and document choices from one open datastore.</summary>
[EditionFeature(Feature.CatalogueSync)]
public sealed class SqliteBulkEditSources : IBulkEditSources
{
    /// <summary>Rows bounded per statement. Reducing this cannot change any answer, only host-parameter peak usage.</summary>
    private const int Chunk = 400;

    /// <summary>The datastore every read runs against.</summary>
    private readonly DatastoreWriter writer;

    /// <summary>Product list traversal that fills the filter index.</summary>
    private readonly IProductListSource productList;

    /// <summary>Stock list traversal that fills the filter index accumulator.</summary>
    private readonly IStockListSource stockList;

    /// <summary>Expiry traversal, used only for the near-expiry worklist.</summary>
    private readonly IExpiryListSource expiry;

    /// <summary>The business day, for classification and expiry.</summary>
    private readonly Func<DateOnly> businessDay;

    /// <summary>The branch whose stock the accumulator measures.</summary>
    private readonly Guid branchUid;

    /// <summary>The default location. Required only by <see cref="BulkEditWorklist.NeedingReorder"/>.</summary>
    private readonly Func<Guid> defaultLocation;

    /// <summary>Whether the running build carries Level Assist. Reorder levels are opt-in and stay null without it.</summary>
    private readonly bool levelsInBuild;

    /// <summary>Creates a source set bound to one open datastore.</summary>
    public SqliteBulkEditSources(
        DatastoreWriter writer, IProductListSource productList, IStockListSource stockList,
        IExpiryListSource? expiry, Func<DateOnly> businessDay, Guid branchUid,
        Func<Guid> defaultLocation, bool levelsInBuild = true)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(productList);
        ArgumentNullException.ThrowIfNull(stockList);
        ArgumentNullException.ThrowIfNull(businessDay);
        ArgumentNullException.ThrowIfNull(defaultLocation);
        this.writer = writer;
        this.productList = productList;
        this.stockList = stockList;
        // Expiry alone may be null. NearExpiry then answers empty.
        this.expiry = expiry;
        this.businessDay = businessDay;
        this.branchUid = branchUid;
        this.defaultLocation = defaultLocation;
        this.levelsInBuild = levelsInBuild;
    }

    /// <inheritdoc />
    public BulkEditSourceResult Resolve(BulkEditSource source, bool bringOptions)
    {
        ArgumentNullException.ThrowIfNull(source);
        var unknown = new List<string>();
        IReadOnlyList<Guid> uids = source.Kind switch
        {
            BulkEditSourceKind.AllActive => Query(
                "SELECT p.uid FROM product p WHERE p.state = 1 ORDER BY p.name COLLATE NOCASE, p.uid;", _ => { }),
            BulkEditSourceKind.Filter => source.Selection is { } selection
                ? ReadFilterIndex().Resolve(selection)
                : FromList(source.Filter ?? new ProductListRequest()),
            BulkEditSourceKind.Category => InCategory(source.Uid, source.IncludeSubcategories),
            BulkEditSourceKind.Brand => source.Uid is not { } brand ? [] : Query(
                "SELECT p.uid FROM product p WHERE p.state = 1 AND p.brand_uid = ?1 ORDER BY p.name COLLATE NOCASE, p.uid;",
                arguments => arguments.Add(brand)),
            BulkEditSourceKind.Supplier => source.Uid is not { } supplier ? [] : Query(
                "SELECT p.uid FROM product p WHERE p.state = 1 AND "
                + SupplierProductsSql.SuppliedBy("p.uid", "?1") + " ORDER BY p.name COLLATE NOCASE, p.uid;",
                arguments => arguments.Add(supplier)),
            BulkEditSourceKind.OptionValue => source.Uid is not { } value ? [] : Query(
                "SELECT p.uid FROM product p WHERE p.state = 1 AND p.uid IN "
                + "(SELECT product_uid FROM variant_attribute_value WHERE value_uid = ?1) "
                + "ORDER BY p.name COLLATE NOCASE, p.uid;",
                arguments => arguments.Add(value)),
            BulkEditSourceKind.Document => OnDocument(source.DocumentKind, source.Uid),
            BulkEditSourceKind.Worklist => OnWorklist(source.Worklist),
            BulkEditSourceKind.Codes => FromCodes(source.Codes, unknown),
            BulkEditSourceKind.Products => Existing(source.ProductUids),
            _ => throw new ArgumentOutOfRangeException(nameof(source), source.Kind, "Unknown bulk edit source."),
        };
        // Every source can yield repeats, such as a file naming one code twice or a product
        // holding several expiring lots. The first place each uid appears is the one kept.
        var distinct = Distinct(uids);
        // Options are added only on request and only for a non-empty selection, so an empty source
        // never runs the variant query.
        if (bringOptions && distinct.Count > 0)
        {
            // The selection first, then its options, each kept once.
            var options = OptionsOf(distinct);
            // The selection comes first and its variants after it. For example, selection [A, B]
            // with options [B1, A1, A] gives A, B, B1, A1: A keeps its selection place.
            var combined = new Guid[distinct.Count + options.Count];
            var at = 0;
            distinct.CopyTo(combined, at);
            at += distinct.Count;
            foreach (var option in options) { combined[at] = option; at++; }
            distinct = Distinct(combined);
        }
        return new BulkEditSourceResult(distinct, unknown);
    }

    /// <inheritdoc />
    public IReadOnlyList<BulkEditDocumentChoice> RecentDocuments(
        BulkEditDocumentKind kind, string? search, int limit)
    {
        // A non-positive limit or a document kind the edition does not ship answers empty without
        // opening a read.
        if (limit <= 0 || !Contains(kind))
        {
            return [];
        }

        var sql = SqlFor(kind);
        // The search is trimmed, so a null or whitespace-only search lists the newest documents
        // unfiltered.
        var param = (search ?? string.Empty).Trim();

        return writer.Read(connection =>
        {
            var found = new List<BulkEditDocumentChoice>();
            var arguments = new SqlArguments();
            var where = string.Empty;
            if (param.Length > 0)
            {
                // One bound parameter serves both tests: the text matches either the number or the
                // party. SQLite's built-in lower folds ASCII letters only, so only those match
                // regardless of case.
                var needle = arguments.Add(param);
                where = FormattableString.Invariant(
                    $"WHERE instr(lower({sql.Number}), lower({needle})) > 0 OR instr(lower({sql.Party}), lower({needle})) > 0");
            }

            // Documents rank by their timestamp, not their number: a docket-style number sorts as
            // text and so names the wrong newest.
            var limitParameter = arguments.Add(limit);
            // A document with no timestamp, such as a price group with no prices, reads as 0 and
            // ranks last. The uid breaks ties, so equal timestamps keep a stable order from call
            // to call.
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant(
                    $"SELECT d.uid, {sql.Number}, {sql.Party}, COALESCE({sql.At}, 0), ({sql.Count})\nFROM {sql.From}\n{where}\nORDER BY COALESCE({sql.At}, 0) DESC, d.uid DESC\nLIMIT {limitParameter};"),
                arguments,
                row => found.Add(new BulkEditDocumentChoice(
                    ProcurementRead.Uid(row, 0), ProcurementRead.Text(row, 1), ProcurementRead.Text(row, 2),
                    sql.Microseconds
                        ? SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(row, 3))
                        : DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 3)),
                    raw.sqlite3_column_int(row, 4))));
            return found;
        });
    }

    /// <inheritdoc />
    public BulkEditFilterIndex ReadFilterIndex()
    {
        // The catalogue is read before, and outside, the attribute read below. Both feed one
        // index.
        var (snapshot, stockByProduct) = ReadCatalogue();

        var pairs = new List<BulkEditProductOption>();
        var byAttribute = new Dictionary<Guid, (string Name, List<BulkEditOptionValue> Values)>();
        var attributeOrder = new List<Guid>();

        writer.Read(connection =>
        {
            // Attribute order and value order come from their own queries; the pair read has no
            // order, and its rows are matched by uid.
            SqlitePurchaseOrderReads.Read(
                connection,
                "SELECT uid, name FROM product_attribute WHERE state = 1 ORDER BY display_order, name, uid;",
                new SqlArguments(),
                row =>
                {
                    var uid = ProcurementRead.Uid(row, 0);
                    // Each attribute starts with an empty value list. One with no active values
                    // still becomes a group with no values.
                    byAttribute[uid] = (ProcurementRead.Text(row, 1), []);
                    attributeOrder.Add(uid);
                });

            SqlitePurchaseOrderReads.Read(
                connection,
                "SELECT uid, attribute_uid, name FROM product_attribute_value WHERE state = 1 "
                + "ORDER BY display_order, name, uid;",
                new SqlArguments(),
                row =>
                {
                    // Values whose attribute is archived or absent find no group and are dropped.
                    if (byAttribute.TryGetValue(ProcurementRead.Uid(row, 1), out var group))
                    {
                        group.Values.Add(new BulkEditOptionValue(ProcurementRead.Uid(row, 0), ProcurementRead.Text(row, 2)));
                    }
                });

            // Pairs carry no state filter, so every stored product, attribute and value triple is
            // passed on.
            SqlitePurchaseOrderReads.Read(
                connection,
                "SELECT product_uid, attribute_uid, value_uid FROM variant_attribute_value;",
                new SqlArguments(),
                row => pairs.Add(new BulkEditProductOption(
                    ProcurementRead.Uid(row, 0), ProcurementRead.Uid(row, 1), ProcurementRead.Uid(row, 2))));
            // The read needs a result, and the value is ignored. The lists above are filled by the
            // callbacks.
            return 0;
        });

        // Groups follow attribute display order, not the order values arrived in.
        var groups = attributeOrder
            .Select(uid => new BulkEditOptionGroup(uid, byAttribute[uid].Name, byAttribute[uid].Values))
            .ToList();
        return BulkEditFilterIndex.Build(snapshot, stockByProduct, pairs, groups);
    }

    /// <summary>Whether the running edition ships the document, so a removed feature is never answered.</summary>
    private static bool Contains(BulkEditDocumentKind kind)
        => kind switch
        {
            BulkEditDocumentKind.Transfer => EditionFeatures.Has(Feature.MultiStore),
            BulkEditDocumentKind.Promotion => EditionFeatures.Has(Feature.Promotions),
            BulkEditDocumentKind.PriceList => EditionFeatures.Has(Feature.PriceGroups),
            _ => true,
        };

    /// <summary>
    /// The query for one picker. The timestamp is read raw: some tables store microseconds and others
    /// store seconds, and a date with the wrong scale selects the wrong neighbours without a sound.
    /// </summary>
    private static DocumentSql SqlFor(BulkEditDocumentKind kind)
        => kind switch
        {
            BulkEditDocumentKind.GoodsReceived => new(
                "goods_receipt d JOIN supplier s ON s.uid = d.supplier_uid",
                "d.document_number", "s.name", "d.occurred_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM goods_receipt_line l WHERE l.receipt_uid = d.uid"),
            BulkEditDocumentKind.PurchaseOrder => new(
                "purchase_order d LEFT JOIN supplier s ON s.uid = d.supplier_uid",
                "d.document_number", "COALESCE(s.name, '')", "d.created_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM purchase_order_line l WHERE l.order_uid = d.uid"),
            BulkEditDocumentKind.PurchaseBill => new(
                "purchase_bill d JOIN supplier s ON s.uid = d.supplier_uid",
                "d.document_number", "s.name", "d.occurred_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM purchase_bill_line l WHERE l.bill_uid = d.uid"),
            BulkEditDocumentKind.PurchaseReturn => new(
                "purchase_return d JOIN supplier s ON s.uid = d.supplier_uid",
                "d.document_number", "s.name", "d.occurred_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM purchase_return_line l WHERE l.return_uid = d.uid"),
            BulkEditDocumentKind.StockCount => new(
                "stock_count d JOIN location s ON s.uid = d.location_uid",
                "d.document_number", "s.name", "d.occurred_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM stock_count_line l WHERE l.count_uid = d.uid"),
            BulkEditDocumentKind.StockAdjustment => new(
                "adjustment_document d JOIN location s ON s.uid = d.location_uid",
                "d.document_number", "s.name", "d.occurred_at_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM adjustment_line l WHERE l.document_uid = d.uid"),
            BulkEditDocumentKind.Transfer => new(
                "transfer_document d JOIN location s ON s.uid = d.source_location_uid "
                + "JOIN location t ON t.uid = d.destination_location_uid",
                "d.document_number", "(s.name || ' → ' || t.name)", "d.sys_clock_utc", false,
                "SELECT COUNT(DISTINCT l.product_uid) FROM transfer_line l WHERE l.document_uid = d.uid"),
            BulkEditDocumentKind.PriceList => new(
                "customer_group d",
                "d.name", "d.name",
                "(SELECT MAX(g.updated_at_utc) FROM group_price g WHERE g.group_uid = d.uid)", true,
                "SELECT COUNT(*) FROM group_price g WHERE g.group_uid = d.uid AND g.price_e4 IS NOT NULL"),
            BulkEditDocumentKind.Promotion => new(
                "promotion d",
                "d.name", "''", "d.created_at_utc", true,
                "SELECT COUNT(*) FROM promotion_product p WHERE p.promotion_uid = d.uid AND p.is_removed = 0"),
            BulkEditDocumentKind.ImportRecord => new(
                "import_record d",
                "d.number", "d.source_label", "d.occurred_at_utc", true,
                "SELECT COUNT(*) FROM import_record_product p WHERE p.record_uid = d.uid"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown document kind."),
        };

    /// <summary>Distinct preserving order, because the preview counts and the result lists must agree.</summary>
    private static List<Guid> Distinct(IEnumerable<Guid> uids)
    {
        // The first occurrence wins. For example, [A, B, A, C] gives [A, B, C].
        var seen = new HashSet<Guid>();
        var result = new List<Guid>();
        foreach (var uid in uids)
        {
            if (seen.Add(uid)) { result.Add(uid); }
        }
        return result;
    }

    /// <summary>Runs a uid query and returns the rows in the order read.</summary>
    private IReadOnlyList<Guid> Query(string sql, Action<SqlArguments> bind) =>
        writer.Read(connection =>
        {
            var found = new List<Guid>();
            var arguments = new SqlArguments();
            // Arguments are added before the statement runs. In these queries the first value
            // added binds to ?1.
            bind(arguments);

            SqlitePurchaseOrderReads.Read(connection, sql, arguments,
                row => found.Add(ProcurementRead.Uid(row, 0)));
            return found;
        });

    /// <summary>Products of a category and, when asked, of every category beneath it.</summary>
    private IReadOnlyList<Guid> InCategory(Guid? category, bool includeSubcategories)
    {
        if (category is not { } root)
        {
            return [];
        }

        // UNION drops rows already in the tree, so a loop in parent links still ends. Without
        // subcategories only the named category is matched.
        var tree = includeSubcategories
            ? "WITH RECURSIVE tree(uid) AS "
              + "(SELECT ?1 UNION SELECT c.uid FROM category c JOIN tree t ON c.parent_uid = t.uid) "
            : "WITH tree(uid) AS (SELECT ?1) ";
        return Query(tree + "SELECT p.uid FROM product p WHERE p.state = 1 "
            + "AND p.category_uid IN (SELECT uid FROM tree) ORDER BY p.name COLLATE NOCASE, p.uid;",
            arguments => arguments.Add(root));
    }

    /// <summary>
    /// The variants of every product in the selection, read in bounded blocks.
    /// </summary>
    private IReadOnlyList<Guid> OptionsOf(IReadOnlyList<Guid> parents)
        => writer.Read(connection =>
        {
            var found = new List<Guid>();
            // At most Chunk parents are bound per statement. For example, 1000 parents run as
            // blocks of 400, 400 and 200. Variants are name-ordered within a block, and the blocks
            // follow selection order.
            foreach (var block in parents.Chunk(Chunk))
            {
                var arguments = new SqlArguments();
                var list = string.Join(",", block.Select(arguments.Add));
                SqlitePurchaseOrderReads.Read(
                    connection,
                    FormattableString.Invariant($"SELECT uid FROM product WHERE state = 1 AND parent_uid IN ({list}) ORDER BY name COLLATE NOCASE, uid;"),
                    arguments,
                    row => found.Add(ProcurementRead.Uid(row, 0)));
            }
            return found;
        });

    /// <summary>
    /// Exists-in-store, bounded per statement. The caller's order survives.
    /// </summary>
    private IReadOnlyList<Guid> Existing(IReadOnlyList<Guid>? uids)
    {
        if (uids is null || uids.Count == 0)
        {
            return [];
        }

        var present = writer.Read(connection =>
        {
            var found = new HashSet<Guid>();
            // Each uid is bound once even when the caller repeats it. The caller's repeats are
            // kept below and removed by Resolve.
            foreach (var block in uids.Distinct().Chunk(Chunk))
            {
                var arguments = new SqlArguments();
                var list = string.Join(",", block.Select(arguments.Add));
                SqlitePurchaseOrderReads.Read(
                    connection, FormattableString.Invariant($"SELECT uid FROM product WHERE uid IN ({list});"),
                    arguments, row => found.Add(ProcurementRead.Uid(row, 0)));
            }
            return found;
        });

        var kept = new List<Guid>();
        // This filters the caller's list rather than the query rows, so the caller's order is
        // kept.
        kept.AddRange(uids.Where(present.Contains));
        return kept;
    }

    /// <summary>
    /// The product selling under a GTIN's other printed form, when there is exactly one such product.
    /// Tried in a fixed order; a conflict returns nothing rather than choosing a side.
    /// </summary>
    private static Guid? ProductOfOtherForm(Dictionary<string, Guid> byBarcode, string code)
    {
        // A form naming the same product twice is not a conflict. Only two different products
        // yield null.
        Guid? found = null;
        foreach (var other in TalroVia.Domain.Catalog.GtinForms.OtherForms(code))
        {
            if (byBarcode.TryGetValue(other, out var uid))
            {
                if (found is { } existing && existing != uid) { return null; }
                found = uid;
            }
        }
        return found;
    }

    /// <summary>Barcodes and SKUs, in file order, with the unknown kept.</summary>
    private List<Guid> FromCodes(IReadOnlyList<string>? codes, List<string> unknown)
    {
        // Null and blank entries are dropped and the rest trimmed. A file of only blanks yields
        // nothing and reports nothing.
        var wanted = (codes ?? []).Select(code => (code ?? string.Empty).Trim())
            .Where(code => code.Length > 0).ToArray();
        if (wanted.Length == 0)
        {
            return [];
        }

        // SKUs match regardless of case, and printed codes match only exactly.
        var bySku = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var byBarcode = new Dictionary<string, Guid>(StringComparer.Ordinal);

        writer.Read(connection =>
        {
            // SKUs and printed codes are read first, in bounded blocks. A second pass reads the
            // other printed form of every GTIN asked for, so a file formatted either way, or mixing
            // the two, still names each product.
            foreach (var block in wanted.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(Chunk))
            {
                var skus = new SqlArguments();
                var skuList = string.Join(",", block.Select(skus.Add));
                SqlitePurchaseOrderReads.Read(
                    connection, FormattableString.Invariant($"SELECT sku, uid FROM product WHERE sku <> '' AND sku COLLATE NOCASE IN ({skuList});"),
                    skus, row => bySku.TryAdd(ProcurementRead.Text(row, 0), ProcurementRead.Uid(row, 1)));

                var codesArguments = new SqlArguments();
                var codesList = string.Join(",", block.Select(codesArguments.Add));
                SqlitePurchaseOrderReads.Read(
                    connection, FormattableString.Invariant($"SELECT value, product_uid FROM product_barcode WHERE value IN ({codesList});"),
                    codesArguments, row => byBarcode.TryAdd(ProcurementRead.Text(row, 0), ProcurementRead.Uid(row, 1)));
            }

            // Other forms are read for every code asked, including ones already matched. The
            // fallback below finds them already loaded.
            foreach (var block in wanted.SelectMany(Domain.Catalog.GtinForms.OtherForms).Distinct().Chunk(Chunk))
            {
                var variants = new SqlArguments();
                var variantList = string.Join(",", block.Select(variants.Add));
                SqlitePurchaseOrderReads.Read(
                    connection, FormattableString.Invariant($"SELECT value, product_uid FROM product_barcode WHERE value IN ({variantList});"),
                    variants, row => byBarcode.TryAdd(ProcurementRead.Text(row, 0), ProcurementRead.Uid(row, 1)));
            }
            return 0;
        });

        var found = new List<Guid>();
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A code repeated in the file adds its product again, and Resolve keeps it once. An
        // unknown code is reported once, compared regardless of case.
        foreach (var code in wanted)
        {
            // A SKU settles a conflict between the two namings; a printed code is exact and loses to
            // nothing but a SKU. Only what neither names is reported, once, in file order.
            if (bySku.TryGetValue(code, out var uid))
            {
                found.Add(uid);
            }
            else if (byBarcode.TryGetValue(code, out var printed))
            {
                found.Add(printed);
            }
            else if (ProductOfOtherForm(byBarcode, code) is { } priced)
            {
                found.Add(priced);
            }
            else if (reported.Add(code))
            {
                unknown.Add(code);
            }
        }
        return found;
    }

    /// <summary>Lines of one document, for a document kind the running edition ships.</summary>
    private IReadOnlyList<Guid> OnDocument(BulkEditDocumentKind? kind, Guid? document)
    {
        // A missing kind or uid, or a kind outside the edition, selects nothing rather than
        // failing.
        if (kind is not { } which || document is not { } uid || !Contains(which))
        {
            return [];
        }

        var table = which switch
        {
            BulkEditDocumentKind.GoodsReceived => "SELECT product_uid FROM goods_receipt_line WHERE receipt_uid = ?1",
            BulkEditDocumentKind.PurchaseOrder => "SELECT product_uid FROM purchase_order_line WHERE order_uid = ?1",
            BulkEditDocumentKind.PurchaseBill => "SELECT product_uid FROM purchase_bill_line WHERE bill_uid = ?1",
            BulkEditDocumentKind.PurchaseReturn => "SELECT product_uid FROM purchase_return_line WHERE return_uid = ?1",
            BulkEditDocumentKind.StockCount => "SELECT product_uid FROM stock_count_line WHERE count_uid = ?1",
            BulkEditDocumentKind.StockAdjustment => "SELECT product_uid FROM adjustment_line WHERE document_uid = ?1",
            BulkEditDocumentKind.Transfer => "SELECT product_uid FROM transfer_line WHERE document_uid = ?1",
            BulkEditDocumentKind.PriceList => "SELECT product_uid FROM group_price WHERE group_uid = ?1 AND price_e4 IS NOT NULL",
            BulkEditDocumentKind.Promotion => "SELECT product_uid FROM promotion_product WHERE promotion_uid = ?1 AND is_removed = 0",
            BulkEditDocumentKind.ImportRecord => "SELECT product_uid FROM import_record_product WHERE record_uid = ?1",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), which, "Unknown document kind."),
        };
        // The IN subquery lists a product once however many lines it has. Products follow name
        // order, not line order.
        return Query("SELECT p.uid FROM product p WHERE p.uid IN (" + table + ") ORDER BY p.name COLLATE NOCASE, p.uid;",
            arguments => arguments.Add(uid));
    }

    /// <summary>A worklist names one of the catalogue's lenses and reads the same question it reads.</summary>
    private IReadOnlyList<Guid> OnWorklist(BulkEditWorklist? worklist)
        => worklist switch
        {
            null => [],
            BulkEditWorklist.Incomplete => FromList(new ProductListRequest { Worklist = ProductWorklist.Incomplete }),
            BulkEditWorklist.NoBarcode => FromList(new ProductListRequest { Worklist = ProductWorklist.NoBarcode }),
            BulkEditWorklist.NoCategory => FromList(new ProductListRequest { Worklist = ProductWorklist.NoCategory }),
            BulkEditWorklist.NotSoldIn90Days => FromList(new ProductListRequest { Worklist = ProductWorklist.NotSold }),
            BulkEditWorklist.OutOfStock => FromList(new ProductListRequest { Stock = ProductStockFilter.Out }),
            BulkEditWorklist.LowStock => FromList(new ProductListRequest { Stock = ProductStockFilter.Low }),
            BulkEditWorklist.Reorder => NeedingReorder(),
            BulkEditWorklist.Expiring => NearExpiry(),
            _ => throw new ArgumentOutOfRangeException(nameof(worklist), worklist, "Unknown worklist."),
        };

    /// <summary>
    /// One product-list traversal with <see cref="ProductListRequest.IncludeMatchingUids"/> on — the
    /// same classification and the same question the Products screen asked.
    /// </summary>
    private IReadOnlyList<Guid> FromList(ProductListRequest request)
    {
        // The catalogue is read fresh for each call, so each worklist sees the current state.
        var (snapshot, stockByProduct) = ReadCatalogue();
        var page = ProductListComputation.Page(snapshot, stockByProduct, request with { IncludeMatchingUids = true });
        // No matching list reads as an empty selection.
        return page.MatchingUids ?? [];
    }

    /// <summary>The snapshot and the branch accumulator, read once per worklist in one fixed order.</summary>
    private (ProductListSnapshot Snapshot, Dictionary<Guid, StockListRow> StockByProduct) ReadCatalogue()
    {
        var today = businessDay();
        // The snapshot starts 90 days before the business day.
        var snapshot = productList.Read(today.AddDays(-90));

        // One accumulator read, shared with the stock list, so levels and on-hand come from the
        // same snapshot and can never disagree about which lines are in.
        var stock = stockList.Read(new StockListScope(branchUid, levelsInBuild, null, null));
        // ToDictionary throws if the rows ever name one product twice.
        var stockByProduct = StockListComputation
            .Rows(stock, locationUid: null, split: false, today, showsCost: false, expiryInBuild: false)
            .ToDictionary(row => row.ProductUid);
        return (snapshot, stockByProduct);
    }

    /// <summary>
    /// Products whose on-hand at the default location is at or below their reorder level — the
    /// stock list's own rule and its own ordering. Empty where the edition keeps no levels.
    /// </summary>
    private IReadOnlyList<Guid> NeedingReorder()
    {
        // The edition feature decides here, not the levels flag. Levels are always requested
        // below.
        if (!EditionFeatures.Has(Feature.LevelAssist))
        {
            return [];
        }
        // The location is read per call, so a change of default applies to the next request.
        var location = defaultLocation();
        var stock = stockList.Read(new StockListScope(branchUid, IncludeLevels: true, ExpiryHorizon: null, BarcodeProbe: null));
        // Archived products have no fact entry, so their levels are skipped.
        var facts = stock.Products.Where(product => !product.IsArchived)
            .ToDictionary(product => product.ProductUid);
        var onHand = stock.Positions.Where(position => position.LocationUid == location)
            .ToDictionary(position => position.ProductUid, position => position.QuantityScaled);

        var flagged = new List<(string Name, Guid Uid)>();
        foreach (var level in stock.Levels.Where(level => level.LocationUid == location))
        {
            if (!facts.TryGetValue(level.ProductUid, out var product))
            {
                continue;
            }
            // A product with no position at the default location counts as zero on hand.
            var quantity = TalroVia.Core.Quantities.Quantity.FromScaledUnits(
                onHand.GetValueOrDefault(level.ProductUid), product.BaseUnit);
            var minimum = TalroVia.Core.Quantities.Quantity.FromScaledUnits(level.MinimumScaled, product.BaseUnit);
            if (Replenishment.Classify(quantity, minimum) != StockCondition.InStock)
            {
                flagged.Add((product.Name, product.ProductUid));
            }
        }
        var uids = new List<Guid>();
        // The ordering ignores case, with the uid breaking ties between equal names, so the order
        // is repeatable.
        uids.AddRange(flagged
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ThenBy(entry => entry.Uid)
            .Select(entry => entry.Uid));
        return uids;
    }

    /// <summary>
    /// Products holding a lot expiring inside their near-expiry window, ordered by name. Empty
    /// where the edition tracks no expiry or no expiry source is bound.
    /// </summary>
    private IReadOnlyList<Guid> NearExpiry()
    {
        // A bound source alone is not enough: the edition must also track expiry.
        if (!EditionFeatures.Has(Feature.Expiry) || expiry is null)
        {
            return [];
        }

        var today = businessDay();
        var flagged = new List<(string Name, Guid Uid)>();
        foreach (var item in expiry.Holding())
        {
            var status = ExpiryClassification.Classify(item.ExpiresOn, today, item.ReturnDays, item.DiscountDays);
            // Remaining days count from the business day. For example, a lot expiring five days
            // after today gives 5. A lot with no expiry date gives null and is never flagged.
            var days = item.ExpiresOn is { } expires ? expires.DayNumber - today.DayNumber : (int?)null;
            // Expired lots are left out. The window depends on whether the item is batch tracked.
            if (status != ExpiryStatus.Expired && days is { } remaining
                && remaining <= StockListComputation.NearExpiryDaysFor(item.BatchTracked))
            {
                flagged.Add((item.ProductName, item.ProductUid));
            }
        }
        var uids = new List<Guid>();
        uids.AddRange(flagged
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ThenBy(entry => entry.Uid)
            .Select(entry => entry.Uid));
        return uids;
    }

    /// <summary>The query parts and the timestamp scale of one document picker.</summary>
    private sealed record DocumentSql(string From, string Number, string Party, string At,
        bool Microseconds, string Count);
}
