/*
 * Builds the sales suite's reports (the sales list, grouped sales, payment methods, voids,
 * returns, held orders, custom items and price deviations) from SQLite queries run on the
 * connection that DatastoreWriter.ReadInBackground hands to each public reader. Each reader fills
 * a list of predicate texts and a parallel list of bind callbacks through SalesReportPredicates,
 * composes them into one statement and maps rows into report records with the shared Uid, Text and
 * NameOf helpers. Grouped reports fold rows into GroupAccumulator objects keyed by GroupKey, then
 * add quantities, folded stock cost and returns in later passes before ordering and trimming the
 * rows. Money columns are read as scaled integers and tagged with the injected currency.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Reporting;

/// <summary>The sales list and its groupings, voids, returns, held orders, custom items and price
/// deviations, read from the local datastore.</summary>
[EditionFeature(Feature.Reports)]
public sealed class SqliteSalesReportSuiteStore : ISalesReportSuiteStore
{
    // Grouped reads fold at most this many rows from the database.
    private const int GroupCeiling = 20_000;

    // Fifteen-minute buckets, so the hour is taken in the business zone even where its offset is
    // not a whole number of hours.
    private const long HourBucketMicroseconds = 900_000_000L;
    /// <summary>
    /// The same fifteen minutes in milliseconds; KeyOf multiplies a bucket number by this to get
    /// the bucket's start instant. Example: bucket 2 gives 1_800_000 ms, half an hour past the
    /// epoch, which in a zone at +5:30 reads as local 06:00 and so hour 6. A whole-hour bucket from
    /// 00:00 to 01:00 UTC would span 05:30 to 06:30 local and mix two local hours into one key.
    /// </summary>
    private const long HourBucketMilliseconds = 900_000L;

    // Cost effect per stock movement, taken from successful cost-fold runs only.
    private const string ActiveCostEffectBody = """
        (
            SELECT i.stock_ledger_uid AS movement_uid, sum(i.cost_effect_e4) AS effect_e4
            FROM cost_fold_input AS i
            JOIN cost_fold_run AS r ON r.uid = i.run_uid
            WHERE r.outcome = 1
            GROUP BY i.stock_ledger_uid
            HAVING count(i.cost_effect_e4) > 0)
        """;

    /// <summary>
    /// Source of the connection: every public reader runs all of its queries inside one
    /// ReadInBackground callback, so the private helpers all receive that same connection and never
    /// open their own.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Read for each report's as-of stamp, for held-order ages and, through the calendar, for the
    /// current business day on grouped reports.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Supplies the business time zone for hour-of-day keys and the business day of the effective
    /// instant shown on grouped reports.
    /// </summary>
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Invoked on every week key rather than read once at construction, so each StartOfWeek call
    /// sees whatever first day of the week the delegate returns at that moment.
    /// </summary>
    private readonly Func<DayOfWeek> firstDayOfWeek;
    /// <summary>
    /// Every Money built from a scaled database column, and every zero amount, is tagged with this
    /// currency.
    /// </summary>
    private readonly Currency currency;

    /// <summary>
    /// The writer, clock, calendar and week-start delegate are rejected when null; the currency is
    /// stored as given.
    /// </summary>
    public SqliteSalesReportSuiteStore(
        DatastoreWriter writer,
        IClock clock,
        BusinessDayCalendar calendar,
        Func<DayOfWeek> firstDayOfWeek,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        this.writer = writer;
        this.clock = clock;
        this.calendar = calendar;
        this.firstDayOfWeek = firstDayOfWeek;
        this.currency = currency;
    }

    /// <summary>
    /// Lists finalised sales newest first up to the row limit, with each sale's tender names beside
    /// it, and adds whole-period totals and counts of voided and non-zero-status sales. The list,
    /// the tender lookup, the excluded counts and the totals are separate queries built from the
    /// same filter, so the totals can describe more sales than the list shows.
    /// </summary>
    public SalesDetailReport ReadDetail(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        // A zero or negative limit falls back to 5000 rows; for example a RowLimit of 0 lists up
        // to 5000 sales, while 200 lists up to 200.
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            // Cashier names are resolved in memory from a single read of all users rather than by
            // a join in every query.
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
            SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain: false);
            // Parameters are numbered from 1 in bind order, so the LIMIT placeholder takes the
            // number after all predicate binds and its bind must be added last; with three
            // predicate binds the limit becomes ?4.
            int limitIndex = binds.Count + 1;
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

            // The tender names of the listed sales only, in payment line order.
            Dictionary<Guid, IReadOnlyList<string>> tenders = ReadTendersOfListedSales(connection, filter, limit);

            // Column 8 counts the sale's lines through a correlated subquery, and column 10 adds
            // item and invoice discounts into a single amount.
            IReadOnlyList<SaleDetailRow> sales = CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT sale.uid, sale.business_number, sale.business_day, sale.occurred_at_utc,
                           sale.customer_uid, sale.customer_name, sale.user_uid, sale.register_uid,
                           (SELECT count(*) FROM sale_line WHERE sale_line.sale_uid = sale.uid),
                           sale.subtotal_e4,
                           sale.item_discount_e4 + sale.invoice_discount_e4,
                           sale.tax_e4,
                           sale.total_e4
                    FROM sale
                    """,
                    predicates,
                    FormattableString.Invariant($"""
                        ORDER BY sale.business_day DESC, sale.occurred_at_utc DESC, sale.uid
                        LIMIT ?{limitIndex};
                        """)),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement =>
                {
                    // A NULL uid column is read as Guid.Empty by Uid, so a sale without a customer
                    // or register carries the empty id, and NameOf then gives an empty cashier
                    // name.
                    Guid saleUid = Uid(statement, 0);
                    Guid cashierUid = Uid(statement, 6);
                    return new SaleDetailRow(
                        saleUid,
                        Text(statement, 1),
                        DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
                        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3)),
                        Uid(statement, 4),
                        Text(statement, 5),
                        cashierUid,
                        NameOf(people, cashierUid),
                        Uid(statement, 7),
                        sqlite3_column_int(statement, 8),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 9), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 10), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 11), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 12), currency),
                        tenders.TryGetValue(saleUid, out IReadOnlyList<string>? names) ? names : []);
                });

            (int voidedExcluded, int not) = ReadExcludedCounts(connection, filter);

            // The period's takings summed over all of it, never over the listed rows only.
            SalesGroupRow whole = ReadGrainTotal(connection, filter, lineGrain: false, "FROM sale", includeCost: false, out _);

            // The transaction count is taken from the whole-period total rather than from the
            // listed rows, so it still counts every sale when the row limit trims the list.
            return new SalesDetailReport(
                SalesSuiteVerdict.Available,
                filter.Range,
                sales,
                whole,
                whole.Transactions,
                voidedExcluded,
                not,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Builds a grouped sales report. Payment-method grouping goes to TenderReport; every other
    /// grouping folds the period's figures by key, then adds quantities and cost, returns and
    /// returned figures onto the same accumulators before reading the totals. The order of the
    /// passes matters: the later passes only fill groups that ReadFigures created, except that
    /// AddReturns may add return-only periods for the time groupings.
    /// </summary>
    public SalesGroupReport ReadGroup(SalesGroupRequest request, bool includeCost)
    {
        SalesGrouping grouping = request.Grouping;
        // The grouped table defaults to 500 rows when no positive limit is asked for; a request of
        // 0 gives 500 rows, one of 50 gives 50.
        int limit = Clamp(request.RowLimit, 500);

        if (grouping == SalesGrouping.PaymentMethod)
        {
            return TenderReport(request, limit);
        }

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            // Creates one accumulator per group key with its label, transactions and money
            // figures; groupsInWholeSet counts every group that matches, not only those folded
            // under GroupCeiling.
            Dictionary<GroupKey, GroupAccumulator> folded = ReadFigures(connection, request, out int groupsInWholeSet);

            // Adds quantities, line counts and, when includeCost is set, folded cost, only to
            // groups already present in folded.
            AddQuantitiesAndCost(connection, request, folded, includeCost);
            // Returns per group are added only when the filter allows them; otherwise HasReturns
            // stays false and each row's returns show as unavailable rather than zero.
            AddReturns(connection, request, folded);

            // Returned quantities, values and cost are attributed per return line, so the line
            // groupings carry them; a category or brand takes those of its returned products.
            bool returnsAttributed = SalesGroupings.GrainOf(grouping) is SalesFigureGrain.Line && SalesReportPredicates.ReturnsAttributable(request.Filter);
            // Product reads returned figures straight from its return lines; Category and Brand,
            // the other line groupings, go through AddFamilyReturns, which reads them per product
            // and adds each product's figures to the group its line was sold under.
            if (returnsAttributed && grouping == SalesGrouping.Product)
            {
                AddReturnedFigures(connection, request, folded, includeCost);
            }
            else if (returnsAttributed)
            {
                AddFamilyReturns(connection, request, folded, includeCost);
            }

            // Flagged again after every pass because AddReturns can create accumulators for
            // return-only periods that AddFoldedCost never saw; with no movements their counts are
            // 0 and 0, so their cost shows as zero instead of unavailable.
            if (includeCost)
            {
                foreach (GroupAccumulator row in folded.Values)
                {
                    row.HasCost = true;
                }
            }

            // Line grain here decides which projection ReadGrainTotal uses and whether a separate
            // sale-grain total must also be read.
            bool lineGrain = SalesGroupings.GrainOf(grouping) is SalesFigureGrain.Line;
            string from = GroupSources(grouping).From;

            // Totals come from their own unlimited queries over the same filter, so they also
            // cover groups cut by the row limit or by GroupCeiling.
            SalesGroupRow total = ReadGrainTotal(connection, request.Filter, lineGrain, from, includeCost, out int unfoldedDays);
            int unfoldedReturnedDays = 0;
            if (returnsAttributed)
            {
                // Returned taxable value and returned cost are laid onto the total through a
                // record copy; the returned cost stays null when any matching return movement
                // lacks a folded cost.
                total = ReadReturnedTotals(connection, request.Filter, includeCost, total, out unfoldedReturnedDays);
            }

            // For a sale-grain grouping the undated total is the same row, so its unfolded-day
            // count starts equal to the total's.
            int undatedUnfoldedDays = unfoldedDays;
            // Line-grain groupings also read a sale-grain total straight from the sale table, so
            // the report carries both the line-summed total and the document total.
            SalesGroupRow undated = lineGrain
                ? ReadGrainTotal(connection, request.Filter, lineGrain: false, "FROM sale", includeCost, out undatedUnfoldedDays)
                : total;

            // A returned value without its returned cost leaves the margin incomplete.
            bool unallocatable = total.ReturnedTaxable is not null && total.ReturnedCost is null;
            // Cost is Projected only when both totals carry a cost and no returned value is left
            // without a returned cost; any unfolded movement in either total, or such a return,
            // makes it NotProjected. Without includeCost it is Withheld whatever the data holds.
            CostAvailability cost = includeCost
                ? (total.Cost is null || undated.Cost is null || unallocatable ? CostAvailability.NotProjected : CostAvailability.Projected)
                : CostAvailability.Withheld;

            // Lines missing the recorded category or brand name are counted only for those two
            // groupings; every other grouping reports zero.
            int lines = grouping is SalesGrouping.Category or SalesGrouping.Brand
                ? ReadLinesWithoutSnapshot(connection, request)
                : 0;

            // All folded groups are ordered before the limit is applied, so the listed rows are
            // the top of the whole folded set and not of an arbitrary part of it.
            List<SalesGroupRow> rows = Order(folded.Values, grouping)
                .Take(limit)
                .Select(each => each.ToRow(currency, people, grouping))
                .ToList();

            // Time groupings report the number of folded periods, which includes return-only
            // periods added by AddReturns; entity groupings use the count from ReadFigures, which
            // comes from an unlimited query.
            int whole = IsDerived(grouping) ? folded.Count : groupsInWholeSet;

            // The largest of the three unfolded-day counts is passed on, so a day missing folded
            // cost in the total, the undated total or the returned cost is not hidden by the
            // others.
            return new SalesGroupReport(
                SalesSuiteVerdict.Available,
                grouping,
                request.Range,
                rows,
                total,
                undated,
                whole,
                lines,
                clock.Effective,
                currency,
                cost,
                Math.Max(Math.Max(unfoldedDays, undatedUnfoldedDays), unfoldedReturnedDays),
                includeCost ? SqliteSalesReportStore.UncostedMovements(connection, request.Filter) : 0,
                calendar.DayOf(clock.Effective),
                null,
                grouping is SalesGrouping.Category or SalesGrouping.Brand ? ReadSnapshotFrom(connection, grouping) : null);
        });
    }

    /// <summary>
    /// Lists void records newest first, filtered by the void record's own days and by register and
    /// cashier only; count, value and closed-session count come from a separate unlimited query
    /// over the same predicates.
    /// </summary>
    public VoidReport ReadVoids(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            // Void records are filtered on their own day columns through Days, not on the voided
            // sale's finalised days, so a void is listed on the day it was recorded.
            SalesReportPredicates.Days(predicates, binds, "void_record", filter.Range);
            VoidDimensions(predicates, binds, filter);
            // The LIMIT placeholder follows the day and dimension binds, as in every other list
            // query here.
            int limitIndex = binds.Count + 1;
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

            IReadOnlyList<VoidRow> rows = CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT void_record.sale_uid, void_record.sale_number, void_record.business_day,
                           void_record.occurred_at_utc, void_record.reason, void_record.user_uid,
                           void_record.approver_uid, void_record.was_closed_session,
                           void_record.total_e4
                    FROM void_record
                    """,
                    predicates,
                    FormattableString.Invariant($"""
                        ORDER BY void_record.business_day DESC, void_record.occurred_at_utc DESC,
                                 void_record.uid
                        LIMIT ?{limitIndex};
                        """)),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement =>
                {
                    // Operator and approver are both looked up in the same user map; an empty
                    // approver id is given an empty name directly.
                    Guid operatorUid = Uid(statement, 5);
                    Guid approverUid = Uid(statement, 6);
                    return new VoidRow(
                        Uid(statement, 0),
                        Text(statement, 1),
                        DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
                        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3)),
                        Text(statement, 4),
                        operatorUid,
                        NameOf(people, operatorUid),
                        approverUid,
                        approverUid == Guid.Empty ? string.Empty : NameOf(people, approverUid),
                        sqlite3_column_int(statement, 7) != 0,
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 8), currency));
                });

            (int voidCount, long total, int closed) = ReadVoidTotals(connection, filter);

            // The totals come from ReadVoidTotals, so they describe every matching void and not
            // only the rows within the limit.
            return new VoidReport(
                SalesSuiteVerdict.Available,
                filter.Range,
                rows,
                Money.FromScaledUnits(total, currency),
                voidCount,
                closed,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Lists one row per return line joined to its document, newest document first and then by line
    /// number within it, applying line-level return filters; the line count, document count and
    /// value come from ReadReturnTotals.
    /// </summary>
    public ReturnReport ReadReturns(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            // Return documents are filtered on their own days, independent of the day of the sale
            // they refer to.
            SalesReportPredicates.Days(predicates, binds, "return_document", filter.Range);
            SalesReportPredicates.ReturnDimensions(predicates, binds, filter, lineGrain: true);
            int limitIndex = binds.Count + 1;
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

            IReadOnlyList<ReturnRow> rows = CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT return_document.uid, return_document.business_number,
                           return_document.business_day, return_document.occurred_at_utc,
                           return_document.sale_uid, return_document.sale_number,
                           return_document.is_without_invoice, return_document.customer_uid,
                           return_document.customer_name, return_document.user_uid,
                           return_document.approver_uid, return_document.reason,
                           return_line.product_uid, return_line.product_name,
                           return_line.unit_name, return_line.unit_precision, return_line.qty_e6,
                           return_line.net_e4, return_line.tax_e4, return_line.gross_e4,
                           return_line.restocked, return_line.disposition
                    FROM return_line
                    JOIN return_document ON return_document.uid = return_line.return_uid
                    """,
                    predicates,
                    FormattableString.Invariant($"""
                        ORDER BY return_document.business_day DESC, return_document.occurred_at_utc DESC,
                                 return_document.uid, return_line.line_no
                        LIMIT ?{limitIndex};
                        """)),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement =>
                {
                    // The returned quantity is built from the scaled quantity column with a base
                    // unit made from the recorded unit name and its decimal places, so the row
                    // keeps the unit the line was returned in.
                    Guid operatorUid = Uid(statement, 9);
                    return new ReturnRow(
                        Uid(statement, 0),
                        Text(statement, 1),
                        DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
                        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3)),
                        Uid(statement, 4),
                        Text(statement, 5),
                        sqlite3_column_int(statement, 6) != 0,
                        Uid(statement, 7),
                        Text(statement, 8),
                        operatorUid,
                        NameOf(people, operatorUid),
                        Uid(statement, 10),
                        Text(statement, 11),
                        Uid(statement, 12),
                        Text(statement, 13),
                        Quantity.FromScaledUnits(
                            sqlite3_column_int64(statement, 16),
                            TalroVia.Core.Quantities.Unit.CreateBase(Text(statement, 14), sqlite3_column_int(statement, 15))),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 17), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 18), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 19), currency),
                        sqlite3_column_int(statement, 20) != 0,
                        sqlite3_column_int(statement, 21));
                });

            (int lineCount, int documentCount, long gross, int withoutInvoice) = ReadReturnTotals(connection, filter);

            // The totals returned with the rows cover every matching line and document, not only
            // the rows kept under the limit.
            return new ReturnReport(
                SalesSuiteVerdict.Available,
                filter.Range,
                rows,
                Money.FromScaledUnits(gross, currency),
                lineCount,
                documentCount,
                withoutInvoice,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Lists held orders that nobody has claimed, oldest first, each with its age at the report's
    /// instant; no date range applies, only the register and cashier filters, so the report carries
    /// no range.
    /// </summary>
    public HeldOrderReport ReadHeldOrders(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);
            // One instant is captured for the whole report so every row's age and the report stamp
            // agree.
            DateTimeOffset now = clock.Effective;

            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            HeldOrderPredicates(predicates, binds, filter);
            int limitIndex = binds.Count + 1;
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

            IReadOnlyList<HeldOrderRow> rows = CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT held_order.uid, held_order.reference, held_order.name,
                           held_order.customer_display_name, held_order.register_uid,
                           held_order.held_by_uid, held_order.held_at_utc,
                           held_order.line_count, held_order.total_e4
                    FROM held_order
                    """,
                    predicates,
                    FormattableString.Invariant($"""
                        ORDER BY held_order.held_at_utc, held_order.uid
                        LIMIT ?{limitIndex};
                        """)),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement =>
                {
                    Guid operatorUid = Uid(statement, 5);
                    // The hold time is stored in microseconds and converted through
                    // SecurityRowStamp before the age is worked out.
                    DateTimeOffset heldAt = SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 6));
                    // A hold time at or after now gives an age of zero rather than a negative
                    // span.
                    return new HeldOrderRow(
                        Uid(statement, 0),
                        Text(statement, 1),
                        Text(statement, 2),
                        Text(statement, 3),
                        Uid(statement, 4),
                        operatorUid,
                        NameOf(people, operatorUid),
                        heldAt,
                        now > heldAt ? now - heldAt : TimeSpan.Zero,
                        sqlite3_column_int(statement, 7),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 8), currency));
                });

            (int count, long total) = ReadHeldOrderTotals(connection, filter);

            // Count and total come from ReadHeldOrderTotals with the same predicates, so they
            // include orders past the row limit.
            return new HeldOrderReport(
                SalesSuiteVerdict.Available,
                rows,
                Money.FromScaledUnits(total, currency),
                count,
                now,
                currency);
        });
    }

    /// <summary>
    /// Lists custom lines of finalised sales, newest first and one row per line, with each line's
    /// price, net, discount, tax and gross; the line count, document count and gross come from
    /// ReadCustomItemTotals with the same predicates.
    /// </summary>
    public CustomItemReport ReadCustomItems(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
            SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain: true);
            // Added after the sale predicates, so the nil-product test narrows the same line set
            // that ReadCustomItemTotals counts.
            CustomItemPredicate(predicates, binds);
            // The limit placeholder comes after the custom-item bind, so it must be numbered only
            // once every predicate has been added.
            int limitIndex = binds.Count + 1;
            binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

            IReadOnlyList<CustomItemRow> rows = CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT sale.uid, sale.business_number, sale.business_day, sale.occurred_at_utc,
                           sale.user_uid, sale_line.product_name, sale_line.unit_name,
                           sale_line.unit_precision, sale_line.qty_e6, sale_line.unit_price_e4,
                           sale_line.net_e4, sale_line.discount_e4, sale_line.tax_e4,
                           sale_line.gross_e4
                    FROM sale_line
                    JOIN sale ON sale.uid = sale_line.sale_uid
                    """,
                    predicates,
                    FormattableString.Invariant($"""
                        ORDER BY sale.business_day DESC, sale.occurred_at_utc DESC,
                                 sale.uid, sale_line.line_no
                        LIMIT ?{limitIndex};
                        """)),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement =>
                {
                    Guid operatorUid = Uid(statement, 4);
                    return new CustomItemRow(
                        Uid(statement, 0),
                        Text(statement, 1),
                        DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
                        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 3)),
                        operatorUid,
                        NameOf(people, operatorUid),
                        Text(statement, 5),
                        Quantity.FromScaledUnits(
                            sqlite3_column_int64(statement, 8),
                            TalroVia.Core.Quantities.Unit.CreateBase(Text(statement, 6), sqlite3_column_int(statement, 7))),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 9), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 10), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 11), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 12), currency),
                        Money.FromScaledUnits(sqlite3_column_int64(statement, 13), currency));
                });

            (int lineCount, int documentCount, long gross) = ReadCustomItemTotals(connection, filter);

            return new CustomItemReport(
                SalesSuiteVerdict.Available,
                filter.Range,
                rows,
                Money.FromScaledUnits(gross, currency),
                lineCount,
                documentCount,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Reads every matching line with no SQL limit, compares each line's unit price with its bounds
    /// in memory, and trims to the row limit only after sorting, so the matched, uncomparable and
    /// candidate counts describe all lines in the period.
    /// </summary>
    public PriceDeviationReport ReadPriceDeviations(SalesDocumentRequest request)
    {
        ReportFilter filter = request.Filter;
        int limit = Clamp(request.RowLimit);

        return writer.ReadInBackground(connection =>
        {
            IReadOnlyDictionary<Guid, string> people = ReadUserNames(connection);

            // Each line is compared with the product's minimum selling price and with the line's
            // or batch's maximum retail price; a line with neither bound cannot be compared.
            List<string> predicates = [];
            // The floor is the product's minimum selling price and the ceiling is the line's
            // recorded maximum retail price, falling back to its batch's.
            List<Action<sqlite3_stmt, int>> binds = [];
            SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
            SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain: true);

            // Deviations collected across all lines; sorted and trimmed only after the loop ends.
            List<PriceDeviationRow> found = [];
            int candidates = 0;
            int uncomparable = 0;

            foreach (PriceCandidate candidate in CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT sale.uid, sale.business_number, sale.business_day, sale.user_uid,
                           sale_line.product_uid, sale_line.product_name,
                           sale_line.unit_name, sale_line.unit_precision, sale_line.qty_e6,
                           sale_line.unit_price_e4, sale_line.net_e4,
                           product.min_selling_price_e4, COALESCE(sale_line.mrp_e4, batch.mrp_e4)
                    FROM sale_line
                    JOIN sale ON sale.uid = sale_line.sale_uid
                    LEFT JOIN product ON product.uid = sale_line.product_uid
                    LEFT JOIN batch ON batch.uid = sale_line.batch_uid
                    """,
                    predicates,
                    $"ORDER BY sale.business_day DESC, sale.occurred_at_utc DESC,{'\n'}         sale.uid, sale_line.line_no;"),
                statement => SalesReportPredicates.Bind(statement, binds),
                ReadPriceCandidate))
            {
                // A missing product or batch leaves its bound NULL through the LEFT JOINs; a line
                // with no bound at all is counted as uncomparable and produces no row.
                if (candidate.Floor is null && candidate.Ceiling is null)
                {
                    uncomparable++;
                    continue;
                }

                // Counts comparable lines, not deviations.
                candidates++;

                // The two tests run independently, so one line can yield two rows when its floor
                // is above its ceiling. Example: a unit price of 120 with ceiling 100 and floor
                // 130 gives Overcharged by 20 and Undercharged by 10.
                if (candidate.Ceiling is { } ceiling && candidate.UnitPrice > ceiling)
                {
                    found.Add(candidate.ToRow(PriceDeviationKind.Overcharged, ceiling, candidate.UnitPrice - ceiling, people));
                }

                if (candidate.Floor is { } floor && candidate.UnitPrice < floor)
                {
                    found.Add(candidate.ToRow(PriceDeviationKind.Undercharged, floor, floor - candidate.UnitPrice, people));
                }
            }

            // Counts deviation rows, which can exceed the number of deviating lines when a line
            // breaks both bounds.
            int matched = found.Count;
            found.Sort(static (left, right) =>
            {
                // Largest deviation first; equal deviations fall back to an ordinal comparison of
                // sale numbers so the order is the same on every read.
                int byDeviation = right.Deviation.ScaledUnits.CompareTo(left.Deviation.ScaledUnits);
                return byDeviation != 0 ? byDeviation : string.CompareOrdinal(left.SaleNumber, right.SaleNumber);
            });

            // The list is cut to the first limit rows of the sorted set, while matched still
            // reports every deviation found.
            return new PriceDeviationReport(
                SalesSuiteVerdict.Available,
                filter.Range,
                matched > limit ? found.GetRange(0, limit) : found,
                matched,
                uncomparable,
                candidates,
                clock.Effective,
                currency);
        });
    }

    /// <summary>
    /// Maps one row of the deviation query; the floor and ceiling columns may be NULL and are then
    /// read as null Money through CatalogRead.NullableMoney.
    /// </summary>
    private PriceCandidate ReadPriceCandidate(sqlite3_stmt statement)
    {
        return new PriceCandidate(
            Uid(statement, 0),
            Text(statement, 1),
            DateOnly.FromDayNumber(sqlite3_column_int(statement, 2)),
            Uid(statement, 3),
            Uid(statement, 4),
            Text(statement, 5),
            Quantity.FromScaledUnits(
                sqlite3_column_int64(statement, 8),
                TalroVia.Core.Quantities.Unit.CreateBase(Text(statement, 6), sqlite3_column_int(statement, 7))),
            Money.FromScaledUnits(sqlite3_column_int64(statement, 9), currency),
            Money.FromScaledUnits(sqlite3_column_int64(statement, 10), currency),
            CatalogRead.NullableMoney(statement, 11, currency),
            CatalogRead.NullableMoney(statement, 12, currency));
    }

    /// <summary>
    /// Reads every user once and picks the first non-empty of display name, full name and
    /// display_username, falling back to username even when that too is empty; a repeated uid keeps
    /// the last row read.
    /// </summary>
    private static Dictionary<Guid, string> ReadUserNames(DatastoreConnection connection)
    {
        Dictionary<Guid, string> names = [];
        foreach ((Guid uid, string name) in CatalogRead.Many(
            connection,
            "SELECT uid, display_name, full_name, display_username, username FROM app_user;",
            bind: null,
            statement =>
            {
                string display = Text(statement, 1);
                string full = Text(statement, 2);
                string legacyDisplay = Text(statement, 3);
                return (Uid(statement, 0),
                    display.Length > 0 ? display : full.Length > 0 ? full
                        : legacyDisplay.Length > 0 ? legacyDisplay : Text(statement, 4));
            }))
        {
            // The indexer overwrites rather than throws, so duplicate uids cannot stop the read.
            names[uid] = name;
        }

        return names;
    }

    /// <summary>
    /// The empty id and any id missing from the map both give an empty name, never an exception.
    /// </summary>
    private static string NameOf(IReadOnlyDictionary<Guid, string> people, Guid uid)
    {
        return uid != Guid.Empty && people.TryGetValue(uid, out string? name) ? name : string.Empty;
    }

    /// <summary>
    /// SQL NULL maps to Guid.Empty; any other value is read as a blob and converted by
    /// Uuid7Storage.FromBytes.
    /// </summary>
    private static Guid Uid(sqlite3_stmt statement, int index)
    {
        return sqlite3_column_type(statement, index) == SQLITE_NULL
            ? Guid.Empty
            : TalroVia.Core.Identity.Uuid7Storage.FromBytes(sqlite3_column_blob(statement, index));
    }

    /// <summary>
    /// SQL NULL maps to the empty string, so callers test length rather than null.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index)
    {
        return sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty
            : sqlite3_column_text(statement, index).utf8_to_string();
    }

    /// <summary>
    /// Zero or a negative request means no limit was asked for and yields the default; any positive
    /// request passes unchanged, with no upper bound here. Example: Clamp(0) is 5000, Clamp(-3,
    /// 500) is 500, Clamp(12000) is 12000.
    /// </summary>
    private static int Clamp(int requested, int shipped = 5000)
    {
        return requested <= 0 ? shipped : requested;
    }

    /// <summary>
    /// Reads payment method names for exactly the sales the detail list shows, by repeating its
    /// predicates, ordering and LIMIT inside an IN subquery; the prefix opens the subquery and the
    /// tail closes it just after the LIMIT.
    /// </summary>
    private static Dictionary<Guid, IReadOnlyList<string>> ReadTendersOfListedSales(
        DatastoreConnection connection,
        ReportFilter filter,
        int limit)
    {
        List<string> inner = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        // These predicates must stay the same as ReadDetail's, or the tenders would belong to a
        // different set of sales than the one listed.
        SalesReportPredicates.FinalisedDays(inner, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(inner, binds, filter, lineGrain: false);
        // The limit placeholder comes after the predicate binds, as in ReadDetail.
        int limitIndex = binds.Count + 1;
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, limit));

        // One name per payment line, so a split tender lists each of its methods in order.
        Dictionary<Guid, List<string>> chips = [];
        // Rows arrive ordered by sale and then by payment line, so appending keeps each sale's
        // methods in line order.
        foreach ((Guid sale, string method) in CatalogRead.Many(
            connection,
            SalesReportPredicates.Compose(
                """
                SELECT p.sale_uid, p.method_name
                FROM payment p
                WHERE p.sale_uid IN (SELECT sale.uid FROM sale
                """,
                inner,
                FormattableString.Invariant($"{"ORDER BY sale.business_day DESC, sale.occurred_at_utc DESC, sale.uid LIMIT"} ?{limitIndex}) ORDER BY p.sale_uid, p.line_no;")),
            statement => SalesReportPredicates.Bind(statement, binds),
            statement => (Uid(statement, 0), Text(statement, 1))))
        {
            // The first payment of a sale creates its list; later payments append to it.
            if (!chips.TryGetValue(sale, out List<string>? list))
            {
                chips[sale] = list = [];
            }

            list.Add(method);
        }

        // Returned as read-only lists; a sale without payments has no entry, and ReadDetail
        // substitutes an empty list for it.
        return chips.ToDictionary(each => each.Key, each => (IReadOnlyList<string>)each.Value);
    }

    /// <summary>
    /// Counts two kinds of sale that the list leaves out, both filtered with Days rather than
    /// FinalisedDays: sales joined to a void record, and sales whose status is not 0.
    /// </summary>
    private static (int VoidedExcluded, int Not) ReadExcludedCounts(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> voidPredicates = [];
        List<Action<sqlite3_stmt, int>> voidBinds = [];
        SalesReportPredicates.Days(voidPredicates, voidBinds, "sale", filter.Range);
        SalesReportPredicates.SaleDimensions(voidPredicates, voidBinds, filter, lineGrain: false);

        // The count is over joined rows of sale and void_record, with the same day and dimension
        // filters as the listing.
        int voidedExcluded = CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose(
                "SELECT count(*)\nFROM sale\nJOIN void_record ON void_record.sale_uid = sale.uid",
                voidPredicates,
                ";"),
            statement => SalesReportPredicates.Bind(statement, voidBinds));

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        // The status predicate and its bind of 0 go in first; the day and dimension predicates
        // follow, keeping texts and binds at matching positions.
        predicates.Add("sale.status <> ");
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, 0));
        SalesReportPredicates.Days(predicates, binds, "sale", filter.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain: false);

        // Same filter as the void count, plus the status test.
        int not = CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose("SELECT count(*) FROM sale", predicates, ";"),
            statement => SalesReportPredicates.Bind(statement, binds));

        return (voidedExcluded, not);
    }

    /// <summary>
    /// Builds the payment-method view: one row per method with its payment count and collected
    /// amount, plus refunds per method and a row for returns settled against customer debt when
    /// returns are attributable. Cost is Withheld, quantities are not read, and the undated total
    /// is the plain sale-grain figure.
    /// </summary>
    private SalesGroupReport TenderReport(SalesGroupRequest request, int limit)
    {
        return writer.ReadInBackground(connection =>
        {
            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
            SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain: false);

            Money zero = Money.Zero(currency);
            // When returns are not attributable, refunds stay null on every row and no debt row is
            // added.
            bool returnsAttributed = SalesReportPredicates.ReturnsAttributable(request.Filter);

            // Methods in order of takings, each with its count and amount.
            List<string> methods = [];
            // Ordinal comparison keeps methods that differ only in case as separate rows.
            Dictionary<string, (int Transactions, long Gross, long Refunds)> byMethod = new(StringComparer.Ordinal);
            // count(*) counts payment lines, so a sale split across two methods adds one
            // transaction to each; rows arrive with the largest amount first and then by name.
            foreach ((string method, int transactions, long gross) in CatalogRead.Many(
                connection,
                SalesReportPredicates.Compose(
                    """
                    SELECT payment.method_name, count(*), coalesce(sum(payment.amount_e4), 0)
                    FROM payment
                    JOIN sale ON sale.uid = payment.sale_uid
                    """,
                    predicates,
                    """
                    GROUP BY payment.method_name
                    ORDER BY 3 DESC, 1;
                    """),
                statement => SalesReportPredicates.Bind(statement, binds),
                statement => (Text(statement, 0), sqlite3_column_int(statement, 1), sqlite3_column_int64(statement, 2))))
            {
                methods.Add(method);
                // Refunds start at zero and are filled in by the refund pass below.
                byMethod[method] = (transactions, gross, 0L);
            }

            // Stays zero when returns are not attributable, and is then reported as null.
            long againstDebt = 0;
            if (returnsAttributed)
            {
                // Refund methods arrive ordered by name, so methods that only refunded are
                // appended after all paying methods in that order.
                foreach ((string method, long refunded) in ReadRefundsByMethod(connection, request.Filter))
                {
                    if (byMethod.TryGetValue(method, out (int Transactions, long Gross, long Refunds) existing))
                    {
                        // A method already paid in keeps its count and amount and takes the
                        // refunded sum.
                        byMethod[method] = (existing.Transactions, existing.Gross, refunded);
                    }
                    else
                    {
                        // A method that only refunded in the period still gets its own row.
                        methods.Add(method);
                        byMethod[method] = (0, 0, refunded);
                    }
                }

                // Return value settled against the customer's debt rather than paid out: its own
                // row, with no method name, which the sheet reads as against debt.
                againstDebt = ReadReturnsAgainstDebt(connection, request.Filter);
                // A zero debt settlement adds no row; when there is one it comes after every
                // refund method, so it is always listed last.
                if (againstDebt != 0)
                {
                    methods.Add(string.Empty);
                    byMethod[string.Empty] = (0, 0, againstDebt);
                }
            }

            // The totals add up every row, including refund-only methods with zero counts and the
            // debt row's refund.
            Money collected = zero;
            int transactionsTotal = 0;
            long refundsTotal = 0;
            List<SalesGroupRow> rows = [];
            foreach (string method in methods)
            {
                (int transactions, long gross, long refunds) = byMethod[method];
                collected += Money.FromScaledUnits(gross, currency);
                transactionsTotal += transactions;
                refundsTotal += refunds;
                // Only the transaction count, collected amount and refunds are filled; the
                // discount, tax, quantity, cost and item columns stay zero or empty.
                rows.Add(new SalesGroupRow(
                    Guid.Empty,
                    method,
                    0,
                    transactions,
                    default,
                    zero,
                    zero,
                    zero,
                    zero,
                    Money.FromScaledUnits(gross, currency),
                    returnsAttributed ? Money.FromScaledUnits(refunds, currency) : null,
                    null,
                    0,
                    string.Empty,
                    default,
                    null,
                    null));
            }

            // The net total mirrors the row shape: summed transactions, collected amount and
            // refunds, with the other columns left empty.
            SalesGroupRow netTotal = new(
                Guid.Empty,
                string.Empty,
                0,
                transactionsTotal,
                default,
                zero,
                zero,
                zero,
                zero,
                collected,
                returnsAttributed ? Money.FromScaledUnits(refundsTotal, currency) : null,
                null,
                0,
                string.Empty,
                default,
                null,
                null);

            // The whole-set count is the row count before trimming, and the against-debt amount is
            // passed separately from the rows.
            return new SalesGroupReport(
                SalesSuiteVerdict.Available,
                SalesGrouping.PaymentMethod,
                request.Range,
                rows.Count > limit ? rows.GetRange(0, limit) : rows,
                netTotal,
                ReadGrainTotal(connection, request.Filter, lineGrain: false, "FROM sale", includeCost: false, out _),
                rows.Count,
                0,
                clock.Effective,
                currency,
                CostAvailability.Withheld,
                0,
                0,
                calendar.DayOf(clock.Effective),
                returnsAttributed ? Money.FromScaledUnits(againstDebt, currency) : null,
                null);
        });
    }

    /// <summary>
    /// True for the time groupings, whose keys are computed in memory from a business day or
    /// timestamp, so several SQL keys (days, or fifteen-minute buckets) can fold into one group;
    /// the entity groupings and sale type are not derived.
    /// </summary>
    private static bool IsDerived(SalesGrouping grouping)
    {
        return grouping is SalesGrouping.Day or SalesGrouping.Week or SalesGrouping.Month
            or SalesGrouping.Quarter or SalesGrouping.Year or SalesGrouping.HourOfDay or SalesGrouping.DayOfWeek;
    }

    // Sales with a payment of method class 3 key as 3, all others as 1.
    private static readonly string SaleTypeKey =
        "CASE WHEN EXISTS (SELECT 1 FROM payment pc WHERE pc.sale_uid = sale.uid AND pc.method_class = 3) THEN 3 ELSE 1 END";

    /// <summary>
    /// Wraps a key expression so that a line with the nil product id keys as sixteen 0xFF bytes;
    /// custom lines then form their own group apart from every real category or brand and from
    /// lines whose key expression is NULL.
    /// </summary>
    private static string OtherItemKeyOr(string key)
    {
        return "CASE WHEN sale_line.product_uid = x'00000000000000000000000000000000' THEN " +
            $"x'{string.Concat(Enumerable.Repeat<string>("FF", 16))}' ELSE {key} END";
    }

    /// <summary>
    /// Returns the FROM clause, key expression and label expression for each grouping; callers
    /// splice these into their SQL, so any table a key or label names must be joined by the
    /// matching From. Payment method has no source here and throws.
    /// </summary>
    private static (string From, string Key, string Label) GroupSources(SalesGrouping grouping)
    {
        return grouping switch
        {
            SalesGrouping.Product => ("FROM sale_line JOIN sale ON sale.uid = sale_line.sale_uid", "sale_line.product_uid", "sale_line.product_name"),

            // The category recorded on the line wins over the product's current one; a custom line
            // keys apart from every real category.
            SalesGrouping.Category => ("FROM sale_line\nJOIN sale ON sale.uid = sale_line.sale_uid\nLEFT JOIN product ON product.uid = sale_line.product_uid\nLEFT JOIN category ON category.uid = product.category_uid",
                OtherItemKeyOr("coalesce(sale_line.category_uid, product.category_uid)"),
                "coalesce(sale_line.category_name, category.name, '')"),

            SalesGrouping.Brand => ("FROM sale_line\nJOIN sale ON sale.uid = sale_line.sale_uid\nLEFT JOIN product ON product.uid = sale_line.product_uid\nLEFT JOIN brand ON brand.uid = product.brand_uid",
                OtherItemKeyOr("coalesce(sale_line.brand_uid, product.brand_uid)"),
                "coalesce(sale_line.brand_name, brand.name, '')"),

            SalesGrouping.Customer => ("FROM sale", "sale.customer_uid", "sale.customer_name"),

            SalesGrouping.Cashier => ("FROM sale", "sale.user_uid", "''"),

            SalesGrouping.SaleType => ("FROM sale", SaleTypeKey, "''"),

            SalesGrouping.Day or SalesGrouping.Week or SalesGrouping.Month
                or SalesGrouping.Quarter or SalesGrouping.Year or SalesGrouping.DayOfWeek
                => ("FROM sale", "sale.business_day", "''"),

            SalesGrouping.HourOfDay => ("FROM sale", FormattableString.Invariant($"sale.occurred_at_utc / {HourBucketMicroseconds}"), "''"),

            _ => throw new ArgumentOutOfRangeException(nameof(grouping)),
        };
    }

    /// <summary>
    /// Turns the key column of a result row into a GroupKey; entity groupings take the uid, sale
    /// type the raw integer, hour of day a local hour, and the calendar groupings an ordinal that
    /// sorts in time order.
    /// </summary>
    private GroupKey KeyOf(sqlite3_stmt statement, SalesGrouping grouping, int nameColumn = -1)
    {
        switch (grouping)
        {
            // A custom line has no product, only its name: each name is a group of its own.
            case SalesGrouping.Product when nameColumn >= 0 && Uid(statement, 0) == Guid.Empty:
                // Only callers that pass a name column split custom lines by name; without one a
                // custom line keys by the empty id alone.
                return new GroupKey(Guid.Empty, 0, Text(statement, nameColumn));
            case SalesGrouping.Product:
            case SalesGrouping.Category:
            case SalesGrouping.Brand:
            case SalesGrouping.Customer:
            case SalesGrouping.Cashier:
                return new GroupKey(Uid(statement, 0), 0);
            case SalesGrouping.SaleType:
                // Sale type keys use the integer the CASE expression yields, 3 or 1.
                return new GroupKey(Guid.Empty, sqlite3_column_int64(statement, 0));
            case SalesGrouping.HourOfDay:
                // The bucket number times 900_000 ms gives the bucket's start, which is converted
                // to business-local time and reduced to its hour, so several buckets fold into the
                // same key. Example: bucket 19 starts at 04:45 UTC; at +5:30 that is 10:15 local,
                // key 10.
                return new GroupKey(
                    Guid.Empty,
                    calendar.TimeZone.ToBusinessLocal(DateTimeOffset.FromUnixTimeMilliseconds(
                        sqlite3_column_int64(statement, 0) * HourBucketMilliseconds)).Hour);
        }

        // Calendar keys count from the business day; weeks start on the installation's first day
        // of the week.
        DateOnly day = DateOnly.FromDayNumber(sqlite3_column_int(statement, 0));
        // Example ordinals: a day in month 11 of year Y gives Month Y*12+10 and Quarter Y*4+3;
        // Week uses the day number of the week's first day, so all seven days of a week share one
        // key.
        long ordinal = grouping switch
        {
            SalesGrouping.Day => day.DayNumber,
            SalesGrouping.Week => StartOfWeek(day).DayNumber,
            SalesGrouping.Month => day.Year * 12L + (day.Month - 1),
            SalesGrouping.Quarter => day.Year * 4L + (day.Month - 1) / 3,
            SalesGrouping.Year => day.Year,
            SalesGrouping.DayOfWeek => (int)day.DayOfWeek,
            _ => throw new ArgumentOutOfRangeException(nameof(grouping)),
        };
        return new GroupKey(Guid.Empty, ordinal);
    }

    /// <summary>
    /// Steps back to the most recent installation first day of the week, which may be the day
    /// itself.
    /// </summary>
    private DateOnly StartOfWeek(DateOnly day)
    {
        // Adding 7 keeps the difference non-negative before the modulo. Example: with Monday (1)
        // as the first day, a Sunday (0) gives (0-1+7)%7 = 6, six days back; with Sunday first, a
        // Wednesday (3) gives 3.
        int offset = (((int)day.DayOfWeek) - (int)firstDayOfWeek() + 7) % 7;
        return day.AddDays(-offset);
    }

    /// <summary>
    /// Reads the grouped money figures at line or sale grain, folds them into accumulators by
    /// GroupKey, and reports through groupsInWholeSet how many groups the whole filtered set holds.
    /// </summary>
    private Dictionary<GroupKey, GroupAccumulator> ReadFigures(
        DatastoreConnection connection,
        SalesGroupRequest request,
        out int groupsInWholeSet)
    {
        SalesGrouping grouping = request.Grouping;
        bool lineGrain = SalesGroupings.GrainOf(grouping) is SalesFigureGrain.Line;
        (string from, string key, string label) = GroupSources(grouping);
        // Only the product grouping carries a code, the highest SKU recorded on its lines; every
        // other grouping gets an empty code.
        string code = grouping == SalesGrouping.Product ? "max(sale_line.product_sku)" : "''";

        // Line grain counts distinct sales because one sale has several lines; sale grain counts
        // rows, each of which is a sale.
        string projection = lineGrain
            ? FormattableString.Invariant($"""
                SELECT {key}, {label}, max(sale.business_day), count(DISTINCT sale.uid),
                       coalesce(sum(sale_line.net_e4), 0),
                       coalesce(sum(sale_line.discount_e4), 0),
                       coalesce(sum(sale_line.tax_e4), 0),
                       coalesce(sum(sale_line.gross_e4), 0),
                       {code}
                {from}
                """)
            : FormattableString.Invariant($"""
                SELECT {key}, {label}, max(sale.business_day), count(*),
                       coalesce(sum(sale.subtotal_e4), 0),
                       coalesce(sum(sale.item_discount_e4 + sale.invoice_discount_e4), 0),
                       coalesce(sum(sale.tax_e4), 0),
                       coalesce(sum(sale.total_e4), 0),
                       {code}
                {from}
                """);

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain);
        int limitIndex = binds.Count + 1;
        // The ceiling is bound like any other parameter and takes the placeholder after the
        // predicate binds.
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, GroupCeiling));
        // Column 8 is the summed line gross or sale total, so the ceiling keeps the highest-value
        // groups when it cuts.
        string tail = FormattableString.Invariant($"""
            GROUP BY {key}, {label}
            ORDER BY 8 DESC
            LIMIT ?{limitIndex};
            """);

        Dictionary<GroupKey, GroupAccumulator> folded = [];

        // A key may come back under several labels; the label of its latest day wins.
        string statementText = SalesReportPredicates.Compose(projection, predicates, tail);
        // The statement is prepared by hand rather than through CatalogRead because each row
        // updates shared accumulators; the finally block always finalizes it, even when a step
        // throws.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, statementText);
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Passing column 1 lets a custom product line be keyed by its name.
                GroupKey id = KeyOf(statement, grouping, 1);
                int day = sqlite3_column_int(statement, 2);
                if (!folded.TryGetValue(id, out GroupAccumulator? folding))
                {
                    folding = new GroupAccumulator { Key = id };
                    folded[id] = folding;
                }

                // A label from a later or equal day replaces the current one; LabelDay starts at
                // int.MinValue, so the first row always sets the label and code.
                if (day >= folding.LabelDay)
                {
                    folding.LabelDay = day;
                    folding.Label = Text(statement, 1);
                    folding.Code = Text(statement, 8);
                }

                // Column 4 (line net or sale subtotal) accumulates into Gross, and column 7 (line
                // gross or sale total) into Net, which Order ranks by.
                folding.Transactions += sqlite3_column_int(statement, 3);
                folding.Gross += sqlite3_column_int64(statement, 4);
                folding.Discounts += sqlite3_column_int64(statement, 5);
                folding.Tax += sqlite3_column_int64(statement, 6);
                folding.Net += sqlite3_column_int64(statement, 7);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        // Time groupings count the folded periods, because a count of distinct business days would
        // count days and not weeks or months; entity groupings count distinct keys with no
        // ceiling.
        groupsInWholeSet = IsDerived(grouping) ? folded.Count : CountDistinctGroups(connection, request, key, from, lineGrain);
        // The count takes every custom line as one product; each custom name is a group of its own.
        groupsInWholeSet += Math.Max(folded.Keys.Count(each => each.Name is not null) - 1, 0);
        return folded;
    }

    /// <summary>
    /// Counts distinct group keys over the same source and predicates as ReadFigures but without
    /// GroupCeiling, so the reported group count holds even when the folded set was cut.
    /// </summary>
    private static int CountDistinctGroups(
        DatastoreConnection connection,
        SalesGroupRequest request,
        string key,
        string from,
        bool lineGrain)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain);

        return CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose(
                FormattableString.Invariant($"SELECT count(DISTINCT {key}) {from}"), predicates, ";"),
            statement => SalesReportPredicates.Bind(statement, binds));
    }

    /// <summary>
    /// Adds per-group quantities and line counts, read one row per unit variant so that only like
    /// units are summed, and then folded cost when includeCost is set.
    /// </summary>
    private void AddQuantitiesAndCost(
        DatastoreConnection connection,
        SalesGroupRequest request,
        Dictionary<GroupKey, GroupAccumulator> folded,
        bool includeCost)
    {
        SalesGrouping grouping = request.Grouping;
        bool lineGrain = SalesGroupings.GrainOf(grouping) is SalesFigureGrain.Line;
        (string from, string key, string label) = GroupSources(grouping);
        // Custom lines of the product grouping are told apart by their name, as the figures are.
        string name = grouping == SalesGrouping.Product ? label : "''";

        // Sale-grain groupings take their quantities from the lines of the same sales.
        string quantityFrom = lineGrain ? from : "FROM sale_line JOIN sale ON sale.uid = sale_line.sale_uid";

        // Unit code and decimal places are expressions built by PackLineReads over the sale_line
        // columns, so every row names the unit its quantity is reported in.
        string unit = PackLineReads.ReportedUnitCode("sale_line");
        string places = PackLineReads.ReportedUnitPlaces("sale_line");
        // Falls back to a factor of 1 when the own-unit factor expression is NULL.
        string factor = "coalesce(" + PackLineReads.OwnUnitFactor("sale_line") + ", 1)";

        string projection = FormattableString.Invariant($"""
            SELECT {key}, {unit}, {places},
                   coalesce(sum(sale_line.qty_e6), 0), count(*),
                   sale_line.unit_factor, {factor}, {name}
            {quantityFrom}
            """);

        // Grouping by unit and by both factors keeps each row to one unit and one conversion, so
        // InOwnUnit converts a sum taken in a single unit.
        string tail = FormattableString.Invariant($"""
            GROUP BY {key}, {name}, {unit}, {places}, sale_line.unit_factor, {factor};
            """);

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(projection, predicates, tail));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Column 7 holds the product name, so custom product lines match the name-split
                // keys that ReadFigures made.
                GroupKey id = KeyOf(statement, grouping, 7);
                // Rows for groups that ReadFigures did not fold, for example those past
                // GroupCeiling, are dropped.
                if (folded.TryGetValue(id, out GroupAccumulator? folding))
                {
                    // A group sold in more than one unit shows no quantity rather than a sum of
                    // unlike units.
                    TalroVia.Core.Quantities.Unit lined = TalroVia.Core.Quantities.Unit.CreateBase(
                        Text(statement, 1),
                        sqlite3_column_int(statement, 2));
                    // Converts the summed quantity with the line's unit_factor and the own-unit
                    // factor.
                    long quantity = PackLineReads.InOwnUnit(
                        sqlite3_column_int64(statement, 3),
                        sqlite3_column_int64(statement, 5),
                        sqlite3_column_int64(statement, 6));
                    // The first unit seen becomes the group's unit; any later row with a different
                    // unit code marks the group mixed.
                    if (folding.Unit is null)
                    {
                        folding.Unit = lined;
                    }
                    else if (!string.Equals(folding.Unit.Code, lined.Code, StringComparison.Ordinal))
                    {
                        folding.MixedUnits = true;
                    }

                    // Quantities and line counts are summed even once a group is mixed; ToRow then
                    // shows no quantity for it.
                    folding.QuantityScaledUnits += quantity;
                    folding.Items += sqlite3_column_int(statement, 4);
                }
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        // Cost uses the same source as the quantities, so for sale-grain groupings it is read over
        // the lines of the same sales.
        if (includeCost)
        {
            AddFoldedCost(connection, request, folded, quantityFrom, key);
        }
    }

    /// <summary>Folded cost of the sale and sale-reversal movements of each group. A group with a
    /// movement that has no folded cost is reported as cost not available, never as cheaper.</summary>
    private void AddFoldedCost(
        DatastoreConnection connection,
        SalesGroupRequest request,
        Dictionary<GroupKey, GroupAccumulator> folded,
        string source,
        string key)
    {
        // Every folded group is marked as costed first, so a group with no matching movement has 0
        // of 0 folded and reads as zero cost.
        foreach (GroupAccumulator each in folded.Values)
        {
            each.HasCost = true;
        }

        // The same grain and predicates as the figures, so cost is read over the same lines.
        bool lineGrain = SalesGroupings.GrainOf(request.Grouping) is SalesFigureGrain.Line;
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain);

        // The visible set is every distinct sale, product and group key among the filtered lines;
        // with an empty tail it is a bare subquery, and its placeholders are the only ones in the
        // outer statement.
        string visible = SalesReportPredicates.Compose(
            FormattableString.Invariant($"SELECT DISTINCT sale.uid AS sale_uid, sale_line.product_uid AS product_uid,\n       {key} AS group_key\n{source}"),
            predicates,
            string.Empty);

        // Each visible sale and product pair joins its stock movements of reasons 2 and 20 sourced
        // from that sale. count(*) counts movements and count(f.effect_e4) those with a folded
        // effect; example: 5 movements with 4 folded leave the group's cost incomplete.
        string costs = FormattableString.Invariant($"""
            SELECT g.group_key,
                   coalesce(sum(f.effect_e4), 0),
                   count(*),
                   count(f.effect_e4)
            FROM ({visible}) AS g
            JOIN stock_ledger AS m
              ON m.source_uid = g.sale_uid
             AND m.product_uid = g.product_uid
             AND m.reason IN (2, 20)
            LEFT JOIN {ActiveCostEffectBody} AS f ON f.movement_uid = m.uid
            GROUP BY g.group_key;
            """);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, costs);
        try
        {
            // The binds serve the predicates inside the visible subquery, which are the only
            // placeholders in the cost statement.
            SalesReportPredicates.Bind(statement, binds);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Keyed without a name column, so custom product lines take the id-only key here.
                if (folded.TryGetValue(KeyOf(statement, request.Grouping), out GroupAccumulator? folding))
                {
                    folding.CostEffect += sqlite3_column_int64(statement, 1);
                    folding.CostMovements += sqlite3_column_int(statement, 2);
                    folding.CostFolded += sqlite3_column_int(statement, 3);
                }
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>Returned value per group, read with the same predicates as the returns list.</summary>
    private void AddReturns(DatastoreConnection connection, SalesGroupRequest request, Dictionary<GroupKey, GroupAccumulator> folded)
    {
        // Adds returned value per group for customer, cashier, product and the time groupings;
        // category, brand and sale type get no returns from here, and return keys with no folded
        // group are kept only for time groupings.
        SalesGrouping grouping = request.Grouping;

        // When returns cannot be attributed under the filter, nothing is read and HasReturns stays
        // false, so rows show returns as unavailable.
        if (!SalesReportPredicates.ReturnsAttributable(request.Filter))
        {
            return;
        }

        // Customer and cashier take the return document's own columns; products take the return
        // lines; the time groupings take the return's own instant or day.
        (string projection, bool lineAttributable) = grouping switch
        {
            SalesGrouping.Customer => ("SELECT return_document.customer_uid, coalesce(sum(return_document.total_e4), 0) FROM return_document", false),
            SalesGrouping.Cashier => ("SELECT return_document.user_uid, coalesce(sum(return_document.total_e4), 0) FROM return_document", false),

            SalesGrouping.Product => ("""
                SELECT return_line.product_uid, coalesce(sum(return_line.gross_e4), 0)
                FROM return_line
                JOIN return_document ON return_document.uid = return_line.return_uid
                """, true),

            SalesGrouping.HourOfDay => (FormattableString.Invariant($"""
                SELECT return_document.occurred_at_utc / {HourBucketMicroseconds}, coalesce(sum(return_document.total_e4), 0) FROM return_document
                """), false),

            SalesGrouping.DayOfWeek or SalesGrouping.Week or SalesGrouping.Month
                or SalesGrouping.Quarter or SalesGrouping.Year or SalesGrouping.Day
                => ("SELECT return_document.business_day, coalesce(sum(return_document.total_e4), 0) FROM return_document", false),

            _ => (string.Empty, false),
        };

        // Groupings with no projection leave every group's returns unread.
        if (projection.Length == 0)
        {
            return;
        }

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", request.Filter.Range);
        // Product returns use the line-level return filters; the others use document-level
        // filters, matching their document-level sums.
        SalesReportPredicates.ReturnDimensions(predicates, binds, request.Filter, lineAttributable);

        // Marked before the read, so a group with no matching returns shows zero rather than
        // unavailable.
        foreach (GroupAccumulator each in folded.Values)
        {
            each.HasReturns = true;
        }

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(projection, predicates, "GROUP BY 1;"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Product, customer and cashier keys come straight from the uid column; time
                // groupings go through KeyOf, so an hour-of-day return is keyed by its local hour
                // as sales are.
                GroupKey id = ReturnKeyOf(statement, grouping);
                if (!folded.TryGetValue(id, out GroupAccumulator? folding))
                {
                    // A customer, cashier or product with returns but no sales in the period gets
                    // no row.
                    if (!IsDerived(grouping))
                    {
                        continue;
                    }

                    // A period of a time grouping with returns but no sales still gets its row.
                    folding = new GroupAccumulator { Key = id, HasReturns = true };
                    folded[id] = folding;
                }

                // Summed, because several SQL keys (days or buckets) can fold into one period key.
                folding.Returns += sqlite3_column_int64(statement, 1);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>Adds the returned quantities, values and cost per product.</summary>
    private void AddReturnedFigures(
        DatastoreConnection connection,
        SalesGroupRequest request,
        Dictionary<GroupKey, GroupAccumulator> folded,
        bool includeCost)
    {
        // Adds returned quantity and taxable value per product, and returned cost when includeCost
        // is set, onto product groups already folded; returns of products not in the folded set
        // are skipped.
        foreach (GroupAccumulator each in folded.Values)
        {
            each.HasReturnedFigures = true;
        }

        string unit = PackLineReads.ReportedUnitCode("return_line");
        string places = PackLineReads.ReportedUnitPlaces("return_line");
        string factor = "coalesce(" + PackLineReads.OwnUnitFactor("return_line") + ", 1)";

        string projection = FormattableString.Invariant($"""
            SELECT return_line.product_uid, {unit}, {places},
                   coalesce(sum(return_line.qty_e6), 0), coalesce(sum(return_line.net_e4), 0),
                   return_line.unit_factor, {factor}
            FROM return_line
            JOIN return_document ON return_document.uid = return_line.return_uid
            """);
        // Grouped by unit variant as the sales quantities are, so each sum is converted in one
        // unit.
        string tail = FormattableString.Invariant($"GROUP BY return_line.product_uid, {unit}, {places}, return_line.unit_factor, {factor};");

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", request.Filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, request.Filter, lineGrain: true);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(projection, predicates, tail));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                // Keyed by product uid alone, so returns of custom lines go to the empty-id key.
                if (folded.TryGetValue(ReturnKeyOf(statement, SalesGrouping.Product), out GroupAccumulator? folding))
                {
                    TalroVia.Core.Quantities.Unit value = TalroVia.Core.Quantities.Unit.CreateBase(
                        Text(statement, 1), sqlite3_column_int(statement, 2));
                    // A returned unit that differs from the sold unit marks the group mixed; when
                    // no sold unit was recorded the returned one is not adopted, and ToRow then
                    // shows no returned quantity.
                    if (folding.Unit is not null && !string.Equals(folding.Unit.Code, value.Code, StringComparison.Ordinal))
                    {
                        folding.MixedUnits = true;
                    }

                    folding.ReturnedQuantityScaledUnits += PackLineReads.InOwnUnit(
                        sqlite3_column_int64(statement, 3),
                        sqlite3_column_int64(statement, 5),
                        sqlite3_column_int64(statement, 6));
                    // The returned taxable value is the summed net of the return lines.
                    folding.ReturnedTaxable += sqlite3_column_int64(statement, 4);
                }
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        // Without includeCost, returned cost is never read and its counts stay at zero.
        if (!includeCost)
        {
            return;
        }

        List<string> cogsPredicates = [];
        List<Action<sqlite3_stmt, int>> cogsBinds = [];
        SalesReportPredicates.Days(cogsPredicates, cogsBinds, "return_document", request.Filter.Range);
        SalesReportPredicates.ReturnDimensions(cogsPredicates, cogsBinds, request.Filter,
            lineGrain: true);
        string visible = SalesReportPredicates.Compose(
            """
            SELECT DISTINCT return_document.uid AS return_uid, return_line.product_uid AS product_uid
            FROM return_line
            JOIN return_document ON return_document.uid = return_line.return_uid
            """,
            cogsPredicates,
            string.Empty);
        // Return movements of reason 3 sourced from each return document; the same count
        // comparison as for sales decides whether the returned cost is complete.
        string costs = FormattableString.Invariant($"""
            SELECT g.product_uid,
                   coalesce(sum(f.effect_e4), 0),
                   count(*),
                   count(f.effect_e4)
            FROM ({visible}) AS g
            JOIN stock_ledger AS m
              ON m.source_uid = g.return_uid
             AND m.product_uid = g.product_uid
             AND m.reason = 3
            LEFT JOIN {ActiveCostEffectBody} AS f ON f.movement_uid = m.uid
            GROUP BY g.product_uid;
            """);
        sqlite3_stmt cogsStatement = SqliteCall.PrepareForRead(connection.Handle, costs);
        try
        {
            SalesReportPredicates.Bind(cogsStatement, cogsBinds);
            while (SqliteCall.Step(cogsStatement, connection.Handle))
            {
                // Matched by product uid alone, as the returned quantities are.
                if (folded.TryGetValue(new GroupKey(Uid(cogsStatement, 0), 0), out GroupAccumulator? folding))
                {
                    folding.ReturnedCostEffect += sqlite3_column_int64(cogsStatement, 1);
                    folding.ReturnedCostMovements += sqlite3_column_int(cogsStatement, 2);
                    folding.ReturnedCostFolded += sqlite3_column_int(cogsStatement, 3);
                }
            }
        }
        finally
        {
            sqlite3_finalize(cogsStatement);
        }
    }

    /// <summary>A category's or brand's returns: each returned product's value and cost, read as
    /// Sales by product reads them, go to the group its line was sold under.</summary>
    private void AddFamilyReturns(
        DatastoreConnection connection,
        SalesGroupRequest request,
        Dictionary<GroupKey, GroupAccumulator> folded,
        bool includeCost)
    {
        // Maps each returned product to a category or brand key by the sold line it returns,
        // falling back to the product, then reads the products' returns as the product grouping
        // does and adds them to their group. Returned quantities are not carried up, so family
        // rows show returned value and cost only.
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", request.Filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, request.Filter, lineGrain: true);
        // Splices the grouping's own key expression, which reads sale_line and product columns, so
        // the joins here must provide both tables.
        string family = FormattableString.Invariant($"""
            SELECT DISTINCT return_line.product_uid, {GroupSources(request.Grouping).Key}
            FROM return_line
            JOIN return_document ON return_document.uid = return_line.return_uid
            LEFT JOIN sale_line ON sale_line.uid = return_line.sale_line_uid
            LEFT JOIN product ON product.uid = return_line.product_uid
            """);
        Dictionary<GroupKey, GroupAccumulator> products = [];
        Dictionary<GroupKey, GroupKey> groupOf = [];
        foreach ((GroupKey product, GroupKey group) in CatalogRead.Many(
            connection,
            SalesReportPredicates.Compose(family, predicates, ";"),
            statement => SalesReportPredicates.Bind(statement, binds),
            statement => (new GroupKey(Uid(statement, 0), 0), new GroupKey(Uid(statement, 1), 0))))
        {
            // A product read under several group keys keeps the last one read.
            products[product] = new GroupAccumulator { Key = product };
            groupOf[product] = group;
        }

        // The request copy changes only the grouping, so the returns are read with the same filter
        // and range.
        SalesGroupRequest byProduct = request with { Grouping = SalesGrouping.Product };
        // AddReturns and AddReturnedFigures fill the per-product accumulators, not the family
        // groups.
        AddReturns(connection, byProduct, products);
        AddReturnedFigures(connection, byProduct, products, includeCost);
        // Every family group is marked read, so a group with no returned products shows zeros
        // rather than unavailable.
        foreach (GroupAccumulator each in folded.Values)
        {
            each.HasReturns = true;
            each.HasReturnedFigures = true;
        }

        foreach (GroupAccumulator returned in products.Values)
        {
            // A product whose group was not folded, for example beyond GroupCeiling, adds nothing.
            if (folded.TryGetValue(groupOf[returned.Key], out GroupAccumulator? folding))
            {
                folding.Returns += returned.Returns;
                folding.ReturnedTaxable += returned.ReturnedTaxable;
                folding.ReturnedCostEffect += returned.ReturnedCostEffect;
                folding.ReturnedCostMovements += returned.ReturnedCostMovements;
                folding.ReturnedCostFolded += returned.ReturnedCostFolded;
            }
        }
    }

    /// <summary>The return rows' group key: the entity for product, customer and cashier, the
    /// calendar key for the time groupings.</summary>
    private GroupKey ReturnKeyOf(sqlite3_stmt statement, SalesGrouping grouping)
    {
        // Entity groupings take the uid column directly, without the name split KeyOf applies to
        // custom product lines.
        return grouping == SalesGrouping.Product || grouping is SalesGrouping.Customer or SalesGrouping.Cashier
            ? new GroupKey(Uid(statement, 0), 0)
            : KeyOf(statement, grouping);
    }

    /// <summary>The returned value and cost over the whole period, not the table's limit.</summary>
    private SalesGroupRow ReadReturnedTotals(
        DatastoreConnection connection,
        ReportFilter filter,
        bool includeCost,
        SalesGroupRow total,
        out int unfoldedDays)
    {
        // Stays zero unless cost is read.
        unfoldedDays = 0;
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, filter, lineGrain: true);

        // Summed over all matching return lines, with no group ceiling or row limit.
        long taxable = 0;
        {
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
                    """
                    SELECT coalesce(sum(return_line.net_e4), 0)
                    FROM return_line
                    JOIN return_document ON return_document.uid = return_line.return_uid
                    """,
                    predicates,
                    ";"));
            try
            {
                SalesReportPredicates.Bind(statement, binds);
                if (SqliteCall.Step(statement, connection.Handle))
                {
                    taxable = sqlite3_column_int64(statement, 0);
                }
            }
            finally
            {
                sqlite3_finalize(statement);
            }
        }

        // Stays null when cost is not asked for or when any matching return movement has no folded
        // cost.
        Money? returnedCost = null;
        if (includeCost)
        {
            List<string> costPredicates = [];
            List<Action<sqlite3_stmt, int>> costBinds = [];
            SalesReportPredicates.Days(costPredicates, costBinds, "return_document", filter.Range);
            SalesReportPredicates.ReturnDimensions(costPredicates, costBinds, filter, lineGrain: true);
            string visible = SalesReportPredicates.Compose(
                """
                SELECT DISTINCT return_document.uid AS return_uid, return_line.product_uid AS product_uid,
                       return_document.business_day AS business_day
                FROM return_line
                JOIN return_document ON return_document.uid = return_line.return_uid
                """,
                costPredicates,
                string.Empty);
            // The last column counts distinct return days with at least one unfolded movement,
            // which feeds the report's unfolded-day figure.
            string costs = FormattableString.Invariant($"""
                SELECT coalesce(sum(f.effect_e4), 0),
                       count(*),
                       count(f.effect_e4),
                       count(DISTINCT CASE WHEN f.effect_e4 IS NULL THEN g.business_day END)
                FROM ({visible}) AS g
                JOIN stock_ledger AS m
                  ON m.source_uid = g.return_uid
                 AND m.product_uid = g.product_uid
                 AND m.reason = 3
                LEFT JOIN {ActiveCostEffectBody} AS f ON f.movement_uid = m.uid;
                """);
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, costs);
            try
            {
                SalesReportPredicates.Bind(statement, costBinds);
                if (SqliteCall.Step(statement, connection.Handle))
                {
                    long effect = sqlite3_column_int64(statement, 0);
                    int visibleMovements = sqlite3_column_int(statement, 1);
                    int folded = sqlite3_column_int(statement, 2);
                    unfoldedDays = sqlite3_column_int(statement, 3);
                    // All or nothing: example, 3 visible movements with 2 folded leave the
                    // returned cost null, while 0 of 0 gives a cost of zero.
                    if (visibleMovements == folded)
                    {
                        // The effect is used as summed, without the sign change applied to sale
                        // cost.
                        returnedCost = Money.FromScaledUnits(effect, currency);
                    }
                }
            }
            finally
            {
                sqlite3_finalize(statement);
            }
        }

        // Only the returned fields change; every other figure of the total is kept.
        return total with
        {
            ReturnedTaxable = Money.FromScaledUnits(taxable, currency),
            ReturnedCost = returnedCost,
        };
    }

    /// <summary>The period's totals at the given grain, with items, cost and returns beside them.</summary>
    private SalesGroupRow ReadGrainTotal(
        DatastoreConnection connection,
        ReportFilter filter,
        bool lineGrain,
        string from,
        bool includeCost,
        out int unfoldedDays)
    {
        // Line grain sums line columns over the grouping's own source, so its joins apply; sale
        // grain sums sale columns straight from the sale table.
        string projection = lineGrain
            ? FormattableString.Invariant($"""
                SELECT count(DISTINCT sale.uid),
                       coalesce(sum(sale_line.net_e4), 0),
                       coalesce(sum(sale_line.discount_e4), 0),
                       coalesce(sum(sale_line.tax_e4), 0),
                       coalesce(sum(sale_line.gross_e4), 0)
                {from}
                """)
            : """
                SELECT count(*),
                       coalesce(sum(sale.subtotal_e4), 0),
                       coalesce(sum(sale.item_discount_e4 + sale.invoice_discount_e4), 0),
                       coalesce(sum(sale.tax_e4), 0),
                       coalesce(sum(sale.total_e4), 0)
                FROM sale
                """;

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain);

        long gross = 0;
        long discounts = 0;
        long tax = 0;
        long net = 0;
        int transactions = 0;
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(projection, predicates, ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            if (SqliteCall.Step(statement, connection.Handle))
            {
                transactions = sqlite3_column_int(statement, 0);
                gross = sqlite3_column_int64(statement, 1);
                discounts = sqlite3_column_int64(statement, 2);
                tax = sqlite3_column_int64(statement, 3);
                net = sqlite3_column_int64(statement, 4);
            }
        }
        finally
        {
            sqlite3_finalize(statement);
        }

        // The first money column (line net or sale subtotal) is cash; the third amount is cash
        // plus discount.
        Money cash = Money.FromScaledUnits(gross, currency);
        Money discount = Money.FromScaledUnits(discounts, currency);
        // Items are always counted over sale lines, even for a sale-grain total.
        int items = ReadItems(connection, filter, lineGrain, from);

        Money? cost = null;
        unfoldedDays = 0;
        if (includeCost)
        {
            (cost, unfoldedDays) = ReadTotalCost(connection, filter, lineGrain, from);
        }

        // Returns are a document-level total when attributable and null otherwise; cost is null
        // when not asked for or incomplete.
        return new SalesGroupRow(
            Guid.Empty,
            string.Empty,
            0,
            transactions,
            default,
            cash,
            discount,
            cash + discount,
            Money.FromScaledUnits(tax, currency),
            Money.FromScaledUnits(net, currency),
            SalesReportPredicates.ReturnsAttributable(filter)
                ? Money.FromScaledUnits(ReadReturnsTotal(connection, filter), currency)
                : null,
            cost,
            items,
            string.Empty,
            default,
            null,
            null);
    }

    /// <summary>
    /// Counts sale lines matching the filter; sale-grain callers get the plain join of lines to
    /// their sales.
    /// </summary>
    private static int ReadItems(DatastoreConnection connection, ReportFilter filter, bool lineGrain, string from)
    {
        string source = lineGrain ? from : "FROM sale_line JOIN sale ON sale.uid = sale_line.sale_uid";
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain);

        return CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose(FormattableString.Invariant($"SELECT count(*) {source}"), predicates, ";"),
            statement => SalesReportPredicates.Bind(statement, binds));
    }

    /// <summary>Cost of the period's sales; null when any of their movements has no folded cost.</summary>
    private (Money? Cost, int UnfoldedDays) ReadTotalCost(DatastoreConnection connection, ReportFilter filter, bool lineGrain, string from)
    {
        // Sale-grain totals read cost over the lines of the same sales.
        string source = lineGrain ? from : "FROM sale_line JOIN sale ON sale.uid = sale_line.sale_uid";
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain);

        string visible = SalesReportPredicates.Compose(
            FormattableString.Invariant($"""
                SELECT DISTINCT sale.uid AS sale_uid, sale_line.product_uid AS product_uid,
                       sale.business_day AS business_day
                {source}
                """),
            predicates,
            string.Empty);
        // Joins sale movements of reasons 2 and 20 for each visible sale and product; the last
        // column counts distinct sale days that have an unfolded movement.
        string costs = FormattableString.Invariant($"""
            SELECT coalesce(sum(f.effect_e4), 0),
                   count(*),
                   count(f.effect_e4),
                   count(DISTINCT CASE WHEN f.effect_e4 IS NULL THEN g.business_day END)
            FROM ({visible}) AS g
            JOIN stock_ledger AS m
              ON m.source_uid = g.sale_uid
             AND m.product_uid = g.product_uid
             AND m.reason IN (2, 20)
            LEFT JOIN {ActiveCostEffectBody} AS f ON f.movement_uid = m.uid;
            """);

        // The aggregate yields one row, so read[0] is taken; the fallback covers a read with no
        // row.
        IReadOnlyList<(long Effect, int Movements, int Folded, int UnfoldedDays)> read = CatalogRead.Many(
            connection,
            costs,
            statement => SalesReportPredicates.Bind(statement, binds),
            statement => (
                sqlite3_column_int64(statement, 0),
                sqlite3_column_int(statement, 1),
                sqlite3_column_int(statement, 2),
                sqlite3_column_int(statement, 3)));

        (long effect, int movements, int folded, int unfoldedDays) = read.Count > 0 ? read[0] : (0L, 0, 0, 0);
        // Any unfolded movement makes the whole cost unknown rather than understated. Example: 10
        // movements with 9 folded give null cost and, say, 1 unfolded day.
        if (movements != folded)
        {
            return (null, unfoldedDays);
        }

        // Effects are negative for stock that left, so the sign is flipped: an effect of -125000
        // scaled units becomes a cost of 125000.
        return (Money.FromScaledUnits(-effect, currency), unfoldedDays);
    }

    /// <summary>Cash-settled return value for the period by the refunded method.</summary>
    private static IReadOnlyList<(string Method, long Gross)> ReadRefundsByMethod(DatastoreConnection connection, ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, filter, lineGrain: false);

        // Document-level return filters; methods come back in name order, which TenderReport keeps
        // for refund-only rows.
        return CatalogRead.Many(
            connection,
            SalesReportPredicates.Compose(
                """
                SELECT return_settlement.method_name, coalesce(sum(return_settlement.amount_e4), 0)
                FROM return_settlement
                JOIN return_document ON return_document.uid = return_settlement.return_uid
                """,
                predicates,
                "GROUP BY return_settlement.method_name ORDER BY 1;"),
            statement => SalesReportPredicates.Bind(statement, binds),
            statement => (Text(statement, 0), sqlite3_column_int64(statement, 1)));
    }

    /// <summary>Return value settled against a customer's debt instead of being paid out.</summary>
    private static long ReadReturnsAgainstDebt(DatastoreConnection connection, ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, filter, lineGrain: false);

        // Sums the settled_to_khata_e4 column of the matching return documents; no matching rows
        // give a sum of 0 through coalesce.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
            "SELECT coalesce(sum(return_document.settled_to_khata_e4), 0) FROM return_document",
            predicates,
            ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle) ? sqlite3_column_int64(statement, 0) : 0;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>Total value of the period's return documents.</summary>
    private static long ReadReturnsTotal(DatastoreConnection connection, ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, binds, filter, lineGrain: false);

        // Document-level total, so a return counts once however many lines it has.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
            "SELECT coalesce(sum(return_document.total_e4), 0) FROM return_document",
            predicates,
            ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle) ? sqlite3_column_int64(statement, 0) : 0;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>The earliest day with a recorded snapshot; null when no line carries one.</summary>
    private static DateOnly? ReadSnapshotFrom(DatastoreConnection connection, SalesGrouping grouping)
    {
        // Reads the snapshot column matching the grouping: brand name for Brand, category name
        // otherwise.
        string column = grouping == SalesGrouping.Brand ? "sale_line.brand_name" : "sale_line.category_name";
        // No report filter applies, so the day is the earliest over all sales, not the period.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, FormattableString.Invariant($"""
            SELECT min(sale.business_day)
            FROM sale_line
            JOIN sale ON sale.uid = sale_line.sale_uid
            WHERE {column} IS NOT NULL;
            """));
        try
        {
            // min() over no rows yields NULL, which maps to null rather than a day.
            return SqliteCall.Step(statement, connection.Handle) && sqlite3_column_type(statement, 0) != SQLITE_NULL
                ? DateOnly.FromDayNumber(sqlite3_column_int(statement, 0))
                : null;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>Lines in the period carrying no value for the grouped snapshot.</summary>
    private static int ReadLinesWithoutSnapshot(DatastoreConnection connection, SalesGroupRequest request)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, request.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, request.Filter, lineGrain: true);

        // Custom lines have no product and so never a snapshot; they are not counted.
        predicates.Add("sale_line.product_uid <> ");
        // Custom lines are excluded through the nil product id, bound like any other predicate.
        binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, Guid.Empty));

        // The tail extends the composed conditions with the null test for the grouping's snapshot
        // column.
        string tail = request.Grouping == SalesGrouping.Brand ? "AND sale_line.brand_name IS NULL;" : "AND sale_line.category_name IS NULL;";
        return CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose(
                """
                SELECT count(*)
                FROM sale_line
                JOIN sale ON sale.uid = sale_line.sale_uid
                """,
                predicates,
                tail),
            statement => SalesReportPredicates.Bind(statement, binds));
    }

    /// <summary>
    /// Orders groups for display: entity groupings by value, time groupings chronologically by
    /// their ordinal.
    /// </summary>
    private static IEnumerable<GroupAccumulator> Order(IEnumerable<GroupAccumulator> groups, SalesGrouping grouping)
    {
        if (!IsDerived(grouping))
        {
            // Line groupings rank by what remains after returns; ties break by label, then by id.
            return groups
                .OrderByDescending(each => each.HasReturns && SalesGroupings.GrainOf(grouping) is SalesFigureGrain.Line ? each.Net - each.Returns : each.Net)
                .ThenBy(each => each.Label, StringComparer.Ordinal)
                .ThenBy(each => each.Key.Uid);
        }

        // Ordinals grow with time, so periods list oldest first, and day of week runs from Sunday
        // as 0.
        return groups.OrderBy(each => each.Key.Ordinal);
    }

    /// <summary>
    /// Adds register and cashier tests on the void record's own columns; other filter fields are
    /// not applied to voids.
    /// </summary>
    private static void VoidDimensions(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, ReportFilter filter)
    {
        if (filter.RegisterUid is Guid register)
        {
            predicates.Add("void_record.register_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, register));
        }

        if (filter.CashierUid is Guid cashier)
        {
            predicates.Add("void_record.user_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, cashier));
        }
    }

    /// <summary>
    /// Count, value and closed-session count of every void matching the list's predicates;
    /// was_closed_session is summed as 0 or 1.
    /// </summary>
    private static (int Count, long Total, int WasClosedSession) ReadVoidTotals(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.Days(predicates, binds, "void_record", filter.Range);
        VoidDimensions(predicates, binds, filter);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
                """
                SELECT count(*), coalesce(sum(void_record.total_e4), 0),
                       coalesce(sum(void_record.was_closed_session), 0)
                FROM void_record
                """,
                predicates,
                ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle)
                ? (sqlite3_column_int(statement, 0), sqlite3_column_int64(statement, 1), sqlite3_column_int(statement, 2))
                : (0, 0L, 0);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Counts return lines under the line-level filters, then counts documents, their value and
    /// those without an invoice under the document-level filters, so a filtered product narrows the
    /// line count but not the document figures.
    /// </summary>
    private static (int Lines, int Documents, long Gross, int WithoutInvoice) ReadReturnTotals(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        // Lines are counted with the line-level filters; documents and their value with the
        // document-level ones.
        List<string> linePredicates = [];
        List<Action<sqlite3_stmt, int>> lineBinds = [];
        SalesReportPredicates.Days(linePredicates, lineBinds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(linePredicates, lineBinds, filter, lineGrain: true);

        int lines = CatalogRead.Count(
            connection,
            SalesReportPredicates.Compose(
                """
                SELECT count(*)
                FROM return_line
                JOIN return_document ON return_document.uid = return_line.return_uid
                """,
                linePredicates,
                ";"),
            statement => SalesReportPredicates.Bind(statement, lineBinds));

        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> documentBinds = [];
        SalesReportPredicates.Days(predicates, documentBinds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(predicates, documentBinds, filter, lineGrain: false);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
                """
                SELECT count(*), coalesce(sum(return_document.total_e4), 0),
                       coalesce(sum(return_document.is_without_invoice), 0)
                FROM return_document
                """,
                predicates,
                ";"));
        try
        {
            SalesReportPredicates.Bind(statement, documentBinds);
            return SqliteCall.Step(statement, connection.Handle)
                ? (lines, sqlite3_column_int(statement, 0), sqlite3_column_int64(statement, 1), sqlite3_column_int(statement, 2))
                : (lines, 0, 0L, 0);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Filters held orders to unclaimed ones and then by register and cashier; no date range
    /// applies.
    /// </summary>
    private static void HeldOrderPredicates(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, ReportFilter filter)
    {
        // Only tickets that nobody has claimed yet.
        predicates.Add("held_order.claimed_by_uid IS NULL AND 1 = ");
        // The trailing comparison with a bound 1 keeps this predicate in the same shape as the
        // others, a text ending in an operator followed by one bound value.
        binds.Add((statement, index) => sqlite3_bind_int(statement, index, 1));

        if (filter.RegisterUid is Guid register)
        {
            predicates.Add("held_order.register_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, register));
        }

        if (filter.CashierUid is Guid cashier)
        {
            predicates.Add("held_order.held_by_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, cashier));
        }
    }

    /// <summary>
    /// Count and value of every held order matching the list's predicates.
    /// </summary>
    private static (int Count, long Total) ReadHeldOrderTotals(DatastoreConnection connection, ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        HeldOrderPredicates(predicates, binds, filter);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
                "SELECT count(*), coalesce(sum(held_order.total_e4), 0) FROM held_order",
                predicates,
                ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle)
                ? (sqlite3_column_int(statement, 0), sqlite3_column_int64(statement, 1))
                : (0, 0L);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Appends the nil-product test as one predicate and bind pair; used by both the list and its
    /// totals.
    /// </summary>
    private static void CustomItemPredicate(List<string> predicates, List<Action<sqlite3_stmt, int>> binds)
    {
        // A custom item is a line with the nil product id.
        predicates.Add("sale_line.product_uid = ");
        binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, Guid.Empty));
    }

    /// <summary>
    /// Counts custom lines, the distinct sales holding them and their summed gross, under the same
    /// predicates as the list.
    /// </summary>
    private static (int Lines, int Documents, long Gross) ReadCustomItemTotals(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        SalesReportPredicates.FinalisedDays(predicates, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(predicates, binds, filter, lineGrain: true);
        CustomItemPredicate(predicates, binds);

        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, SalesReportPredicates.Compose(
                """
                SELECT count(*), count(DISTINCT sale.uid),
                       coalesce(sum(sale_line.gross_e4), 0)
                FROM sale_line
                JOIN sale ON sale.uid = sale_line.sale_uid
                """,
                predicates,
                ";"));
        try
        {
            SalesReportPredicates.Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle)
                ? (sqlite3_column_int(statement, 0), sqlite3_column_int(statement, 1), sqlite3_column_int64(statement, 2))
                : (0, 0, 0L);
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Entity groupings use only the id and calendar groupings only the ordinal, with the other
    /// part left at its default; a custom line of the product grouping adds its name.
    /// </summary>
    private readonly record struct GroupKey(Guid Uid, long Ordinal, string? Name = null);

    /// <summary>The figures of one group, keyed by the entity or calendar period the group is about
    /// rather than by its label.</summary>
    private sealed class GroupAccumulator
    {
        /// <summary>
        /// Set once at creation; the dictionary key and this key are the same value.
        /// </summary>
        internal GroupKey Key { get; init; }

        internal string Label { get; set; } = string.Empty;

        /// <summary>
        /// Starts below every business day number, so the first folded row always sets the label.
        /// </summary>
        internal int LabelDay { get; set; } = int.MinValue;

        /// <summary>
        /// Highest SKU of the group when it is a product grouping, empty otherwise.
        /// </summary>
        internal string Code { get; set; } = string.Empty;

        /// <summary>
        /// Summed per folded SQL row, so for line grain each row's distinct-sale count is added.
        /// </summary>
        internal int Transactions { get; set; }

        internal int Items { get; set; }

        internal TalroVia.Core.Quantities.Unit? Unit { get; set; }

        /// <summary>
        /// Summed in the group's own unit through InOwnUnit; shown only when Unit is set and
        /// MixedUnits is false.
        /// </summary>
        internal long QuantityScaledUnits { get; set; }

        internal bool MixedUnits { get; set; }

        /// <summary>
        /// Holds line net or sale subtotal as read by ReadFigures.
        /// </summary>
        internal long Gross { get; set; }

        internal long Discounts { get; set; }

        internal long Tax { get; set; }

        /// <summary>
        /// Holds line gross or sale total, and is what Order ranks by.
        /// </summary>
        internal long Net { get; set; }

        internal long Returns { get; set; }

        /// <summary>False when returns were not read for the group; the value is then unavailable,
        /// not zero.</summary>
        internal bool HasReturns { get; set; }

        /// <summary>Summed cost effect of the group's sale movements; negative for stock that left.</summary>
        internal long CostEffect { get; set; }

        /// <summary>
        /// Number of matching stock movements; cost is complete only when every one has a folded
        /// effect.
        /// </summary>
        internal int CostMovements { get; set; }

        internal int CostFolded { get; set; }

        /// <summary>
        /// False means cost was not read for the group, and its cost column is then null.
        /// </summary>
        internal bool HasCost { get; set; }

        /// <summary>
        /// Set by the returned-figures passes; when false the returned value and cost are null
        /// rather than zero.
        /// </summary>
        internal bool HasReturnedFigures { get; set; }

        internal long ReturnedQuantityScaledUnits { get; set; }

        internal long ReturnedTaxable { get; set; }

        internal long ReturnedCostEffect { get; set; }

        internal int ReturnedCostMovements { get; set; }

        internal int ReturnedCostFolded { get; set; }

        /// <summary>
        /// Holds for 0 of 0 as well, so a costed group with no movements shows zero cost.
        /// </summary>
        internal bool CostComplete => CostMovements == CostFolded;

        /// <summary>
        /// Converts the sums into a report row: Cashier labels come from the user map rather than
        /// the SQL label; cost is negated from the effect and null unless read and complete;
        /// returned quantity needs a single known unit and a non-zero amount; returned cost needs
        /// returned figures, cost read and every return movement folded.
        /// </summary>
        internal SalesGroupRow ToRow(Currency currency, IReadOnlyDictionary<Guid, string> people, SalesGrouping grouping)
        {
            Money cash = Money.FromScaledUnits(Gross, currency);
            Money discount = Money.FromScaledUnits(Discounts, currency);
            return new SalesGroupRow(
                Key.Uid,
                grouping == SalesGrouping.Cashier ? NameOf(people, Key.Uid) : Label,
                Key.Ordinal,
                Transactions,
                Unit is null || MixedUnits ? default : Quantity.FromScaledUnits(QuantityScaledUnits, Unit),
                cash,
                discount,
                cash + discount,
                Money.FromScaledUnits(Tax, currency),
                Money.FromScaledUnits(Net, currency),
                HasReturns ? Money.FromScaledUnits(Returns, currency) : null,
                HasCost && CostComplete ? Money.FromScaledUnits(-CostEffect, currency) : null,
                Items,
                Code,
                HasReturnedFigures && Unit is not null && !MixedUnits && ReturnedQuantityScaledUnits != 0
                    ? Quantity.FromScaledUnits(ReturnedQuantityScaledUnits, Unit)
                    : default,
                HasReturnedFigures ? Money.FromScaledUnits(ReturnedTaxable, currency) : null,
                HasReturnedFigures && HasCost && ReturnedCostMovements == ReturnedCostFolded
                    ? Money.FromScaledUnits(ReturnedCostEffect, currency)
                    : null);
        }
    }

    /// <summary>
    /// One sale line with its bounds, read before deciding whether it deviates; Floor and Ceiling
    /// are null when the product or batch gives no bound.
    /// </summary>
    private readonly record struct PriceCandidate(
        Guid SaleUid,
        string SaleNumber,
        DateOnly BusinessDay,
        Guid CashierUid,
        Guid ProductUid,
        string ProductName,
        Quantity Quantity,
        Money UnitPrice,
        Money Net,
        Money? Floor,
        Money? Ceiling)
    {
        /// <summary>
        /// Builds one deviation row; the caller passes the kind, the bound that was crossed and the
        /// positive gap, and the cashier name is resolved here from the user map.
        /// </summary>
        internal PriceDeviationRow ToRow(
            PriceDeviationKind kind,
            Money bound,
            Money deviation,
            IReadOnlyDictionary<Guid, string> people)
        {
            return new PriceDeviationRow(
                kind,
                SaleUid,
                SaleNumber,
                BusinessDay,
                CashierUid,
                NameOf(people, CashierUid),
                ProductUid,
                ProductName,
                Quantity,
                UnitPrice,
                bound,
                deviation,
                Net);
        }
    }
}
