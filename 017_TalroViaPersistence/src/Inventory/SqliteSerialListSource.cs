/*
 * Reads the warranty register's serialized units from SQLite as a filtered, paged list, together
 * with per-state counts and an optional list of matching unit keys. Page turns each request filter
 * into a SQL predicate and, alongside it, a binder delegate; a binder's position in its list is
 * the SQLite parameter number it fills. Inside one writer.Read callback it runs a state tally, an
 * incomplete count, the page query and, on request, a key query. ReadRow maps RowColumns' fixed
 * column layout into SerialListRow, using helpers for price attributes, warranty end and
 * completeness gaps. Find reuses that column list for a single unit.
 */
using System.Globalization;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The register's serial list, read natively. One read answers the filter's per-state tally (over the filter but
/// not the state chip, so the chips count the filtered set), the count of incomplete units, the filtered page, and,
/// only when asked, the bare key set the identifier highlight needs. Identifiers are grouped per unit in SQL with an
/// ASCII unit separator between positions, so a page needs no per-row queries.
/// </summary>
[EditionFeature(Feature.WarrantyTracking)]
public sealed class SqliteSerialListSource : ISerialListSource
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used for every money column read back, so all amounts on a row share this one currency.
    /// </summary>
    private readonly Currency currency;

    public SqliteSerialListSource(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    // ISerialListSource.

    public SerialListPage Page(SerialListRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var predicates = new List<string>();
        // binders[i] fills parameter ?(i+1), so each predicate's placeholder numbers must match
        // the positions its binders take when they are appended.
        var binders = new List<Action<sqlite3_stmt, int>>();
        // These single-value filters write "?{0}", and Where renumbers it from the predicate's
        // index. That lines up with the binder index only because each of them adds exactly one
        // binder and all of them come before the multi-binder predicates below.
        if (request.ProductUid is { } product)
        {
            predicates.Add("s.product_uid = ?{0}");
            binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, product));
        }
        if (request.LocationUid is { } location)
        {
            predicates.Add("s.location_uid = ?{0}");
            binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, location));
        }
        if (request.Condition is { } condition)
        {
            predicates.Add("s.condition = ?{0}");
            // The enum is stored and compared as its integer value.
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, (int)condition));
        }
        if (request.CarrierLocked is { } carrierLocked)
        {
            // SQLite's json_extract yields 1 or 0 for JSON true or false, so the flag is bound as
            // 1 or 0 to compare equal.
            predicates.Add("json_extract(s.facts_json, '$.carrierLocked') = ?{0}");
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, carrierLocked ? 1 : 0));
        }
        if (request.PtaApproved is { } ptaApproved)
        {
            predicates.Add("json_extract(s.facts_json, '$.ptaApproved') = ?{0}");
            binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, ptaApproved ? 1 : 0));
        }

        // List filters number their placeholders from the current binder count, and an empty list
        // adds no predicate. For example, with product and location set, binders.Count is 2, so
        // three conditions give "s.condition IN (?3, ?4, ?5)".
        if (request.Conditions is { Count: > 0 } conditions)
        {
            predicates.Add(FormattableString.Invariant(
                $"s.condition IN ({Placeholders(binders.Count + 1, conditions.Count)})"));
            // C# foreach gives each iteration its own variable, so every lambda binds its own
            // value.
            foreach (var each in conditions)
                binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, (int)each));
        }

        if (request.CarrierLockedAnswers is { Count: > 0 } carrierLockedAnswers)
        {
            predicates.Add(FormattableString.Invariant(
                $"json_extract(s.facts_json, '$.carrierLocked') IN ({Placeholders(binders.Count + 1, carrierLockedAnswers.Count)})"));
            foreach (var each in carrierLockedAnswers)
                binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, each ? 1 : 0));
        }

        if (request.PtaApprovedAnswers is { Count: > 0 } ptaApprovedAnswers)
        {
            predicates.Add(FormattableString.Invariant(
                $"json_extract(s.facts_json, '$.ptaApproved') IN ({Placeholders(binders.Count + 1, ptaApprovedAnswers.Count)})"));
            foreach (var each in ptaApprovedAnswers)
                binders.Add((statement, index) => raw.sqlite3_bind_int(statement, index, each ? 1 : 0));
        }
        // An empty search adds no predicate and no parameters.
        if (request.Search.Length > 0)
        {
            var typed = request.Search;
            var upper = typed.ToUpperInvariant();
            // Parameters first to first+3 hold the two key ranges, and any name parameters start
            // at first+4.
            var first = binders.Count + 1;
            // Two ranges per key: one for the typed case, one for its upper case.
            binders.Add((statement, index) => raw.sqlite3_bind_text(statement, index, typed));
            // Each range is [key, key + U+10FFFF), which is a prefix match. For typed "a1b", the
            // four values are "a1b", "a1b"+U+10FFFF, "A1B" and "A1B"+U+10FFFF, so a stored code
            // "A1B77" falls in the second range.
            binders.Add((statement, index) => raw.sqlite3_bind_text(statement, index, PrefixEnd(typed)));
            binders.Add((statement, index) => raw.sqlite3_bind_text(statement, index, upper));
            binders.Add((statement, index) => raw.sqlite3_bind_text(statement, index, PrefixEnd(upper)));
            // The product name too: matched by LIKE when no name list is supplied, by the listed products
            // otherwise; an empty list adds nothing.
            var nameClause = request.NameMatches switch
            {
                null =>
                    FormattableString.Invariant($" OR p.name LIKE ?{first + 4} ESCAPE '\\'"),
                { Count: 0 } => string.Empty,
                _ =>
                    " OR s.product_uid IN (" + string.Join(", ",
                        Enumerable.Range(first + 4, request.NameMatches.Count).Select(number => "?" + number.ToString(CultureInfo.InvariantCulture))) + ")",
            };
            // Name binders are appended after the four range binders, so they land on first+4
            // onward as nameClause numbered them.
            if (request.NameMatches is null)
            {
                // The backslash is escaped first so the escapes added for % and _ are not doubled.
                // For example, "5%_x" becomes "%5\%\_x%".
                var pattern = "%" + request.Search
                    .Replace("\\", "\\\\", StringComparison.Ordinal)
                    .Replace("%", "\\%", StringComparison.Ordinal)
                    .Replace("_", "\\_", StringComparison.Ordinal) + "%";
                binders.Add((statement, index) => raw.sqlite3_bind_text(statement, index, pattern));
            }
            else
                foreach (var matched in request.NameMatches)
                    binders.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, matched));
            // The clause references p.name, so every query using these predicates must join
            // product as p, which CountJoins and RowColumns both do.
            predicates.Add(FormattableString.Invariant(
                $"(s.uid IN (SELECT serial_uid FROM serial_code WHERE (code >= ?{first} AND code < ?{first + 1}) OR (code >= ?{first + 2} AND code < ?{first + 3})){nameClause})"));
        }
        // Holds the filter without the state chip or the incompleteness test, so the tally counts
        // the whole filtered set.
        var scope = Where(predicates);

        // IncompleteOnly overrides the state chip: no state predicate is applied and the page
        // lists incomplete units of any state.
        var listedState = request.IncompleteOnly ? null : request.State;
        List<string> incomplete = request.IncompleteOnly
            ? [.. predicates, IncompletePredicate]
            : predicates;
        var incompleteScope = request.IncompleteOnly ? Where(incomplete) : scope;
        // The state parameter takes the number after all filter binders. It is bound only in the
        // page and key queries, not by Bind.
        var stateParameter = binders.Count + 1;
        // With a state selected, IncompleteOnly is false, so the state branch never needs
        // IncompletePredicate.
        var withState = listedState is null
            ? incompleteScope
            : Where([.. predicates, FormattableString.Invariant($"s.state = ?{stateParameter}")]);
        // LIMIT and OFFSET take the next numbers. With 3 filter binders and a state, the state is
        // ?4, limit ?5 and offset ?6. Without a state, limit is ?4 and offset ?5.
        var limitParameter = listedState is null ? stateParameter : stateParameter + 1;

        void Bind(sqlite3_stmt statement)
        {
            for (var position = 0; position < binders.Count; position++)
                binders[position](statement, position + 1);
        }

        // All queries run inside one Read callback, so counts, page and keys come from the same
        // connection call.
        var (counts, rows, refs) = writer.Read(connection =>
        {
            // States with no matching units return no row, so GetValueOrDefault below turns them
            // into 0.
            var tally = CatalogRead.Many(connection,
                FormattableString.Invariant(
                    $"SELECT s.state, count(*) FROM serial s {CountJoins} {scope} GROUP BY s.state;"),
                Bind,
                statement => (state: (SerialState)raw.sqlite3_column_int(statement, 0),
                              count: raw.sqlite3_column_int(statement, 1)))
                .ToDictionary(pair => pair.state, pair => pair.count);
            // The incomplete count ignores both the state chip and IncompleteOnly, and joins
            // product and supplier because IncompletePredicate references p and sup.
            var incompleteCount = CatalogRead.Many(connection,
                FormattableString.Invariant(
                    $"SELECT count(*) FROM serial s {CountJoins} {Where([.. predicates, IncompletePredicate])};"),
                    Bind,
                    statement => raw.sqlite3_column_int(statement, 0))[0];
            var counts = new SerialStateCounts(
                InStock: tally.GetValueOrDefault(SerialState.InStock),
                Sold: tally.GetValueOrDefault(SerialState.Sold),
                ToCheck: tally.GetValueOrDefault(SerialState.ToCheck),
                WrittenOff: tally.GetValueOrDefault(SerialState.WrittenOff),
                WithSupplier: tally.GetValueOrDefault(SerialState.WithSupplier),
                ReturnedToSupplier: tally.GetValueOrDefault(SerialState.ReturnedToSupplier),
                Incomplete: incompleteCount);

            // Rows are ordered by creation time with uid as a tiebreak, so units created in the
            // same second keep a fixed order across pages.
            var direction = request.OldestFirst ? "ASC" : "DESC";
            var page = CatalogRead.Many(connection,
                FormattableString.Invariant(
                    $"{RowColumns} {withState} ORDER BY s.created_at_utc {direction}, s.uid {direction} LIMIT ?{limitParameter} OFFSET ?{limitParameter + 1};"),
                statement =>
                {
                    // Filter parameters are bound first, then state, limit and offset at the
                    // numbers reserved for them above.
                    Bind(statement);
                    if (listedState is { } wanted)
                        raw.sqlite3_bind_int(statement, stateParameter, (int)wanted);
                    raw.sqlite3_bind_int(statement, limitParameter, request.PageSize);
                    // PageIndex is zero-based: page 2 with size 25 gives offset 50.
                    raw.sqlite3_bind_int(statement, limitParameter + 1, request.PageIndex * request.PageSize);
                },
                ReadRow);

            // The key list follows the page's filter, state and order but has a literal cap of
            // 5000 rows and no paging parameters, so only filter and state are bound.
            var ids = request.IncludeMatchingUnits
                ? CatalogRead.Many(connection,
                    FormattableString.Invariant(
                        $"SELECT s.uid, s.product_uid FROM serial s {CountJoins} {withState} ORDER BY s.created_at_utc {direction}, s.uid {direction} LIMIT {5000};"),
                    statement =>
                    {
                        Bind(statement);
                        if (listedState is { } wanted)
                            raw.sqlite3_bind_int(statement, stateParameter, (int)wanted);
                    },
                    statement => new SerialUnitRef(InventoryRead.Uid(statement, 0), InventoryRead.Uid(statement, 1)))
                : null;
            return (counts, page, ids);
        });

        // The total counts whatever the page is listing. A state outside the six known ones gives
        // 0.
        var total = request.IncompleteOnly
            ? counts.Incomplete
            : listedState switch
            {
                null => counts.Total,
                SerialState.InStock => counts.InStock,
                SerialState.Sold => counts.Sold,
                SerialState.ToCheck => counts.ToCheck,
                SerialState.WrittenOff => counts.WrittenOff,
                SerialState.WithSupplier => counts.WithSupplier,
                SerialState.ReturnedToSupplier => counts.ReturnedToSupplier,
                _ => 0,
            };
        return new SerialListPage(rows, total, request.PageIndex, request.PageSize, counts,
            ShowsCost: true, MatchingUnits: refs);
    }

    /// <summary>
    /// Looks up one unit by uid with the same column layout and row reader as Page.
    /// </summary>
    public SerialListRow? Find(Guid serialUid) => writer.Read(connection =>
        CatalogRead.One(connection, FormattableString.Invariant($"{RowColumns} WHERE s.uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid), ReadRow));

    /// <summary>
    /// Builds numbered placeholders. For example, first 3 and count 2 give "?3, ?4".
    /// </summary>
    private static string Placeholders(int first, int count) => string.Join(", ",
        Enumerable.Range(first, count).Select(number => "?" + number.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// U+10FFFF is the highest code point, so prefix + U+10FFFF sorts after the prefix followed by
    /// any other character under code-point or byte order. This makes it an exclusive upper bound
    /// for the prefix range.
    /// </summary>
    private static string PrefixEnd(string prefix) => prefix + char.ConvertFromUtf32(0x10FFFF);

    /// <summary>
    /// Joins predicates with AND and renumbers each "?{0}" to its predicate index + 1. For example,
    /// ["s.product_uid = ?{0}", "s.condition = ?{0}"] becomes "WHERE s.product_uid = ?1 AND
    /// s.condition = ?2". An empty list yields no WHERE clause.
    /// </summary>
    private static string Where(List<string> predicates) => predicates.Count == 0
        ? string.Empty
        : "WHERE " + string.Join(" AND ", predicates.Select((predicate, index) =>
            predicate.Replace("?{0}", FormattableString.Invariant($"?{index + 1}"), StringComparison.Ordinal)));

    /// <summary>
    /// Reads columns 12 to 15 (selling price, battery health, cycle count, condition note). Null
    /// battery columns become null rather than 0.
    /// </summary>
    private (Money? price, int? batteryHealth, int? batteryCycles, string? note) Attributes(sqlite3_stmt statement)
    {
        // An empty note is returned as null.
        var note = SqliteStockNameDirectory.Text(statement, 15);
        return (
            CatalogRead.NullableMoney(statement, 12, currency),
            raw.sqlite3_column_type(statement, 13) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int(statement, 13),
            raw.sqlite3_column_type(statement, 14) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int(statement, 14),
            note.Length == 0 ? null : note);
    }

    /// <summary>
    /// The column numbers here must match RowColumns' select order exactly. Inserting or moving a
    /// column there shifts every index read here and in the gap and warranty helpers.
    /// </summary>
    private SerialListRow ReadRow(sqlite3_stmt statement)
    {
        var (price, batteryHealth, batteryCycles, note) = Attributes(statement);
        // Column 2 holds the unit's codes as "position:kind:code" entries separated by char(31).
        // Column 9 holds Unix seconds, and column 22 is a day number read through
        // DateOnly.FromDayNumber.
        return new SerialListRow(InventoryRead.Uid(statement, 0),
            SqliteStockNameDirectory.Text(statement, 1),
            SqliteSerialStore.ParseCodes(SqliteStockNameDirectory.Text(statement, 2)),
            InventoryRead.Uid(statement, 3), SqliteStockNameDirectory.Text(statement, 4),
            SqliteStockNameDirectory.Text(statement, 5), (SerialState)raw.sqlite3_column_int(statement, 6),
            InventoryRead.OptionalUid(statement, 7), SqliteStockNameDirectory.Text(statement, 8),
            DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 9)),
            InventoryRead.OptionalUid(statement, 10),
            CatalogRead.NullableMoney(statement, 11, currency), price,
            batteryHealth, batteryCycles, note,
            raw.sqlite3_column_type(statement, 16) == raw.SQLITE_NULL ? null : (DeviceCondition)raw.sqlite3_column_int(statement, 16),
            CatalogRead.NullableMoney(statement, 17, currency),
            CatalogRead.NullableMoney(statement, 18, currency),
            raw.sqlite3_column_int(statement, 19) == 1,
            DeviceFacts.Parse(SqliteStockNameDirectory.Text(statement, 20)),
            SqliteStockNameDirectory.Text(statement, 25),
            VariantLabel(SqliteStockNameDirectory.Text(statement, 26)),
            SqliteStockNameDirectory.Text(statement, 21),
            raw.sqlite3_column_type(statement, 22) == raw.SQLITE_NULL
                ? null : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 22)),
            WarrantyEndOf(statement),
            SqliteStockNameDirectory.Text(statement, 27),
            DeviceGapsOf(statement),
            raw.sqlite3_column_int(statement, 30) == 1,
            ProductGapsOf(statement));
    }

    /// <summary>What still needs entering on an incomplete saleable unit; nothing otherwise, so finished
    /// devices and sales are never listed as needing something.</summary>
    private DeviceGaps DeviceGapsOf(sqlite3_stmt statement) =>
        ((SerialState)raw.sqlite3_column_int(statement, 6) is SerialState.InStock or SerialState.ToCheck)
            ? DeviceCompleteness.Gaps(raw.sqlite3_column_int(statement, 28) == 1,
                CatalogRead.NullableMoney(statement, 12, currency),
                CatalogRead.NullableMoney(statement, 29, currency))
            : 0;

    /// <summary>
    /// Product gaps are read only for products marked incomplete (column 30); the unit is counted
    /// as a device-tracked product, which needs no price of its own.
    /// </summary>
    private static ProductGaps ProductGapsOf(sqlite3_stmt statement) =>
        raw.sqlite3_column_int(statement, 30) != 1
            ? 0
            : ProductCompleteness.Gaps(
                InventoryRead.OptionalUid(statement, 31),
                InventoryRead.OptionalUid(statement, 32),
                InventoryRead.OptionalUid(statement, 33),
                tracksDevices: true, hasVariants: false, price: null);

    // The product's axis values, joined by the unit separator in the attributes' display order;
    // shown separated by a middle dot.
    internal static string VariantLabel(string joined) =>
        joined.Length == 0 ? string.Empty : string.Join(" · ", joined.Split('\x1f'));

    /// <summary>
    /// Units without a sale business day (column 22) have no warranty end. Otherwise the sale
    /// line's warranty JSON (23) and months (24), anchored at that day, give LatestEnd.
    /// </summary>
    private static DateOnly? WarrantyEndOf(sqlite3_stmt statement) =>
        raw.sqlite3_column_type(statement, 22) == raw.SQLITE_NULL
            ? null
            : WarrantyCopy.OfSaleLine(
                raw.sqlite3_column_type(statement, 23) == raw.SQLITE_NULL
                    ? null
                    : raw.sqlite3_column_text(statement, 23).utf8_to_string(),
                raw.sqlite3_column_type(statement, 24) == raw.SQLITE_NULL
                    ? null
                    : raw.sqlite3_column_int(statement, 24),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 22))).LatestEnd;

    // The unit's creator: the user behind its oldest stock ledger movement, shown through the
    // shared user display.
    private static readonly string CreatorSql = FormattableString.Invariant(
        $"""
        (SELECT {SqliteStockNameDirectory.UserDisplay("cu")} FROM app_user cu
          WHERE cu.uid = (SELECT m.user_uid FROM stock_ledger m WHERE m.serial_uid = s.uid ORDER BY m.occurred_at_utc, m.uid LIMIT 1))
        """);

    /// <summary>
    /// Left joins keep units without a location, sale, supplier, parent product or category. The
    /// product join is inner, so a unit whose product row is missing is not listed. COALESCE turns
    /// a missing supplier into "not a customer seller" (0). The variant label and creator
    /// subqueries fill columns 26 and 27.
    /// </summary>
    private static readonly string RowColumns = """
        SELECT s.uid, s.serial_no,
               (SELECT group_concat(position || ':' || kind || ':' || code, char(31)) FROM serial_code WHERE serial_uid = s.uid),
               s.product_uid, p.name, p.sku, s.state,
               s.location_uid, l.name, s.created_at_utc, s.supplier_uid, s.received_cost_e4,
               s.selling_price_e4, s.battery_health_percent, s.battery_cycle_count, s.condition_note,
               s.condition, s.min_price_e4, s.cost_e4, s.cost_carried_over, s.facts_json,
               sa.business_number, sa.business_day, sl.warranty_json, sl.warranty_months,
               pp.name,
        """ + VariantLabelSql + "," + CreatorSql + """

               , COALESCE(sup.customer_seller, 0), p.retail_price_e4, p.is_incomplete, p.category_uid, p.tax_group_uid, cat.default_tax_group_uid

        FROM serial s
        JOIN product p ON p.uid = s.product_uid
        LEFT JOIN product pp ON pp.uid = p.parent_uid
        LEFT JOIN location l ON l.uid = s.location_uid
        LEFT JOIN sale_line sl ON sl.uid = s.sold_sale_line_uid
        LEFT JOIN sale sa ON sa.uid = sl.sale_uid
        LEFT JOIN supplier sup ON sup.uid = s.supplier_uid
        LEFT JOIN category cat ON cat.uid = p.category_uid
        """;

    /// <summary>
    /// A unit awaiting completion: in stock or gated, with no selling price of its own, and either
    /// bought from a customer seller or of a product without a retail price.
    /// </summary>
    internal static readonly string IncompletePredicate = FormattableString.Invariant(
        $"(s.state IN ({(int)SerialState.InStock}, {(int)SerialState.ToCheck}) AND COALESCE(s.selling_price_e4, 0) <= 0 AND (COALESCE(sup.customer_seller, 0) = 1 OR COALESCE(p.retail_price_e4, 0) <= 0))");

    /// <summary>
    /// Joins the product's attribute value names with char(31), ordered by display order with
    /// attribute uid as a tiebreak. It is correlated on p, so it only works where product is
    /// aliased p.
    /// </summary>
    internal const string VariantLabelSql = """
        (SELECT group_concat(vname, char(31)) FROM
           (SELECT v.name AS vname FROM variant_attribute_value x
              JOIN product_attribute a ON a.uid = x.attribute_uid
              JOIN product_attribute_value v ON v.uid = x.value_uid
             WHERE x.product_uid = p.uid
             ORDER BY a.display_order, x.attribute_uid))
        """;
    /// <summary>
    /// Holds the minimum joins the count and key queries need: product for name search and the
    /// incompleteness test, and supplier for the customer-seller flag. It uses the same aliases as
    /// RowColumns, so one predicate text works in every query.
    /// </summary>
    internal const string CountJoins = "JOIN product p ON p.uid = s.product_uid LEFT JOIN supplier sup ON sup.uid = s.supplier_uid";
}
