/*
 * Keeps a product's supplier links and an append-only agreed-cost history for each link in SQLite.
 * Public reads go through the writer's Read, and Apply goes through Submit inside a BEGIN
 * IMMEDIATE transaction. The internal static members (LinksOn, CurrentAgreedOn, CostOf, ApplyOn)
 * work on a connection the caller already holds, so other stores can reuse them inside their own
 * transaction. Links are upserted by uid, and a held link that is left out is archived rather than
 * deleted. Cost rows are only ever inserted, and the current cost is the newest row by effective
 * day, then by recorded instant, then by uid. Stored costs are scaled integers that are read back
 * as Money in the shop's currency.
 */
using TalroVia.Application.Procurement;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// A product's suppliers in <c>product_supplier</c> (their codes and the preferred one) and the
/// agreed-cost history of each link in <c>product_supplier_cost</c>, which is only ever appended
/// to: the current agreed cost is the latest by effective day, then by when it was recorded.
/// </summary>
[EditionFeature(Feature.SupplierManagement)]
public sealed class SqliteProductSupplierStore : IProductSupplierStore
{
    /// <summary>
    /// The column order here must match the indexes 0 to 5 that ReadLink reads, so a change to one
    /// needs the same change to the other.
    /// </summary>
    private const string LinkColumns = "uid, product_uid, supplier_uid, supplier_code, is_preferred, is_archived";

    /// <summary>
    /// The trailing uid DESC breaks the tie when two costs share both the effective day and the
    /// recorded microsecond, so the same row is always chosen. For example, two costs for the same
    /// day recorded at t1 &lt; t2 resolve to the t2 row.
    /// </summary>
    private const string LatestCost = """
        SELECT cost_e4, quoted_cost_e4, quoted_factor, pack_uid, effective_day FROM product_supplier_cost
        WHERE product_supplier_uid = ?1
        ORDER BY effective_day DESC, occurred_at_utc DESC, uid DESC LIMIT 1;
        """;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// The currency every stored cost amount is turned back into in CurrentAgreed.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Read once per Apply, so all cost rows appended in one write carry the same recorded instant.
    /// </summary>
    private readonly IClock clock;

    /// <param name="writer">The datastore.</param>
    /// <param name="clock">When an agreed cost was recorded.</param>
    /// <param name="confidence">Taken for the composition's shape; the cost history records its instant alone.</param>
    /// <param name="deviceOrdinal">Taken for the composition's shape, as <paramref name="confidence"/>.</param>
    /// <param name="currency">The shop's currency, which every agreed cost is read in.</param>
    public SqliteProductSupplierStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.currency = currency;
        this.clock = clock;
    }

    /// <inheritdoc />
    public IReadOnlyList<ProductSupplier> ForProduct(Guid productUid, bool includeArchived) => writer.Read(connection =>
        CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {LinkColumns} FROM product_supplier WHERE product_uid = ?1{(includeArchived ? string.Empty : " AND is_archived = 0")} ORDER BY is_preferred DESC, uid;"),
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            ReadLink));

    /// <summary>A product's links that are not archived, on the caller's connection.</summary>
    internal static IReadOnlyList<ProductSupplier> LinksOn(DatastoreConnection connection, Guid productUid) =>
        CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {LinkColumns} FROM product_supplier WHERE product_uid = ?1 AND is_archived = 0 ORDER BY is_preferred DESC, uid;"),
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            ReadLink);

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, Guid> PreferredFor(IEnumerable<Guid> productUids)
    {
        // An empty or duplicate-laden input is handled below: duplicates are removed so no IN list
        // binds the same uid twice, and an empty set returns an empty map without opening a read.
        ArgumentNullException.ThrowIfNull(productUids);
        var wanted = productUids.Distinct().ToArray();
        var preferred = new Dictionary<Guid, Guid>();
        if (wanted.Length == 0)
        {
            return preferred;
        }

        writer.Read(connection =>
        {
            // Each chunk of at most 500 uids becomes one IN list of numbered placeholders, which
            // keeps every statement's parameter count bounded however many products are asked.
            foreach (var chunk in wanted.Chunk(500))
            {
                foreach (var (product, supplier) in CatalogRead.Many(connection,
                    FormattableString.Invariant($"SELECT product_uid, supplier_uid FROM product_supplier WHERE is_preferred = 1 AND is_archived = 0 AND product_uid IN ({Holes(chunk.Length)}) ORDER BY uid;"),
                    statement => BindUids(statement, chunk),
                    statement => (Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)), Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)))))
                {
                    // The rows come in uid order and TryAdd keeps the first one, so a product with
                    // several preferred, unarchived links maps to the lowest-uid supplier. A
                    // product with no such link is simply absent from the result.
                    preferred.TryAdd(product, supplier);
                }
            }

            // Read needs a return value, but the result is collected into the captured dictionary
            // instead.
            return 0;
        });
        return preferred;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, AgreedCost> CurrentAgreed(IEnumerable<Guid> linkUids)
    {
        ArgumentNullException.ThrowIfNull(linkUids);
        var wanted = linkUids.Distinct().ToArray();
        // Issues one LatestCost query per distinct link, all inside a single read.
        return writer.Read(connection =>
        {
            var agreed = new Dictionary<Guid, AgreedCost>();
            foreach (var link in wanted)
            {
                // A link that never had a cost agreed gets no entry, so callers must treat a
                // missing key as "no agreed cost".
                if (CurrentAgreedOn(connection, link, currency) is { } cost)
                {
                    agreed[link] = cost;
                }
            }

            return (IReadOnlyDictionary<Guid, AgreedCost>)agreed;
        });
    }

    /// <summary>A link's current agreed cost in <paramref name="currency"/>, or null when none was ever agreed.</summary>
    internal static AgreedCost? CurrentAgreedOn(DatastoreConnection connection, Guid linkUid, Currency currency) =>
        CatalogRead.One(connection, LatestCost,
            statement => SecurityRowStamp.BindUid(statement, 1, linkUid),
            statement => sqlite3_column_type(statement, 0) == SQLITE_NULL
                ? null
                : CostOf(
                    sqlite3_column_int64(statement, 0),
                    sqlite3_column_type(statement, 1) == SQLITE_NULL ? null : sqlite3_column_int64(statement, 1),
                    sqlite3_column_type(statement, 2) == SQLITE_NULL ? null : sqlite3_column_int64(statement, 2),
                    CatalogRead.NullableUid(statement, 3),
                    sqlite3_column_int(statement, 4),
                    currency));

    /// <summary>
    /// One stored cost as an agreed cost: the per-base-unit cost, with the quote it came from when
    /// it was agreed for a pack (so the pack's own price reads back unrounded).
    /// </summary>
    internal static AgreedCost CostOf(long costE4, long? quotedCostE4, long? quotedFactor, Guid? packUid, int effectiveDay, Currency currency)
    {
        // The stored integer is taken as scaled units of the shop's currency.
        var perBase = Money.FromScaledUnits(costE4, currency);
        // The effective day is stored as a DateOnly day number, the same value ApplyOn writes with
        // DayNumber.
        var day = DateOnly.FromDayNumber(effectiveDay);
        // The quote is kept only when both a quoted amount and a factor above 1 are stored. A row
        // written with NULLs, or with a factor of 1, reads back as a plain base-unit cost. For
        // example, quoted 120000 with factor 12 keeps the pack quote, while factor 1 gives
        // FromBase.
        return quotedCostE4 is { } quoted && quotedFactor is > 1 and var factor
            ? new AgreedCost(perBase, new QuotedCost(Money.FromScaledUnits(quoted, currency), factor, packUid), day)
            : AgreedCost.FromBase(perBase, day);
    }

    /// <inheritdoc />
    public Guid? CodeHeldByAnother(Guid supplierUid, string code, Guid exceptProductUid)
    {
        ArgumentNullException.ThrowIfNull(code);
        // The lookup uses the trimmed code, while stored codes are compared as they were written.
        var wanted = code.Trim();
        // A blank or whitespace-only code never counts as held, and the method returns null
        // without querying.
        if (wanted.Length == 0)
        {
            return null;
        }

        // The match is case-insensitive through COLLATE NOCASE. It skips archived links and the
        // excepted product, and when several products hold the code, the one on the lowest-uid
        // link is returned.
        return writer.Read(connection => CatalogRead.One(connection, """
            SELECT product_uid FROM product_supplier
            WHERE supplier_uid = ?1 AND supplier_code = ?2 COLLATE NOCASE AND product_uid <> ?3 AND is_archived = 0
            ORDER BY uid LIMIT 1;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, supplierUid);
                sqlite3_bind_text(statement, 2, wanted);
                SecurityRowStamp.BindUid(statement, 3, exceptProductUid);
            },
            statement => (Guid?)Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0))));
    }

    /// <summary>
    /// Writes a product's links as given (each upserted by its uid; a link left out is archived, never
    /// deleted, so its cost history stays) and appends the new agreed costs, in one transaction.
    /// False when the product is not held here, in which case nothing is written.
    /// </summary>
    public bool Apply(ProductSupplierWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The instant is taken before Submit and passed into ApplyOn as microseconds. It becomes
        // occurred_at_utc on every appended cost and so acts as the second sort key in LatestCost.
        var now = SecurityRowStamp.ToMicroseconds(clock.Effective);
        return writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock at the start, so the product check below and the
            // writes that follow run against the same state.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // When the product row is missing, the transaction is rolled back and false is
                // returned before any link or cost is touched.
                if (CatalogRead.Count(connection, "SELECT count(*) FROM product WHERE uid = ?1;",
                        statement => SecurityRowStamp.BindUid(statement, 1, write.ProductUid)) == 0)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return false;
                }

                ApplyOn(connection, write, now);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return true;
            }
            catch
            {
                // Any exception from the checks or writes rolls everything back before rethrowing,
                // so a partly applied write never remains.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Writes the links and appends the costs inside the caller's transaction; a held link left out
    /// of <paramref name="write"/> is archived.
    /// </summary>
    internal static void ApplyOn(DatastoreConnection connection, ProductSupplierWrite write, long nowMicroseconds)
    {
        ArgumentNullException.ThrowIfNull(write);
        var now = nowMicroseconds;
        // Holds the uids the caller sent, whether archived or not. Only held links outside this
        // set are archived by the loop below.
        var kept = write.Links.Select(link => link.Uid).ToHashSet();
        // LinksOn returns only unarchived links, so links already archived are not updated again.
        foreach (var held in LinksOn(connection, write.ProductUid).Where(held => !kept.Contains(held.Uid)))
        {
            // Archiving also clears is_preferred, so an archived link can never be the preferred
            // supplier.
            SecurityRowStamp.Execute(connection, "UPDATE product_supplier SET is_archived = 1, is_preferred = 0 WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, held.Uid));
        }

        foreach (var link in write.Links)
        {
            // product_uid is not in the update set, so an existing link uid keeps the product it
            // was first written for, while the supplier, code and flags take the new values.
            SecurityRowStamp.Execute(connection, """
                INSERT INTO product_supplier (uid, product_uid, supplier_uid, supplier_code, is_preferred, is_archived)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6)
                ON CONFLICT(uid) DO UPDATE SET supplier_uid = excluded.supplier_uid, supplier_code = excluded.supplier_code,
                  is_preferred = excluded.is_preferred, is_archived = excluded.is_archived;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, link.Uid);
                    SecurityRowStamp.BindUid(statement, 2, write.ProductUid);
                    SecurityRowStamp.BindUid(statement, 3, link.SupplierUid);
                    // A null supplier code is stored as an empty string. ReadLink likewise turns a
                    // NULL column back into an empty string.
                    sqlite3_bind_text(statement, 4, link.SupplierCode ?? string.Empty);
                    // Preferred is stored only for a link that is not archived, the same rule the
                    // archiving update above enforces.
                    sqlite3_bind_int(statement, 5, link.IsPreferred && !link.IsArchived ? 1 : 0);
                    sqlite3_bind_int(statement, 6, link.IsArchived ? 1 : 0);
                });
        }

        // Costs are inserted and never updated, so each entry in write.Costs adds one row to a
        // link's history.
        foreach (var cost in write.Costs)
        {
            SecurityRowStamp.Execute(connection, """
                INSERT INTO product_supplier_cost (uid, product_supplier_uid, cost_e4, quoted_cost_e4, quoted_factor, pack_uid,
                  effective_day, occurred_at_utc, user_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, cost.Uid);
                    SecurityRowStamp.BindUid(statement, 2, cost.LinkUid);
                    sqlite3_bind_int64(statement, 3, cost.Cost.PerBaseUnit.ScaledUnits);
                    // A pack quote stores its amount, factor and pack. Without one, all three
                    // columns are NULL, which CostOf reads back as a base-unit cost.
                    if (cost.Cost.Quoted is { } quote)
                    {
                        sqlite3_bind_int64(statement, 4, quote.Amount.ScaledUnits);
                        sqlite3_bind_int64(statement, 5, quote.RootFactor);
                        CatalogRead.BindNullableUid(statement, 6, quote.PackUid);
                    }
                    else
                    {
                        sqlite3_bind_null(statement, 4);
                        sqlite3_bind_null(statement, 5);
                        sqlite3_bind_null(statement, 6);
                    }

                    // The day is stored as a day number, so LatestCost's effective_day DESC orders
                    // rows by calendar day.
                    sqlite3_bind_int(statement, 7, cost.EffectiveDay.DayNumber);
                    sqlite3_bind_int64(statement, 8, now);
                    SecurityRowStamp.BindUid(statement, 9, write.UserUid);
                });
        }
    }

    /// <summary>
    /// The column indexes follow the order in LinkColumns: uid, product, supplier, code, preferred,
    /// archived.
    /// </summary>
    private static ProductSupplier ReadLink(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 2)),
        sqlite3_column_type(statement, 3) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 3).utf8_to_string(),
        sqlite3_column_int(statement, 4) != 0,
        sqlite3_column_int(statement, 5) != 0);

    /// <summary>
    /// Builds numbered placeholders; for example, Holes(3) gives "?1, ?2, ?3". These match the
    /// 1-based indexes BindUids uses.
    /// </summary>
    private static string Holes(int count) =>
        string.Join(", ", Enumerable.Range(1, count).Select(index => FormattableString.Invariant($"?{index}")));

    /// <summary>
    /// Binds uids[i] to placeholder ?(i+1), pairing with the list Holes produced for the same
    /// chunk.
    /// </summary>
    private static void BindUids(sqlite3_stmt statement, Guid[] uids)
    {
        for (var index = 0; index < uids.Length; index++)
        {
            SecurityRowStamp.BindUid(statement, index + 1, uids[index]);
        }
    }
}
