/*
 * Keeps stock counts in SQLite: it opens a count with its sheet of expected lines and a numbered
 * document, takes counted quantities typed or imported from a file, moves the count between
 * statuses, and reads sheets back for display, counting and export. Every write goes through the
 * shared DatastoreWriter's Submit and blocks on its result, and reads go through Read or
 * ReadInBackground. Statuses 1 through 4 count as still open for the status guards, but counted
 * quantities are written only while the count's status is 2, the status OpenRecount returns a
 * sheet to. Each accepted reading also adds a row to stock_count_reading, numbered per line and
 * per round. Quantities are stored as scaled integers in the base unit, header instants as Unix
 * seconds, and line and reading instants as microseconds.
 */
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Numbering;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The SQLite store for stock counts.
/// </summary>
/// <remarks>
/// <para>
/// One connection, every call through the datastore's single writer:
/// the portal edits a count while a till operator records against
/// the same one, and the "is it open?" check and the write must not be
/// separated by another request.
/// </para>
///
/// <para>
/// <b>The document number comes from the document's own series</b>.
/// The write resolves
/// the series the create screen offered from the branch and allocates the
/// number inside the SAME write transaction as the count and its sheet.
/// </para>
/// </remarks>
[EditionFeature(Feature.StockCount)]
public sealed class SqliteStockCountStore : IStockCountStore
{
    /// <summary>
    /// Every read and write below goes through this writer. Each write waits on Submit's task with
    /// GetAwaiter().GetResult(), so the public methods are synchronous.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used only by Open, which resolves the stock-count series for this store's branch from it.
    /// </summary>
    private readonly INumberingSeriesStore series;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    /// <summary>
    /// Called once on each Open rather than when the store is built, so the stored verdict is the
    /// one in force when the count was opened.
    /// </summary>
    private readonly Func<TimeConfidence> confidence;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Stored costs are bare scaled integers with no currency column, and LinesOf attaches this
    /// currency to every cost it reads back.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Used twice by Open: to resolve the numbering series and as the branch_uid stored on the new
    /// header row.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// Passed to the numbering counter store and also written to the header's device_ordinal
    /// column.
    /// </summary>
    private readonly int deviceOrdinal;

    /// <param name="writer">The datastore's single writer.</param>
    /// <param name="series">Where the document series live.</param>
    /// <param name="ids">Key generator for reading UIDs.</param>
    /// <param name="clock">Clock for the reading timestamps.</param>
    /// <param name="confidence">The install's time-trust verdict.</param>
    /// <param name="calendar">How an instant maps to a business day.</param>
    /// <param name="currency">The trading currency; stored costs rise in it.</param>
    /// <param name="branchUid">The branch a new count is attributed to.</param>
    /// <param name="deviceOrdinal">Part of the document number.</param>
    public SqliteStockCountStore(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        IIdGenerator ids,
        IClock clock,
        Func<TimeConfidence> confidence,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.series = series;
        this.ids = ids;
        this.clock = clock;
        this.confidence = confidence;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.deviceOrdinal = deviceOrdinal;
    }

    /// <inheritdoc />
    public StockCount? Find(Guid uid)
    {
        // The header and its lines are read on one read connection, so the lines returned belong
        // to the header that was read.
        return writer.Read(connection =>
        {
            var header = CatalogRead.One(
                connection,
                "SELECT uid, document_number, name, location_uid, status, uncounted_to_zero,\n" +
                "       adjustment_uid, business_day\n" +
                "FROM stock_count WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid),
                ReadHeader);

            // ReadHeader always builds the header with no lines, and the with-expression returns a
            // copy that carries them. An unknown uid returns null without querying any lines.
            return header is null ? null : header with { Lines = LinesOf(connection, uid) };
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<StockCount> List(int limit)
    {
        // Newest counts come first, and uid breaks ties between counts opened in the same second.
        // A limit of zero or below falls back to 20 rows, so List(0) returns at most the 20
        // newest.
        return writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT uid, document_number, name, location_uid, status, uncounted_to_zero,\n" +
            "       adjustment_uid, business_day\n" +
            "FROM stock_count\n" +
            "ORDER BY occurred_at_utc DESC, uid DESC\n" +
            "LIMIT ?1;",
            statement => raw.sqlite3_bind_int(statement, 1, limit > 0 ? limit : 20),
            ReadHeader));
    }

    /// <inheritdoc />
    public string Open(StockCount count, Guid actorUid)
    {
        ArgumentNullException.ThrowIfNull(count);

        // The series is resolved by branch with no register. If no definition is found, or it
        // cannot be built, Open returns an empty string and writes nothing.
        var definition = NumberingSeriesResolver.Resolve(
            series, NumberedDocumentType.StockCount, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out var resolved, out _))
        {
            return string.Empty;
        }

        // These values are captured before the work is queued on the writer, so the count's times
        // reflect the call and not the moment the writer runs it. Both the effective clock and the
        // raw system clock are stored, next to the trust verdict.
        var occurredAt = clock.Effective;
        var businessDay = calendar.DayOf(occurredAt);
        var trust = confidence();
        var systemClock = clock.SystemUtc;
        var documentNumber = string.Empty;

        // documentNumber is assigned inside the queued delegate. It can be read after the blocking
        // wait because GetResult returns only once the delegate has run.
        writer.Submit(connection =>
        {
            // The counter store is built on the writer's connection, so the number is allocated on
            // the same connection as the inserts below.
            var counters = new SqliteNumberingCounterStore(connection, deviceOrdinal);

            // BEGIN IMMEDIATE takes the write lock before the counter is read. The allocation, the
            // header and every sheet line then commit together or are rolled back together.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // The resolved definition is allocated at the captured instant with the same
                // calendar that gives the business day stored on the header.
                var allocation = new NumberingAllocator(counters).Allocate(resolved, occurredAt, calendar);
                documentNumber = allocation.DocumentNumber;

                // The new header always starts in StockCountStatus.InProgress, with adjustment and
                // approver left NULL. The business day is stored as a day number, which ReadHeader
                // turns back with DateOnly.FromDayNumber.
                SecurityRowStamp.Execute(connection,
                    "INSERT INTO stock_count (\n" +
                    "  uid, document_number, series_uid, business_number, branch_uid, location_uid,\n" +
                    "  name, status, uncounted_to_zero, adjustment_uid, user_uid, approver_uid,\n" +
                    "  occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal)\n" +
                    "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, NULL, ?10, NULL, ?11, ?12, ?13, ?14, ?15);",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, count.Uid);
                        raw.sqlite3_bind_text(statement, 2, allocation.DocumentNumber);
                        SecurityRowStamp.BindUid(statement, 3, definition.Uid);
                        raw.sqlite3_bind_int64(statement, 4, allocation.Number);
                        SecurityRowStamp.BindUid(statement, 5, branchUid);
                        SecurityRowStamp.BindUid(statement, 6, count.LocationUid);
                        raw.sqlite3_bind_text(statement, 7, count.Name);
                        raw.sqlite3_bind_int(statement, 8, (int)StockCountStatus.InProgress);
                        raw.sqlite3_bind_int(statement, 9, count.UncountedToZero ? 1 : 0);
                        SecurityRowStamp.BindUid(statement, 10, actorUid);
                        raw.sqlite3_bind_int64(statement, 11, occurredAt.ToUnixTimeSeconds());
                        raw.sqlite3_bind_int(statement, 12, businessDay.DayNumber);
                        raw.sqlite3_bind_int64(statement, 13, systemClock.ToUnixTimeSeconds());
                        raw.sqlite3_bind_int(statement, 14, (int)trust);
                        raw.sqlite3_bind_int(statement, 15, deviceOrdinal);
                    });

                // One line row is written per sheet entry, and counted quantity and counted-at
                // start as NULL. An empty sheet still commits a header with no lines.
                foreach (var line in count.Sheet)
                {
                    SecurityRowStamp.Execute(connection,
                        "INSERT INTO stock_count_line (\n" +
                        "  uid, count_uid, product_uid, product_name, unit_name, unit_precision,\n" +
                        "  expected_qty_e6, counted_qty_e6, unit_cost_e4, snapshot_at_utc,\n" +
                        "  counted_at_utc, batch_uid, category_uid, category_name)\n" +
                        "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, NULL, ?8, ?9, NULL, ?10, ?11, ?12);",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, line.Uid);
                            SecurityRowStamp.BindUid(statement, 2, count.Uid);
                            SecurityRowStamp.BindUid(statement, 3, line.ProductUid);
                            raw.sqlite3_bind_text(statement, 4, line.ProductName);
                            // The unit's code and decimal places are stored next to the scaled
                            // quantity, because every reader rebuilds the unit from these two
                            // columns.
                            raw.sqlite3_bind_text(statement, 5, line.Expected.Unit.Code);
                            raw.sqlite3_bind_int(statement, 6, line.Expected.Unit.DecimalPlaces);
                            // The expected quantity is converted to its base unit before scaling,
                            // so all lines of a product share one scale whatever unit the caller
                            // used.
                            raw.sqlite3_bind_int64(statement, 7, line.Expected.ToBase().ScaledUnits);
                            // A missing cost is stored as NULL, and LinesOf reads NULL back as a
                            // null Money rather than zero.
                            if (line.UnitCost is { } cost)
                            {
                                raw.sqlite3_bind_int64(statement, 8, cost.ScaledUnits);
                            }
                            else
                            {
                                raw.sqlite3_bind_null(statement, 8);
                            }

                            // Line times are stored as microseconds through CountInstants, unlike
                            // the header's Unix seconds.
                            raw.sqlite3_bind_int64(statement, 9, CountInstants.ToMicroseconds(line.SnapshotAt));
                            if (line.BatchUid is { } batch)
                            {
                                SecurityRowStamp.BindUid(statement, 10, batch);
                            }
                            else
                            {
                                raw.sqlite3_bind_null(statement, 10);
                            }

                            if (line.CategoryUid is { } category)
                            {
                                SecurityRowStamp.BindUid(statement, 11, category);
                            }
                            else
                            {
                                raw.sqlite3_bind_null(statement, 11);
                            }

                            // A missing category name is stored as an empty string, while a
                            // missing category uid stays NULL.
                            raw.sqlite3_bind_text(statement, 12, line.CategoryName ?? string.Empty);
                        });
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // Rolling back removes the header, any line rows already inserted and whatever the
                // allocation wrote on this connection. The exception is then rethrown.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                documentNumber = string.Empty;
                throw;
            }
        }).GetAwaiter().GetResult();

        // The caller gets the allocated number on success, or an empty string when no series could
        // be built.
        return documentNumber;
    }

    /// <inheritdoc />
    public bool Record(CountEntry entry)
    {
        // All three statements below share their parameter slots: ?1 is the count, ?2 the product,
        // ?5 the batch, and ?3 and ?4 are the quantity and time, which the clear statement does
        // not use.
        ArgumentNullException.ThrowIfNull(entry);

        // Recording counts only while the sheet is open (278: once closed, a
        // later edit must not reach a finalised document). The guard lives in
        // the statement itself so the check and the write cannot be separated.
        // "0" and "nothing counted" are different claims, so NULL clears.
        const string tally = "UPDATE stock_count_line\n" +
                             "SET counted_qty_e6 = coalesce(counted_qty_e6, 0) + ?3, counted_at_utc = ?4\n" +
                             "WHERE count_uid = ?1 AND product_uid = ?2 AND batch_uid IS ?5\n" +
                             "  AND (SELECT status FROM stock_count WHERE uid = ?1) = 2;";

        // Replace overwrites whatever was counted before with the new figure.
        const string replace = "UPDATE stock_count_line SET counted_qty_e6 = ?3, counted_at_utc = ?4\n" +
                               "WHERE count_uid = ?1 AND product_uid = ?2 AND batch_uid IS ?5\n" +
                               "  AND (SELECT status FROM stock_count WHERE uid = ?1) = 2;";

        // A clear sets both the quantity and its time back to NULL, so the line reads as not
        // counted rather than counted as zero.
        const string clear = "UPDATE stock_count_line SET counted_qty_e6 = NULL, counted_at_utc = NULL\n" +
                             "WHERE count_uid = ?1 AND product_uid = ?2 AND batch_uid IS ?5\n" +
                             "  AND (SELECT status FROM stock_count WHERE uid = ?1) = 2;";

        // A null quantity always clears, whatever Accumulate says. Otherwise Accumulate picks the
        // tally: a line already at 5 becomes 8 after adding 3, and a line still at NULL becomes 3,
        // since coalesce turns NULL into 0.
        var sql = entry.Counted is null ? clear : entry.Accumulate ? tally : replace;
        // The time and the reading uid are decided before the write is queued. The uid is made
        // even when the update ends up changing nothing and is then left unused.
        var recordedAt = clock.Effective;
        var readingUid = ids.NewId();

        return writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, entry.CountUid);
                SecurityRowStamp.BindUid(statement, 2, entry.ProductUid);
                // The quantity and time are bound only when there is a quantity, because the clear
                // statement has no ?3 or ?4.
                if (entry.Counted is { } counted)
                {
                    raw.sqlite3_bind_int64(statement, 3, counted.ToBase().ScaledUnits);
                    raw.sqlite3_bind_int64(statement, 4, CountInstants.ToMicroseconds(recordedAt));
                }

                // The statements compare with batch_uid IS ?5. A NULL bound by BindBatch therefore
                // matches a product-level line, which = would never match.
                BindBatch(statement, 5, entry.BatchUid);
            });

            // At least one changed row means the line matched and the count's status was 2. An
            // unknown product, a wrong batch or a count in any other status returns false and
            // records no reading.
            var changed = raw.sqlite3_changes(connection.Handle) > 0;

            // 341: every accepted reading is also appended, so a recount round
            // keeps what was said before and names who said it. The total column
            // stays the running figure, so all the arithmetic the sheet already
            // uses is unchanged. A clear carries no reading.
            if (changed && entry.Counted is { } reading)
            {
                // The reading is appended on the same connection inside the same queued work item,
                // right after its update.
                AppendReading(connection, entry, reading, readingUid, recordedAt);
            }

            return changed;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Appends one reading to the line's history, numbered per line and per
    /// round, in the sheet's current round.
    /// </summary>
    private static void AppendReading(
        DatastoreConnection connection,
        CountEntry entry,
        Quantity said,
        Guid readingUid,
        DateTimeOffset recordedAt)
    {
        // INSERT ... SELECT takes the line uid and the count's current round from the joined rows,
        // and writes nothing if no line matches. The sequence is the highest sequence for that
        // line in that round plus one: with two readings already in round 1 the next gets 3, and
        // after OpenRecount raises the round to 2 the first reading there gets 1.
        SecurityRowStamp.Execute(connection,
            "INSERT INTO stock_count_reading (\n" +
            "  uid, line_uid, round, sequence, mode, quantity_e6, counter_uid, recorded_at_utc)\n" +
            "SELECT ?1,\n" +
            "       line.uid,\n" +
            "       sheet.round,\n" +
            "       (SELECT coalesce(max(prior.sequence), 0) + 1\n" +
            "          FROM stock_count_reading prior\n" +
            "         WHERE prior.line_uid = line.uid AND prior.round = sheet.round),\n" +
            "       ?4, ?5, ?6, ?7\n" +
            "  FROM stock_count_line line\n" +
            "  JOIN stock_count sheet ON sheet.uid = line.count_uid\n" +
            " WHERE line.count_uid = ?2 AND line.product_uid = ?3 AND line.batch_uid IS ?8;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, readingUid);
                SecurityRowStamp.BindUid(statement, 2, entry.CountUid);
                SecurityRowStamp.BindUid(statement, 3, entry.ProductUid);
                // Mode 2 marks a reading that was added to the total, and mode 1 one that replaced
                // it.
                raw.sqlite3_bind_int(statement, 4, entry.Accumulate ? 2 : 1);
                // The history keeps the figure given in this reading, not the running total now on
                // the line.
                raw.sqlite3_bind_int64(statement, 5, said.ToBase().ScaledUnits);
                SecurityRowStamp.BindUid(statement, 6, entry.CounterUid);
                raw.sqlite3_bind_int64(statement, 7, CountInstants.ToMicroseconds(recordedAt));
                BindBatch(statement, 8, entry.BatchUid);
            });
    }

    /// <summary>
    /// Binds a batch identifier, or <c>NULL</c> for a product-level line.
    /// </summary>
    private static void BindBatch(
        SQLitePCL.sqlite3_stmt statement,
        int index,
        Guid? batchUid)
    {
        // Every batch comparison in this class uses IS, so binding NULL here selects the
        // product-level line.
        if (batchUid is { } value)
        {
            SecurityRowStamp.BindUid(statement, index, value);
        }
        else
        {
            raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <summary>The audited count's state, adjustment and snapshot choices.</summary>
    private const string AppliedSql =
        "UPDATE stock_count SET status = ?2, adjustment_uid = ?3, approver_uid = ?4,\n" +
        "                       uncounted_to_zero = ?5\n" +
        "WHERE uid = ?1 AND status BETWEEN 1 AND 4;";

    /// <summary>
    /// Records the audited count and its adjustment on its own write.
    /// </summary>
    public void MarkApplied(
        Guid countUid,
        Guid adjustmentUid,
        Guid? approverUid,
        bool uncountedToZero)
    {
        // MarkApplied runs AppliedSql as a write of its own and reports no row count. A count
        // outside statuses 1 through 4 is therefore left as it is, without any error.
        writer.Submit(connection => SecurityRowStamp.Execute(connection, AppliedSql, statement =>
            BindApplied(statement, countUid, adjustmentUid, approverUid, uncountedToZero)))
            .GetAwaiter().GetResult();
    }

    /// <summary>The audited count's statement, for the post path's own write.</summary>
    public static FinalisationRow AppliedRow(
        Guid countUid,
        Guid adjustmentUid,
        Guid? approverUid,
        bool uncountedToZero) => new(AppliedSql, statement =>
            BindApplied(statement, countUid, adjustmentUid, approverUid, uncountedToZero));

    /// <summary>Binds the audited count's state, adjustment and choices.</summary>
    private static void BindApplied(
        SQLitePCL.sqlite3_stmt statement,
        Guid countUid,
        Guid adjustmentUid,
        Guid? approverUid,
        bool uncountedToZero)
    {
        // MarkApplied and AppliedRow both use this binder, so the direct write and the row handed
        // to the post path bind the same values in the same slots.
        SecurityRowStamp.BindUid(statement, 1, countUid);
        raw.sqlite3_bind_int(statement, 2, (int)StockCountStatus.Applied);
        SecurityRowStamp.BindUid(statement, 3, adjustmentUid);
        // A missing approver is bound through the nullable helper, so the approver column can be
        // NULL.
        CatalogRead.BindNullableUid(statement, 4, approverUid);
        raw.sqlite3_bind_int(statement, 5, uncountedToZero ? 1 : 0);
    }

    /// <summary>
    /// Whether the count is still open on this connection.
    /// </summary>
    /// <remarks>
    /// Used inside the adjustment's own write transaction, on ITS connection,
    /// so the load and the link stamping cannot be separated by another
    /// session applying or cancelling the same count.
    /// </remarks>
    internal static bool IsOpenWithin(DatastoreConnection connection, Guid countUid) =>
        CatalogRead.Many(
            connection,
            "SELECT 1 FROM stock_count WHERE uid = ?1 AND status BETWEEN 1 AND 4;",
            statement => SecurityRowStamp.BindUid(statement, 1, countUid),
            statement => raw.sqlite3_column_int(statement, 0)).Count > 0;

    /// <inheritdoc />
    public void Cancel(Guid countUid)
    {
        // Reviewed sheets cancel too: discarding a reviewed verdict loses
        // nothing an adjustment wrote, because a reviewed sheet wrote none.
        const string sql = "UPDATE stock_count SET status = ?2 WHERE uid = ?1 AND status BETWEEN 1 AND 4;";

        // Only counts in statuses 1 through 4 change. Cancelling an unknown, applied or already
        // cancelled count updates nothing and reports nothing.
        writer.Submit(connection => SecurityRowStamp.Execute(connection, sql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, countUid);
            raw.sqlite3_bind_int(statement, 2, (int)StockCountStatus.Cancelled);
        })).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void MoveTo(Guid countUid, StockCountStatus status, Guid actorUid)
    {
        // A move may only happen on a sheet that is still open, and only to a
        // status that is also still open — moving through reviewed cannot reach
        // an audited state except via the apply path that records the
        // adjustment.
        const string sql =
            "UPDATE stock_count SET status = ?2\n" +
            "WHERE uid = ?1 AND status BETWEEN 1 AND 4 AND ?2 BETWEEN 1 AND 4;";

        // The update changes nothing if either the sheet's current status or the target status is
        // outside 1 through 4. The caller is not told whether anything moved.
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, countUid);
                raw.sqlite3_bind_int(statement, 2, (int)status);
            });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public int OpenRecount(Guid countUid, IReadOnlyList<Guid> productUids, Guid actorUid)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty list returns 0 before the header is touched, so the status and the round stay
        // as they were.
        if (productUids.Count == 0)
        {
            return 0;
        }

        // Reopens a sheet that is already at or past review, and clears the
        // counted quantity (and the counted-at timestamp) of the listed
        // lines. The round counter advances so the portal can show recount
        // history; the document number plus round is the audit anchor.
        return writer.Submit(connection =>
        {
            // Only a count in status 3 or 4 is reopened. It goes to status 2, the status that
            // Record and ImportReadings require, and its round goes up by one, so new readings
            // number from 1 again.
            SecurityRowStamp.Execute(connection,
                "UPDATE stock_count SET status = 2, round = round + 1\n" +
                "WHERE uid = ?1 AND status IN (3, 4);",
                statement => SecurityRowStamp.BindUid(statement, 1, countUid));

            // If the count was not in status 3 or 4, or does not exist, no line is cleared and 0
            // is returned.
            if (raw.sqlite3_changes(connection.Handle) == 0)
            {
                return 0;
            }

            // 341: the superseded readings stay in the line's history; the
            // round number marks where each count belonged.
            var marked = 0;
            // Lines are matched by product alone, so every batch line of a listed product is
            // cleared and flagged.
            foreach (var productUid in productUids)
            {
                SecurityRowStamp.Execute(connection,
                    "UPDATE stock_count_line\n" +
                    "SET counted_qty_e6 = NULL, counted_at_utc = NULL, recount_flagged = 1\n" +
                    "WHERE count_uid = ?1 AND product_uid = ?2;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, countUid);
                        SecurityRowStamp.BindUid(statement, 2, productUid);
                    });
                // Affected rows are summed. A product with two batch lines plus a product with one
                // gives 3, and a product not on the sheet adds 0.
                marked += raw.sqlite3_changes(connection.Handle);
            }

            return marked;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public CountSheetExport SheetForExport(Guid countUid, bool mayDisclose)
    {
        // One connection for both reads: the sheet cannot change between them,
        // which is the only way a workbook can promise the rows it wrote are
        // the same rows a counter keys back.
        return writer.ReadInBackground(connection =>
        {
            // A blind count's expected figures are shown only when the caller
            // says it may disclose them; otherwise they go out as zero.
            var blindRows = CatalogRead.Many(
                connection,
                "SELECT blind FROM stock_count WHERE uid = ?1;",
                s => SecurityRowStamp.BindUid(s, 1, countUid),
                s => raw.sqlite3_column_int(s, 0));
            // A count with no row reads as not blind, so disclose comes out true, and the lines
            // query then finds no rows anyway.
            var blind = blindRows.Count > 0 && blindRows[0] == 1;
            // Expected figures go out unless the count is blind and the caller may not disclose
            // them. Not blind, or blind with mayDisclose true, both disclose.
            var disclose = !blind || mayDisclose;

            // SKU first, then a barcode, so the code a counter scans back is a
            // CODE — never an internal identifier.
            const string sqlWithExpected =
                "SELECT COALESCE(\n" +
                "         NULLIF(product.sku, ''),\n" +
                "         (SELECT barcode.value\n" +
                "            FROM product_barcode barcode\n" +
                "           WHERE barcode.product_uid = line.product_uid\n" +
                "           ORDER BY barcode.quantity_multiplier, barcode.value\n" +
                "           LIMIT 1),\n" +
                "         ''),\n" +
                "       coalesce(batch.batch_no, ''), line.product_name, line.unit_name,\n" +
                "       line.unit_precision, line.expected_qty_e6,\n" +
                "       COALESCE((SELECT barcode.value\n" +
                "                   FROM product_barcode barcode\n" +
                "                  WHERE barcode.product_uid = line.product_uid\n" +
                "                  ORDER BY barcode.quantity_multiplier, barcode.value\n" +
                "                  LIMIT 1), '')\n" +
                "FROM stock_count_line line\n" +
                "LEFT JOIN product ON product.uid = line.product_uid\n" +
                "LEFT JOIN batch ON batch.uid = line.batch_uid\n" +
                "WHERE line.count_uid = ?1\n" +
                "ORDER BY line.product_name COLLATE NOCASE,\n" +
                "         line.batch_uid IS NULL,\n" +
                "         batch.expires_on IS NULL, batch.expires_on, batch.batch_no,\n" +
                "         line.uid;";

            // This text matches the query above except that it leaves out expected_qty_e6. The
            // barcode column therefore moves from index 6 to index 5. The code column uses the SKU
            // unless it is NULL or empty (NULLIF turns an empty SKU into NULL), then the barcode
            // with the lowest quantity_multiplier and then value, and finally an empty string.
            // LEFT JOIN keeps lines whose product or batch row is missing.
            const string sqlWithoutExpected =
                "SELECT COALESCE(\n" +
                "         NULLIF(product.sku, ''),\n" +
                "         (SELECT barcode.value\n" +
                "            FROM product_barcode barcode\n" +
                "           WHERE barcode.product_uid = line.product_uid\n" +
                "           ORDER BY barcode.quantity_multiplier, barcode.value\n" +
                "           LIMIT 1),\n" +
                "         ''),\n" +
                "       coalesce(batch.batch_no, ''), line.product_name, line.unit_name,\n" +
                "       line.unit_precision,\n" +
                "       COALESCE((SELECT barcode.value\n" +
                "                   FROM product_barcode barcode\n" +
                "                  WHERE barcode.product_uid = line.product_uid\n" +
                "                  ORDER BY barcode.quantity_multiplier, barcode.value\n" +
                "                  LIMIT 1), '')\n" +
                "FROM stock_count_line line\n" +
                "LEFT JOIN product ON product.uid = line.product_uid\n" +
                "LEFT JOIN batch ON batch.uid = line.batch_uid\n" +
                "WHERE line.count_uid = ?1\n" +
                "ORDER BY line.product_name COLLATE NOCASE,\n" +
                "         line.batch_uid IS NULL,\n" +
                "         batch.expires_on IS NULL, batch.expires_on, batch.batch_no,\n" +
                "         line.uid;";

            // Both queries sort the same way as LinesOf, so the workbook lists lines in the order
            // the sheet shows them.
            var sql = disclose ? sqlWithExpected : sqlWithoutExpected;

            var lines = CatalogRead.Many(
                connection,
                sql,
                s => SecurityRowStamp.BindUid(s, 1, countUid),
                s =>
                {
                    // The unit is rebuilt from the line's stored unit name and precision, not from
                    // the product's current unit.
                    var unit = Unit.CreateBase(
                        raw.sqlite3_column_text(s, 3).utf8_to_string(),
                        raw.sqlite3_column_int(s, 4));
                    // Hidden expected figures are returned as a zero quantity in the line's unit,
                    // never as null.
                    var expected = disclose
                        ? Quantity.FromScaledUnits(raw.sqlite3_column_int64(s, 5), unit)
                        : Quantity.Zero(unit);

                    // The barcode is read from column 6 or 5, depending on which query ran.
                    return new CountSheetLine(
                        raw.sqlite3_column_text(s, 0).utf8_to_string(),
                        raw.sqlite3_column_text(s, 2).utf8_to_string(),
                        unit.Code,
                        expected,
                        raw.sqlite3_column_text(s, 1).utf8_to_string(),
                        raw.sqlite3_column_text(s, disclose ? 6 : 5).utf8_to_string());
                });

            return new CountSheetExport(lines, disclose);
        });
    }

    /// <inheritdoc />
    public CountImportOutcome ImportReadings(CountSheetImport import)
    {
        // The whole import runs in one write transaction. The log row is inserted first, then each
        // file line replaces its line's counted figure, and every line that moved also gets a
        // reading.
        ArgumentNullException.ThrowIfNull(import);

        // One instant and one uid decided before the write, so every row this
        // file keys — and its log entry — share them.
        var importedAt = clock.Effective;
        var importUid = ids.NewId();

        // One reading uid per line, decided before the write.
        var readingUids = import.Lines.Select(_ => ids.NewId()).ToArray();

        // readingUids is indexed by position in the file, so a skipped line leaves its uid unused
        // and the uids of later lines do not shift.
        return writer.Submit(connection =>
        {
            // This transaction stays open from the log insert through every line update, and it is
            // committed or rolled back only once.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // The log row goes FIRST: its operation key is unique, so a
                // repeat stops here before a single total has moved. 224 is a
                // refusal of a repeat, not a failure of the batch.
                SecurityRowStamp.Execute(connection,
                    "INSERT INTO stock_count_import (\n" +
                    "  uid, count_uid, operation_key, file_hash, rows, imported_at_utc, actor_uid)\n" +
                    "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7);",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, importUid);
                        SecurityRowStamp.BindUid(statement, 2, import.CountUid);
                        raw.sqlite3_bind_text(statement, 3, import.OperationKey);
                        raw.sqlite3_bind_text(statement, 4, import.FileHash);
                        // rows records how many lines the file held, not how many moved. A file of
                        // 10 lines with 3 skipped logs 10 and reports 7.
                        raw.sqlite3_bind_int(statement, 5, import.Lines.Count);
                        raw.sqlite3_bind_int64(statement, 6, CountInstants.ToMicroseconds(importedAt));
                        SecurityRowStamp.BindUid(statement, 7, import.ActorUid);
                    });
            }
            catch (Exception exception)
            {
                // The transaction is rolled back before the error is classified, so a repeat
                // leaves nothing behind.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                // IsRepeatedImport decides by the message alone. The text must mention both a
                // failed UNIQUE constraint and operation_key, with case ignored.
                if (!IsRepeatedImport(exception))
                {
                    throw;
                }

                // A repeat comes back as a refusal with row 0 and an empty code, not as an
                // exception.
                return CountImportOutcome.Refused(
                    CountImportVerdict.AlreadyImported,
                    rowNumber: 0,
                    code: string.Empty);
            }

            // This block runs inside the transaction begun above, since the first try ended
            // without committing.
            try
            {
                var imported = 0;
                for (var index = 0; index < import.Lines.Count; index++)
                {
                    var line = import.Lines[index];

                    // Batch matched where the file names one, so two lots of
                    // the same product keep their own figures (511). Open only:
                    // a shelf scan must not write into a sheet a counter has
                    // not opened (275).
                    SecurityRowStamp.Execute(connection,
                        "UPDATE stock_count_line\n" +
                        "SET counted_qty_e6 = ?3, counted_at_utc = ?4\n" +
                        "WHERE count_uid = ?1 AND product_uid = ?2 AND batch_uid IS ?5\n" +
                        "  AND (SELECT status FROM stock_count WHERE uid = ?1) = 2;",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, import.CountUid);
                            SecurityRowStamp.BindUid(statement, 2, line.ProductUid);
                            // An import replaces the counted figure and never adds to it. A line
                            // counted at 5 becomes 7 when the file says 7.
                            raw.sqlite3_bind_int64(statement, 3, line.Counted.ToBase().ScaledUnits);
                            raw.sqlite3_bind_int64(statement, 4, CountInstants.ToMicroseconds(importedAt));
                            BindBatch(statement, 5, line.BatchUid);
                        });

                    // No changed row also covers the case where the count is not in status 2.
                    // Every line is then skipped, but the log row still commits below.
                    if (raw.sqlite3_changes(connection.Handle) == 0)
                    {
                        // A line for a product this sheet does not hold, or one
                        // not open: skipped. A line that moved is also appended,
                        // under ITS OWN uid.
                        continue;
                    }

                    imported++;
                    // Each reading takes the uid made for its position in the file.
                    AppendImportedReading(connection, import, line, readingUids[index], importedAt);
                }

                // The commit runs even when no line moved. The logged operation key then makes any
                // retry with the same key return AlreadyImported.
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                // The reported count is the number of lines that moved, which can be lower than
                // the logged rows.
                return new CountImportOutcome(CountImportVerdict.Imported, imported, 0, string.Empty);
            }
            catch
            {
                // Atomic: a malformed row a file did not catch still unwinds
                // every line it moved, and the log row with them.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                // The rollback also undoes the log row, so a retry with the same operation key is
                // accepted.
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Appends one imported entry to the line's history, in the sheet's current
    /// round, so an imported figure is exported and shown like any other.
    /// </summary>
    private static void AppendImportedReading(
        DatastoreConnection connection,
        CountSheetImport import,
        CountImportLine line,
        Guid readingUid,
        DateTimeOffset importedAt)
    {
        // Rounds and sequences are numbered as in AppendReading. Mode is fixed at 1, the same
        // value as a replacing reading, and the counter recorded is the import's actor.
        SecurityRowStamp.Execute(connection,
            "INSERT INTO stock_count_reading (\n" +
            "  uid, line_uid, round, sequence, mode, quantity_e6, counter_uid, recorded_at_utc)\n" +
            "SELECT ?1,\n" +
            "       line.uid,\n" +
            "       sheet.round,\n" +
            "       (SELECT coalesce(max(prior.sequence), 0) + 1\n" +
            "          FROM stock_count_reading prior\n" +
            "         WHERE prior.line_uid = line.uid AND prior.round = sheet.round),\n" +
            "       1, ?4, ?5, ?6\n" +
            "  FROM stock_count_line line\n" +
            "  JOIN stock_count sheet ON sheet.uid = line.count_uid\n" +
            " WHERE line.count_uid = ?2 AND line.product_uid = ?3 AND line.batch_uid IS ?7;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, readingUid);
                SecurityRowStamp.BindUid(statement, 2, import.CountUid);
                SecurityRowStamp.BindUid(statement, 3, line.ProductUid);
                raw.sqlite3_bind_int64(statement, 4, line.Counted.ToBase().ScaledUnits);
                SecurityRowStamp.BindUid(statement, 5, import.ActorUid);
                raw.sqlite3_bind_int64(statement, 6, CountInstants.ToMicroseconds(importedAt));
                BindBatch(statement, 7, line.BatchUid);
            });
    }

    /// <summary>
    /// Whether an exception is the operation log refusing a repeated key.
    /// </summary>
    private static bool IsRepeatedImport(Exception exception) =>
        exception.Message.Contains("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase)
            && exception.Message.Contains("operation_key", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public int PlaceInSection(Guid countUid, string? section, IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty list returns 0 without opening a transaction.
        if (productUids.Count == 0)
        {
            return 0;
        }

        return writer.Submit(connection =>
        {
            // One transaction covers every listed product, so either all of them move or, on
            // failure, none do.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var moved = 0;
                foreach (var productUid in productUids)
                {
                    SecurityRowStamp.Execute(connection,
                        "UPDATE stock_count_line SET section = ?3\n" +
                        "WHERE count_uid = ?1 AND product_uid = ?2;",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, countUid);
                            SecurityRowStamp.BindUid(statement, 2, productUid);
                            // A null section is stored as an empty string. SectionsOf leaves empty
                            // sections out, so null takes the lines out of any named section.
                            raw.sqlite3_bind_text(statement, 3, section ?? string.Empty);
                        });
                    // Rows are counted per line, so a product with three batch lines adds 3, and a
                    // product not on the sheet adds 0.
                    moved += raw.sqlite3_changes(connection.Handle);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return moved;
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void Assign(Guid countUid, CountAssignment assignment, Guid assignedBy, bool assign)
    {
        // The time is captured before queuing. It is stored only when assigning.
        var assignedAt = clock.Effective;

        writer.Submit(connection =>
        {
            // Assigning inserts, or replaces an existing row if the insert conflicts on a
            // uniqueness constraint. Unassigning deletes the row matching count, user and section.
            // A null section becomes an empty string in both cases, so an assignment made without
            // a section can be removed the same way.
            SecurityRowStamp.Execute(connection,
                assign
                    ? "INSERT OR REPLACE INTO stock_count_assignee (\n" +
                      "  count_uid, user_uid, section, assigned_by_uid, assigned_at_utc)\n" +
                      "VALUES (?1, ?2, ?3, ?4, ?5);"
                    : "DELETE FROM stock_count_assignee\n" +
                      "WHERE count_uid = ?1 AND user_uid = ?2 AND section = ?3;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, countUid);
                    SecurityRowStamp.BindUid(statement, 2, assignment.UserUid);
                    raw.sqlite3_bind_text(statement, 3, assignment.Section ?? string.Empty);
                    // Slots 4 and 5 exist only in the insert statement, so the delete binds the
                    // first three and nothing more.
                    if (assign)
                    {
                        SecurityRowStamp.BindUid(statement, 4, assignedBy);
                        raw.sqlite3_bind_int64(statement, 5, CountInstants.ToMicroseconds(assignedAt));
                    }
                });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<CountAssignment> AssigneesOf(Guid countUid) => writer.Read(connection => CatalogRead.Many(
        connection,
        "SELECT user_uid, section FROM stock_count_assignee\n" +
        "WHERE count_uid = ?1\n" +
        "ORDER BY section COLLATE NOCASE, user_uid;",
        statement => SecurityRowStamp.BindUid(statement, 1, countUid),
        statement => new CountAssignment(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            raw.sqlite3_column_text(statement, 1).utf8_to_string())));

    /// <inheritdoc />
    public IReadOnlyList<string> SectionsOf(Guid countUid) => writer.Read(connection => CatalogRead.Many(
        connection,
        "SELECT DISTINCT section FROM stock_count_line\n" +
        "WHERE count_uid = ?1 AND section <> ''\n" +
        "ORDER BY section COLLATE NOCASE;",
        statement => SecurityRowStamp.BindUid(statement, 1, countUid),
        statement => raw.sqlite3_column_text(statement, 0).utf8_to_string()));

    /// <inheritdoc />
    public IReadOnlyList<CountingLine> SheetForCounting(Guid countUid, string? section = null) =>
        writer.Read(connection => CatalogRead.Many(
            connection,
            "SELECT product_uid, product_name, unit_name, counted_qty_e6, unit_precision\n" +
            "FROM stock_count_line\n" +
            "WHERE count_uid = ?1 AND (?2 IS NULL OR section = ?2)\n" +
            "ORDER BY product_name COLLATE NOCASE, uid;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, countUid);
                // A null section binds NULL, which makes ?2 IS NULL true and returns every line.
                // An empty string returns only lines that have no section.
                if (section is null)
                {
                    raw.sqlite3_bind_null(statement, 2);
                }
                else
                {
                    raw.sqlite3_bind_text(statement, 2, section);
                }
            },
            statement => new CountingLine(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                    ? null
                    : Quantity.FromScaledUnits(
                        raw.sqlite3_column_int64(statement, 3),
                        Unit.CreateBase(
                            raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                            raw.sqlite3_column_int(statement, 4))))));

    /// <summary>
    /// LinesOf is called by Find on the same read connection as the header. It sorts like the
    /// export queries, so display and workbook agree.
    /// </summary>
    private IReadOnlyList<StockCountLine> LinesOf(DatastoreConnection connection, Guid countUid) => CatalogRead.Many(
            connection,
            "SELECT line.uid, line.product_uid, line.product_name, line.unit_name,\n" +
            "       line.unit_precision, line.expected_qty_e6, line.counted_qty_e6,\n" +
            "       line.unit_cost_e4, line.snapshot_at_utc, line.counted_at_utc,\n" +
            "       line.batch_uid, coalesce(batch.batch_no, ''), line.section,\n" +
            "       line.category_uid, line.category_name\n" +
            "FROM stock_count_line line\n" +
            "LEFT JOIN batch ON batch.uid = line.batch_uid\n" +
            "WHERE line.count_uid = ?1\n" +
            "\n" +
            "-- ⚡ INV-CNT-017: a product's consignments stay TOGETHER and in FEFO order, so\n" +
            "-- a counter walking a shelf of one medicine meets its lot numbers in the order\n" +
            "-- they will be sold. The batch-less remainder sorts LAST within the product,\n" +
            "-- because it is the leftover rather than the first thing to look for.\n" +
            "ORDER BY line.product_name COLLATE NOCASE,\n" +
            "         line.batch_uid IS NULL,\n" +
            "         batch.expires_on IS NULL, batch.expires_on, batch.batch_no,\n" +
            "         line.uid;",
            statement => SecurityRowStamp.BindUid(statement, 1, countUid),
            statement =>
            {
                // Expected and counted quantities share the unit rebuilt from the stored name and
                // precision.
                var unit = Unit.CreateBase(
                    raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                    raw.sqlite3_column_int(statement, 4));
                var expected = Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), unit);
                // A NULL counted value becomes null, which keeps "not counted" apart from a count
                // of zero.
                var counted = raw.sqlite3_column_type(statement, 6) == raw.SQLITE_NULL
                    ? (Quantity?)null
                    : Quantity.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), unit);
                // The constructor's currency is attached to every stored cost read here.
                var cost = raw.sqlite3_column_type(statement, 7) == raw.SQLITE_NULL
                    ? (Money?)null
                    : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency);
                // Both line instants are read back from microseconds, matching how Open, Record
                // and ImportReadings write them.
                var snapshotAt = CountInstants.FromMicroseconds(raw.sqlite3_column_int64(statement, 8));
                var countedAt = raw.sqlite3_column_type(statement, 9) == raw.SQLITE_NULL
                    ? (DateTimeOffset?)null
                    : CountInstants.FromMicroseconds(raw.sqlite3_column_int64(statement, 9));
                var batchUid = raw.sqlite3_column_type(statement, 10) == raw.SQLITE_NULL
                    ? (Guid?)null
                    : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 10));
                // The batch code is an empty string for product-level lines and for batch uids
                // with no batch row.
                var batchCode = raw.sqlite3_column_text(statement, 11).utf8_to_string();
                var section = raw.sqlite3_column_text(statement, 12).utf8_to_string();
                var categoryUid = raw.sqlite3_column_type(statement, 13) == raw.SQLITE_NULL
                    ? (Guid?)null
                    : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 13));
                var categoryName = raw.sqlite3_column_text(statement, 14).utf8_to_string();

                // The unit name column is not passed separately, because it already lives in the
                // quantities' unit.
                return new StockCountLine(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                    raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                    expected,
                    counted,
                    cost,
                    snapshotAt,
                    countedAt,
                    batchUid,
                    batchCode,
                    section,
                    categoryUid,
                    categoryName);
            });

    /// <summary>
    /// The columns are read by position, so the SELECT lists in Find and List must keep this order.
    /// Lines are always empty here, and the stored day number is turned back into the business day
    /// Open wrote.
    /// </summary>
    private static StockCount ReadHeader(SQLitePCL.sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        raw.sqlite3_column_text(statement, 1).utf8_to_string(),
        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
        (StockCountStatus)raw.sqlite3_column_int(statement, 4),
        raw.sqlite3_column_int(statement, 5) == 1,
        CatalogRead.NullableUid(statement, 6),
        Array.Empty<StockCountLine>(),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 7)));
}
