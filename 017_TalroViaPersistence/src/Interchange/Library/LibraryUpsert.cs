/*
 * Imports one catalogue into the library in a fixed order. It upserts the catalogue_source row
 * found by the normalised catalogue id, then loads that source's stored items keyed by item key.
 * Incoming drafts are matched to stored items so matched items keep their uid: new items are
 * inserted, matched ones updated or skipped, and unmatched stored ones marked discontinued. Items
 * not yet linked are then tied to active shop products by SKU, barcode and GTIN form. Finally the
 * source's item count is refreshed, and the counts, in-shop total and price changes are returned.
 */
using System.Text.Json;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Interchange.Library;

/// <summary>Upserts a read catalogue by source and key, and marks the items gone from the source discontinued.</summary>
[EditionFeature(Feature.InterchangeLibrary)]
internal static class LibraryUpsert
{
    /// <summary>
    /// Column order fixes the reader's indexes: 0 uid, 1 key, 2 discontinued, 3 to 16 the fourteen
    /// fact columns, 17 to 18 money, 19 to 22 flags, 23 parent, 24 rows, 25 price hint version.
    /// ReadExisting relies on price_hint_version occurring exactly once so it can splice two more
    /// columns after it.
    /// </summary>
    private const string ExistingColumns =
        "uid, item_key, discontinued, name, category, brand, generic_name, salt_composition, strength, dosage_form, storage_conditions, unit_code, "
        + "sku, barcode, tags, picture, pack_names, price_hint_e4, mrp_hint_e4, is_family, batch_tracked, expiry_tracked, serial_tracked, parent_uid, "
        + "rows_json, price_hint_version";

    /// <summary>
    /// Runs every step on the given connection and makes no transaction itself. It returns added,
    /// changed, discontinued and unchanged counts, plus the number of items linked to the shop.
    /// Price changes are read only when the source already existed.
    /// </summary>
    internal static CatalogueUpsertResult Run(DatastoreConnection connection, IIdGenerator ids, CatalogueUpsert request, long now)
    {
        // The catalogue id is trimmed and lower-cased so that " ABC " and "abc" find the same
        // source row.
        var catalogueId = request.Marker.Id.Trim().ToLowerInvariant();
        var version = request.Marker.Version;
        var headerJson = JsonSerializer.Serialize(request.Header);

        (var sourceUid, var sourceExists, var previousVersion) = FindSource(connection, catalogueId) is (var foundUid, var found)
            ? (foundUid, true, found ?? string.Empty)
            : (ids.NewId(), false, string.Empty);
        // A first import never counts as a version change. A re-import with the same version
        // string compared ordinally, for example "2024.1" against "2024.1", keeps the
        // previous-price columns as they were.
        var versionChanged = sourceExists && !string.Equals(previousVersion, version, StringComparison.Ordinal);

        if (sourceExists)
        {
            // Updating an existing source leaves catalogue_id, kind and first_imported_utc
            // untouched.
            SecurityRowStamp.Execute(connection, "UPDATE catalogue_source SET name = ?2, version = ?3, country = ?4, header_json = ?5, file_name = ?6, picture_folder = ?7,\n  last_imported_utc = ?8\nWHERE uid = ?1;", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, sourceUid);
                raw.sqlite3_bind_text(statement, 2, request.Marker.Name);
                raw.sqlite3_bind_text(statement, 3, version);
                raw.sqlite3_bind_text(statement, 4, request.Marker.Country);
                raw.sqlite3_bind_text(statement, 5, headerJson);
                raw.sqlite3_bind_text(statement, 6, request.FileName);
                raw.sqlite3_bind_text(statement, 7, request.PictureFolder);
                raw.sqlite3_bind_int64(statement, 8, now);
            });
        }
        else
        {
            // A new source starts with item_count 0. This is corrected at the end, and the import
            // time is written as both first and last import.
            SecurityRowStamp.Execute(connection, "INSERT INTO catalogue_source (uid, kind, catalogue_id, name, version, country, header_json, file_name, picture_folder, item_count,\n  first_imported_utc, last_imported_utc)\nVALUES (?1, 0, ?2, ?3, ?4, ?5, ?6, ?7, ?8, 0, ?9, ?9);", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, sourceUid);
                raw.sqlite3_bind_text(statement, 2, catalogueId);
                raw.sqlite3_bind_text(statement, 3, request.Marker.Name);
                raw.sqlite3_bind_text(statement, 4, version);
                raw.sqlite3_bind_text(statement, 5, request.Marker.Country);
                raw.sqlite3_bind_text(statement, 6, headerJson);
                raw.sqlite3_bind_text(statement, 7, request.FileName);
                raw.sqlite3_bind_text(statement, 8, request.PictureFolder);
                raw.sqlite3_bind_int64(statement, 9, now);
            });
        }

        // Must run after the source row exists, because sourceUid keys the stored items whether it
        // was found or newly generated.
        var existing = ReadExisting(connection, sourceUid);
        // Match yields, for each draft key it pairs, the stored item key it corresponds to. Draft
        // keys without a value are new items.
        var matches = LibraryKeyMatcher.Match(request.Drafts.Select(each => each.Key), existing.Keys);
        // Every uid is settled before any write so a parent key can be resolved even when the
        // parent draft comes later in the list.
        var uids = new Dictionary<string, Guid>(request.Drafts.Count, StringComparer.Ordinal);
        foreach (var draft in request.Drafts)
        {
            uids[draft.Key] = matches.TryGetValue(draft.Key, out var previous) ? existing[previous].Uid : ids.NewId();
        }

        var added = 0;
        var changed = 0;
        var unchanged = 0;
        // Both statements are prepared once and reused per draft. Each reuse needs reset and
        // clear_bindings first so no earlier value leaks into an unbound slot.
        var insert = SqliteCall.PrepareForRead(connection.Handle, "INSERT INTO library_item (uid, source_uid, item_key, parent_uid, is_family, state, discontinued, product_uid, name, category, brand,\n  generic_name, salt_composition, strength, dosage_form, storage_conditions, unit_code, sku, barcode, tags, picture, pack_names,\n  price_hint_e4, mrp_hint_e4, batch_tracked, expiry_tracked, serial_tracked, catalogue_version, price_hint_version, added_in_version,\n  updated_utc, rows_json)\nVALUES (?1, ?2, ?3, ?4, ?5, 0, 0, NULL, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24, ?25,\n  ?25, ?25, ?26, ?27);");
        var updateMatching = SqliteCall.PrepareForRead(connection.Handle, "UPDATE library_item SET parent_uid = ?2, is_family = ?3, discontinued = 0, name = ?4, category = ?5, brand = ?6, generic_name = ?7,\n  salt_composition = ?8, strength = ?9, dosage_form = ?10, storage_conditions = ?11, unit_code = ?12, sku = ?13, barcode = ?14,\n  tags = ?15, picture = ?16, pack_names = ?17, prev_price_hint_e4 = ?18, prev_mrp_hint_e4 = ?19, price_hint_e4 = ?20, mrp_hint_e4 = ?21,\n  batch_tracked = ?22, expiry_tracked = ?23, serial_tracked = ?24, catalogue_version = ?25, price_hint_version = ?26, updated_utc = ?27,\n  rows_json = ?28\nWHERE uid = ?1;");
        try
        {
            foreach (var draft in request.Drafts)
            {
                var uid = uids[draft.Key];
                // A parent is set only when the parent key is non-empty and belongs to a draft in
                // this same request. Otherwise parent_uid is written as NULL.
                Guid? parent = draft.ParentKey.Length > 0 && uids.TryGetValue(draft.ParentKey, out var parentUid) ? parentUid : null;
                var rowsJson = JsonSerializer.Serialize(draft.Rows);
                long? price = ToE4(draft.PriceHint);
                long? mrp = ToE4(draft.MrpHint);

                // Unmatched drafts are inserted with state 0, not discontinued and no product. The
                // catalogue version fills catalogue_version, price_hint_version and
                // added_in_version.
                if (!matches.TryGetValue(draft.Key, out var previousKey))
                {
                    raw.sqlite3_reset(insert);
                    raw.sqlite3_clear_bindings(insert);
                    SecurityRowStamp.BindUid(insert, 1, uid);
                    SecurityRowStamp.BindUid(insert, 2, sourceUid);
                    raw.sqlite3_bind_text(insert, 3, draft.Key);
                    BindUid(insert, 4, parent);
                    raw.sqlite3_bind_int(insert, 5, draft.IsFamily ? 1 : 0);
                    raw.sqlite3_bind_text(insert, 6, draft.Name);
                    raw.sqlite3_bind_text(insert, 7, draft.Category);
                    raw.sqlite3_bind_text(insert, 8, draft.Brand);
                    raw.sqlite3_bind_text(insert, 9, draft.GenericName);
                    raw.sqlite3_bind_text(insert, 10, draft.SaltComposition);
                    raw.sqlite3_bind_text(insert, 11, draft.Strength);
                    raw.sqlite3_bind_text(insert, 12, draft.DosageForm);
                    raw.sqlite3_bind_text(insert, 13, draft.StorageConditions);
                    raw.sqlite3_bind_text(insert, 14, draft.UnitCode);
                    raw.sqlite3_bind_text(insert, 15, draft.Sku);
                    raw.sqlite3_bind_text(insert, 16, draft.Barcode);
                    raw.sqlite3_bind_text(insert, 17, draft.Tags);
                    raw.sqlite3_bind_text(insert, 18, draft.Picture);
                    raw.sqlite3_bind_text(insert, 19, draft.PackNames);
                    BindE4(insert, 20, price);
                    BindE4(insert, 21, mrp);
                    raw.sqlite3_bind_int(insert, 22, draft.BatchTracked ? 1 : 0);
                    raw.sqlite3_bind_int(insert, 23, draft.ExpiryTracked ? 1 : 0);
                    raw.sqlite3_bind_int(insert, 24, draft.SerialTracked ? 1 : 0);
                    raw.sqlite3_bind_text(insert, 25, version);
                    raw.sqlite3_bind_int64(insert, 26, now);
                    raw.sqlite3_bind_text(insert, 27, rowsJson);
                    SqliteCall.Step(insert, connection.Handle);
                    added++;
                    continue;
                }

                var prior = existing[previousKey];
                // A previously discontinued item is never identical, so being listed again forces
                // the update, which sets discontinued back to 0.
                var identical = prior.Matches(draft, parent, price, mrp, rowsJson) && !prior.Discontinued;
                // The write is skipped only when nothing differs and the version is the same, so
                // the row keeps its updated_utc.
                if (identical && !versionChanged)
                {
                    unchanged++;
                    continue;
                }

                // On a new version the stored price becomes the previous one. Example: stored
                // 125000 with previous 120000, new version at 13.00 gives previous 125000 and
                // price 130000. The same version re-imported at 13.00 keeps previous 120000.
                var previousPrice = versionChanged ? prior.PriceE4 : prior.PreviousPriceE4;
                var previousMrp = versionChanged ? prior.MrpE4 : prior.PreviousMrpE4;
                // The price hint version moves to the current version only when price or MRP
                // differs from the stored value. If both are unchanged the version of the last
                // real price change is kept.
                var priceHintVersion = (price == prior.PriceE4 && mrp == prior.MrpE4) ? prior.PriceHintVersion : version;
                raw.sqlite3_reset(updateMatching);
                raw.sqlite3_clear_bindings(updateMatching);
                SecurityRowStamp.BindUid(updateMatching, 1, uid);
                BindUid(updateMatching, 2, parent);
                raw.sqlite3_bind_int(updateMatching, 3, draft.IsFamily ? 1 : 0);
                raw.sqlite3_bind_text(updateMatching, 4, draft.Name);
                raw.sqlite3_bind_text(updateMatching, 5, draft.Category);
                raw.sqlite3_bind_text(updateMatching, 6, draft.Brand);
                raw.sqlite3_bind_text(updateMatching, 7, draft.GenericName);
                raw.sqlite3_bind_text(updateMatching, 8, draft.SaltComposition);
                raw.sqlite3_bind_text(updateMatching, 9, draft.Strength);
                raw.sqlite3_bind_text(updateMatching, 10, draft.DosageForm);
                raw.sqlite3_bind_text(updateMatching, 11, draft.StorageConditions);
                raw.sqlite3_bind_text(updateMatching, 12, draft.UnitCode);
                raw.sqlite3_bind_text(updateMatching, 13, draft.Sku);
                raw.sqlite3_bind_text(updateMatching, 14, draft.Barcode);
                raw.sqlite3_bind_text(updateMatching, 15, draft.Tags);
                raw.sqlite3_bind_text(updateMatching, 16, draft.Picture);
                raw.sqlite3_bind_text(updateMatching, 17, draft.PackNames);
                BindE4(updateMatching, 18, previousPrice);
                BindE4(updateMatching, 19, previousMrp);
                BindE4(updateMatching, 20, price);
                BindE4(updateMatching, 21, mrp);
                raw.sqlite3_bind_int(updateMatching, 22, draft.BatchTracked ? 1 : 0);
                raw.sqlite3_bind_int(updateMatching, 23, draft.ExpiryTracked ? 1 : 0);
                raw.sqlite3_bind_int(updateMatching, 24, draft.SerialTracked ? 1 : 0);
                raw.sqlite3_bind_text(updateMatching, 25, version);
                raw.sqlite3_bind_text(updateMatching, 26, priceHintVersion);
                raw.sqlite3_bind_int64(updateMatching, 27, now);
                raw.sqlite3_bind_text(updateMatching, 28, rowsJson);
                SqliteCall.Step(updateMatching, connection.Handle);
                // A row rewritten only to record a new version, with identical content, is counted
                // as unchanged rather than changed.
                if (identical)
                {
                    unchanged++;
                }
                else
                {
                    changed++;
                }
            }
        }
        finally
        {
            // Finalizing in finally releases both statements even when a step throws partway
            // through the drafts.
            raw.sqlite3_finalize(insert);
            raw.sqlite3_finalize(updateMatching);
        }

        var discontinued = 0;
        // Holds the stored keys that some draft matched. Every stored key outside this set has
        // vanished from the source.
        var listed = new HashSet<string>(matches.Values, StringComparer.Ordinal);
        var mark = SqliteCall.PrepareForRead(connection.Handle, "UPDATE library_item SET discontinued = 1, updated_utc = ?2 WHERE uid = ?1;");
        try
        {
            // Items already discontinued are left alone, so their updated_utc keeps the time they
            // first vanished and they are not counted again.
            foreach (var vanished in existing.Values.Where(each => !each.Discontinued && !listed.Contains(each.Key)))
            {
                raw.sqlite3_reset(mark);
                SecurityRowStamp.BindUid(mark, 1, vanished.Uid);
                raw.sqlite3_bind_int64(mark, 2, now);
                SqliteCall.Step(mark, connection.Handle);
                discontinued++;
            }
        }
        finally
        {
            raw.sqlite3_finalize(mark);
        }

        // Linking runs after discontinuing, so discontinued items that are still unlinked can be
        // linked as well.
        LinkItemsAlreadyInShop(connection, sourceUid);
        // The count covers every item of the source, discontinued ones included.
        SecurityRowStamp.Execute(connection, "UPDATE catalogue_source SET item_count = (SELECT COUNT(*) FROM library_item WHERE source_uid = ?1) WHERE uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, sourceUid));
        var inShop = CountInShop(connection, sourceUid);
        return new CatalogueUpsertResult(sourceUid, sourceExists, previousVersion, added, changed, discontinued, unchanged, inShop, sourceExists ? SqliteLibraryStore.ReadPriceChanges(connection, sourceUid) : []);
    }

    /// <summary>Binds a nullable decimal as units×10000, rounded half away from zero.</summary>
    internal static void BindMoney(sqlite3_stmt statement, int index, decimal? value) => BindE4(statement, index, ToE4(value));

    /// <summary>
    /// Converts to units×10000, rounding half away from zero: 12.345 gives 123450, and 0.00005
    /// gives 1. A value whose scaled form lies outside the long range throws OverflowException from
    /// the decimal conversion.
    /// </summary>
    private static long? ToE4(decimal? value) => value is { } unit ? (long)Math.Round(unit * 10000m, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// A null amount is stored as SQL NULL rather than zero, so "no price" stays distinct from a
    /// price of 0.
    /// </summary>
    private static void BindE4(sqlite3_stmt statement, int index, long? value)
    { if (value is { } bound) { raw.sqlite3_bind_int64(statement, index, bound); } else { raw.sqlite3_bind_null(statement, index); } }

    /// <summary>
    /// Lets an absent parent be written as SQL NULL, since SecurityRowStamp.BindUid takes only a
    /// Guid.
    /// </summary>
    private static void BindUid(sqlite3_stmt statement, int index, Guid? uid)
    { if (uid is { } bound) { SecurityRowStamp.BindUid(statement, index, bound); } else { raw.sqlite3_bind_null(statement, index); } }

    /// <summary>
    /// Returns null when no source has this catalogue id. Otherwise it returns the first row's uid
    /// and version.
    /// </summary>
    private static (Guid Uid, string Version)? FindSource(DatastoreConnection connection, string catalogueId)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT uid, version FROM catalogue_source WHERE catalogue_id = ?1;");
        try
        {
            raw.sqlite3_bind_text(statement, 1, catalogueId);
            return SqliteCall.Step(statement, connection.Handle) ? (SqliteLibraryStore.Uid(statement, 0), SqliteLibraryStore.Text(statement, 1)) : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// A snapshot of one stored item, holding only the fields an import compares or carries
    /// forward.
    /// </summary>
    private sealed record Existing(
        Guid Uid, string Key, bool Discontinued, string Facts, long? PriceE4, long? MrpE4, bool IsFamily, bool BatchTracked, bool ExpiryTracked,
        bool SerialTracked, Guid? Parent, string RowsJson, string PriceHintVersion, long? PreviousPriceE4, long? PreviousMrpE4)
    {
        // Compares the stored row with what the incoming item would write: the joined fact columns, money as units×10000,
        // the flags, the parent and the rows JSON.
        internal bool Matches(LibraryDraft draft, Guid? parent, long? price, long? mrp, string rows)
            => Facts == string.Join('\u001F', draft.Name, draft.Category, draft.Brand, draft.GenericName, draft.SaltComposition, draft.Strength, draft.DosageForm,
                draft.StorageConditions, draft.UnitCode, draft.Sku, draft.Barcode, draft.Tags, draft.Picture, draft.PackNames)
            && PriceE4 == price && MrpE4 == mrp && IsFamily == draft.IsFamily && BatchTracked == draft.BatchTracked && ExpiryTracked == draft.ExpiryTracked
            && SerialTracked == draft.SerialTracked && Parent == parent && string.Equals(RowsJson, rows, StringComparison.Ordinal);
    }

    /// <summary>
    /// Loads every item of the source, discontinued ones included, keyed ordinally by item key. If
    /// two rows shared a key, the later one read would win.
    /// </summary>
    private static Dictionary<string, Existing> ReadExisting(DatastoreConnection connection, Guid sourceUid)
    {
        var found = new Dictionary<string, Existing>(StringComparer.Ordinal);
        // The SELECT reuses ExistingColumns with prev_price_hint_e4 and prev_mrp_hint_e4 spliced
        // in after price_hint_version, which puts them at indexes 26 and 27.
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT " + ExistingColumns.Replace("price_hint_version", "price_hint_version, prev_price_hint_e4, prev_mrp_hint_e4", StringComparison.Ordinal) + " FROM library_item WHERE source_uid = ?1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, sourceUid);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var uid = SqliteLibraryStore.Uid(statement, 0);
                var key = SqliteLibraryStore.Text(statement, 1);
                var discontinued = raw.sqlite3_column_int(statement, 2) == 1;
                // The fourteen fact columns, indexes 3 through 16, are joined with U+001F in the
                // same order Matches joins the draft fields. The two orders must stay in step or
                // every item would compare as changed.
                var facts = string.Join('\u001F', Enumerable.Range(3, 14).Select(index => SqliteLibraryStore.Text(statement, index)));
                long? price = NullableInt64(statement, 17);
                long? mrp = NullableInt64(statement, 18);
                var isFamily = raw.sqlite3_column_int(statement, 19) == 1;
                var batchTracked = raw.sqlite3_column_int(statement, 20) == 1;
                var expiryTracked = raw.sqlite3_column_int(statement, 21) == 1;
                var serialTracked = raw.sqlite3_column_int(statement, 22) == 1;
                // parent_uid is checked for NULL before it is read as a uid.
                Guid? parent = raw.sqlite3_column_type(statement, 23) == raw.SQLITE_NULL ? null : SqliteLibraryStore.Uid(statement, 23);
                var rowsJson = SqliteLibraryStore.Text(statement, 24);
                var priceHintVersion = SqliteLibraryStore.Text(statement, 25);
                var previousPrice = NullableInt64(statement, 26);
                var previousMrp = NullableInt64(statement, 27);
                var row = new Existing(uid, key, discontinued, facts, price, mrp, isFamily, batchTracked, expiryTracked, serialTracked, parent, rowsJson, priceHintVersion, previousPrice, previousMrp);
                found[row.Key] = row;
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }

        return found;
    }

    /// <summary>
    /// Keeps SQL NULL distinct from 0, which sqlite3_column_int64 alone would return for NULL.
    /// </summary>
    private static long? NullableInt64(sqlite3_stmt statement, int index) => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int64(statement, index);

    /// <summary>Links the source's unlinked items to an active shop product: by SKU first (case-insensitive), then by barcode,
    /// then by another GTIN form of the barcode.</summary>
    private static void LinkItemsAlreadyInShop(DatastoreConnection connection, Guid sourceUid)
    {
        // Only unlinked items with a non-empty SKU are considered, compared case-insensitively
        // with active products. The EXISTS guard keeps an item from being set to state 1 with a
        // NULL product. When several products match, LIMIT 1 takes whichever the query yields
        // first.
        SecurityRowStamp.Execute(connection, "UPDATE library_item SET state = 1,\n  product_uid = (SELECT p.uid FROM product p WHERE p.state = 1 AND p.sku <> '' AND p.sku = library_item.sku COLLATE NOCASE LIMIT 1)\nWHERE source_uid = ?1 AND state = 0 AND sku <> ''\n  AND EXISTS (SELECT 1 FROM product p WHERE p.state = 1 AND p.sku <> '' AND p.sku = library_item.sku COLLATE NOCASE);", statement => SecurityRowStamp.BindUid(statement, 1, sourceUid));
        // Runs after the SKU pass, so items already linked by SKU (state 1) are skipped. Barcodes
        // are compared exactly against active products' barcodes.
        SecurityRowStamp.Execute(connection, "UPDATE library_item SET state = 1,\n  product_uid = (SELECT b.product_uid FROM product_barcode b JOIN product p ON p.uid = b.product_uid\n                 WHERE p.state = 1 AND b.value = library_item.barcode LIMIT 1)\nWHERE source_uid = ?1 AND state = 0 AND barcode <> ''\n  AND EXISTS (SELECT 1 FROM product_barcode b JOIN product p ON p.uid = b.product_uid WHERE p.state = 1 AND b.value = library_item.barcode);", statement => SecurityRowStamp.BindUid(statement, 1, sourceUid));
        // Runs last, on whatever the two exact passes left unlinked.
        LinkItemsHeldAsAnotherGtinForm(connection, sourceUid);
    }

    /// <summary>For items still unlinked whose barcode is a GTIN, looks the barcode up among the active products' barcodes
    /// the way the shop's barcode find does, and links the item to the product found.</summary>
    private static void LinkItemsHeldAsAnotherGtinForm(DatastoreConnection connection, Guid sourceUid)
    {
        // Candidates are gathered and the reading statement is finalized before any update runs
        // against the same table.
        var waiting = new List<(Guid Uid, string Value)>();
        var pull = SqliteCall.PrepareForRead(connection.Handle, "SELECT uid, barcode FROM library_item WHERE source_uid = ?1 AND state = 0 AND barcode <> '';");
        try
        {
            SecurityRowStamp.BindUid(pull, 1, sourceUid);
            while (SqliteCall.Step(pull, connection.Handle))
            {
                var value = SqliteLibraryStore.Text(pull, 1);
                if (GtinForms.IsGtin(value))
                {
                    waiting.Add((SqliteLibraryStore.Uid(pull, 0), value));
                }
            }
        }
        finally
        {
            raw.sqlite3_finalize(pull);
        }

        // Returning early here avoids loading every active product barcode when no candidate
        // exists.
        if (waiting.Count == 0)
        {
            return;
        }

        // Maps each active product barcode to its product. TryAdd keeps the first product read
        // when two products share a barcode value.
        var owners = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var forms = SqliteCall.PrepareForRead(connection.Handle, "SELECT b.value, b.product_uid FROM product_barcode b JOIN product p ON p.uid = b.product_uid WHERE p.state = 1;");
        try
        {
            while (SqliteCall.Step(forms, connection.Handle))
            {
                owners.TryAdd(SqliteLibraryStore.Text(forms, 0), SqliteLibraryStore.Uid(forms, 1));
            }
        }
        finally
        {
            raw.sqlite3_finalize(forms);
        }

        // ShopCodes is built with an empty first dictionary and only the barcode owners, so only
        // FindBarcode's barcode lookup has data to use.
        var shop = new ShopCodes(new Dictionary<string, Guid>(), owners);
        // The state = 0 condition leaves any item linked in the meantime untouched.
        var link = SqliteCall.PrepareForRead(connection.Handle, "UPDATE library_item SET state = 1, product_uid = ?2 WHERE uid = ?1 AND state = 0;");
        try
        {
            foreach (var (uid, value) in waiting)
            {
                if (shop.FindBarcode(value) is { } product)
                {
                    raw.sqlite3_reset(link);
                    raw.sqlite3_clear_bindings(link);
                    SecurityRowStamp.BindUid(link, 1, uid);
                    SecurityRowStamp.BindUid(link, 2, product);
                    SqliteCall.Step(link, connection.Handle);
                }
            }
        }
        finally
        {
            raw.sqlite3_finalize(link);
        }
    }

    /// <summary>
    /// Counts the source's items linked to a shop product (state 1), including any linked by
    /// earlier imports. It falls back to 0 if no row comes back.
    /// </summary>
    private static int CountInShop(DatastoreConnection connection, Guid sourceUid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT COUNT(*) FROM library_item WHERE source_uid = ?1 AND state = 1;");
        try
        {
            SecurityRowStamp.BindUid(statement, 1, sourceUid);
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int(statement, 0) : 0;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}
