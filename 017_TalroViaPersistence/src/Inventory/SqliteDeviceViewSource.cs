/*
 * Builds one device's screen from SQLite: the unit, its product, its warranty covers and one page
 * of its history grouped into rounds. Read hands a callback to the writer, and every statement
 * runs on the connection that callback receives. The unit's ledger movements and events are all
 * loaded, sorted by their raw key bytes and numbered into rounds by DeviceRoundRules; only then is
 * the requested page chosen and the identifiers its entries name collected. ReadDetails resolves
 * those identifiers in batched statements into a shared Details object, from which BuildEntry,
 * BuildEventEntry and BuildPassport assemble the result, while a Counter passed to every helper
 * tallies statements into LastStatementCount.
 */
namespace TalroVia.Persistence.Inventory;

using TalroVia.Application.Inventory;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

/// <summary>
/// Reads the device screen: the passport plus the history, cut into rounds.
/// Two phases, and the order between them is the point:
///
/// Phase one reads the timeline and cuts it, so the rounds on the requested
/// page are known. Phase two reads the detail — documents, people, places —
/// only for the entries that land on that page.
///
/// Every lookup is one statement per kind of row, with every identifier the
/// page needs bound into it, rather than one statement per entry.
///
/// The cut is redone on every read rather than stored;
/// <see cref="DeviceRoundRules"/> is the one place that decides it.
/// </summary>
[EditionFeature(Feature.DeviceFriends)]
public sealed class SqliteDeviceViewSource : IDeviceViewSource
{
    #region Constants and Fields

    /// <summary>
    /// The most identifiers bound into one statement.
    /// </summary>
    private const int Chunk = 500;

    /// <summary>
    /// Its Read runs the callback that does the whole screen, so every statement below shares the
    /// one connection it hands over.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Kept for the instance, but the unit itself is read through the static
    /// SqliteSerialStore.FindWithin on the callback's connection.
    /// </summary>
    private readonly SqliteSerialStore serials;
    /// <summary>
    /// Turns every scaled amount read here into Money, and is passed down to the unit and product
    /// readers so they use the same currency.
    /// </summary>
    private readonly Currency currency;

    #endregion

    #region Fields and Constructors (continued)

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteDeviceViewSource"/> class.
    /// </summary>
    /// <param name="writer">The writer whose snapshot the read runs against.</param>
    /// <param name="serials">Where the one unit is read from.</param>
    /// <param name="currency">The shop's currency.</param>
    public SqliteDeviceViewSource(DatastoreWriter writer, SqliteSerialStore serials, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(serials);
        // The fields are only assigned here and never replaced, so one instance always reads
        // through the same writer and currency.
        this.writer = writer;
        this.serials = serials;
        this.currency = currency;
    }
    #endregion

    #region Properties

    /// <summary>
    /// Counts the statements the last read ran, so a test can hold it to a
    /// constant number whatever the size of the history.
    /// </summary>
    internal int LastStatementCount { get; private set; }

    #endregion

    /// <summary>
    /// Reads the whole device screen as one copy. The cut runs on the timeline
    /// first, what lands on the requested page is then known, and the detail
    /// is read only for those entries.
    /// </summary>
    /// <param name="request">The page, the cap and the unit.</param>
    /// <param name="includeCost">False for a device with no permission to see cost.</param>
    /// <returns>The passport and one page of its past; null when the unit is gone.</returns>
    public DeviceView Read(DeviceViewRequest request, bool includeCost)
    {
        // Only the request is checked here; its page values are clamped later in ReadWithin rather
        // than rejected.
        ArgumentNullException.ThrowIfNull(request);
        // The instance method is captured so ReadWithin can use the currency and set
        // LastStatementCount while running inside the writer's callback.
        return writer.Read(connection => this.ReadWithin(connection, request, includeCost));
    }

    /// <summary>
    /// Does the work in phase order: unit, product, full timeline, cut into rounds, choose the
    /// page, read the page's detail, shape the rounds, then the passport. The statement counter
    /// starts fresh on every call and is written back on both return paths, so LastStatementCount
    /// always describes the most recent read.
    /// </summary>
    private DeviceView ReadWithin(DatastoreConnection connection, DeviceViewRequest request, bool includeCost)
    {
        // A reference type so every static helper can increment the same tally without returning
        // it.
        var counter = new Counter();
        // The unit lookup is the first statement and is counted whether or not a row comes back.
        var unit = SqliteSerialStore.FindWithin(connection, request.SerialUid, this.currency);
        counter.Statements++;
        // A missing unit ends the read after one statement; nothing else is queried.
        if (unit is null)
        {
            this.LastStatementCount = counter.Statements;
            return null;
        }

        // One statement; the product, parent, location, supplier and category are all joined in
        // it.
        var product = ReadProduct(connection, counter, unit, this.currency);
        // Two statements, one for ledger rows and one for events, whatever the length of the
        // history.
        var items = ReadItems(connection, counter, unit.Uid);

        // In key order, whatever order the rows came back in: the rounds are
        // numbered from the oldest one.
        items.Sort(static (left, right) => left.Key.AsSpan().SequenceCompareTo(right.Key));

        // Built from the sorted items, so kinds[i] and later rounds[i] line up with items[i] by
        // position.
        var kinds = new List<DeviceEntryKind> { };
        kinds.AddRange(items.Select(static item => item.Kind));
        // Assign returns one round number per item, parallel to kinds.
        var rounds = DeviceRoundRules.Assign(kinds);
        // The last item's round number is taken as the number of rounds; an empty history gives
        // zero rounds and therefore an empty page.
        var count = rounds.Length == 0 ? 0 : rounds[^1];
        // The page size is forced into 1..50, so a request of 0 becomes 1 and a request of 200
        // becomes 50.
        var size = Math.Clamp(request.PageSize, 1, 50);
        // A negative page index is treated as the first page; an index past the end is kept and
        // simply yields no rounds.
        var index = Math.Max(request.PageIndex, 0);
        // Round numbers newest first, then the page slice. With 7 rounds, size 3 and index 1:
        // 7,6,5,4,3,2,1, skip 3, take 3, giving 4,3,2.
        var numbers = Enumerable.Range(1, count).Reverse().Skip(index * size).Take(size).ToArray();
        // A set so each item's round can be tested against the page in constant time.
        var on = numbers.ToHashSet();
        var landed = new List<(Item Item, int Round)> { };
        // Walks items in key order, so within each round landed stays oldest first.
        for (var offset = 0; offset < items.Count; offset++)
        {
            if (on.Contains(rounds[offset]))
            {
                landed.Add((items[offset], rounds[offset]));
            }
        }

        // The newest sale feeds the passport's warranty, so it is read with the rest.
        var latestSale = items.FindLast(item => item.Kind == DeviceEntryKind.Sold && item.Ledger is not null);
        // Only the entries on the page go into the detail read, which is what keeps its identifier
        // sets small.
        var page = new List<Item> { };
        page.AddRange(landed.Select(static each => each.Item));
        // The newest sale and the IMEI checker are added to the detail sets even when they are not
        // among the page's entries.
        var details = ReadDetails(
            connection,
            counter,
            unit.Uid,
            page,
            latestSale,
            unit.Facts.ImeiChecked?.ByUid);

        // And then into the shape the screen shows.
        var shown = new List<DeviceRound> { };
        // Iterates the page's round numbers, newest first, so the screen's rounds come out in that
        // order.
        foreach (var round in numbers)
        {
            // Picks this round's entries from landed, keeping their oldest-first order.
            var entries = landed.Where(item => item.Round == round)
                .Select(item => item.Item)
                .ToArray();
            // Outcome is decided from the kinds alone, in the same order Assign saw them.
            var kindsOf = entries.Select(item => item.Kind).ToArray();
            // Each entry is built from the already-read Details; no statements run here.
            var timeline = entries.Select(item => this.BuildEntry(item, details, includeCost)).ToArray();
            var outcome = DeviceRoundRules.OutcomeOf(kindsOf);
            // The first coming in, but the last sale and the last coming back, so a round with
            // repeats shows its opening move and its final sale and return.
            var restockOut = timeline.FirstOrDefault(entry => entry.Kind == DeviceEntryKind.CameIn);
            // LastOrDefault over oldest-first entries returns the most recent sale in the round.
            var sale = timeline.LastOrDefault(entry => entry.Kind == DeviceEntryKind.Sold);
            var restockBack = timeline.LastOrDefault(entry => entry.Kind == DeviceEntryKind.CameBack);
            // A round still in the shop has no departure; otherwise the latest entry whose kind
            // IsDeparture accepts is shown.
            var departure = outcome == DeviceRoundOutcome.InShop
                ? null
                : timeline.LastOrDefault(entry => DeviceRoundRules.IsDeparture(entry.Kind));
            // Profit needs cost permission, a sold outcome and both amounts on the chosen sale.
            // With a net price of 120.00 and a cost of 80.00 it is 40.00; if any condition fails
            // it is null rather than zero.
            var profit = includeCost && outcome == DeviceRoundOutcome.Sold && sale is { Price: not null, Cost: not null }
                ? sale.Price.Value - sale.Cost.Value
                : (Money?)null;
            var folder = new List<DeviceTimelineEntry> { };
            // The round's entries are handed over newest first, the reverse of the order they were
            // built in.
            folder.AddRange(Enumerable.Reverse(timeline));
            shown.Add(new DeviceRound(round, outcome, restockOut, sale, restockBack, departure, profit, folder));
        }

        // Built last because it needs Details, which holds the newest sale's line and the IMEI
        // checker's name; it runs two more statements.
        var passport = BuildPassport(connection, counter, unit, product, details, latestSale, includeCost);
        this.LastStatementCount = counter.Statements;
        // The count is the total number of rounds, not of entries, and the returned index and size
        // are the clamped values actually used.
        return new DeviceView(passport, shown, count, index, size, includeCost, false);
    }

    #region Methods

    /// <summary>
    /// Builds the passport: the unit as it stands, its product, and the
    /// warranty covers — frozen on the newest sale when there is one, the
    /// product's current covers otherwise.
    /// </summary>
    private static DevicePassport BuildPassport(
        DatastoreConnection connection,
        Counter counter,
        Serial unit,
        ProductFacts product,
        Details details,
        Item latestSale,
        bool includeCost)
    {
        // The product's current covers are always read and returned as ProductCovers, even when
        // the shown covers come from the sale line.
        var covers = SqliteWarrantyCovers.Read(connection, unit.ProductUid);
        counter.Statements++;
        // Defaults that stand when there is no sale: empty covers, no sale reference, empty number
        // and terms.
        var frozen = (IReadOnlyList<WarrantyCopy>)[];
        SoldWarranty warranty = null;
        DeviceCoversSource from = DeviceCoversSource.None;
        Guid? at = null;
        var number = string.Empty;
        var terms = string.Empty;
        // The sale must both exist in the history and have been found in the sale table; if its
        // row came back missing the product's covers are used instead.
        if (latestSale?.Ledger is { } sold && details.Sales.TryGetValue(sold.SourceUid, out var line))
        {
            // Covers are rebuilt from the sale line's stored warranty JSON, month count and
            // business day, so later product changes do not alter what was sold.
            var copied = WarrantyCopy.OfSaleLine(line.WarrantyJson, line.WarrantyMonths, line.BusinessDay);
            frozen = copied.Covers;
            warranty = copied;
            terms = copied.Terms;
            at = line.Uid;
            number = line.Number;
            // A sale whose copy holds no covers is reported as having none, not as coming from the
            // sale line, though its number and uid are still set.
            from = frozen.Count > 0 ? DeviceCoversSource.SaleLine : DeviceCoversSource.None;
        }
        else
        {
            // No sale: what the product says now, with no start and no end.
            var offered = new List<WarrantyCopy> { };
            // Start and end are left null because nothing has been sold yet to start the cover
            // from.
            offered.AddRange(covers.Select(static cover => new WarrantyCopy(cover.Kind, cover.Name, cover.Length, cover.Unit, cover.StartRule, null, null)));
            frozen = offered;
            from = frozen.Count > 0 ? DeviceCoversSource.Product : DeviceCoversSource.None;
        }
        // Counted before the query runs, so the tally holds even if the lambda's result is never
        // enumerated further.
        counter.Statements++;
        // The LIMIT 1 makes this an existence check: any trade-in row for the unit marks its cost
        // as fixed by a trade-in.
        var carried = CatalogRead.Many(
            connection,
            "SELECT 1 FROM trade_in WHERE serial_uid = ?1 LIMIT 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, unit.Uid),
            statement => raw.sqlite3_column_int(statement, 0)).Any();
        // Cost and the carried-over flag are withheld when cost may not be shown; everything else
        // is filled regardless of permission.
        var passport = new DevicePassport
        {
            CostFixedByTradeIn = carried,
            ProductCovers = covers,
            LastSale = warranty,
            SerialUid = unit.Uid,
            Codes = unit.Codes,
            ProductUid = unit.ProductUid,
            ProductName = product.Name,
            ProductSku = product.Sku,
            ParentProductName = product.ParentName,
            VariantKey = product.VariantKey,
            VariantLabel = product.VariantLabel,
            ImeiCheckedByName = unit.Facts.ImeiChecked is { } done
                ? details.Names.GetValueOrDefault(done.ByUid, string.Empty)
                : string.Empty,
            DeviceType = product.DeviceType,
            State = unit.State,
            LocationUid = unit.LocationUid,
            LocationName = product.LocationName,
            Price = unit.SellingPrice,
            MinPrice = unit.MinPrice,
            Cost = includeCost ? unit.Cost : null,
            CostCarriedOver = includeCost && unit.CostCarriedOver,
            Condition = unit.Condition,
            Battery = unit.BatteryHealthPercent,
            Cycles = unit.BatteryCycleCount,
            Facts = unit.Facts,
            Note = unit.ConditionNote,
            Gaps = DeviceGapsOf(unit, product),
            ProductIsIncomplete = product.IsIncomplete,
            ProductGaps = product.IsIncomplete ? ProductCompleteness.Gaps(product.CategoryUid, product.TaxGroupUid, product.CategoryTaxGroupUid, true, false, null) : ProductGaps.None,
            Covers = frozen,
            CoversFrom = from,
            CoversSaleUid = at,
            CoversSaleNumber = number,
            CoverTerms = terms,
        };
        // Product gaps are only worked out for an incomplete product; a complete one reports
        // ProductGaps.None without calling ProductCompleteness.
        return passport;
    }

    /// <summary>
    /// Device gaps only matter for a unit that can still be sold; a sold, returned or otherwise
    /// departed unit reports none.
    /// </summary>
    private static DeviceGaps DeviceGapsOf(Serial unit, ProductFacts product)
    {
        if (unit.State is not (SerialState.InStock or SerialState.ToCheck))
        {
            return DeviceGaps.None;
        }
        // Whether the unit came from a customer, its own selling price and the product's retail
        // price are what DeviceCompleteness checks.
        return DeviceCompleteness.Gaps(product.BoughtFromCustomer, unit.SellingPrice, product.ProductPrice);
    }
    /// <summary>
    /// One statement returns every product fact the passport needs, and a missing product yields a
    /// record of empty strings, nulls and false instead of null.
    /// </summary>
    private static ProductFacts ReadProduct(DatastoreConnection connection, Counter counter, Serial unit, Currency currency)
    {
        // Counted before the query so it matches the one statement issued.
        counter.Statements++;
        // The location and supplier joins are keyed by the unit's bound values, not by product
        // columns; a null location or supplier leaves their columns empty. The subquery joins the
        // variant's value names with char(31) in attribute display order, then attribute uid, and
        // the result is handed to VariantLabel.
        var product = CatalogRead.Many(
            connection,
            """
            SELECT p.name, p.sku, p.variant_key, p.device_type, pp.name, l.name,(SELECT group_concat(vname, char(31)) FROM
               (SELECT v.name AS vname FROM variant_attribute_value x
                  JOIN product_attribute a ON a.uid = x.attribute_uid
                  JOIN product_attribute_value v ON v.uid = x.value_uid
                 WHERE x.product_uid = p.uid
                 ORDER BY a.display_order, x.attribute_uid)), COALESCE(sup.customer_seller, 0), p.retail_price_e4, p.is_incomplete, p.category_uid, p.tax_group_uid, cat.default_tax_group_uid

            FROM product p
            LEFT JOIN product pp ON pp.uid = p.parent_uid
            LEFT JOIN location l ON l.uid = ?2
            LEFT JOIN supplier sup ON sup.uid = ?3
            LEFT JOIN category cat ON cat.uid = p.category_uid
            WHERE p.uid = ?1;
            """,
            statement =>
            {
                // ?1 is the product; the other two may be null, which BindNullableUid binds so the
                // LEFT JOINs simply find nothing.
                SecurityRowStamp.BindUid(statement, 1, unit.ProductUid);
                CatalogRead.BindNullableUid(statement, 2, unit.LocationUid);
                CatalogRead.BindNullableUid(statement, 3, unit.SupplierUid);
            },
            statement => new ProductFacts(Text(statement, 0), Text(statement, 1), Text(statement, 2), (DeviceType)raw.sqlite3_column_int(statement, 3), Text(statement, 4), Text(statement, 5), SqliteSerialListSource.VariantLabel(Text(statement, 6)), raw.sqlite3_column_int(statement, 7) == 1, CatalogRead.NullableMoney(statement, 8, currency), raw.sqlite3_column_int(statement, 9) == 1, CatalogRead.NullableUid(statement, 10), CatalogRead.NullableUid(statement, 11), CatalogRead.NullableUid(statement, 12))).FirstOrDefault() ?? new ProductFacts(string.Empty, string.Empty, string.Empty, 0, string.Empty, string.Empty, string.Empty, false, null, false, null, null, null);
        // Callers never see null: the fallback above replaces a missing row.
        return product;
    }

    /// <summary>
    /// Reads every ledger row of the unit that counts as an entry, and every
    /// event of it, with the key the timeline is ordered on.
    /// </summary>
    private static List<Item> ReadItems(DatastoreConnection connection, Counter counter, Guid serialUid)
    {
        // Ledger rows and events are collected into one list unsorted; ReadWithin sorts it by key
        // afterwards.
        var folder = new List<Item> { };

        // One statement for all of the unit's ledger rows, however many.
        counter.Statements++;
        foreach (var row in CatalogRead.Many(
            connection,
            """
            SELECT uid, qty_delta_e6, cost_effect_e4, reason, source_type, source_uid, user_uid, location_uid, occurred_at_utc, business_day
            FROM stock_ledger WHERE serial_uid = ?1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => new LedgerRow(
                raw.sqlite3_column_blob(statement, 0).ToArray(),
                InventoryRead.Uid(statement, 0),
                raw.sqlite3_column_int64(statement, 1),
                raw.sqlite3_column_int64(statement, 2),
                (MovementReason)raw.sqlite3_column_int(statement, 3),
                (StockSourceType)raw.sqlite3_column_int(statement, 4),
                InventoryRead.Uid(statement, 5),
                InventoryRead.Uid(statement, 6),
                InventoryRead.Uid(statement, 7),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 8)),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 9)))))
        {
            // Only movements that KindOfMovement maps to a kind become entries; a positive
            // quantity marks stock coming in, and a null result drops the row from the timeline
            // entirely.
            if (DeviceRoundRules.KindOfMovement(row.Reason, row.QtyE6 > 0, row.Source) is { } kind)
            {
                // The raw bytes of the uid column are kept as the sort key, next to the parsed
                // uid.
                folder.Add(new Item(row.Key, kind, row, null));
            }
        }

        // One statement for all of the unit's events.
        counter.Statements++;
        foreach (var (key, evt) in CatalogRead.Many(
            connection,
            "SELECT uid, kind, at_utc, business_day, actor, note, facts_json, document_uid FROM serial_event WHERE serial_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => (raw.sqlite3_column_blob(statement, 0).ToArray(), new DeviceEvent(
                InventoryRead.Uid(statement, 0),
                serialUid,
                (DeviceEventKind)raw.sqlite3_column_int(statement, 1),
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                InventoryRead.Uid(statement, 4),
                Text(statement, 5),
                Text(statement, 6),
                CatalogRead.NullableUid(statement, 7)))))
        {
            // Every event is kept; KindOfEvent returns a kind for each, unlike the ledger mapping
            // above.
            folder.Add(new Item(key, DeviceRoundRules.KindOfEvent(evt.Kind), null, evt));
        }

        // Each item holds exactly one of a ledger row or an event, which BuildEntry relies on to
        // choose its branch.
        return folder;
    }

    /// <summary>
    /// Reads the documents, people, places, products and suppliers the entries
    /// on this page name, and only those, plus the newest sale and the person
    /// who checked the IMEI. Each kind of row is read by identifier in one
    /// statement per chunk.
    /// </summary>
    private static Details ReadDetails(DatastoreConnection connection, Counter counter, Guid serialUid, IReadOnlyList<Item> page, Item latestSale, Guid? imeiChecker = null)
    {
        // Sets rather than lists so an identifier named by many entries is bound only once.
        var details = new Details();
        var sales = new HashSet<Guid> { };
        var returns = new HashSet<Guid> { };
        var receipts = new HashSet<Guid> { };
        var purchaseReturns = new HashSet<Guid> { };
        var adjustments = new HashSet<Guid> { };
        var transfers = new HashSet<Guid> { };
        var counts = new HashSet<Guid> { };
        var names = new HashSet<Guid> { };
        var locations = new HashSet<Guid> { };
        var products = new HashSet<Guid> { };
        var suppliers = new HashSet<Guid> { };
        // Added before the page loop so the passport's warranty source is read even when the
        // newest sale is off the page.
        if (latestSale?.Ledger is { } newestSale)
        {
            sales.Add(newestSale.SourceUid);
        }

        // The checker's name is wanted for the passport even when no entry on the page names that
        // person.
        if (imeiChecker is { } who)
        {
            names.Add(who);
        }

        // Each entry contributes its actor, its place and the document its source type points to;
        // the document goes into the set for that type.
        foreach (var item in page)
        {
            if (item.Ledger is { } row)
            {
                names.Add(row.User);
                locations.Add(row.Location);
                // A source type not listed here names no document, so only its user and location
                // are looked up.
                switch (row.Source)
                {
                    case StockSourceType.Sale:
                        sales.Add(row.SourceUid);
                        break;
                    case StockSourceType.SaleReturn:
                        returns.Add(row.SourceUid);
                        break;
                    case StockSourceType.PurchaseReceipt:
                        receipts.Add(row.SourceUid);
                        break;
                    case StockSourceType.PurchaseReturn:
                        purchaseReturns.Add(row.SourceUid);
                        break;
                    case StockSourceType.Adjustment:
                        adjustments.Add(row.SourceUid);
                        break;
                    case StockSourceType.Transfer:
                        transfers.Add(row.SourceUid);
                        break;
                    case StockSourceType.Count:
                        counts.Add(row.SourceUid);
                        break;
                    // No document set for any other source type.
                    default:
                        break;
                }
            }
            else if (item.Event is { } evt)
            {
                // Events carry no location, so only the actor is collected for them.
                names.Add(evt.Actor);
                // An event's document is looked up among adjustment documents, which is where
                // BuildEventEntry reads it back.
                if (evt.DocumentUid is { } document)
                {
                    adjustments.Add(document);
                }

                // A variant change names the products before and after, both needed for the
                // entry's from and to names.
                if (evt.Kind == DeviceEventKind.VariantChanged)
                {
                    if (DeviceEventFacts.ReadProduct(evt.FactsJson, "before") is { } before)
                    {
                        products.Add(before);
                    }

                    if (DeviceEventFacts.ReadProduct(evt.FactsJson, "after") is { } after)
                    {
                        products.Add(after);
                    }
                }
                else if (evt.Kind is DeviceEventKind.SentToSupplier or DeviceEventKind.BackFromSupplier)
                {
                    if (DeviceEventFacts.ReadSupplier(evt.FactsJson) is { } party)
                    {
                        suppliers.Add(party);
                    }
                }
            }
        }

        // One statement per kind of row, with every identifier the page names in it.
        Keyed(connection, counter, sales, serialUid, "sale s LEFT JOIN sale_line l ON l.sale_uid = s.uid AND l.serial_uid = ?1", "s.uid, s.business_number, s.customer_uid, s.customer_name, s.business_day, l.net_e4, l.unit_facts_json, l.warranty_json, l.warranty_months", "s.uid", statement => new SaleInfo(InventoryRead.Uid(statement, 0), Text(statement, 1), CatalogRead.NullableUid(statement, 2), Text(statement, 3), DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 4)), NullableLong(statement, 5), NullableText(statement, 6), NullableText(statement, 7), NullableInt(statement, 8)), sale => details.Sales[sale.Uid] = sale);
        // The return line is restricted to lines of sales of this unit, giving the net amount
        // returned for it.
        Keyed(connection, counter, returns, serialUid, "return_document d LEFT JOIN return_line rl ON rl.return_uid = d.uid AND rl.sale_line_uid IN (SELECT uid FROM sale_line WHERE serial_uid = ?1)", "d.uid, d.business_number, d.customer_uid, d.customer_name, rl.net_e4", "d.uid", statement => new ReturnInfo(InventoryRead.Uid(statement, 0), Text(statement, 1), CatalogRead.NullableUid(statement, 2), Text(statement, 3), NullableLong(statement, 4)), info => details.Returns[info.Uid] = info);
        // Receipts, bills and their voids share one set, so they need their own union query rather
        // than Keyed.
        ReadReceipts(connection, counter, receipts, details);
        Keyed(connection, counter, purchaseReturns, serialUid, "purchase_return r LEFT JOIN supplier s ON s.uid = r.supplier_uid", "r.uid, r.document_number, r.supplier_uid, s.name", "r.uid", statement => new PartyDocument(InventoryRead.Uid(statement, 0), Text(statement, 1), CatalogRead.NullableUid(statement, 2), Text(statement, 3)), info => details.PurchaseReturns[info.Uid] = info);
        // Holds both ledger adjustment documents and documents named by events, since both were
        // collected into the same set.
        Keyed(connection, counter, adjustments, serialUid, "adjustment_document", "uid, document_number, note", "uid", statement => new NumberedDocument(InventoryRead.Uid(statement, 0), Text(statement, 1), Text(statement, 2)), info => details.Adjustments[info.Uid] = info);
        // Transfers and counts select an empty literal for the note so they fit the same
        // three-field record.
        Keyed(connection, counter, transfers, serialUid, "transfer_document", "uid, document_number, ''", "uid", statement => new NumberedDocument(InventoryRead.Uid(statement, 0), Text(statement, 1), string.Empty), info => details.Transfers[info.Uid] = info);
        Keyed(connection, counter, counts, serialUid, "stock_count", "uid, document_number, ''", "uid", statement => new NumberedDocument(InventoryRead.Uid(statement, 0), Text(statement, 1), string.Empty), info => details.Counts[info.Uid] = info);
        // The display expression is built for alias u, which is why the table below is aliased u.
        var nameOf = SqliteStockNameDirectory.UserDisplay("u");
        // Unit ids, places, products and suppliers are read the same way: uid plus one text column
        // into a name dictionary.
        Keyed(connection, counter, names, serialUid, "app_user u", "u.uid, " + nameOf, "u.uid", statement => (InventoryRead.Uid(statement, 0), Text(statement, 1)), pair => details.Names[pair.Item1] = pair.Item2);
        Keyed(connection, counter, locations, serialUid, "location", "uid, name", "uid", statement => (InventoryRead.Uid(statement, 0), Text(statement, 1)), pair => details.LocationNames[pair.Item1] = pair.Item2);
        Keyed(connection, counter, products, serialUid, "product", "uid, name", "uid", statement => (InventoryRead.Uid(statement, 0), Text(statement, 1)), pair => details.ProductNames[pair.Item1] = pair.Item2);
        Keyed(connection, counter, suppliers, serialUid, "supplier", "uid, name", "uid", statement => (InventoryRead.Uid(statement, 0), Text(statement, 1)), pair => details.SupplierNames[pair.Item1] = pair.Item2);
        // Any set that stayed empty ran no statement, so the total depends on which kinds of
        // document the page names.
        return details;
    }

    /// <summary>
    /// Reads goods receipts, purchase bills and the voids of either in one
    /// statement per chunk, each with its supplier and whether that supplier
    /// is linked to a customer.
    /// </summary>
    private static void ReadReceipts(DatastoreConnection connection, Counter counter, HashSet<Guid> uids, Details details)
    {
        // No receipts on the page means no statement.
        if (uids.Count == 0)
        {
            return;
        }

        var all = uids.ToArray();
        // Chunks of 500 identifiers. For 1200 receipts the offsets are 0, 500 and 1000, giving
        // three statements of 500, 500 and 200.
        for (var offset = 0; offset < all.Length; offset += Chunk)
        {
            var slice = all.Skip(offset).Take(Chunk).ToArray();
            // Numbering starts at ?1 here because no unit is bound, and SQLite lets the same
            // numbered parameter appear in all four branches, so one binding serves them all.
            var list = Placeholders(slice.Length, 1);
            // One statement per chunk, whichever branches match.
            counter.Statements++;
            // The fourth column is a per-branch literal read back as the document kind; voids have
            // no supplier, an empty name and a false link flag, and the EXISTS gives 1 when any
            // party link names the supplier.
            foreach (var info in CatalogRead.Many(
                connection,
                FormattableString.Invariant($"""
                SELECT r.uid, r.document_number, r.supplier_uid, {3}, s.name,
                       EXISTS (SELECT 1 FROM party_link pl WHERE pl.supplier_uid = r.supplier_uid)
                FROM goods_receipt r LEFT JOIN supplier s ON s.uid = r.supplier_uid WHERE r.uid IN ({list})
                UNION ALL
                SELECT b.uid, b.document_number, b.supplier_uid, {4}, s.name,
                       EXISTS (SELECT 1 FROM party_link pl WHERE pl.supplier_uid = b.supplier_uid)
                FROM purchase_bill b LEFT JOIN supplier s ON s.uid = b.supplier_uid WHERE b.uid IN ({list})
                UNION ALL
                SELECT v.uid, v.receipt_number, NULL, {3}, '', 0
                FROM goods_receipt_void v WHERE v.uid IN ({list})
                UNION ALL
                SELECT v.uid, v.bill_number, NULL, {4}, '', 0
                FROM purchase_bill_void v WHERE v.uid IN ({list});
                """),
                statement => BindList(statement, slice, 1),
                statement => new ReceiptInfo(InventoryRead.Uid(statement, 0), Text(statement, 1), CatalogRead.NullableUid(statement, 2), (DeviceDocumentKind)raw.sqlite3_column_int(statement, 3), Text(statement, 4), raw.sqlite3_column_int(statement, 5) == 1)))
            {
                // Keyed by uid; the four tables are searched with the same identifiers, and
                // whichever branch returns a uid fills its entry.
                details.Receipts[info.Uid] = info;
            }
        }
    }

    /// <summary>
    /// One statement per chunk for the rows asked of a table by identifier.
    /// The query text is built from constants at the call; the identifiers
    /// and the unit are bound as parameters.
    /// </summary>
    private static void Keyed<T>(
        DatastoreConnection connection,
        Counter counter,
        HashSet<Guid> uids,
        Guid serialUid,
        string from,
        string columns,
        string key,
        Func<sqlite3_stmt, T> read,
        Action<T> keep)
    {
        // An empty set issues no statement and adds nothing to the count.
        if (uids.Count == 0)
        {
            return;
        }

        // Copied to an array so it can be sliced in chunks.
        var all = uids.ToArray();
        for (var offset = 0; offset < all.Length; offset += Chunk)
        {
            // With 1200 identifiers the slices hold 500, 500 and 200, one statement each.
            var slice = all.Skip(offset).Take(Chunk).ToArray();
            // One count per statement actually issued, so LastStatementCount grows only when a set
            // passes 500.
            counter.Statements++;
            // The unit takes ?1 in every statement even when the from clause never refers to it,
            // so the identifiers start at ?2.
            foreach (var found in CatalogRead.Many(
                connection,
                FormattableString.Invariant($"SELECT {columns} FROM {from} WHERE {key} IN ({Placeholders(slice.Length, 2)});"),
                statement =>
                {
                    // Bound first so the identifier positions computed by Placeholders, starting
                    // at 2, line up.
                    SecurityRowStamp.BindUid(statement, 1, serialUid);
                    BindList(statement, slice, 2);
                },
                read))
            {
                // Rows arrive in whatever order SQLite returns them; keep stores them into
                // dictionaries, so order does not matter.
                keep(found);
            }
        }
    }

    /// <summary>
    /// Produces numbered parameters from first on. A count of 3 starting at 2 gives ?2,?3,?4.
    /// </summary>
    private static string Placeholders(int count, int first) => string.Join(",", Enumerable.Range(first, count).Select(static index => FormattableString.Invariant($"?{index}")));

    /// <summary>
    /// Binds each identifier in array order at first, first+1 and so on, matching the text
    /// Placeholders built with the same first.
    /// </summary>
    private static void BindList(sqlite3_stmt statement, Guid[] uids, int first)
    {
        for (var offset = 0; offset < uids.Length; offset++)
        {
            SecurityRowStamp.BindUid(statement, first + offset, uids[offset]);
        }
    }

    /// <summary>
    /// Turns an item into what the screen draws. The people, the documents
    /// and the places were read with the page, so this is only putting them
    /// together.
    /// </summary>
    private DeviceTimelineEntry BuildEntry(Item item, Details details, bool includeCost)
    {
        // Events take their own path; everything after this is a ledger row.
        if (item.Event is { } evt)
        {
            return this.BuildEventEntry(item.Kind, evt, details);
        }

        var row = item.Ledger;
        // Defaults shown when the source type names no document or its document was not found: no
        // party, no document kind, empty number and note.
        Guid? partyUid = null;
        var partyKind = DevicePartyKind.None;
        var partyName = string.Empty;
        var partyAlsoCustomer = false;
        var documentKind = DeviceDocumentKind.None;
        var number = string.Empty;
        var note = string.Empty;
        Money? price = null;
        UnitFactsCopy facts = null;
        // Each case fires only when the document was found in Details; a missing document falls
        // through and leaves the defaults.
        switch (row.Source)
        {
            case StockSourceType.Sale when details.Sales.TryGetValue(row.SourceUid, out var sale):
                documentKind = DeviceDocumentKind.Sale;
                number = sale.Number;
                (partyUid, partyKind, partyName) = CustomerOf(sale.CustomerUid, sale.CustomerName);
                // A sale line without a net amount shows no price rather than zero.
                price = sale.NetE4 is { } soldFor ? Money.FromScaledUnits(soldFor, this.currency) : null;
                // The unit's facts as copied onto the sale line, or null when absent or
                // unreadable.
                facts = ReadSaleFacts(sale.UnitFactsJson);
                break;
            case StockSourceType.SaleReturn when details.Returns.TryGetValue(row.SourceUid, out var back):
                documentKind = DeviceDocumentKind.SaleReturn;
                number = back.Number;
                (partyUid, partyKind, partyName) = CustomerOf(back.CustomerUid, back.CustomerName);
                price = back.NetE4 is { } value ? Money.FromScaledUnits(value, this.currency) : null;
                break;
            // The document kind comes from the row read, so goods receipts, bills and their voids
            // each keep their own kind.
            case StockSourceType.PurchaseReceipt when details.Receipts.TryGetValue(row.SourceUid, out var receipt):
                documentKind = receipt.Kind;
                number = receipt.Number;
                partyUid = receipt.SupplierUid;
                // A void carries no supplier, so it shows no party.
                partyKind = receipt.SupplierUid is null ? DevicePartyKind.None : DevicePartyKind.Supplier;
                partyName = receipt.SupplierName;
                partyAlsoCustomer = receipt.AlsoCustomer;
                break;
            case StockSourceType.PurchaseReturn when details.PurchaseReturns.TryGetValue(row.SourceUid, out var paper):
                documentKind = DeviceDocumentKind.PurchaseReturn;
                number = paper.Number;
                partyUid = paper.SupplierUid;
                partyKind = paper.SupplierUid is null ? DevicePartyKind.None : DevicePartyKind.Supplier;
                partyName = paper.SupplierName;
                break;
            // Adjustment documents carry a note; transfers and counts do not.
            case StockSourceType.Adjustment when details.Adjustments.TryGetValue(row.SourceUid, out var adjustment):
                documentKind = DeviceDocumentKind.Adjustment;
                number = adjustment.Number;
                note = adjustment.Note;
                break;
            case StockSourceType.Transfer when details.Transfers.TryGetValue(row.SourceUid, out var transfer):
                documentKind = DeviceDocumentKind.Transfer;
                number = transfer.Number;
                break;
            case StockSourceType.Count when details.Counts.TryGetValue(row.SourceUid, out var count):
                documentKind = DeviceDocumentKind.Count;
                number = count.Number;
                break;
        }

        // Names and places fall back to empty text when their lookup found nothing.
        var entry = new DeviceTimelineEntry
        {
            Uid = row.Uid,
            Kind = item.Kind,
            At = row.At,
            BusinessDay = row.Day,
            ActorUid = row.User,
            ActorName = details.Names.GetValueOrDefault(row.User, string.Empty),
            Reason = row.Reason,
            SourceType = row.Source,
            DocumentKind = documentKind,
            DocumentUid = row.SourceUid,
            DocumentNumber = number,
            PartyKind = partyKind,
            PartyUid = partyUid,
            PartyName = partyName,
            PartyIsAlsoCustomer = partyAlsoCustomer,
            LocationUid = row.Location,
            LocationName = details.LocationNames.GetValueOrDefault(row.Location, string.Empty),
            Price = price,
            Cost = includeCost ? Money.FromScaledUnits(Math.Abs(row.CostEffect), this.currency) : null,
            Facts = facts,
            Note = note,
        };
        return entry;
    }

    /// <summary>
    /// Builds the entry from the event's facts JSON and the names already in Details; it reads no
    /// rows itself.
    /// </summary>
    private DeviceTimelineEntry BuildEventEntry(DeviceEntryKind kind, DeviceEvent evt, Details details)
    {
        // Either side may be missing; each price field below is then null, and missing after facts
        // mean the entry shows no facts.
        var after = DeviceEventFacts.ReadAfter(evt.FactsJson);
        var before = DeviceEventFacts.ReadBefore(evt.FactsJson);
        // Only sent-to-supplier and back-from-supplier events name a supplier, which matches the keys
        // gathered in ReadDetails.
        Guid? partyUid = kind is DeviceEntryKind.SentToSupplier or DeviceEntryKind.BackFromSupplier
            ? DeviceEventFacts.ReadSupplier(evt.FactsJson)
            : null;
        // Only a variant change names the products before and after; other kinds leave both null.
        var from = kind == DeviceEntryKind.VariantChanged
            ? DeviceEventFacts.ReadProduct(evt.FactsJson, "before")
            : null;
        var to = kind == DeviceEntryKind.VariantChanged
            ? DeviceEventFacts.ReadProduct(evt.FactsJson, "after")
            : null;
        // When the event names no document, or its document was not read, adjustment stays null
        // and the number below shows empty.
        details.Adjustments.TryGetValue(evt.DocumentUid ?? Guid.Empty, out var adjustment);
        return new DeviceTimelineEntry
        {
            Uid = evt.Uid,
            Kind = kind,
            At = evt.At,
            BusinessDay = evt.BusinessDay,
            ActorUid = evt.Actor,
            ActorName = details.Names.GetValueOrDefault(evt.Actor, string.Empty),
            DocumentKind = evt.DocumentUid is null ? DeviceDocumentKind.None : DeviceDocumentKind.Adjustment,
            DocumentUid = evt.DocumentUid,
            DocumentNumber = adjustment?.Number ?? string.Empty,
            PartyKind = partyUid is null ? DevicePartyKind.None : DevicePartyKind.Supplier,
            PartyUid = partyUid,
            PartyName = partyUid is { } party ? details.SupplierNames.GetValueOrDefault(party, string.Empty) : string.Empty,
            Price = after?.Price is { } sold ? Money.FromScaledUnits(sold, this.currency) : null,
            MinPrice = after?.MinPrice is { } floor ? Money.FromScaledUnits(floor, this.currency) : null,
            PreviousPrice = before?.Price is { } soldBefore ? Money.FromScaledUnits(soldBefore, this.currency) : null,
            PreviousMinPrice = before?.MinPrice is { } floorBefore ? Money.FromScaledUnits(floorBefore, this.currency) : null,
            Facts = after is null
                ? null
                : new UnitFactsCopy(after.Condition, after.Battery, after.Cycles, after.Note, after.Facts.CarrierLocked, after.Facts.PtaApproved, null),
            Note = evt.Note,
            FromProductUid = from,
            FromProductName = from is { } fromUid ? details.ProductNames.GetValueOrDefault(fromUid, string.Empty) : string.Empty,
            ToProductUid = to,
            ToProductName = to is { } toUid ? details.ProductNames.GetValueOrDefault(toUid, string.Empty) : string.Empty,
        };
    }

    /// <summary>
    /// A customer is shown only when a name is recorded: an empty name gives no party even if a
    /// customer uid is present.
    /// </summary>
    private static (Guid? Uid, DevicePartyKind Kind, string Name) CustomerOf(Guid? uid, string name)
    {
        return name.Length > 0
            ? (uid, DevicePartyKind.Customer, name)
            : (null, DevicePartyKind.None, string.Empty);
    }

    /// <summary>
    /// Returns null for a blank copy and for one that UnitFactsCopyJson.Read rejects with a
    /// FormatException; any other exception still propagates.
    /// </summary>
    private static UnitFactsCopy ReadSaleFacts(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return UnitFactsCopyJson.Read(json);
        }
        catch (FormatException)
        {
            // An unreadable copy shows no facts.
            return null;
        }
    }
    /// <summary>
    /// A SQL NULL reads as empty text, so callers can use the value without a null check.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Keeps SQL NULL as null, for the JSON columns where absence must stay distinct from empty.
    /// </summary>
    private static string NullableText(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Distinguishes a missing amount from zero; used for the net amounts read from the joined line
    /// columns.
    /// </summary>
    private static long? NullableLong(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    /// <summary>
    /// Used for the warranty month count, where NULL means none is stored.
    /// </summary>
    private static int? NullableInt(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int(statement, index);

    #endregion

    #region Types

    /// <summary>
    /// Every field a single ReadProduct row supplies, in column order; the passport and the gap
    /// checks read from it.
    /// </summary>
    private sealed record ProductFacts(
        string Name,
        string Sku,
        string VariantKey,
        DeviceType DeviceType,
        string ParentName,
        string LocationName,
        string VariantLabel,
        bool BoughtFromCustomer,
        Money? ProductPrice,
        bool IsIncomplete,
        Guid? CategoryUid,
        Guid? TaxGroupUid,
        Guid? CategoryTaxGroupUid);

    /// <summary>
    /// One stock ledger row; Key holds the raw bytes of the uid column for ordering, QtyE6's sign
    /// gives the direction, and CostEffect may be negative.
    /// </summary>
    private sealed record LedgerRow(
        byte[] Key,
        Guid Uid,
        long QtyE6,
        long CostEffect,
        MovementReason Reason,
        StockSourceType Source,
        Guid SourceUid,
        Guid User,
        Guid Location,
        DateTimeOffset At,
        DateOnly Day);

    /// <summary>
    /// One timeline entry before display: exactly one of Ledger and Event is set, and Key orders it
    /// among all the others.
    /// </summary>
    private sealed record Item(byte[] Key, DeviceEntryKind Kind, LedgerRow Ledger, DeviceEvent Event);

    /// <summary>
    /// A sale with this unit's line joined; the line fields are null when no matching line came
    /// back.
    /// </summary>
    private sealed record SaleInfo(
        Guid Uid,
        string Number,
        Guid? CustomerUid,
        string CustomerName,
        DateOnly BusinessDay,
        long? NetE4,
        string UnitFactsJson,
        string WarrantyJson,
        int? WarrantyMonths);

    /// <summary>
    /// A return document with the net amount of its line for this unit, null when none matched.
    /// </summary>
    private sealed record ReturnInfo(Guid Uid, string Number, Guid? CustomerUid, string CustomerName, long? NetE4);

    /// <summary>
    /// A goods receipt, bill or void, with its own document kind and whether the supplier has a
    /// party link.
    /// </summary>
    private sealed record ReceiptInfo(Guid Uid, string Number, Guid? SupplierUid, DeviceDocumentKind Kind, string SupplierName, bool AlsoCustomer);

    private sealed record PartyDocument(Guid Uid, string Number, Guid? SupplierUid, string SupplierName);

    private sealed record NumberedDocument(Guid Uid, string Number, string Note);

    /// <summary>
    /// Filled once by ReadDetails, then only read by BuildEntry, BuildEventEntry and BuildPassport;
    /// each dictionary is keyed by the uid the entries carry.
    /// </summary>
    private sealed class Details
    {
        public System.Collections.Generic.Dictionary<Guid, SaleInfo> Sales { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, ReturnInfo> Returns { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, ReceiptInfo> Receipts { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, PartyDocument> PurchaseReturns { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, NumberedDocument> Adjustments { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, NumberedDocument> Transfers { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, NumberedDocument> Counts { get; } = [];

        /// <summary>
        /// Users' display names, covering both the page's actors and the IMEI checker.
        /// </summary>
        public System.Collections.Generic.Dictionary<Guid, string> Names { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, string> LocationNames { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, string> ProductNames { get; } = [];

        public System.Collections.Generic.Dictionary<Guid, string> SupplierNames { get; } = [];
    }

    /// <summary>
    /// Shared by reference through every helper so the statement tally ends up in one place.
    /// </summary>
    private sealed class Counter
    {
        public int Statements
        {
            get;
            set;
        }
    }
    #endregion
}
