using System.Globalization;
using System.Text.Json;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Interchange.Library;

/// <summary>Reads the shared library — catalogues, their rows, and the register of imports that wrote them in.</summary>
[EditionFeature(Feature.ImportCatalogues)]
public sealed class SqliteLibraryStore(DatastoreWriter writer) : ILibraryStore, IImportRecordReader, IProductUseProbe, IImportedNeverStockedReader
{
    private const string ItemColumns = """
        uid, source_uid, item_key, parent_uid, is_family, state, discontinued, product_uid, name, category,
        brand, generic_name, salt_composition, strength, dosage_form, storage_conditions, unit_code, sku,
        barcode, tags, picture, pack_names, price_hint_e4, mrp_hint_e4, prev_price_hint_e4, prev_mrp_hint_e4,
        batch_tracked, expiry_tracked, serial_tracked, catalogue_version, price_hint_version, added_in_version
        """;

    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    private long revision;

    /// <summary>Advances on every committed write to this surface.</summary>
    public long Revision => Interlocked.Read(ref revision);

    /// <summary>
    /// Touch bumps the revision atomically, so readers on other threads see every committed write
    /// counted.
    /// </summary>
    internal void Touch() => Interlocked.Increment(ref revision);

    /// <summary>
    /// Sources are ordered by kind, then by name without regard to case.
    /// </summary>
    public IReadOnlyList<LibrarySource> Sources() => writer.Read(connection =>
    {
        var sources = new List<LibrarySource>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle, """
            SELECT uid, kind, catalogue_id, name, version, country, file_name, picture_folder, last_imported_utc,
                   (SELECT COUNT(*) FROM library_item i WHERE i.source_uid = s.uid)
            FROM catalogue_source s
            ORDER BY s.kind, s.name COLLATE NOCASE;
            """);
        // The constructor takes the item count (column 9) before the import time (column 8). This
        // order differs from the SELECT list.
        while (SqliteCall.Step(statement, connection.Handle))
            sources.Add(new LibrarySource(
                Uid(statement, 0), raw.sqlite3_column_int(statement, 1) == 1, Text(statement, 2), Text(statement, 3),
                Text(statement, 4), Text(statement, 5), Text(statement, 6), Text(statement, 7),
                raw.sqlite3_column_int(statement, 9), SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 8))));
        return sources;
    });

    /// <summary>Every row, unpaged — the library is the workbench's whole working set; the client pages it. No <c>rows_json</c>: this read runs on every catalogue edit and must not pull the heavy source-row text into memory.</summary>
    public IReadOnlyList<LibraryItem> Items() => writer.Read(connection =>
    {
        var items = new List<LibraryItem>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            $"SELECT {ItemColumns} FROM library_item ORDER BY rowid;");
        while (SqliteCall.Step(statement, connection.Handle))
            items.Add(ReadItem(statement));
        return items;
    });

    public IReadOnlyDictionary<Guid, LibraryItemRows> Rows(IReadOnlyList<Guid> itemUids)
    {
        ArgumentNullException.ThrowIfNull(itemUids);
        return writer.Read(connection =>
        {
            var read = new Dictionary<Guid, LibraryItemRows>();
            // Children of a family are answered with one indexed lookup apiece, so the request is bounded by what was asked.
            var expanded = new List<Guid>(itemUids);
            using (var children = SqliteCall.PrepareForRead(connection.Handle,
                       "SELECT uid FROM library_item WHERE parent_uid = ?1 ORDER BY rowid;"))
                foreach (var uid in itemUids)
                {
                    // The child-lookup statement is reused across uids, so it must be reset before
                    // each new bind.
                    raw.sqlite3_reset(children);
                    SecurityRowStamp.BindUid(children, 1, uid);
                    while (SqliteCall.Step(children, connection.Handle))
                        expanded.Add(Uid(children, 0));
                }
            using (var statement = SqliteCall.PrepareForRead(connection.Handle,
                       """
                       SELECT i.rows_json, s.header_json
                       FROM library_item i JOIN catalogue_source s ON s.uid = i.source_uid
                       WHERE i.uid = ?1 AND i.rows_json IS NOT NULL;
                       """))
                foreach (var uid in expanded.Distinct())
                {
                    raw.sqlite3_reset(statement);
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    // Items with no rows_json, or unknown uids, are left out of the dictionary
                    // rather than mapped to empty rows.
                    if (!SqliteCall.Step(statement, connection.Handle)) continue;
                    // A JSON "null" deserializes to null, and an empty array stands in for it.
                    var rows = JsonSerializer.Deserialize<string[][]>(Text(statement, 0)) ?? [];
                    var header = JsonSerializer.Deserialize<string[]>(Text(statement, 1)) ?? [];
                    read[uid] = new LibraryItemRows(uid, header, [.. rows.Select(each => (IReadOnlyList<string>)each)]);
                }
            return read;
        });
    }

    /// <summary>Library items whose source rows carry <paramref name="code"/> as a whole cell — at most fifty; a code that is empty, longer than 64 characters or holds anything but ASCII letters, digits, '-', '.' and '_' finds none.</summary>
    public IReadOnlyList<Guid> PackBarcodeCandidates(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // An empty, over-long or out-of-charset code returns no candidates without opening a read.
        if (code.Length == 0 || code.Length > 64
            || code.Any(character => !(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_')))
            return [];
        return writer.Read(connection =>
        {
            var uids = new List<Guid>();
            using var statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT uid FROM library_item WHERE rows_json IS NOT NULL AND instr(rows_json, ?1) > 0 LIMIT 50;");
            // The code is wrapped in double quotes so instr matches only a whole JSON string cell.
            // For example, "123" matches the cell "123" but not "41234". The character check above
            // means the code holds nothing JSON would escape, so the quoted text appears in
            // rows_json exactly as bound.
            raw.sqlite3_bind_text(statement, 1, "\"" + code + "\"");
            while (SqliteCall.Step(statement, connection.Handle))
                uids.Add(Uid(statement, 0));
            return uids;
        });
    }

    public IReadOnlyList<LibraryPriceChange> PriceChanges(Guid sourceUid) => writer.Read(
        connection => ReadPriceChanges(connection, sourceUid));

    /// <summary>Reads a source's price-change rows on an already open connection.</summary>
    internal static IReadOnlyList<LibraryPriceChange> ReadPriceChanges(
        Engine.DatastoreConnection connection, Guid sourceUid)
    {
        var changes = new List<LibraryPriceChange>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            """
            SELECT i.uid, i.product_uid, i.name, i.prev_price_hint_e4, i.price_hint_e4, i.prev_mrp_hint_e4, i.mrp_hint_e4, p.retail_price_e4
            FROM library_item i LEFT JOIN product p ON p.uid = i.product_uid
            WHERE i.source_uid = ?1 AND i.state = 1 AND i.product_uid IS NOT NULL
              AND (i.prev_price_hint_e4 IS NOT i.price_hint_e4 AND i.prev_price_hint_e4 IS NOT NULL
                   OR i.prev_mrp_hint_e4 IS NOT i.mrp_hint_e4 AND i.prev_mrp_hint_e4 IS NOT NULL)
            ORDER BY i.name COLLATE NOCASE;
            """);
        SecurityRowStamp.BindUid(statement, 1, sourceUid);
        while (SqliteCall.Step(statement, connection.Handle))
            changes.Add(new LibraryPriceChange(
                Uid(statement, 0), Uid(statement, 1), Text(statement, 2),
                Money(statement, 3), Money(statement, 4), Money(statement, 5), Money(statement, 6), Money(statement, 7)));
        return changes;
    }

    /// <summary>
    /// Every state except Deleted is counted, so archived products are included.
    /// </summary>
    public int ShopProductCount() => writer.Read(connection => (int)(SqliteCall.ScalarInteger(connection.Handle, FormattableString.Invariant($"SELECT COUNT(*) FROM product WHERE state IN ({(int)TalroVia.Domain.Catalog.ProductState.Active}, {(int)TalroVia.Domain.Catalog.ProductState.Archived});")) ?? 0));

    public ShopCodes ShopCodes() => writer.Read(connection =>
    {
        var skus = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var barcodes = new Dictionary<string, Guid>(StringComparer.Ordinal);
        using (var products = SqliteCall.PrepareForRead(connection.Handle,
                   "SELECT upper(sku), uid FROM product WHERE state = 1 AND sku <> '';"))
            while (SqliteCall.Step(products, connection.Handle))
                skus.TryAdd(Text(products, 0), Uid(products, 1));
        using (var codes = SqliteCall.PrepareForRead(connection.Handle,
                   "SELECT b.value, b.product_uid FROM product_barcode b JOIN product p ON p.uid = b.product_uid WHERE p.state = 1;"))
            while (SqliteCall.Step(codes, connection.Handle))
                barcodes.TryAdd(Text(codes, 0), Uid(codes, 1));
        return new ShopCodes(skus, barcodes);
    });

    public int Count() => writer.Read(connection => (int)(SqliteCall.ScalarInteger(connection.Handle, "SELECT COUNT(*) FROM import_record;") ?? 0));

    public IReadOnlyList<ImportRecordSummary> Page(int skip, int take)
    {
        // A non-positive take returns nothing without touching the store. A negative skip is
        // clamped to 0.
        if (take <= 0) return [];
        return writer.Read(connection =>
        {
            var page = new List<ImportRecordSummary>();
            using (var statement = SqliteCall.PrepareForRead(connection.Handle, RecordSelect +
                       " ORDER BY r.seq DESC LIMIT ?1 OFFSET ?2;"))
            {
                raw.sqlite3_bind_int(statement, 1, take);
                raw.sqlite3_bind_int(statement, 2, Math.Max(0, skip));
                while (SqliteCall.Step(statement, connection.Handle))
                    page.Add(ReadRecord(statement));
            }
            // Adjustments are read with one query per record on the same connection, after the
            // page statement has been disposed.
            IReadOnlyList<ImportRecordSummary> summaries = [.. page.Select(each => each with { Adjustments = AdjustmentsOf(connection, each.Uid) })];
            return summaries;
        });
    }

    /// <summary>One record by uid (pass an empty uid) or by its gap-free number — e.g. <c>IMP-0007</c>.</summary>
    public ImportRecordSummary? Find(Guid uid, string number = "") => writer.Read(
        connection => FindOn(connection, uid, number));

    /// <summary>Reads one import record on an already open connection.</summary>
    internal static ImportRecordSummary? FindOn(Engine.DatastoreConnection connection, Guid uid, string number = "")
    {
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            RecordSelect + (uid == Guid.Empty ? " WHERE r.number = ?1;" : " WHERE r.uid = ?1;"));
        if (uid == Guid.Empty) raw.sqlite3_bind_text(statement, 1, number); else SecurityRowStamp.BindUid(statement, 1, uid);
        if (!SqliteCall.Step(statement, connection.Handle)) return null;
        var record = ReadRecord(statement);
        return record with { Adjustments = AdjustmentsOf(connection, record.Uid) };
    }

    private static ImportRecordSummary ReadRecord(sqlite3_stmt statement) => new(
        Uid(statement, 0), Text(statement, 1), (ImportRecordKind)raw.sqlite3_column_int(statement, 2), (ImportRecordState)raw.sqlite3_column_int(statement, 3),
        Uid(statement, 4), Text(statement, 5),
        raw.sqlite3_column_type(statement, 6) == raw.SQLITE_NULL ? null : Uid(statement, 6),
        raw.sqlite3_column_int(statement, 7), raw.sqlite3_column_int(statement, 8), raw.sqlite3_column_int(statement, 9), raw.sqlite3_column_int(statement, 10),
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 11)), []);

    internal static IReadOnlyList<ImportRecordAdjustment> AdjustmentsOf(Engine.DatastoreConnection connection, Guid recordUid)
    {
        var adjustments = new List<ImportRecordAdjustment>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT adjustment_uid, adjustment_number FROM import_record_adjustment WHERE record_uid = ?1 ORDER BY adjustment_number;");
        SecurityRowStamp.BindUid(statement, 1, recordUid);
        while (SqliteCall.Step(statement, connection.Handle))
            adjustments.Add(new ImportRecordAdjustment(Uid(statement, 0), Text(statement, 1)));
        return adjustments;
    }

    /// <summary>The products one record wrote in, by insertion time.</summary>
    public IReadOnlyList<Guid> ProductsOf(Guid uid, int skip, int take)
    {
        // Same paging rules as Page: take <= 0 gives nothing, and a negative skip counts as 0.
        if (take <= 0) return [];
        return writer.Read(connection =>
        {
            var uids = new List<Guid>();
            using var statement = SqliteCall.PrepareForRead(connection.Handle,
                """
                SELECT rp.product_uid
                FROM import_record_product rp LEFT JOIN product p ON p.uid = rp.product_uid
                WHERE rp.record_uid = ?1
                ORDER BY p.occurred_at_utc, rp.product_uid
                LIMIT ?2 OFFSET ?3;
                """);
            SecurityRowStamp.BindUid(statement, 1, uid);
            raw.sqlite3_bind_int(statement, 2, take);
            raw.sqlite3_bind_int(statement, 3, Math.Max(0, skip));
            while (SqliteCall.Step(statement, connection.Handle)) uids.Add(Uid(statement, 0));
            return uids;
        });
    }

    public int ProductCountOf(Guid uid) => writer.Read(connection =>
    {
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT COUNT(*) FROM import_record_product WHERE record_uid = ?1;");
        SecurityRowStamp.BindUid(statement, 1, uid);
        // If the statement yields no row, the count is taken as 0.
        return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int(statement, 0) : 0;
    });

    public IReadOnlyList<ImportedNeverStocked> Read(
        DateTimeOffset now, int days, int minimumAdded) => writer.Read(connection =>
    {
        // Only records at least `days` old qualify (occurred_at_utc <= now - days). A newer import
        // has not yet had time to sell.
        var cutoff = SecurityRowStamp.ToMicroseconds(now.AddDays(-days));
        var records = new List<(Guid Uid, string Number, string Source, int Added, long At)>();
        using (var statement = SqliteCall.PrepareForRead(connection.Handle,
                   """
                   SELECT uid, number, source_label, added_count, occurred_at_utc
                   FROM import_record
                   WHERE state = 1 AND added_count > ?1 AND occurred_at_utc <= ?2
                   ORDER BY occurred_at_utc DESC;
                   """))
        {
            // added_count must be strictly greater than minimumAdded, so small imports are never
            // flagged.
            raw.sqlite3_bind_int(statement, 1, minimumAdded);
            raw.sqlite3_bind_int64(statement, 2, cutoff);
            while (SqliteCall.Step(statement, connection.Handle))
                records.Add((Uid(statement, 0), Text(statement, 1), Text(statement, 2), raw.sqlite3_column_int(statement, 3), raw.sqlite3_column_int64(statement, 4)));
        }
        // With no qualifying record, the costly never-stocked probe is not run at all.
        if (records.Count == 0) return [];
        var neverStocked = NeverStockedFor(connection);
        var readings = new List<ImportedNeverStocked>();
        foreach (var record in records)
        {
            var inShop = 0;
            // A fresh statement is prepared for each record; each record costs one scan of its
            // product links.
            using (var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT product_uid FROM import_record_product WHERE record_uid = ?1;"))
            {
                SecurityRowStamp.BindUid(statement, 1, record.Uid);
                while (SqliteCall.Step(statement, connection.Handle))
                    if (neverStocked.Contains(Uid(statement, 0))) inShop++;
            }
            // More than half still never stocked — otherwise it has already proven itself.
            if (inShop * 2 <= record.Added)
                continue;
            readings.Add(new ImportedNeverStocked(
                record.Number, record.Source, record.Added, inShop, (int)(now - SecurityRowStamp.FromMicroseconds(record.At)).TotalDays));
        }
        return readings;
    });

    public IReadOnlyDictionary<Guid, ProductUse> UsesOf(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        if (productUids.Count == 0) return new Dictionary<Guid, ProductUse>();
        return writer.Read(connection =>
        {
            var uses = new Dictionary<Guid, ProductUse>();
            // Each probe's table set is fixed, so its result maps onto exactly one ProductUse
            // flag.
            Mark(uses, productUids, UsedAmong(connection, ChipTables, productUids), ProductUse.History);
            Mark(uses, productUids, UsedAmong(connection, ["group_price"], productUids), ProductUse.OnPriceList);
            Mark(uses, productUids, UsedAmong(connection, ["promotion_product"], productUids), ProductUse.InPromotion);
            Mark(uses, productUids, EditedProducts(connection, productUids), ProductUse.Edited);
            return uses;
        });
    }

    /// <summary>Ors <paramref name="kind"/> in for every candidate a probe turned up.</summary>
    private static void Mark(Dictionary<Guid, ProductUse> uses, IReadOnlyList<Guid> candidates, HashSet<Guid> used, ProductUse kind)
    {
        foreach (var uid in candidates)
            if (used.Contains(uid))
                uses[uid] = uses.TryGetValue(uid, out var existing) ? existing | kind : kind;
    }

    /// <summary>Every live product never referenced by a transaction table. The probe is the full sum-of-tables pass; the answer is cached against its <see cref="FingerprintOf">fingerprint</see>, so a settled pass reads one sum.</summary>
    public IReadOnlySet<Guid> NeverStocked() => writer.Read(NeverStockedFor);

    /// <summary>Reads the never-stocked answer on an already open connection.</summary>
    public IReadOnlySet<Guid> NeverStockedFor(Engine.DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The fingerprint is read before the probe. Any write that lands during the probe moves
        // the next fingerprint, so the next call recomputes instead of keeping this answer.
        var fingerprint = FingerprintOf(connection);
        // The lock only guards reading and swapping the cached pair. The probe itself runs outside
        // it, so two callers can both compute, and the last one to finish sets the cache.
        lock (neverGate)
            if (neverCached is not null && string.Equals(neverFingerprint, fingerprint, StringComparison.Ordinal))
                return neverCached;
        var used = UsedProducts(connection, ChipTables);
        var stocked = new HashSet<Guid>();
        using (var products = SqliteCall.PrepareForRead(connection.Handle, "SELECT uid FROM product WHERE state = 1;"))
            while (SqliteCall.Step(products, connection.Handle))
            {
                var uid = Uid(products, 0);
                // The set holds live products (state 1) that are absent from every transaction
                // table, despite the local name.
                if (!used.Contains(uid)) stocked.Add(uid);
            }
        lock (neverGate) { neverFingerprint = fingerprint; neverCached = stocked; }
        return stocked;
    }

    /// <summary>A shop-wide change counter for the never-stocked probe: the live product count, the catalogue's largest rowid, and every transaction table's largest rowid (its row count where the table has no rowid) with a sum over its product references. Any write moves it; a read answer equal to it is the last probe's answer.</summary>
    private static string FingerprintOf(Engine.DatastoreConnection connection)
    {
        // Reading sqlite_schema on each call means a table's rowid form is taken from the live
        // schema, not assumed.
        var withoutRowid = new HashSet<string>();
        using (var tables = SqliteCall.PrepareForRead(connection.Handle,
                   "SELECT name FROM sqlite_schema WHERE type = 'table' AND sql LIKE '%WITHOUT ROWID%';"))
            while (SqliteCall.Step(tables, connection.Handle)) withoutRowid.Add(Text(tables, 0));
        // On insert, MAX(rowid) grows, which moves the fingerprint more reliably than a count.
        // WITHOUT ROWID tables have no rowid, so their row count stands in. The sum over each
        // table's product references moves when a line is deleted or its product changes. A result
        // looks like "120,340,0,0,…": two product gauges, then two gauges per entry in ChipTables.
        var gauges = "SELECT (SELECT COUNT(*) FROM product WHERE state = 1), (SELECT COALESCE(MAX(rowid), 0) FROM product), "
            + string.Join(", ", ChipTables.Select(table => (withoutRowid.Contains(table)
                ? "(SELECT COUNT(*) FROM " + table + ")"
                : "(SELECT COALESCE(MAX(rowid), 0) FROM " + table + ")")
                + ", (SELECT COALESCE(SUM(" + UidSum + "), 0) FROM " + table + ")"))
            + ";";
        using var statement = SqliteCall.PrepareForRead(connection.Handle, gauges);
        // When no row comes back, the empty string becomes the fingerprint that is compared and
        // cached.
        if (!SqliteCall.Step(statement, connection.Handle)) return string.Empty;
        var counts = new List<string>();
        // The column count is ChipTables.Length * 2 + 2: the two product gauges come first, then two
        // per table in ChipTables order.
        for (var column = 0; column < ChipTables.Length * 2 + 2; column++)
            counts.Add(raw.sqlite3_column_int64(statement, column).ToString(CultureInfo.InvariantCulture));
        return string.Join(',', counts);
    }

    /// <summary>The shop's full sum over every table a product can be used in.</summary>
    internal static HashSet<Guid> UsedProducts(Engine.DatastoreConnection connection) => UsedProducts(connection, UseTables);

    /// <summary>The shop's sum-of-tables — a set, so a product ten thousand lines reference is one entry.</summary>
    internal static HashSet<Guid> UsedProducts(Engine.DatastoreConnection connection, string[] tables)
    {
        // UNION (not UNION ALL) removes duplicates in SQL. The HashSet below does the same again,
        // so a product referenced by many lines becomes one entry.
        var union = string.Join(" UNION ", tables.Select(table => "SELECT product_uid FROM " + table + " WHERE product_uid IS NOT NULL"));
        var used = new HashSet<Guid>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle, union + ";");
        while (SqliteCall.Step(statement, connection.Handle)) used.Add(Uid(statement, 0));
        return used;
    }

    /// <summary>The candidates <paramref name="tables"/> name: one keyed lookup per candidate when there are at most <see cref="AskedByKey"/>; past it, the full sum answers.</summary>
    private static HashSet<Guid> UsedAmong(Engine.DatastoreConnection connection, string[] tables, IReadOnlyList<Guid> candidates)
    {
        // Above AskedByKey candidates, one full union scan replaces per-key lookups. That result
        // may include products outside the candidates, and Mark then filters them out. Up to that
        // size, at most 400 parameters are bound.
        if (candidates.Count > AskedByKey)
            return UsedProducts(connection, tables);
        var slots = Slots(candidates.Count);
        // Every table's subquery reuses the same ?1…?n slots, so one set of bindings serves the
        // whole union.
        var union = string.Join(" UNION ", tables.Select(table => "SELECT product_uid FROM " + table + " WHERE product_uid IN (" + slots + ")"));
        return ReadUids(connection, union + ";", candidates);
    }

    /// <summary>Products ever changed after creation, for candidate sets — the audit log's product edit entries against the given records.</summary>
    private static HashSet<Guid> EditedProducts(Engine.DatastoreConnection connection, IReadOnlyList<Guid> candidates)
    {
        var sql = "SELECT DISTINCT entity_uid FROM audit WHERE entity_type = " + (int)AuditEntityType.Product
            + " AND entity_uid IS NOT NULL AND action IN (" + string.Join(',', EditActions) + ")";
        // Past the key limit, every edited product is read with no bindings. Mark keeps only the
        // candidates.
        return candidates.Count <= AskedByKey
            ? ReadUids(connection, sql + " AND entity_uid IN (" + Slots(candidates.Count) + ");", candidates)
            : ReadUids(connection, sql + ";", []);
    }

    /// <summary><c>?1, ?2, …, ?<paramref name="count"/></c> — one slot per bound uid.</summary>
    private static string Slots(int count) => string.Join(',', Enumerable.Range(1, count).Select(each => "?" + each.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Runs <paramref name="sql"/> with each of <paramref name="bindings"/> bound as a row-stamp uid in order, collecting the single uid column it returns.</summary>
    private static HashSet<Guid> ReadUids(Engine.DatastoreConnection connection, string sql, IReadOnlyList<Guid> bindings)
    {
        var uids = new HashSet<Guid>();
        using var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        // SQLite parameter slots are 1-based, so index 0 binds to ?1.
        for (var index = 0; index < bindings.Count; index++)
            SecurityRowStamp.BindUid(statement, index + 1, bindings[index]);
        while (SqliteCall.Step(statement, connection.Handle)) uids.Add(Uid(statement, 0));
        return uids;
    }

    // ── readers ──────────────────────────────────────────────────────────

    internal static LibraryItem ReadItem(sqlite3_stmt statement) => new(
        Uid(statement, 0), Uid(statement, 1), Text(statement, 2),
        raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL ? null : Uid(statement, 3),
        raw.sqlite3_column_int(statement, 4) == 1,
        (LibraryItemState)raw.sqlite3_column_int(statement, 5),
        raw.sqlite3_column_int(statement, 6) == 1,
        raw.sqlite3_column_type(statement, 7) == raw.SQLITE_NULL ? null : Uid(statement, 7),
        Text(statement, 8), Text(statement, 9), Text(statement, 10), Text(statement, 11), Text(statement, 12),
        Text(statement, 13), Text(statement, 14), Text(statement, 15), Text(statement, 16), Text(statement, 17),
        Text(statement, 18), Text(statement, 19), Text(statement, 20), Text(statement, 21),
        Money(statement, 22), Money(statement, 23), Money(statement, 24), Money(statement, 25),
        raw.sqlite3_column_int(statement, 26) == 1, raw.sqlite3_column_int(statement, 27) == 1, raw.sqlite3_column_int(statement, 28) == 1,
        Text(statement, 29), Text(statement, 30), Text(statement, 31));

    // ── backing reads ────────────────────────────────────────────────────

    internal static Guid Uid(sqlite3_stmt statement, int index) => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    /// <summary>
    /// A NULL text column reads as an empty string, so callers cannot tell NULL from ''.
    /// </summary>
    internal static string Text(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
        ? string.Empty
        : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Money is stored as integer e4 fixed point: 125000 reads as 12.5. A NULL stays null rather
    /// than becoming zero.
    /// </summary>
    internal static decimal? Money(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
        ? null
        : raw.sqlite3_column_int64(statement, index) / 10000m;

    /// <summary>Every table that can reference a product — transactions first, then pricing and promotions.</summary>
    internal static readonly string[] UseTables =
    [
        "stock_ledger", "adjustment_line", "goods_receipt_line", "purchase_bill_line", "purchase_order_line",
        "purchase_return_line", "return_line", "sale_line", "held_order_line", "cart_state_line", "stock_count_line",
        "transfer_line", "batch", "serial", "trade_in", "group_price", "promotion_product"
    ];
    /// <summary>
    /// ChipTables holds the 15 transaction tables, which is UseTables without the two pricing and
    /// promotion tables. Its order sets the fingerprint's column order.
    /// </summary>
    internal static readonly string[] ChipTables = [.. UseTables.Where(table => table is not ("group_price" or "promotion_product"))];

    /// <summary>SQL for the value of a row's product_uid's last eight hex digits, summed per table in the fingerprint.</summary>
    private static readonly string UidSum = string.Join(" + ", Enumerable.Range(0, 8).Select(shift =>
        "((instr('0123456789ABCDEF', substr(hex(product_uid), " + (32 - shift).ToString(CultureInfo.InvariantCulture)
        + ", 1)) - 1) << " + (4 * shift).ToString(CultureInfo.InvariantCulture) + ")"));

    /// <summary>Audit actions that record a product changing after creation.</summary>
    private static readonly int[] EditActions =
    [
        (int)AuditAction.ProductEdited, (int)AuditAction.PriceChanged, (int)AuditAction.BarcodeChanged,
        (int)AuditAction.ProductArchived, (int)AuditAction.ProductRestored
    ];

    /// <summary>The import-record columns <see cref="ReadRecord"/> reads.</summary>
    private const string RecordSelect = """
        SELECT r.uid, r.number, r.kind, r.state, r.made_by_uid, r.source_label, r.source_uid, r.added_count, r.to_library_count, r.skipped_count, r.failed_count, r.occurred_at_utc FROM import_record r
        """;

    /// <summary>The never-stocked answer keyed on the fingerprint it was computed under.</summary>
    private string neverFingerprint;
    private IReadOnlySet<Guid> neverCached;
    private readonly object neverGate = new();

    /// <summary>Probes over at most this many candidates seek per candidate; past it, one full scan of each table answers for every product.</summary>
    private const int AskedByKey = 400;
}
