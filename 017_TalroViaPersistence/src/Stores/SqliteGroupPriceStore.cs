/*
 * Keeps each customer group's price per product in SQLite and reads those prices back beside the
 * product facts a price is checked against. Write reads the current rows for every product named
 * and asks the caller's refuse callback about each new price. It then either rolls back with the
 * refusals or upserts only the prices that changed, all inside one BEGIN IMMEDIATE transaction.
 * Read, Page and Write share ProductColumns and ReadProduct, which join the product with the
 * group's row, so a missing or cleared price reads as null. WriteOn is internal and static so it
 * can run on a connection whose transaction the caller already holds.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The customer groups' set prices in <c>group_price</c>, one row per group and product. A cleared
/// price keeps its row with a NULL price and the time it was cleared, so a group's tally still
/// knows when its book last changed.
/// </summary>
[EditionFeature(Feature.GroupPricing)]
public sealed class SqliteGroupPriceStore : IGroupPriceStore
{
    /// <summary>
    /// Thirteen columns, read by position in ReadProduct. Column 6 is true when any product names
    /// this one as its parent. Column 8 is the group's price, which is NULL both when the group has
    /// no row and when its price was cleared.
    /// </summary>
    private const string ProductColumns = """
        p.uid, p.name, p.sku, p.retail_price_e4, p.min_selling_price_e4, p.price_tax_inclusive,
        EXISTS (SELECT 1 FROM product v WHERE v.parent_uid = p.uid), p.state, g.price_e4,
        p.discount_prohibited, p.mrp_e4, p.tax_group_uid, p.category_uid
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// Optional; when null, Page falls back to a plain substring search.
    /// </summary>
    private readonly ISearchCatalogueHost? catalogue;

    /// <param name="writer">The datastore.</param>
    /// <param name="clock">Stamps each written price.</param>
    /// <param name="confidence">The clock's standing, stamped beside it.</param>
    /// <param name="deviceOrdinal">This computer, stamped on each written price.</param>
    /// <param name="ids">Taken for the composition's shape: a price row is keyed by its group and product and mints no id.</param>
    /// <param name="currency">The shop's currency, which every price is held in.</param>
    /// <param name="catalogue">The search catalogue, whose name ranking a page search follows when there is one.</param>
    public SqliteGroupPriceStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        IIdGenerator ids, Currency currency, ISearchCatalogueHost? catalogue = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.currency = currency;
        this.catalogue = catalogue;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public GroupPriceWriteResult Write(
        Guid groupUid,
        IReadOnlyList<GroupPriceWrite> writes,
        Guid userUid,
        Func<GroupPriceProduct, Money, GroupPriceRefusalReason?> refuse)
    {
        ArgumentNullException.ThrowIfNull(writes);
        ArgumentNullException.ThrowIfNull(refuse);
        // One timestamp set for every price this call writes.
        var timestamps = stamp.Take();
        return writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Each product is read once, whatever its state, even when several writes name it.
                var rows = ReadRows(connection, groupUid, writes.Select(write => write.ProductUid).Distinct().ToArray());
                var refusals = new List<GroupPriceRefusal>();
                var changes = new List<GroupPriceWritten>();
                // Each write is compared with the price read before any writing. A product named
                // twice may therefore be listed twice, and the later write is the one left stored.
                foreach (var write in writes)
                {
                    // A product not held here names nothing to price and is passed over.
                    if (!rows.TryGetValue(write.ProductUid, out var row))
                    {
                        continue;
                    }

                    // Only a new price is offered to refuse; clearing a price with a null Price is
                    // never refused.
                    if (write.Price is { } price && refuse(row, price) is { } reason)
                    {
                        refusals.Add(new GroupPriceRefusal(write.ProductUid, reason, row.Minimum, row.Mrp));
                        continue;
                    }

                    // A row already at the asked price is not written again.
                    if (!Equals(row.SetPrice, write.Price))
                    {
                        changes.Add(new GroupPriceWritten(write.ProductUid, row.SetPrice, write.Price));
                    }
                }

                // A single refusal cancels the whole batch: nothing is written and no changes are
                // returned.
                if (refusals.Count > 0)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return new GroupPriceWriteResult(refusals, []);
                }

                foreach (var change in changes)
                {
                    WriteOn(connection, groupUid, change.ProductUid, change.After, stamp, timestamps);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return new GroupPriceWriteResult([], changes);
            }
            catch
            {
                // Covers failures while reading or writing; the refusal path has already rolled
                // back and returned before reaching here.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<GroupPriceTally> Tallies() => writer.Read(connection => CatalogRead.Many(connection, """
        SELECT c.uid, (SELECT count(*) FROM group_price g WHERE g.group_uid = c.uid AND g.price_e4 IS NOT NULL),
               (SELECT max(g.updated_at_utc) FROM group_price g WHERE g.group_uid = c.uid)
        FROM customer_group c ORDER BY c.name COLLATE NOCASE, c.uid;
        """, null, statement => new GroupPriceTally(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            sqlite3_column_int(statement, 1),
            SecurityRowStamp.ReadNullableInstant(statement, 2))));

    /// <inheritdoc />
    public IReadOnlyList<GroupPriceFloorProduct> FloorProducts() => writer.Read(connection =>
    {
        // Maps each product to the groups holding a set, non-NULL price on it; cleared rows are
        // left out.
        var groups = new Dictionary<Guid, HashSet<Guid>>();
        foreach (var (product, group) in CatalogRead.Many(connection,
            "SELECT product_uid, group_uid FROM group_price WHERE price_e4 IS NOT NULL;", null,
            statement => (Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)), Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)))))
        {
            if (!groups.TryGetValue(product, out var set))
            {
                groups[product] = set = [];
            }

            set.Add(group);
        }

        // Lists only active products that have both a retail and a minimum price. A product no
        // group prices gets an empty set rather than none.
        return CatalogRead.Many(connection, """
            SELECT uid, retail_price_e4, min_selling_price_e4 FROM product
            WHERE retail_price_e4 IS NOT NULL AND min_selling_price_e4 IS NOT NULL AND state = ?1
            ORDER BY uid;
            """,
            statement => sqlite3_bind_int(statement, 1, (int)ProductState.Active),
            statement =>
            {
                var uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0));
                return new GroupPriceFloorProduct(uid,
                    Money.FromScaledUnits(sqlite3_column_int64(statement, 1), currency),
                    Money.FromScaledUnits(sqlite3_column_int64(statement, 2), currency),
                    groups.TryGetValue(uid, out var set) ? set : new HashSet<Guid>());
            });
    });

    /// <inheritdoc />
    public GroupPriceSheet Read(Guid groupUid, IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        return writer.Read(connection =>
        {
            // The empty uid names no group: no percentage and no set prices, only the products.
            var percentage = groupUid == Guid.Empty ? 0L : CatalogRead.One(connection,
                "SELECT coalesce(discount_pct_e4, 0) FROM customer_group WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, groupUid),
                statement => (long?)sqlite3_column_int64(statement, 0));
            // When the lookup yields null, the sheet is marked not found with no products. The
            // empty uid skips the lookup and uses a percentage of 0.
            if (percentage is not { } scaled)
            {
                return new GroupPriceSheet(false, 0, new Dictionary<Guid, GroupPriceProduct>());
            }

            // A group with no discount set reads 0 through coalesce.
            return new GroupPriceSheet(true, scaled, ReadRows(connection, groupUid, productUids.Distinct().ToArray()));
        });
    }

    /// <summary>
    /// Sets (or, with no price, clears) the group's price on one product inside the caller's
    /// transaction, stamped with the writer's device and time.
    /// </summary>
    internal static void WriteOn(DatastoreConnection connection, Guid groupUid, Guid productUid, Money? price,
        SecurityRowStamp stamp, DocumentTimestamps timestamps) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO group_price (group_uid, product_uid, price_e4, updated_at_utc,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10)
            ON CONFLICT(group_uid, product_uid) DO UPDATE SET price_e4 = excluded.price_e4, updated_at_utc = excluded.updated_at_utc,
              device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, groupUid);
                SecurityRowStamp.BindUid(statement, 2, productUid);
                // A null price binds NULL but keeps the row, so the tally's last-changed time
                // still moves.
                if (price is { } money) sqlite3_bind_int64(statement, 3, money.ScaledUnits);
                else sqlite3_bind_null(statement, 3);
                // updated_at_utc is the write's occurrence time in microseconds; Tallies takes the
                // maximum of this value, cleared rows included.
                sqlite3_bind_int64(statement, 4, SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc));
                stamp.BindDeviceAndTime(statement, 5, timestamps);
            });

    /// <summary>The group's override on one product, on the caller's connection; null when none is set.</summary>
    internal (Money? Override, DateTimeOffset? UpdatedAt) ReadOn(DatastoreConnection connection, Guid groupUid, Guid productUid) =>
        CatalogRead.One(connection, "SELECT price_e4, updated_at_utc FROM group_price WHERE group_uid = ?1 AND product_uid = ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, groupUid);
                SecurityRowStamp.BindUid(statement, 2, productUid);
            },
            statement => (CatalogRead.NullableMoney(statement, 0, currency), SecurityRowStamp.ReadNullableInstant(statement, 1)));

    /// <inheritdoc />
    public (IReadOnlyList<GroupPriceProduct> Page, int FilteredCount) Page(
        Guid groupUid,
        string search,
        GroupPriceFilter filter,
        int limit,
        int offset,
        IReadOnlyCollection<Guid>? categoryUids,
        Guid? brandUid)
    {
        ArgumentNullException.ThrowIfNull(search);
        // Trimmed and lowercased to match lower(p.name) and lower(p.sku) in the substring test.
        var needle = search.Trim().ToLowerInvariant();
        var categories = categoryUids?.Distinct().ToArray();
        return writer.Read(connection =>
        {
            // Page uses the percentage only for the HeldAtMinimum test.
            var percentage = CatalogRead.One(connection,
                "SELECT coalesce(discount_pct_e4, 0) FROM customer_group WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, groupUid),
                statement => sqlite3_column_int64(statement, 0));
            // The catalogue's own name ranking, where one is built, decides which names a search
            // matches and in what order; without it a plain substring of name or code matches.
            var ranks = catalogue is null ? null : TalroVia.Application.Inventory.StockListComputation.NameRanks(search, catalogue.Current);
            // Placeholders keep fixed numbers whatever conditions are present: ?1 is the group, ?2
            // the state, ?3 the search, ?4 the brand, and categories start at ?5.
            var conditions = new List<string> { "p.state = ?2" };
            // With a name ranking, the SQL does no text test; the ranking filters the rows
            // afterwards.
            if (needle.Length > 0 && ranks is null) conditions.Add("(instr(lower(p.name), ?3) > 0 OR instr(lower(p.sku), ?3) > 0)");
            if (brandUid is not null) conditions.Add("p.brand_uid = ?4");
            if (categories is { Length: > 0 })
            {
                // For example, two categories give p.category_uid IN (?5, ?6). An empty collection
                // adds no condition, the same as null.
                conditions.Add(FormattableString.Invariant(
                    $"p.category_uid IN ({string.Join(", ", Enumerable.Range(0, categories.Length).Select(index => FormattableString.Invariant($"?{index + 5}")))})"));
            }

            // SetPrice keeps only rows with a non-NULL group price; HeldAtMinimum is applied after
            // the query.
            if (filter == GroupPriceFilter.SetPrice) conditions.Add("g.price_e4 IS NOT NULL");
            var rows = CatalogRead.Many(connection, FormattableString.Invariant($"""
                SELECT {ProductColumns}
                FROM product p LEFT JOIN group_price g ON g.group_uid = ?1 AND g.product_uid = p.uid
                WHERE {string.Join(" AND ", conditions)}
                ORDER BY p.name COLLATE NOCASE, p.uid;
                """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, groupUid);
                    sqlite3_bind_int(statement, 2, (int)ProductState.Active);
                    if (needle.Length > 0) sqlite3_bind_text(statement, 3, needle);
                    if (brandUid is { } brand) SecurityRowStamp.BindUid(statement, 4, brand);
                    for (var index = 0; index < (categories?.Length ?? 0); index++) SecurityRowStamp.BindUid(statement, index + 5, categories![index]);
                },
                ReadProduct);
            // With ranks, only ranked products remain, ordered by their rank instead of by name.
            IEnumerable<GroupPriceProduct> matching = ranks is null
                ? rows
                : rows.Where(row => ranks.ContainsKey(row.ProductUid)).OrderBy(row => ranks[row.ProductUid]);
            // The discount is retail times percentage over 1_000_000, truncated. With a percentage
            // of 100_000, a retail of 10_000_000 units drops by 1_000_000 to 9_000_000, so a
            // minimum of 9_500_000 holds the product at the floor. Rows with a set price or a
            // missing retail or minimum never qualify.
            if (filter == GroupPriceFilter.HeldAtMinimum)
            {
                // Held at the floor: with no set price, the group's discount would take the retail
                // price below the product's minimum, so the minimum is what the group pays.
                matching = rows.Where(row => row.SetPrice is null && row.Retail is { } retail && row.Minimum is { } minimum
                    && retail.ScaledUnits - (retail.ScaledUnits * percentage / 1_000_000L) < minimum.ScaledUnits);
            }

            // FilteredCount counts every match before paging. A negative offset or limit counts as
            // zero, so a limit of 0 returns an empty page with the full count.
            var all = matching.ToList();
            return ((IReadOnlyList<GroupPriceProduct>)all.Skip(Math.Max(0, offset)).Take(Math.Max(0, limit)).ToList(), all.Count);
        });
    }

    /// <summary>
    /// Products are queried 500 at a time so each statement's placeholders stay bounded: ?1 is the
    /// group, and a full chunk's uids take ?2 to ?501. Uids with no product are simply absent, and
    /// no state filter applies.
    /// </summary>
    private Dictionary<Guid, GroupPriceProduct> ReadRows(DatastoreConnection connection, Guid groupUid, Guid[] productUids)
    {
        var rows = new Dictionary<Guid, GroupPriceProduct>();
        foreach (var chunk in productUids.Chunk(500))
        {
            foreach (var row in CatalogRead.Many(connection, FormattableString.Invariant($"""
                SELECT {ProductColumns}
                FROM product p LEFT JOIN group_price g ON g.group_uid = ?1 AND g.product_uid = p.uid
                WHERE p.uid IN ({string.Join(", ", Enumerable.Range(0, chunk.Length).Select(index => FormattableString.Invariant($"?{index + 2}")))});
                """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, groupUid);
                    for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 2, chunk[index]);
                },
                ReadProduct))
            {
                rows[row.ProductUid] = row;
            }
        }

        return rows;
    }

    /// <summary>
    /// Reads ProductColumns by position. A NULL name or sku becomes empty, and NULL amounts and
    /// uids become null.
    /// </summary>
    private GroupPriceProduct ReadProduct(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        sqlite3_column_type(statement, 1) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 1).utf8_to_string(),
        sqlite3_column_type(statement, 2) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 2).utf8_to_string(),
        CatalogRead.NullableMoney(statement, 3, currency),
        CatalogRead.NullableMoney(statement, 4, currency),
        sqlite3_column_int(statement, 5) != 0,
        sqlite3_column_int(statement, 6) != 0,
        (ProductState)sqlite3_column_int(statement, 7),
        CatalogRead.NullableMoney(statement, 8, currency),
        sqlite3_column_int(statement, 9) != 0,
        CatalogRead.NullableMoney(statement, 10, currency),
        CatalogRead.NullableUid(statement, 11),
        CatalogRead.NullableUid(statement, 12));
}
