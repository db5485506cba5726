/*
 * Keeps promotions in sqlite: a header row in promotion, product links in promotion_product with a
 * soft is_removed flag, a filtered and paged list, and sales totals read from sale lines. Reads
 * run through writer.Read, while Save hands its work to writer.Submit and blocks on it inside a
 * BEGIN IMMEDIATE transaction. SaveInside re-reads the current row, lets the caller's refuse
 * callback veto, diffs the product set, checks overlaps when the result is Active, and then writes
 * the header and the links. Every written row takes a fresh stamp.Take() for its device and time
 * columns.
 */
using TalroVia.Application.Features.Promotions;
using SQLitePCL;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Core.Time;


namespace TalroVia.Persistence.Stores;

/// <summary>
/// The sqlite store behind promotion management: the header row, the product
/// set, the cashier's list page and the detail's sales figures.
/// </summary>
[EditionFeature(Feature.Promotions)]
public sealed class SqlitePromotionStore : IPromotionStore, IPromotionSalesSummary
{
    /// <summary>
    /// ReadPromotion reads these columns by position 0 to 10, and Page appends a product count at
    /// position 11, so any change to this order must be made in both places.
    /// </summary>
    private const string Columns =
        """
        p.uid, p.name, p.description, p.kind, p.scaled_percentage, p.amount_e4,
        p.starts_day, p.ends_day, p.state, p.stopped_day, p.device_conditions
        """;

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;
    private readonly IIdGenerator ids;
    private readonly Currency currency;

    public SqlitePromotionStore(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal,
        IIdGenerator ids,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.ids = ids;
        this.currency = currency;
        // The single stamp built here supplies the device ordinal and time fields for every header
        // and product row this store writes.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public Promotion? Find(Guid uid)
        => writer.Read(connection => ReadOne(connection, uid));

    /// <summary>
    /// Only links with is_removed = 0 are returned, so products removed in a soft way drop out of
    /// the result.
    /// </summary>
    public IReadOnlyList<Guid> ProductsOf(Guid uid)
        => writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT product_uid FROM promotion_product WHERE promotion_uid = ?1 AND is_removed = 0;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))));

    public PromotionListPage Page(PromotionListQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The page size is clamped to 1..50 and a negative index counts as 0. For example,
        // PageSize 200 becomes 50, and PageIndex 2 with size 20 gives offset 40.
        var size = Math.Clamp(query.PageSize, 1, 50);
        var offset = Math.Max(0, query.PageIndex) * size;
        // Each filter compares the stored state integer and, where it needs to, today's day number
        // in ?5. The window test is inclusive: Running matches starts_day <= today <= ends_day.
        // Any other filter value adds no clause.
        var filter = query.Filter switch
        {
            PromotionListFilter.Running =>
                " AND p.state = 2 AND p.starts_day <= ?5 AND p.ends_day >= ?5",
            PromotionListFilter.Upcoming =>
                " AND p.state = 2 AND p.starts_day > ?5",
            PromotionListFilter.Draft =>
                " AND p.state = 1",
            PromotionListFilter.Ended =>
                " AND p.state = 2 AND p.ends_day < ?5",
            PromotionListFilter.Stopped =>
                " AND p.state = 3",
            _ => string.Empty,
        };
        // ?5 is bound only when the chosen clause contains it, so the statement is never asked to
        // bind a parameter it does not have.
        var uses_today = filter.Contains("?5", StringComparison.Ordinal);
        var today = query.Today.DayNumber;
        var term = (query.Search ?? string.Empty).Trim();
        // The backslash is escaped first so the escapes added later for % and _ are not doubled.
        // For example, "50%_off" becomes the pattern "%50\%\_off%", which matches those characters
        // literally under ESCAPE '\'.
        var pattern = "%" + term
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal) + "%";
        // Archived rows are always excluded. The ?1 = '' test lets an empty or whitespace-only
        // search match every name without applying the LIKE.
        var where = "p.is_archived = 0" + filter
            + " AND (?1 = '' OR p.name LIKE ?2 ESCAPE '\\')";

        // The count query and the page query share this binder, so both see the same filter,
        // search and day. This keeps the total consistent with the rows being paged.
        void Binds(SQLitePCL.sqlite3_stmt statement)
        {
            raw.sqlite3_bind_text(statement, 1, term);
            raw.sqlite3_bind_text(statement, 2, pattern);
            if (uses_today)
            {
                raw.sqlite3_bind_int(statement, 5, today);
            }
        }

        return writer.Read(connection =>
        {
            // The total counts every matching row, not only the rows on the returned page.
            var total = CatalogRead.Count(
                connection,
                FormattableString.Invariant(
                    $"SELECT count(*) FROM promotion p WHERE {where};"),
                Binds);
            // Rows are ordered newest-created first, with rowid as a tie-breaker, so rows with
            // equal timestamps keep a stable order from page to page.
            var rows = CatalogRead.Many(
                connection,
                FormattableString.Invariant(
                    $"""
                    SELECT {Columns},
                      (SELECT count(*) FROM promotion_product pp WHERE pp.promotion_uid = p.uid AND pp.is_removed = 0)
                    FROM promotion p
                    WHERE {where}
                    ORDER BY p.created_at_utc DESC, p.rowid DESC
                    LIMIT ?3 OFFSET ?4;
                    """),
                statement =>
                {
                    Binds(statement);
                    // ?3 and ?4 exist only in the page query, so they are bound here and not in
                    // Binds.
                    raw.sqlite3_bind_int(statement, 3, size);
                    raw.sqlite3_bind_int(statement, 4, offset);
                },
                statement => new PromotionListRow(
                    ReadPromotion(statement),
                    raw.sqlite3_column_int(statement, 11)));
            return new PromotionListPage(rows, total);
        });
    }

    /// <summary>
    /// The refuse callback receives the row as re-read inside the transaction and whether any sale
    /// references it. A non-null verdict ends the save with no writes.
    /// </summary>
    public PromotionSaveResult Save(PromotionWrite write, Func<Promotion?, bool, SavePromotionVerdict?> refuse)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(refuse);

        // The IMMEDIATE transaction is the single writer envelope.
        return writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var result = SaveInside(connection, write, refuse);
                // Only an Applied verdict commits. NoChange, Conflicts and refused verdicts roll
                // back, so nothing stays from a save that did not apply.
                SqliteCall.Execute(connection.Handle, result.Verdict == SavePromotionVerdict.Applied ? "COMMIT;" : "ROLLBACK;");
                return result;
            }
            catch
            {
                // Any exception rolls the transaction back before it is rethrown, so the
                // connection is not left inside an open transaction.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    public PromotionSales Read(Guid promotionUid)
        => writer.Read(connection =>
        {
            var zero = Money.Zero(currency);
            // When the sale tables lack the promotion columns, the method reports zero quantity,
            // zero discount and no sales, and runs no query.
            if (!PromotionSaleColumns.Present(connection))
            {
                return new PromotionSales(0m, zero, false);
            }

            // Only lines of sales with status 0 and no void record count toward the totals.
            // coalesce turns an empty sum into 0 instead of NULL.
            var totals = CatalogRead.Many(
                connection,
                """
                SELECT coalesce(sum(sl.qty_e6), 0), coalesce(sum(sl.promotion_discount_e4), 0)
                FROM sale_line sl
                JOIN sale s ON s.uid = sl.sale_uid
                WHERE sl.promotion_uid = ?1
                  AND s.status = 0
                  AND NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = s.uid);
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, promotionUid),
                statement => (raw.sqlite3_column_int64(statement, 0),
                              raw.sqlite3_column_int64(statement, 1)));
            // An aggregate query returns one row, and the empty-list guard still falls back to
            // zeros.
            var (quantity, discount) = totals.Count == 0 ? (0L, 0L) : totals[0];
            return new PromotionSales(
                quantity / 1_000_000m,
                Money.FromScaledUnits(Math.Abs(discount), currency),
                PromotionSaleColumns.AnySale(connection, promotionUid));
        });

    private PromotionSaveResult SaveInside(DatastoreConnection connection, PromotionWrite write, Func<Promotion?, bool, SavePromotionVerdict?> refuse)
    {
        // A modified row is re-read under this IMMEDIATE transaction.
        var before = write.Uid is { } current ? ReadOne(connection, current) : null;
        // The sales check runs only for an existing promotion. A new one is always passed false.
        var sales_exist = before is not null && PromotionSaleColumns.AnySale(connection, before.Uid);
        if (refuse(before, sales_exist) is { } verdict)
        {
            // A refused new promotion reports Guid.Empty as its uid. The product count is 0
            // because the links have not been read at this point.
            return Result(verdict, write.Uid ?? Guid.Empty, before, 0);
        }

        // The removed rows are kept here so that re-adding a product can revive its old link row
        // instead of inserting a new one.
        var beforeRows = before is null ? [] : ReadProductRows(connection, before.Uid);
        var beforeProducts = beforeRows.Count(row => !row.Removed);

        if (write.Intent == PromotionSaveIntent.Stop)
        {
            // Stopping a promotion that does not exist, or one already stopped, is a NoChange.
            // Otherwise only the header changes and the product links stay as they are.
            if (before is null || before.State == PromotionState.Stopped)
            {
                return Result(SavePromotionVerdict.NoChange, before?.Uid ?? Guid.Empty, before, beforeProducts);
            }

            var stopped = before with { State = PromotionState.Stopped, StoppedOn = write.Today };
            WriteHeader(connection, stopped, write.ActorUid, create: false);
            return Applied(before, beforeProducts, stopped, beforeProducts, 0, 0);
        }

        // Any intent other than Activate that reaches this point saves the promotion as a Draft.
        var toState = write.Intent == PromotionSaveIntent.Activate ? PromotionState.Active : PromotionState.Draft;

        // The set removes duplicate product uids in the request, so each product is linked once
        // and is counted once in afterProducts.
        var wanted = new HashSet<Guid>();
        foreach (var product in write.ProductUids)
        {
            wanted.Add(product);
        }

        // ToDictionary expects at most one link row per product for this promotion. A duplicate
        // link row would throw an ArgumentException here.
        var byProduct = beforeRows.ToDictionary(row => row.ProductUid, row => (row.Uid, row.Removed));
        // For example, with link A live and link B removed, a request for {B, C} gives toAdd = {B,
        // C}, where B is revived and C is inserted, and toRemove = {A}.
        var toAdd = wanted
            .Where(product => !byProduct.TryGetValue(product, out var row) || row.Removed)
            .ToArray();
        var toRemove = beforeRows
            .Where(row => !row.Removed && !wanted.Contains(row.ProductUid))
            .Select(row => row.ProductUid)
            .ToArray();

        // A write.Uid that matches no row leaves before null, so the promotion is created under a
        // newly generated id and not under the requested one.
        var uid = before?.Uid ?? ids.NewId();
        // Only the value for the chosen kind is kept: Amount promotions get percentage 0, and
        // Percentage promotions get no amount. StoppedOn is cleared, so saving a stopped promotion
        // as Draft or Active resets its stop day.
        var resulting = new Promotion(
            uid,
            write.Name,
            write.Description,
            write.Kind,
            write.Kind == PromotionKind.Percentage ? write.ScaledPercentage : 0L,
            write.Kind == PromotionKind.Amount ? write.AmountPerUnit : null,
            write.StartsOn,
            write.EndsOn,
            toState,
            StoppedOn: null,
            write.DeviceConditions);

        // Nothing changed is "No changes".
        if (before is not null && before == resulting && toAdd.Length == 0 && toRemove.Length == 0)
        {
            return Result(SavePromotionVerdict.NoChange, uid, before, beforeProducts);
        }

        // The overlap check runs only for a running result, with the modified
        // row excluded.
        if (toState == PromotionState.Active)
        {
            // The check covers the whole wanted set, not only the products being added. Passing
            // before?.Uid keeps the promotion from conflicting with its own stored row.
            var overlaps = PromotionOverlap.Find(
                connection,
                wanted,
                new PromotionWindow(write.StartsOn, write.EndsOn, before?.Uid, write.DeviceConditions));
            if (overlaps.Count > 0)
            {
                // On a conflict the result carries the overlaps and no resulting promotion, and
                // Save rolls the transaction back.
                return new PromotionSaveResult(
                    SavePromotionVerdict.Conflicts, uid, before, beforeProducts,
                    null, beforeProducts, 0, 0, overlaps);
            }
        }

        // An insert happens only when no row was read. Otherwise the existing header is updated in
        // place.
        WriteHeader(connection, resulting, write.ActorUid, create: before is null);
        WriteProducts(connection, uid, byProduct, toAdd, toRemove, write.ActorUid);
        return Applied(before, beforeProducts, resulting, wanted.Count, toAdd.Length, toRemove.Length);
    }

    private void WriteHeader(DatastoreConnection connection, Promotion promotion, Guid actorUid, bool create)
    {
        // One stamp covers the header. The insert reuses ?11 and ?12 for both the created and the
        // updated actor and time.
        var timestamps = stamp.Take();
        var now = SecurityRowStamp.ToMicroseconds(timestamps.OccurredAtUtc);
        if (create)
        {
            SecurityRowStamp.Execute(
                connection,
                """
                INSERT INTO promotion (uid, name, description, kind, scaled_percentage, amount_e4, starts_day, ends_day,
                  state, stopped_day, is_archived, created_by_uid, created_at_utc, updated_by_uid, updated_at_utc,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence, device_conditions)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, 0, ?11, ?12, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
                """,
                statement =>
                {
                    BindHeader(statement, promotion);
                    SecurityRowStamp.BindUid(statement, 11, actorUid);
                    raw.sqlite3_bind_int64(statement, 12, now);
                    // Starting at 13, the stamp fills ?13 to ?18 (device ordinal through time
                    // confidence). BindHeader has already bound ?1 to ?10 and ?19.
                    stamp.BindDeviceAndTime(statement, 13, timestamps);
                });
            return;
        }

        // The update leaves created_by_uid, created_at_utc and is_archived unchanged.
        SecurityRowStamp.Execute(
            connection,
            """
            UPDATE promotion
            SET name = ?2, description = ?3, kind = ?4, scaled_percentage = ?5, amount_e4 = ?6, starts_day = ?7,
                ends_day = ?8, state = ?9, stopped_day = ?10, updated_by_uid = ?11, updated_at_utc = ?12,
                device_ordinal = ?13, occurred_at_utc = ?14, sys_clock_utc = ?15, boot_session_id = ?16,
                mono_ticks = ?17, time_confidence = ?18, device_conditions = ?19
            WHERE uid = ?1;
            """,
            statement =>
            {
                BindHeader(statement, promotion);
                SecurityRowStamp.BindUid(statement, 11, actorUid);
                raw.sqlite3_bind_int64(statement, 12, now);
                stamp.BindDeviceAndTime(statement, 13, timestamps);
            });
    }

    /// <summary>
    /// Exactly one of ?5 and ?6 is non-null, chosen by kind. Any kind other than Percentage stores
    /// an amount, and a missing amount is stored as 0.
    /// </summary>
    private static void BindHeader(SQLitePCL.sqlite3_stmt statement, Promotion promotion)
    {
        SecurityRowStamp.BindUid(statement, 1, promotion.Uid);
        raw.sqlite3_bind_text(statement, 2, promotion.Name);
        raw.sqlite3_bind_text(statement, 3, promotion.Description);
        raw.sqlite3_bind_int(statement, 4, (int)promotion.Kind);
        if (promotion.Kind == PromotionKind.Percentage)
        {
            raw.sqlite3_bind_int64(statement, 5, promotion.ScaledPercentage);
            raw.sqlite3_bind_null(statement, 6);
        }
        else
        {
            raw.sqlite3_bind_null(statement, 5);
            raw.sqlite3_bind_int64(statement, 6, promotion.AmountPerUnit?.ScaledUnits ?? 0);
        }
        raw.sqlite3_bind_int(statement, 7, promotion.StartsOn.DayNumber);
        raw.sqlite3_bind_int(statement, 8, promotion.EndsOn.DayNumber);
        raw.sqlite3_bind_int(statement, 9, (int)promotion.State);
        if (promotion.StoppedOn is { } stopped)
        {
            raw.sqlite3_bind_int(statement, 10, stopped.DayNumber);
        }
        else
        {
            raw.sqlite3_bind_null(statement, 10);
        }
        raw.sqlite3_bind_int(statement, 19, promotion.DeviceConditions);
    }

    private void WriteProducts(
        DatastoreConnection connection,
        Guid promotionUid,
        Dictionary<Guid, (Guid Uid, bool Removed)> existing,
        Guid[] toAdd,
        Guid[] toRemove,
        Guid actorUid)
    {
        foreach (var product in toAdd)
        {
            var timestamps = stamp.Take();
            // A product in toAdd that already has a row must have had a removed row, so the same
            // row uid is kept and re-flagged as live.
            if (existing.TryGetValue(product, out var row))
            {
                // The same row un-removes
                SecurityRowStamp.Execute(
                    connection,
                    """
                    UPDATE promotion_product
                    SET is_removed = 0, user_uid = ?2, device_ordinal = ?3, occurred_at_utc = ?4, sys_clock_utc = ?5,
                        boot_session_id = ?6, mono_ticks = ?7, time_confidence = ?8
                    WHERE uid = ?1;
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, row.Uid);
                        SecurityRowStamp.BindUid(statement, 2, actorUid);
                        stamp.BindDeviceAndTime(statement, 3, timestamps);
                    });
                continue;
            }

            var rowUid = ids.NewId();
            SecurityRowStamp.Execute(
                connection,
                """
                INSERT INTO promotion_product (uid, promotion_uid, product_uid, is_removed, user_uid,
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, 0, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, rowUid);
                    SecurityRowStamp.BindUid(statement, 2, promotionUid);
                    SecurityRowStamp.BindUid(statement, 3, product);
                    SecurityRowStamp.BindUid(statement, 4, actorUid);
                    stamp.BindDeviceAndTime(statement, 5, timestamps);
                });
        }

        // Removal is soft: the row is flagged, not deleted. It is matched by promotion and product
        // rather than by row uid, and each removal gets its own stamp.
        foreach (var product in toRemove)
        {
            var timestamps = stamp.Take();
            SecurityRowStamp.Execute(
                connection,
                """
                UPDATE promotion_product
                SET is_removed = 1, user_uid = ?3, device_ordinal = ?4, occurred_at_utc = ?5, sys_clock_utc = ?6,
                    boot_session_id = ?7, mono_ticks = ?8, time_confidence = ?9
                WHERE promotion_uid = ?1 AND product_uid = ?2;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, promotionUid);
                    SecurityRowStamp.BindUid(statement, 2, product);
                    SecurityRowStamp.BindUid(statement, 3, actorUid);
                    stamp.BindDeviceAndTime(statement, 4, timestamps);
                });
        }
    }

    /// <summary>
    /// Returns null when no row exists. Archived rows are read like any other row.
    /// </summary>
    private Promotion? ReadOne(DatastoreConnection connection, Guid uid)
    {
        var rows = CatalogRead.Many(
            connection,
            FormattableString.Invariant(
                $"SELECT {Columns} FROM promotion p WHERE p.uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            ReadPromotion);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// Removed links are included, with their flag, so SaveInside can tell a revival from a new
    /// link.
    /// </summary>
    private static List<(Guid Uid, Guid ProductUid, bool Removed)> ReadProductRows(DatastoreConnection connection, Guid promotionUid)
        => CatalogRead.Many(
            connection,
            "SELECT uid, product_uid, is_removed FROM promotion_product WHERE promotion_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, promotionUid),
            statement => (Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                          Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                          raw.sqlite3_column_int(statement, 2) != 0))
            .ToList();

    private Promotion ReadPromotion(SQLitePCL.sqlite3_stmt statement)
    {
        // The column positions follow Columns. A NULL percentage reads as 0, and the amount column
        // is read only for Amount promotions.
        var kind = (PromotionKind)raw.sqlite3_column_int(statement, 3);
        return new Promotion(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            raw.sqlite3_column_text(statement, 1).utf8_to_string(),
            raw.sqlite3_column_text(statement, 2).utf8_to_string(),
            kind,
            raw.sqlite3_column_type(statement, 4) == raw.SQLITE_NULL ? 0L : raw.sqlite3_column_int64(statement, 4),
            kind == PromotionKind.Amount ? CatalogRead.NullableMoney(statement, 5, currency) : null,
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 6)),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 7)),
            (PromotionState)raw.sqlite3_column_int(statement, 8),
            raw.sqlite3_column_type(statement, 9) == raw.SQLITE_NULL
                ? null
                : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 9)),
            raw.sqlite3_column_int(statement, 10));
    }

    /// <summary>
    /// Describes a save that wrote nothing: there is no after state, the before count is repeated
    /// on both sides, and there are no additions, removals or conflicts.
    /// </summary>
    private static PromotionSaveResult Result(SavePromotionVerdict verdict, Guid uid, Promotion? before, int beforeProducts)
        => new(verdict, uid, before, beforeProducts, null, beforeProducts, 0, 0, []);

    /// <summary>
    /// The result's uid comes from the after state, so a newly created promotion reports its
    /// generated id.
    /// </summary>
    private static PromotionSaveResult Applied(
        Promotion? before,
        int beforeProducts,
        Promotion after,
        int afterProducts,
        int added,
        int removed)
        => new(SavePromotionVerdict.Applied, after.Uid, before, beforeProducts, after, afterProducts, added, removed, []);
}
