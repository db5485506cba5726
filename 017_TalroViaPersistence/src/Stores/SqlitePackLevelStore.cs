/*
 * Reads and writes a product's pack levels in product_pack through one DatastoreWriter. ReadRow
 * turns the scaled price and cost columns into Money of the store's currency. ActiveOn and SaveOn
 * take a caller's connection, so another store can read or write levels inside its own
 * transaction. Save wraps SaveOn in its own BEGIN IMMEDIATE, COMMIT and ROLLBACK. ForProducts
 * batches many products into chunked IN queries and groups the rows by product. Writes are upserts
 * by uid, so a level is changed or archived in place rather than removed.
 */
using TalroVia.Application.Catalog;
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
/// The pack levels of products in <c>product_pack</c> (Box = 12, Carton = 144). A level is never
/// deleted: one no longer used is archived, so a saved level is upserted by its uid.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqlitePackLevelStore : IPackLevelStore
{
    /// <summary>
    /// ReadRow reads these by position, 0 to 11, and SaveOn binds the same order as parameters 1 to
    /// 12.
    /// </summary>
    private const string Columns =
        "uid, product_uid, unit_code, factor, sell_price_e4, cost_e4, is_sold, is_bought, is_default_sell, is_default_buy, is_archived, ordinal";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Only scaled units are stored in the money columns, so every price and cost is read back in
    /// this currency.
    /// </summary>
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;

    public SqlitePackLevelStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public PackLevel? Find(Guid packUid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM product_pack WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, packUid),
        statement => ReadRow(statement, currency)));

    /// <inheritdoc />
    public bool IsUsedByDocument(Guid productUid, string unitCode, long rootFactor) =>
        writer.Read(connection => PackUsage.IsUsedOn(connection, productUid, unitCode, rootFactor));

    /// <inheritdoc />
    public IReadOnlyList<PackLevel> ForProduct(Guid productUid, bool includeArchived = false) =>
        writer.Read(connection => includeArchived ? AllOn(connection, productUid) : ActiveOn(connection, productUid));

    /// <summary>A product's levels that are not archived, smallest first, on the caller's connection.</summary>
    internal IReadOnlyList<PackLevel> ActiveOn(DatastoreConnection connection, Guid productUid) => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM product_pack WHERE product_uid = ?1 AND is_archived = 0 ORDER BY ordinal, factor, uid;"),
        statement => SecurityRowStamp.BindUid(statement, 1, productUid),
        statement => ReadRow(statement, currency));

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, IReadOnlyList<PackLevel>> ForProducts(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var levels = new Dictionary<Guid, IReadOnlyList<PackLevel>>();
        // An empty request returns an empty map without opening a read.
        if (productUids.Count == 0)
        {
            return levels;
        }

        return writer.Read(connection =>
        {
            // Duplicate uids are dropped, and at most 500 are sent per statement, which keeps the
            // number of bound parameters per query bounded. For example, 1,200 distinct uids run
            // as three queries of 500, 500 and 200.
            foreach (var chunk in productUids.Distinct().Chunk(500))
            {
                // Builds one numbered placeholder per uid in the chunk; a chunk of 3 gives "?1,
                // ?2, ?3".
                var holes = string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
                var rows = CatalogRead.Many(connection,
                    FormattableString.Invariant($"SELECT {Columns} FROM product_pack WHERE is_archived = 0 AND product_uid IN ({holes}) ORDER BY product_uid, ordinal, factor, uid;"),
                    statement =>
                    {
                        for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                    },
                    statement => ReadRow(statement, currency));
                // A product with no active level gets no entry at all, so callers must treat a
                // missing key as an empty list. Because the uids were made distinct, each product
                // falls in only one chunk, so each assignment holds that product's full list.
                foreach (var group in rows.GroupBy(level => level.ProductUid))
                {
                    levels[group.Key] = group.ToList();
                }
            }

            // The cast gives the lambda the read-only interface type that the method returns.
            return (IReadOnlyDictionary<Guid, IReadOnlyList<PackLevel>>)levels;
        });
    }

    /// <inheritdoc />
    public void Save(IReadOnlyList<PackLevel> levels)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // An empty list writes nothing and takes no timestamps.
        if (levels.Count == 0)
        {
            return;
        }

        // One set of timestamps stamps every level in the batch.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes the write lock up front, so all levels commit together. On any
            // failure, the ROLLBACK below undoes the whole batch before the exception is rethrown.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                SaveOn(connection, levels, timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Upserts the levels inside the caller's transaction.</summary>
    internal void SaveOn(DatastoreConnection connection, IReadOnlyList<PackLevel> levels, DocumentTimestamps timestamps)
    {
        // This method neither begins nor commits, so the caller must already hold a transaction,
        // as Save does. Levels are written in list order.
        foreach (var level in levels)
        {
            // Upsert by uid, never delete-then-insert, so the one-active-level-per-factor
            // rule never sees two rows of one save at once.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO product_pack (uid, product_uid, unit_code, factor, sell_price_e4, cost_e4, is_sold, is_bought,
                  is_default_sell, is_default_buy, is_archived, ordinal,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18)
                ON CONFLICT(uid) DO UPDATE SET
                  unit_code = excluded.unit_code, factor = excluded.factor, sell_price_e4 = excluded.sell_price_e4,
                  cost_e4 = excluded.cost_e4, is_sold = excluded.is_sold, is_bought = excluded.is_bought,
                  is_default_sell = excluded.is_default_sell, is_default_buy = excluded.is_default_buy,
                  is_archived = excluded.is_archived, ordinal = excluded.ordinal,
                  device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc,
                  sys_clock_utc = excluded.sys_clock_utc, boot_session_id = excluded.boot_session_id,
                  mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, level.Uid);
                    SecurityRowStamp.BindUid(statement, 2, level.ProductUid);
                    sqlite3_bind_text(statement, 3, level.UnitCode);
                    sqlite3_bind_int64(statement, 4, level.Factor);
                    // An absent price or cost is stored as NULL and is read back through
                    // NullableMoney.
                    BindMoney(statement, 5, level.SellPrice);
                    BindMoney(statement, 6, level.Cost);
                    sqlite3_bind_int(statement, 7, level.IsSold ? 1 : 0);
                    sqlite3_bind_int(statement, 8, level.IsBought ? 1 : 0);
                    sqlite3_bind_int(statement, 9, level.IsDefaultSell ? 1 : 0);
                    sqlite3_bind_int(statement, 10, level.IsDefaultBuy ? 1 : 0);
                    sqlite3_bind_int(statement, 11, level.IsArchived ? 1 : 0);
                    sqlite3_bind_int(statement, 12, level.Ordinal);
                    // Fills parameters 13 to 18, the six stamp columns.
                    stamp.BindDeviceAndTime(statement, 13, timestamps);
                });
        }
    }

    /// <summary>
    /// Archived levels sort after active ones. Within each group, the order matches ActiveOn's
    /// ordinal, factor, uid.
    /// </summary>
    private IReadOnlyList<PackLevel> AllOn(DatastoreConnection connection, Guid productUid) => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM product_pack WHERE product_uid = ?1 ORDER BY is_archived, ordinal, factor, uid;"),
        statement => SecurityRowStamp.BindUid(statement, 1, productUid),
        statement => ReadRow(statement, currency));

    /// <summary>
    /// Only the scaled units are written; the currency is not stored with the amount.
    /// </summary>
    private static void BindMoney(sqlite3_stmt statement, int index, Money? value)
    {
        if (value is { } money) sqlite3_bind_int64(statement, index, money.ScaledUnits);
        else sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// The positional arguments follow the Columns order: uid, product, unit code, factor, sell
    /// price, cost, the five flags, then ordinal.
    /// </summary>
    private static PackLevel ReadRow(sqlite3_stmt statement, Currency currency) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        sqlite3_column_text(statement, 2).utf8_to_string(),
        sqlite3_column_int64(statement, 3),
        CatalogRead.NullableMoney(statement, 4, currency),
        CatalogRead.NullableMoney(statement, 5, currency),
        sqlite3_column_int(statement, 6) != 0,
        sqlite3_column_int(statement, 7) != 0,
        sqlite3_column_int(statement, 8) != 0,
        sqlite3_column_int(statement, 9) != 0,
        sqlite3_column_int(statement, 10) != 0,
        sqlite3_column_int(statement, 11));
}
