/*
 * Builds the supplier reports behind one Read call, which picks a report and a row limit and hands
 * off to one reader per report. Most readers run their SQLite queries inside the writer's
 * background read. They fold grouped rows into per-supplier or per-product accumulators, rank
 * them, cut the page at the limit and roll any remainder into one extra row. The ageing and orders
 * readers also call the bill and order stores outside that read. Balances come from the party
 * ledger, where debits less credits below zero are money owed to a supplier, and every reader
 * finishes through the one Suite builder.
 */
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Stores;

using static SQLitePCL.raw;
using static System.FormattableString;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// Every supplier report off the bills, the ledger, the payments and the
/// orders: purchases, payments, payables ageing, statement, product
/// purchase history, orders pending delivery and returns.
///
/// <para>
/// <b>Payables ageing.</b> The OPEN bills are aged per supplier. A
/// supplier's <b>position</b> is the ledger net rather than the bills, and
/// only suppliers the ledger shows as owed are listed.
/// </para>
///
/// <para>
/// <b>Statement</b> runs the balance from what was owed when the range
/// opened: opening, plus what was billed, minus what was reduced, is the
/// closing.
/// </para>
///
/// <para>
/// <b>Product purchase history</b> folds the bill lines in .NET with
/// integer scaled units, up to a ceiling past which the answer is marked
/// truncated.
/// </para>
/// </summary>
[EditionFeature(Feature.SupplierCredit)]
public sealed partial class SqliteSupplierReportSuiteStore : ISupplierReportSuiteStore
{
    /// <summary>
    /// How many rows are folded in .NET before the answer is marked truncated.
    /// </summary>
    private const int FoldCeiling = 5_000;

    /// <summary>
    /// A VOID is a row in its own table, so the bill and the receipt each
    /// carry the clause.
    /// </summary>
    private const string NotVoided =
        "NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)";

    /// <summary>
    /// Same test as NotVoided but for goods receipts, so any query using it must alias the receipt
    /// table r, just as NotVoided needs the bill table aliased b.
    /// </summary>
    private const string ReceiptNotVoided =
        "NOT EXISTS (SELECT 1 FROM goods_receipt_void rv WHERE rv.receipt_uid = r.uid)";

    /// <summary>
    /// A delivery that expects a bill and that no unvoided bill covers yet.
    /// </summary>
    private const string WaitingForBill =
        "r.no_bill_expected = 0 AND NOT EXISTS (SELECT 1 FROM purchase_bill_receipt k WHERE k.receipt_uid = r.uid AND NOT EXISTS (SELECT 1 FROM purchase_bill_void kv WHERE kv.bill_uid = k.bill_uid))";

    /// <summary>
    /// A payment that moved money: not a reversal, not reversed and not a
    /// credit application.
    /// </summary>
    private const string CountsAsPaid =
        "p.reverses_uid IS NULL AND COALESCE(p.credit_applied, 0) = 0 AND NOT EXISTS (SELECT 1 FROM supplier_payment pv WHERE pv.reverses_uid = p.uid)";

    /// <summary>Every payment row but a credit application.</summary>
    private const string IsNotACreditApplication = "COALESCE(p.credit_applied, 0) = 0";

    /// <summary>A supplier's name, or its primary phone number when it has none.</summary>
    private const string SupplierDisplayName =
        "(CASE WHEN s.name <> '' THEN s.name\n      ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid\n                      ORDER BY p.is_primary DESC LIMIT 1), '') END)";

    // ── The ledger's filters, by the codes the domain wrote. ──────────────────
    private const int PartyKindSupplier = 1; // PartyKind.Supplier
    /// <summary>
    /// The bill and payment codes are compared only inside the statement's totals query to count
    /// bills and payments; the supplier code limits every ledger read to supplier parties.
    /// </summary>
    private const int LedgerBill = 2;        // LedgerEntryType.Bill
    private const int LedgerPayment = 3;     // LedgerEntryType.Payment
    /// <summary>
    /// The writer supplies the background connection that all SQL here runs on; every field is
    /// readonly, so the store keeps no state between reads.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IPurchaseBillStore bills;
    /// <summary>
    /// Called afresh on each ageing read, so the boundaries in force at that moment are used rather
    /// than a set captured at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<int>> ageingBoundaries;
    private readonly IClock clock;
    private readonly Currency currency;
    private readonly BusinessDayCalendar calendar;
    private readonly IPurchaseOrderReads orders;

    /// <summary>The unit of a product that has none of its own.</summary>
    private static readonly Unit Piece = Unit.CreateBase("pc", 0);

    public SqliteSupplierReportSuiteStore(
        DatastoreWriter writer,
        IPurchaseBillStore bills,
        Func<IReadOnlyList<int>> ageingBoundaries,
        IClock clock,
        Currency currency,
        BusinessDayCalendar calendar,
        IPurchaseOrderReads orders)
    {
        // The reference dependencies are checked before any field is set, so a missing one throws
        // ArgumentNullException from the constructor and no store is returned.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(ageingBoundaries);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(orders);

        this.writer = writer;
        this.bills = bills;
        this.ageingBoundaries = ageingBoundaries;
        this.clock = clock;
        this.currency = currency;
        this.calendar = calendar;
        this.orders = orders;
    }

    // ── Dispatch ──────────────────────────────────────────────────────────────

    /// <summary>Runs one report.</summary>
    public SupplierReportSuite Read(SupplierReportRequest request, bool includeCost, bool includeBalances = true)
    {
        // The payables ageing and the statement are balances: without leave
        // to see balances they are withheld whole.
        if (!includeBalances && request.Report is SupplierReport.PayablesAgeing or SupplierReport.Statement)
            return SupplierReportSuite.Withheld(request.Report, request.Range, currency);

        // A zero or negative row limit falls back to 500: RowLimit 0 gives 500, RowLimit 25 gives
        // 25. Readers use it as the page size and add a roll-up row or set the truncated flag when
        // more rows exist.
        var limit = request.RowLimit > 0 ? request.RowLimit : 500;

        // Purchases also receives the balance permission because it keeps the report but leaves
        // its owed-at-start and owed-now columns null; only product history receives the cost
        // permission. An unknown report value throws rather than returning an empty suite.
        return request.Report switch
        {
            SupplierReport.PayablesAgeing => ReadAgeing(request, limit),
            SupplierReport.PurchaseOrders => ReadOrders(request, limit),
            SupplierReport.Purchases => ReadPurchases(request, limit, includeBalances),
            SupplierReport.Payments => ReadPayments(request, limit),
            SupplierReport.Statement => ReadStatement(request, limit),
            SupplierReport.PurchaseHistory => ReadProductHistory(request, limit, includeCost),
            SupplierReport.Returns => ReadReturns(request, limit),
            _ => throw new ArgumentOutOfRangeException(nameof(request)),
        };
    }

    // ── The ageing ────────────────────────────────────────────────────────────

    private SupplierReportSuite ReadAgeing(SupplierReportRequest request, int limit)
    {
        var filter = request.Filter;
        // One instant is used both to fetch the open bills' balances and to age them, so the two
        // agree.
        var now = clock.Effective;
        var calendar = this.calendar;
        // The opening cutoff is the first instant of the range's first business day, so ledger
        // entries on that day count after the opening, not in it.
        var startMicros = SecurityRowStamp.ToMicroseconds(calendar.Bounds(filter.Range.From).StartUtc);

        // The ledger nets now and when the range opened, every supplier's
        // name, the active headcount and what was paid in the range.
        var findings = writer.ReadInBackground(connection =>
        {
            // With no cutoff the current nets take every ledger entry for the supplier filter;
            // neither ledger read here applies the branch or location filters.
            var nets = LedgerNets(connection, null, filter.SupplierUid, null);
            var opening = LedgerNets(connection, startMicros, filter.SupplierUid, null);
            return (nets, opening, SupplierNames(connection), CountActiveSuppliers(connection),
                PaidIn(connection, filter));
        });

        // Unpacked after the background read returns; the open bills below are fetched outside it
        // through the bill store.
        var (nets, opening, names, activeSuppliers, paidIn) = findings;

        // A net below the ledger's zero is owed to the supplier; above it is
        // a credit, and a debt is what this report is about.
        var positions = nets
            .Where(pair => pair.Value < 0)
            .ToDictionary(pair => pair.Key, pair => -pair.Value);
        // Only suppliers in debt at the start add to the opening; a supplier in credit adds
        // nothing rather than offsetting others, so nets of -300 and +100 give 300, not 200.
        var openingOwed = opening.Values.Where(net => net < 0).Sum(net => -net);

        var open = OpenBills(filter, now, out var truncated);

        // Fetched once so every row and the totals share one bucket layout, which SumAgeing relies
        // on when it adds buckets by index.
        var thresholds = ageingBoundaries();

        var rows = new List<PayablesAgeingRow>(positions.Count);
        // Only ledger-owing suppliers get a row. A supplier with open bills but a ledger net of
        // zero or in credit is left out. One owing on the ledger with no open bills still gets a
        // row, with no bills to age.
        foreach (var (supplier, netUnits) in positions)
        {
            // Each row's buckets are built from its own open bills while its Outstanding is the
            // ledger position, so the buckets need not add up to Outstanding.
            var balances = open.Where(bill => bill.Balance.SupplierUid == supplier).Select(bill => bill.Balance).ToList();

            rows.Add(new PayablesAgeingRow(
                supplier,
                names.GetValueOrDefault(supplier, string.Empty),
                PayablesAgeing.Of(balances, thresholds, now, currency),
                Money.FromScaledUnits(netUnits, currency),
                false));
        }

        // Largest amount owed first; the ordinal name and then the uid make the order fixed when
        // amounts tie.
        var ranked = rows
            .OrderByDescending(row => row.Outstanding.ScaledUnits)
            .ThenBy(row => row.SupplierName, StringComparer.Ordinal)
            .ThenBy(row => row.SupplierUid)
            .ToList();

        // Totals cover every ranked supplier, including those later folded into the roll-up row,
        // so they do not change with the limit.
        var totals = SumAgeing(ranked, thresholds, isRollUp: false);

        // Suppliers past the limit are summed into one appended roll-up row, so with limit 2 and
        // five owing suppliers the page holds two rows plus one roll-up of the other three.
        var page = ranked.Take(limit).ToList();
        if (ranked.Count > limit)
            page.Add(SumAgeing(ranked.Skip(limit).ToList(), thresholds, isRollUp: true));

        // Every bucket past the first two is overdue.
        var overdue = Money.Zero(currency);
        for (var bucket = 2; bucket < totals.Rows.Count; bucket++)
            overdue += totals.Rows[bucket].Total;

        // The second bucket's upper day is reported as the first band's length; it is 0 when there
        // is only one bucket or that bucket has no upper day.
        var lateDays = totals.Rows.Count > 1 ? totals.Rows[1].ToDaysInclusive ?? 0 : 0;

        var figures = new SupplierFigures()
            .With(SupplierFigure.OwedNow, totals.Outstanding)
            .With(SupplierFigure.OwedAtStart, Money.FromScaledUnits(openingOwed, currency))
            .With(SupplierFigure.OwingSuppliers, positions.Count)
            .With(SupplierFigure.ActiveSuppliers, activeSuppliers)
            .With(SupplierFigure.OwedOverFirstBand, overdue)
            .With(SupplierFigure.FirstBandDays, lateDays)
            .With(SupplierFigure.Paid, paidIn.Total)
            .With(SupplierFigure.PaidCount, paidIn.Count);

        // Marked truncated when either bill status hit the fold ceiling or suppliers were rolled
        // up; the row count passed on includes the roll-up row.
        return Suite(request, page.Count, totals.Outstanding,
                truncated || ranked.Count > limit, Ageing: page)
            with { AgeingTotals = totals, Figures = figures };
    }

    /// <summary>
    /// Sums ageing rows bucket by bucket into one total or roll-up row.
    /// </summary>
    private PayablesAgeingRow SumAgeing(
        List<PayablesAgeingRow> rows,
        IReadOnlyList<int> boundaries,
        bool isRollUp)
    {
        // The bucket layout is copied from the first row. With no rows, an empty fold of the
        // boundaries still gives the labelled buckets, so totals keep their shape when nobody is
        // owed. Every row must carry as many buckets as the template, because they are added by
        // index.
        IReadOnlyList<AgeingBucket> template = rows.Count > 0
            ? rows[0].Rows
            : PayablesAgeing.Fold(Array.Empty<(int, Money)>(), boundaries, currency);

        var bucketTotals = new Money[template.Count];
        var bucketCounts = new int[template.Count];
        var outstanding = Money.Zero(currency);

        // Each bucket is seeded with zero in the store's currency, so every later addition adds
        // Money of the same currency.
        for (var bucket = 0; bucket < template.Count; bucket++)
            bucketTotals[bucket] = Money.Zero(currency);

        foreach (var row in rows)
        {
            outstanding += row.Outstanding;

            for (var bucket = 0; bucket < template.Count; bucket++)
            {
                bucketTotals[bucket] += row.Rows[bucket].Total;
                bucketCounts[bucket] += row.Rows[bucket].Count;
            }
        }

        var sum = new List<AgeingBucket>(template.Count);
        for (var bucket = 0; bucket < template.Count; bucket++)
        {
            // Labels and day ranges come from the template; only totals and counts are summed from
            // the rows.
            var measured = template[bucket];

            sum.Add(new AgeingBucket(
                measured.Label, measured.FromDaysInclusive, measured.ToDaysInclusive,
                bucketTotals[bucket], bucketCounts[bucket]));
        }

        // Total and roll-up rows carry an empty uid and name; only isRollUp tells them apart.
        return new PayablesAgeingRow(Guid.Empty, string.Empty, sum, outstanding, isRollUp);
    }

    /// <summary>
    /// OPEN bills across the accepted and partially paid states, each with
    /// its balance, up to the fold ceiling per state.
    /// </summary>
    private IReadOnlyList<ListedBill> OpenBills(
        ReportFilter filter,
        DateTimeOffset asOfUtc,
        out bool truncated)
    {
        truncated = false;
        var found = new Dictionary<Guid, ListedBill>();

        // Each status is queried on its own, asking for one bill past the fold ceiling. More than
        // FoldCeiling bills under either status marks the result truncated, and only the first
        // FoldCeiling are kept.
        foreach (var status in new[] { BillStatus.Unpaid, BillStatus.PartiallyPaid })
        {
            // With a supplier filter only that supplier's bills are asked for; otherwise all
            // suppliers' bills are, and the caller matches them to suppliers afterwards.
            var query = (filter.SupplierUid is Guid supplier
                ? BillQuery.Of(supplier, FoldCeiling + 1)
                : BillQuery.All(FoldCeiling + 1)).With(status);

            var page = bills.Matching(query, asOfUtc);
            truncated |= page.Count > SqliteSupplierReportSuiteStore.FoldCeiling;

            foreach (var bill in page.Take(SqliteSupplierReportSuiteStore.FoldCeiling))
            {
                if (bill.Status == BillStatus.Voided)
                    continue;

                // A bill with nothing left open has nothing to age.
                if (!bill.Balance.IsOpen)
                    continue;

                // Keyed by bill uid, so a bill returned under both statuses is kept once.
                found[bill.Balance.BillUid] = bill;
            }
        }

        return [.. found.Values];
    }

    // ── Supplier purchases ────────────────────────────────────────────────────

    private SupplierReportSuite ReadPurchases(SupplierReportRequest request, int limit, bool includeBalances)
    {
        var filter = request.Filter;
        var lines = LineScoped(filter);

        // Payments and balances carry no line and no location, so only an
        // account-level page reports them.
        var accountLevel = !lines && filter.LocationUid is null;
        // Opening and closing owed need both an account-level page and leave to see balances. A
        // product filter, a location filter or a missing balance permission leaves those columns
        // null.
        var balances = accountLevel && includeBalances;

        // The range becomes UTC instants for the ledger reads, which compare against microseconds,
        // while bills, returns and payments are filtered by business day numbers.
        var range = calendar.Bounds(filter.Range.From, filter.Range.To);
        var startMicros = SecurityRowStamp.ToMicroseconds(range.StartUtc);
        var endMicros = SecurityRowStamp.ToMicroseconds(range.EndUtcExclusive);

        return writer.ReadInBackground(connection =>
        {
            var found = new Dictionary<Guid, SupplierFold>();
            // Creates a supplier's fold on first sight, so each query below fills its own columns
            // of the same accumulator whatever order suppliers arrive in.
            SupplierFold foldOf(Guid key) =>
                found.TryGetValue(key, out var existing) ? existing : found[key] = new SupplierFold();

            {
                var arguments = new SqlArguments();
                // Only unvoided bills count, and both bill queries alias the bill table b as
                // NotVoided requires.
                var where = new List<string> { NotVoided };
                Days(where, arguments, "b", filter.Range);
                Dimensions(where, arguments, "b", filter);
                if (lines)
                    LineScope(where, arguments, "l", filter);

                // A bill whose stock was moved by 2 is a quick purchase.
                var sql = lines
                    ? Invariant($"""
                        SELECT b.supplier_uid, count(DISTINCT b.uid),
                               coalesce(sum(l.line_total_e4), 0), 0, coalesce(sum(l.line_total_e4), 0),
                               coalesce(sum(CASE WHEN b.stock_moved_by = 2 THEN l.line_total_e4 ELSE 0 END), 0),
                               count(DISTINCT CASE WHEN b.stock_moved_by = 2 THEN b.uid END)
                        FROM purchase_bill_line l
                        JOIN purchase_bill b ON b.uid = l.bill_uid
                        {WhereOf(where)}
                        GROUP BY b.supplier_uid;
                        """)
                    : Invariant($"""
                        SELECT b.supplier_uid, count(*),
                               coalesce(sum(b.subtotal_e4), 0), coalesce(sum(b.discount_e4), 0),
                               coalesce(sum(b.total_e4), 0),
                               coalesce(sum(CASE WHEN b.stock_moved_by = 2 THEN b.total_e4 ELSE 0 END), 0),
                               coalesce(sum(CASE WHEN b.stock_moved_by = 2 THEN 1 ELSE 0 END), 0)
                        FROM purchase_bill b
                        {WhereOf(where)}
                        GROUP BY b.supplier_uid;
                        """);

                // Narrowed to lines, gross and net are both the sum of the matching line totals,
                // discount is 0, and a bill counts once however many of its lines match.
                // Unnarrowed, the bill header totals are used. Each grouped row sets the fold's
                // bill columns outright.
                SqlitePurchaseOrderReads.Read(connection, sql, arguments, row =>
                {
                    var fold = foldOf(ProcurementRead.Uid(row, 0));
                    fold.Bills = sqlite3_column_int(row, 1);
                    fold.Gross = sqlite3_column_int64(row, 2);
                    fold.Discounts = sqlite3_column_int64(row, 3);
                    fold.Net = sqlite3_column_int64(row, 4);
                    fold.Quick = sqlite3_column_int64(row, 5);
                    fold.QuickBills = sqlite3_column_int(row, 6);
                });
            }

            // Returns, by return day.
            {
                // Returns get no void clause; with a line filter only the matching return lines
                // are summed into Returns.
                var arguments = new SqlArguments();
                var where = new List<string>();
                Days(where, arguments, "r", filter.Range);
                Dimensions(where, arguments, "r", filter);
                if (lines)
                    LineScope(where, arguments, "rl", filter);

                var sql = lines
                    ? Invariant($"""
                        SELECT r.supplier_uid, coalesce(sum(rl.line_total_e4), 0)
                        FROM purchase_return_line rl
                        JOIN purchase_return r ON r.uid = rl.return_uid
                        {WhereOf(where)}
                        GROUP BY r.supplier_uid;
                        """)
                    : Invariant($"""
                        SELECT r.supplier_uid, coalesce(sum(r.total_e4), 0)
                        FROM purchase_return r
                        {WhereOf(where)}
                        GROUP BY r.supplier_uid;
                        """);
                SqlitePurchaseOrderReads.Read(connection, sql, arguments, row =>
                    foldOf(ProcurementRead.Uid(row, 0)).Returns = sqlite3_column_int64(row, 1));
            }

            if (accountLevel)
            {
                var arguments = new SqlArguments();
                // Paid counts only payments that moved money, as CountsAsPaid defines, dated by
                // business day within the range.
                var where = new List<string> { CountsAsPaid };
                Days(where, arguments, "p", filter.Range);
                PaymentDimensions(where, arguments, "p", filter);

                SqlitePurchaseOrderReads.Read(
                    connection,
                    Invariant($"SELECT p.supplier_uid, coalesce(sum(p.amount_e4), 0)\nFROM supplier_payment p\n{WhereOf(where)}\nGROUP BY p.supplier_uid;"),
                    arguments,
                    row => foldOf(ProcurementRead.Uid(row, 0)).Paid = sqlite3_column_int64(row, 1));
            }

            // Owed at the start and at the end of the range, per supplier.
            if (balances)
            {
                // Nets are debits less credits, so they are negated to read as owed. A supplier in
                // credit gets a negative owed amount here, rather than being dropped as in the
                // ageing. The end cutoff is the instant after the range's last day.
                foreach (var (supplier, netUnits) in LedgerNets(connection, startMicros, filter.SupplierUid, filter.BranchUid))
                    foldOf(supplier).OwedAtStart = -netUnits;
                foreach (var (supplier, netUnits) in LedgerNets(connection, endMicros, filter.SupplierUid, filter.BranchUid))
                    foldOf(supplier).OwedNow = -netUnits;
            }

            // Names are read for every supplier, whatever the filters, and a missing uid reads as
            // an empty name.
            var names = SupplierNames(connection);

            // Ranked after the fold, by net purchases, largest first.
            var ranked = found
                .Where(pair => pair.Value.Bills > 0 || pair.Value.Returns > 0 || pair.Value.Paid > 0)
                .Select(pair => (supplier: pair.Key, fold: pair.Value))
                .OrderByDescending(pair => pair.fold.Net)
                .ThenBy(pair => names.GetValueOrDefault(pair.supplier, string.Empty), StringComparer.Ordinal)
                .ThenBy(pair => pair.supplier)
                .ToList();

            // Suppliers that only appear in the balance reads are dropped unless they billed,
            // returned or paid in the range, so the totals cover the ranked suppliers only. Ties
            // on net are broken by ordinal name and then uid.
            var total = new SupplierFold();
            foreach (var (_, fold) in ranked) total.Add(fold);

            // Builds a page, total or roll-up row from a fold; the payment and balance columns
            // stay null where the page level cannot report them.
            SupplierPurchaseRow Row(Guid supplier, SupplierFold fold, bool rollUp) => new(
                supplier,
                names.GetValueOrDefault(supplier, string.Empty),
                fold.Bills,
                Money.FromScaledUnits(fold.Gross, currency),
                Money.FromScaledUnits(fold.Discounts, currency),
                Money.FromScaledUnits(fold.Net, currency),
                Money.FromScaledUnits(fold.Returns, currency),
                Money.FromScaledUnits(fold.Quick, currency),
                fold.QuickBills,
                // Account-level pages only: payments and balances cannot be
                // narrowed to a line or a location.
                accountLevel ? Money.FromScaledUnits(fold.Paid, currency) : null,
                balances ? Money.FromScaledUnits(fold.OwedAtStart, currency) : null,
                balances ? Money.FromScaledUnits(fold.OwedNow, currency) : null,
                rollUp);

            var page = ranked.Take(limit).Select(pair => Row(pair.supplier, pair.fold, false)).ToList();

            // Suppliers past the limit are summed into one roll-up row with an empty uid, so limit
            // 10 and 12 suppliers give a page of 11 rows.
            if (ranked.Count > limit)
            {
                var rest = new SupplierFold();
                foreach (var (_, fold) in ranked.Skip(limit)) rest.Add(fold);
                page.Add(Row(Guid.Empty, rest, true));
            }

            // Deliveries count receipts and direct bills in the range; the waiting figures cover
            // receipts of any day, not just those in the range.
            var deliveries = DeliveriesIn(connection, filter).Count;
            var waiting = WaitingFor(connection, filter);

            var figures = new SupplierFigures()
                .With(SupplierFigure.Suppliers, ranked.Count)
                .With(SupplierFigure.Bought, Money.FromScaledUnits(total.Net, currency))
                .With(SupplierFigure.Bills, total.Bills)
                .With(SupplierFigure.Deliveries, deliveries)
                .With(SupplierFigure.Quick, Money.FromScaledUnits(total.Quick, currency))
                .With(SupplierFigure.QuickBills, total.QuickBills)
                .With(SupplierFigure.Waiting, Money.FromScaledUnits(waiting.Value, currency))
                .With(SupplierFigure.WaitingCount, waiting.Count)
                .With(SupplierFigure.SentBack, Money.FromScaledUnits(total.Returns, currency));

            // Truncation here only means suppliers were rolled up, since every matching bill was
            // already summed in SQL.
            return Suite(request, page.Count, Money.FromScaledUnits(total.Net, currency),
                    ranked.Count > limit, Purchases: page)
                with
                {
                    PurchaseTotals = Row(Guid.Empty, total, false),
                    Figures = figures,
                    NarrowedToLines = lines,
                    NarrowedByShelf = ShelfScoped(filter),
                };
        });
    }

    /// <summary>
    /// Deliveries in the range: the goods receipts, plus the bills with
    /// <c>stock_moved_by = 0</c>.
    /// </summary>
    private static (int Count, long Value) DeliveriesIn(DatastoreConnection connection, ReportFilter filter)
    {
        var lines = LineScoped(filter);
        var (count, value) = ReceiptAggregate(connection, filter, lines, waiting: false, withDays: true);

        var arguments = new SqlArguments();
        var where = new List<string> { NotVoided, "b.stock_moved_by = 0" };
        Days(where, arguments, "b", filter.Range);
        Dimensions(where, arguments, "b", filter);
        if (lines)
            LineScope(where, arguments, "l", filter);

        var sql = lines
            ? Invariant($"SELECT count(DISTINCT b.uid), coalesce(sum(l.line_total_e4), 0)\nFROM purchase_bill_line l JOIN purchase_bill b ON b.uid = l.bill_uid\n{WhereOf(where)};")
            : Invariant($"SELECT count(*), coalesce(sum(b.total_e4), 0)\nFROM purchase_bill b\n{WhereOf(where)};");

        var legacy = 0;
        long legacyValue = 0;
        SqlitePurchaseOrderReads.Read(connection, sql, arguments, row =>
        {
            legacy = sqlite3_column_int(row, 0);
            legacyValue = sqlite3_column_int64(row, 1);
        });

        return (count + legacy, value + legacyValue);
    }

    /// <summary>Deliveries, of any day, still waiting for a bill.</summary>
    private static (int Count, long Value) WaitingFor(DatastoreConnection connection, ReportFilter filter)
        => ReceiptAggregate(connection, filter, LineScoped(filter), waiting: true, withDays: false);

    /// <summary>The count and value of the unvoided goods receipts that match.</summary>
    private static (int Count, long Value) ReceiptAggregate(
        DatastoreConnection connection,
        ReportFilter filter,
        bool lines,
        bool waiting,
        bool withDays)
    {
        var arguments = new SqlArguments();
        var where = new List<string> { ReceiptNotVoided };
        if (waiting)
            where.Add(WaitingForBill);
        if (withDays)
            Days(where, arguments, "r", filter.Range);
        Dimensions(where, arguments, "r", filter);
        if (lines)
            LineScope(where, arguments, "gl", filter);

        var sql = lines
            ? Invariant($"SELECT count(DISTINCT r.uid), coalesce(sum(gl.line_total_e4), 0)\nFROM goods_receipt_line gl JOIN goods_receipt r ON r.uid = gl.receipt_uid\n{WhereOf(where)};")
            : Invariant($"SELECT count(*), coalesce(sum(r.total_e4), 0)\nFROM goods_receipt r\n{WhereOf(where)};");

        var count = 0;
        long value = 0;
        SqlitePurchaseOrderReads.Read(connection, sql, arguments, row =>
        {
            count = sqlite3_column_int(row, 0);
            value = sqlite3_column_int64(row, 1);
        });

        return (count, value);
    }

    // ── Product purchase history ──────────────────────────────────────────────

    private SupplierReportSuite ReadProductHistory(SupplierReportRequest request, int limit, bool includeCost)
    {
        var filter = request.Filter;

        return writer.ReadInBackground(connection =>
        {
            var arguments = new SqlArguments();
            var where = new List<string> { NotVoided };
            Days(where, arguments, "b", filter.Range);
            Dimensions(where, arguments, "b", filter);
            // Line scope is always applied; with no product, category or brand filter it adds no
            // clause and every bill line in range is read.
            LineScope(where, arguments, "l", filter);

            // The product, its unit and the bill's supplier travel with the
            // line, oldest first per product.
            var limitParam = arguments.Add(FoldCeiling + 1);
            // One row past the fold ceiling is read to detect truncation. Because rows are ordered
            // by product uid before time, a cut drops the products last in uid order, or the
            // latest lines of one product, not the newest lines overall.
            var lines = new List<ProductLine>();

            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT l.product_uid,
                       COALESCE(pr.name, ''),
                       COALESCE(pr.unit_code, ''),
                       COALESCE((SELECT u.decimal_places FROM unit u
                                 WHERE u.code = pr.unit_code LIMIT 1), 0),
                       l.bill_uid, b.supplier_uid, l.quantity_e6, l.unit_cost_e4, l.line_total_e4
                FROM purchase_bill_line l
                JOIN purchase_bill b ON b.uid = l.bill_uid
                LEFT JOIN product pr ON pr.uid = l.product_uid
                {WhereOf(where)}
                ORDER BY l.product_uid, b.occurred_at_utc, l.uid
                LIMIT {limitParam};
                """),
                arguments,
                row => lines.Add(new ProductLine(
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    UnitOf(ProcurementRead.Text(row, 2), sqlite3_column_int(row, 3)),
                    ProcurementRead.Uid(row, 4),
                    ProcurementRead.Uid(row, 5),
                    sqlite3_column_int64(row, 6),
                    sqlite3_column_int64(row, 7),
                    sqlite3_column_int64(row, 8))));

            // Folded in .NET with integer scaled units.
            var names = SupplierNames(connection);

            // Lines arrive grouped by product and oldest first, so the first line seen sets the
            // fold's first unit cost and each later Add moves the last unit cost forward.
            var byProduct = new Dictionary<Guid, ProductFold>();

            foreach (var line in lines.Take(FoldCeiling))
            {
                if (!byProduct.TryGetValue(line.Product, out var fold))
                    byProduct[line.Product] = fold = new ProductFold(line.Name, line.Unit, line.UnitCost);

                fold.Add(line);
            }

            var ranked = byProduct
                .Select(pair => (product: pair.Key, fold: pair.Value))
                .OrderByDescending(pair => includeCost ? pair.fold.Net : 0)
                .ThenBy(pair => pair.fold.Name, StringComparer.Ordinal)
                .ThenBy(pair => pair.product)
                .ToList();
            // Without cost the net sort key is 0 for every product, so products rank by name and
            // then uid and no purchase value shows through the order.
            var page = ranked.Take(limit).Select(pair => Row(pair.product, pair.fold)).ToList();

            if (ranked.Count > limit)
            {
                // The rest fold into one roll-up row; a bill shared by two
                // products counts once.
                long rollupNet = 0;
                var rollupBills = new HashSet<Guid>();
                // The roll-up combines only net value and distinct bills. Its quantity is zero in
                // the unit of the first rolled-up product, since the rolled-up products' units can
                // differ. Two rolled-up products on one shared bill give a bill count of 1.
                var rollupFold = ranked[limit].fold;

                foreach (var (_, fold) in ranked.Skip(limit))
                {
                    rollupNet += fold.Net;
                    rollupBills.UnionWith(fold.Bills);
                }

                page.Add(new ProductPurchaseRow(
                    Guid.Empty,
                    string.Empty,
                    rollupBills.Count,
                    Quantity.Zero(rollupFold.Unit),
                    includeCost ? Money.FromScaledUnits(rollupNet, currency) : null,
                    null,
                    null,
                    null,
                    null,
                    0,
                    string.Empty,
                    true));
            }

            // Rises are counted over every ranked product, not just the page. The biggest keeps
            // the row with the largest positive CostChangePercent, and on a tie the first such row
            // stays.
            var risen = 0;
            ProductPurchaseRow? biggest = null;

            if (includeCost)
            {
                foreach (var (product, fold) in ranked)
                {
                    var row = Row(product, fold);

                    if (row.CostChangePercent is decimal change && change > 0)
                    {
                        risen++;

                        if (biggest is null || change > biggest.Value.CostChangePercent)
                            biggest = row;
                    }
                }
            }

            // The bought figure and the suite total come from SumOfLines over every matching line
            // in SQL, so they stay whole when the fold was cut at the ceiling; without cost both
            // are 0.
            var lineTotal = includeCost ? SumOfLines(connection, filter) : 0;

            var deliveries = DeliveriesIn(connection, filter).Count;

            var figures = new SupplierFigures()
                .With(SupplierFigure.Products, byProduct.Count)
                .With(SupplierFigure.Deliveries, deliveries);

            if (includeCost)
                figures
                    .With(SupplierFigure.Bought, Money.FromScaledUnits(lineTotal, currency))
                    .With(SupplierFigure.CostsWentUp, risen);

            // Truncated when more than FoldCeiling lines matched or when products were rolled up
            // past the limit.
            return Suite(request, page.Count,
                    Money.FromScaledUnits(lineTotal, currency),
                    lines.Count > FoldCeiling || ranked.Count > limit,
                    ProductHistory: page)
                with
                {
                    Figures = figures,
                    BiggestRise = biggest,
                    NarrowedToLines = true,
                    NarrowedByShelf = ShelfScoped(filter),
                };

            // ── Local folding helpers ─────────────────────────────────────────
            ProductPurchaseRow Row(Guid product, ProductFold fold) => new(
                product,
                fold.Name,
                fold.Bills.Count,
                Quantity.FromScaledUnits(fold.Quantity, fold.Unit),
                includeCost ? Money.FromScaledUnits(fold.Net, currency) : null,
                includeCost ? Money.FromScaledUnits(fold.FirstUnitCost, currency) : null,
                includeCost ? Money.FromScaledUnits(fold.LastUnitCost, currency) : null,
                includeCost ? fold.AverageCost(currency) : null,
                includeCost ? fold.Trend(currency, 24) : null,
                fold.Suppliers.Count,
                names.GetValueOrDefault(fold.LatestSupplier, string.Empty),
                false);
        });
    }

    /// <summary>The value of every matching bill line, not just the folded ones.</summary>
    private static long SumOfLines(DatastoreConnection connection, ReportFilter filter)
    {
        var arguments = new SqlArguments();
        var where = new List<string> { NotVoided };
        Days(where, arguments, "b", filter.Range);
        Dimensions(where, arguments, "b", filter);
        LineScope(where, arguments, "l", filter);

        // Uses the same void, day, dimension and line clauses as the history query, but with no
        // row limit.
        long total = 0;
        SqlitePurchaseOrderReads.Read(
            connection,
            Invariant($"SELECT coalesce(sum(l.line_total_e4), 0)\nFROM purchase_bill_line l JOIN purchase_bill b ON b.uid = l.bill_uid\n{WhereOf(where)};"),
            arguments,
            row => total = sqlite3_column_int64(row, 0));

        return total;
    }

    // ── Supplier payments ─────────────────────────────────────────────────────

    private SupplierReportSuite ReadPayments(SupplierReportRequest request, int limit)
    {
        var filter = request.Filter;

        return writer.ReadInBackground(connection =>
        {
            var arguments = new SqlArguments();
            // Reversals and reversed payments stay on this list and are flagged by the last two
            // columns; only credit applications are left out. The totals below use CountsAsPaid
            // instead, so they can differ from the listed amounts.
            var where = new List<string> { IsNotACreditApplication };
            Days(where, arguments, "p", filter.Range);
            PaymentDimensions(where, arguments, "p", filter);

            // One row past the limit tells whether the page was cut.
            var limitParam = arguments.Add(limit + 1);

            var read = new List<SupplierPaymentReportRow>();

            // Newest business day first, then newest instant, then document number. A supplier's
            // name falls back to its primary phone through SupplierDisplayName, and a payment with
            // no account or user reads empty text.
            SqlitePurchaseOrderReads.Read(connection, Invariant($"""
                SELECT p.supplier_uid, {SupplierDisplayName}, p.uid, p.document_number,
                       p.method_name, COALESCE(a.name, ''), a.kind, p.cash_movement_uid IS NOT NULL,
                       COALESCE({SqliteStockNameDirectory.UserDisplay("u")}, ''),
                       p.occurred_at_utc, p.business_day, p.amount_e4, p.allocated_e4,
                       p.reverses_uid IS NOT NULL,
                       EXISTS (SELECT 1 FROM supplier_payment v WHERE v.reverses_uid = p.uid)
                FROM supplier_payment p
                JOIN supplier s ON s.uid = p.supplier_uid
                LEFT JOIN financial_account a ON a.uid = p.account_uid
                LEFT JOIN app_user u ON u.uid = p.user_uid
                {WhereOf(where)}
                ORDER BY p.business_day DESC, p.occurred_at_utc DESC, p.document_number
                LIMIT {limitParam};
                """), arguments, row => read.Add(new SupplierPaymentReportRow(
                ProcurementRead.Uid(row, 0),
                ProcurementRead.Text(row, 1),
                ProcurementRead.Uid(row, 2),
                ProcurementRead.Text(row, 3),
                ProcurementRead.Text(row, 4),
                ProcurementRead.Text(row, 5),
                // A payment with no account has no kind.
                ProcurementRead.OptionalInteger(row, 6) is long kind ? (int?)kind : null,
                sqlite3_column_int(row, 7) == 1,
                ProcurementRead.Text(row, 8),
                DateTimeOffset.FromUnixTimeSeconds(sqlite3_column_int64(row, 9)), // _utc: seconds
                DateOnly.FromDayNumber(sqlite3_column_int(row, 10)), // _day
                Money.FromScaledUnits(sqlite3_column_int64(row, 11), currency), // _e4: money
                Money.FromScaledUnits(sqlite3_column_int64(row, 12), currency), // _e4: money
                Array.Empty<string>(),
                sqlite3_column_int(row, 13) == 1,
                sqlite3_column_int(row, 14) == 1)));

            // Only the rows on the page have their settled bills looked up.
            var rows = read.Take(limit).ToList();

            // The bills each payment on the page settled, read in chunks.
            var settled = BillsSettledBy(connection, rows.Select(row => row.PaymentUid).ToArray());

            // A payment with no allocation has no group in the lookup, which yields an empty
            // sequence, so its BillNumbers array is empty.
            for (var row = 0; row < rows.Count; row++)
                rows[row] = rows[row] with { BillNumbers = [.. settled[rows[row].PaymentUid]] };

            // The totals cover the whole range, not just the page.
            var paidTotal = PaidIn(connection, filter);

            var figures = new SupplierFigures()
                .With(SupplierFigure.Paid, paidTotal.Total)
                .With(SupplierFigure.PaidCount, paidTotal.Count)
                .With(SupplierFigure.PaidInCash, paidTotal.Cash)
                .With(SupplierFigure.PaidByBank, paidTotal.Bank)
                .With(SupplierFigure.PaidByWallet, paidTotal.Wallet);

            return Suite(request, rows.Count, paidTotal.Total,
                    read.Count > limit, Payments: rows)
                with { Figures = figures };
        });
    }

    /// <summary>The numbers of the bills each payment was allocated to, earliest due first.</summary>
    private static ILookup<Guid, string> BillsSettledBy(
        DatastoreConnection connection,
        IReadOnlyList<Guid> payments)
    {
        var found = new List<(Guid payment, string number)>();

        foreach (var page in payments.Chunk(400)) // bound uid chunk per statement
        {
            var arguments = new SqlArguments();
            // Each uid is bound as its own parameter and the placeholders are joined into the IN
            // list. An empty payment list runs no statement and returns an empty lookup.
            var list = string.Join(",", page.Select(arguments.Add));

            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT a.payment_uid, b.document_number
                FROM supplier_payment_allocation a
                JOIN purchase_bill b ON b.uid = a.bill_uid
                WHERE a.payment_uid IN ({list})
                ORDER BY b.due_at_utc, b.business_day, b.document_number;
                """),
                arguments,
                row => found.Add((ProcurementRead.Uid(row, 0), ProcurementRead.Text(row, 1))));
        }

        // ToLookup keeps each payment's numbers in read order. Since all of one payment's rows
        // come from one chunk, that order is earliest due first.
        return found.ToLookup(pair => pair.payment, pair => pair.number);
    }

    /// <summary>
    /// How much was paid in the range, grouped by what paid it, so cash,
    /// bank and wallet come out of the same rows as the grand total.
    /// </summary>
    private SqliteSupplierReportSuiteStore.PaidFigures PaidIn(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        var arguments = new SqlArguments();
        var where = new List<string> { CountsAsPaid };
        Days(where, arguments, "p", filter.Range);
        PaymentDimensions(where, arguments, "p", filter);

        long total = 0;
        var count = 0;
        long cash = 0, bank = 0, wallet = 0;

        // Each payment falls in exactly one group: a cash movement or an account of kind 1 makes
        // it cash, and kinds 2 and 3 make it bank and wallet. Anything else lands in group 0,
        // which adds to the count and total but to no channel, so cash, bank and wallet can sum to
        // less than the total.
        SqlitePurchaseOrderReads.Read(
            connection,
            Invariant($"""
                SELECT CASE WHEN p.cash_movement_uid IS NOT NULL OR a.kind = 1 THEN 1
                            WHEN a.kind = 2 THEN 2 WHEN a.kind = 3 THEN 3 ELSE 0 END,
                       count(*), coalesce(sum(p.amount_e4), 0)
                FROM supplier_payment p
                LEFT JOIN financial_account a ON a.uid = p.account_uid
                {WhereOf(where)}
                GROUP BY 1;
                """),
            arguments,
            row =>
            {
                var kind = sqlite3_column_int(row, 0);
                var groupCount = sqlite3_column_int(row, 1);
                var amount = sqlite3_column_int64(row, 2);

                // Groups (1, 2 payments, 500) and (0, 1 payment, 100) give count 3, total 600 and
                // cash 500.
                count += groupCount;
                total += amount;

                switch (kind)
                {
                    case 1: cash += amount; break;    // cash
                    case 2: bank += amount; break;    // bank
                    case 3: wallet += amount; break;  // wallet
                    default: break;
                }
            });

        return new(
            Money.FromScaledUnits(total, currency),
            count,
            Money.FromScaledUnits(cash, currency),
            Money.FromScaledUnits(bank, currency),
            Money.FromScaledUnits(wallet, currency));
    }

    // ── Supplier statement ────────────────────────────────────────────────────

    private SupplierReportSuite ReadStatement(SupplierReportRequest request, int limit)
    {
        var filter = request.Filter;

        // A statement needs one supplier; without one, the suite comes back marked as needing it
        // and no query runs.
        if (filter.SupplierUid is not Guid supplier)
            return SupplierReportSuite.NeedsSupplier(request.Report, request.Range, currency);

        var range = calendar.Bounds(filter.Range.From, filter.Range.To);
        var startMicros = SecurityRowStamp.ToMicroseconds(range.StartUtc);
        var endMicros = SecurityRowStamp.ToMicroseconds(range.EndUtcExclusive);

        return writer.ReadInBackground(connection =>
        {
            var name = SupplierNames(connection).GetValueOrDefault(supplier, string.Empty);

            // The opening is the ledger net before the range's first instant; it is 0 when the
            // supplier has no earlier entries.
            var opening = LedgerNets(connection, startMicros, supplier, null)
                .GetValueOrDefault(supplier);

            // Everything billed, everything taken off, and the counts behind
            // them, over the same instants as the page.
            long billed = 0, reduced = 0;
            var billCount = 0;
            var paymentCount = 0;

            // Credits are what was billed and debits what was taken off. Only bill entries with a
            // credit and payment entries with a debit are counted, so other entry types move the
            // amounts but not the counts.
            var totalArguments = new SqlArguments();
            var supplierParam = totalArguments.Add(supplier);
            var fromParam = totalArguments.Add(startMicros);
            var toParam = totalArguments.Add(endMicros);

            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"SELECT coalesce(sum(credit_e4), 0), coalesce(sum(debit_e4), 0),\n       coalesce(sum(CASE WHEN entry_type = {LedgerBill} AND credit_e4 > 0 THEN 1 ELSE 0 END), 0),\n       coalesce(sum(CASE WHEN entry_type = {LedgerPayment} AND debit_e4 > 0 THEN 1 ELSE 0 END), 0)\nFROM party_ledger\nWHERE party_kind = {PartyKindSupplier} AND party_uid = {supplierParam}\n  AND occurred_at_utc >= {fromParam} AND occurred_at_utc < {toParam};"),
                totalArguments,
                row =>
                {
                    billed = sqlite3_column_int64(row, 0);
                    reduced = sqlite3_column_int64(row, 1);
                    billCount = sqlite3_column_int(row, 2);
                    paymentCount = sqlite3_column_int(row, 3);
                });

            // The page, oldest first with the balance running from the
            // opening position.
            var entries = new List<(int type, Guid? document, string number, long debit, long credit, long occurredMicros)>();

            // The page binds its own parameters; asking for one row past the limit shows whether
            // the statement was cut.
            var arguments = new SqlArguments();
            var supplierLimit = arguments.Add(supplier);
            var start = arguments.Add(startMicros);
            var end = arguments.Add(endMicros);
            var limitParam = arguments.Add(limit + 1);

            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"SELECT entry_type, document_uid, document_number, debit_e4, credit_e4, occurred_at_utc\nFROM party_ledger\nWHERE party_kind = {PartyKindSupplier} AND party_uid = {supplierLimit}\n  AND occurred_at_utc >= {start} AND occurred_at_utc < {end}\nORDER BY occurred_at_utc, uid\nLIMIT {limitParam};"),
                arguments,
                row => entries.Add((
                    sqlite3_column_int(row, 0),
                    ProcurementRead.OptionalUid(row, 1),
                    ProcurementRead.Text(row, 2),
                    sqlite3_column_int64(row, 3),
                    sqlite3_column_int64(row, 4),
                    sqlite3_column_int64(row, 5))));

            // The running balance starts at what was owed when the range opened.
            var balance = -opening;

            var page = new List<SupplierStatementLine>(Math.Min(entries.Count, limit));

            // An opening net of -1000 starts the balance at 1000; a bill crediting 500 brings it
            // to 1500, and a payment debiting 300 brings it to 1200.
            foreach (var (type, document, number, debit, credit, occurredMicros) in entries.Take(limit))
            {
                balance += credit - debit;

                // Ledger stamps are microseconds, as the microsecond cutoffs show, so they are cut
                // to milliseconds for conversion; the business day is then derived from the
                // instant by the calendar.
                var occurredAt = DateTimeOffset.FromUnixTimeMilliseconds(occurredMicros / 1000);

                page.Add(new SupplierStatementLine(
                    supplier,
                    name,
                    (LedgerEntryType)type,
                    document,
                    number,
                    occurredAt,
                    calendar.DayOf(occurredAt),
                    Money.FromScaledUnits(credit, currency),
                    Money.FromScaledUnits(debit, currency),
                    Money.FromScaledUnits(balance, currency)));
            }

            // Closing comes from the range totals, not the last running balance, so it stays whole
            // when the page is cut; the example above gives 1000 + 500 - 300 = 1200.
            var closing = -opening + billed - reduced;

            var book = new SupplierStatementBook(
                supplier,
                name,
                Money.FromScaledUnits(-opening, currency),
                Money.FromScaledUnits(closing, currency),
                Money.FromScaledUnits(billed, currency),
                Money.FromScaledUnits(reduced, currency),
                billCount,
                paymentCount);

            var figures = new SupplierFigures()
                .With(SupplierFigure.OwedAtStart, book.Opening)
                .With(SupplierFigure.OwedNow, book.Closing)
                .With(SupplierFigure.Billed, book.Billed)
                .With(SupplierFigure.Reduced, book.Reduced)
                .With(SupplierFigure.Bills, billCount)
                .With(SupplierFigure.PaidCount, paymentCount);

            return Suite(request, page.Count, book.Closing,
                    entries.Count > limit, Statement: page)
                with { Book = book, Figures = figures };
        });
    }

    // ── Orders pending delivery ───────────────────────────────────────────────

    private SupplierReportSuite ReadOrders(SupplierReportRequest request, int limit)
    {
        var filter = request.Filter;
        // Today is fixed once, from the clock's effective instant, so all three order lists are
        // asked with the same day.
        var today = calendar.DayOf(clock.Effective);

        // Every list starts from the same query the orders screen reads.
        PurchaseOrderQuery Query() => new PurchaseOrderQuery
        {
            Today = today,
            SupplierUid = filter.SupplierUid,
            LocationUid = filter.LocationUid,
            Limit = 500,
        };

        // Three lists feed the report: orders dated in the range, orders still open whatever their
        // date, and drafts whatever their date. Each asks for at most 500 orders, whatever the
        // request's limit.
        var inPeriod = orders.List(Query() with { From = filter.Range.From, To = filter.Range.To });

        var open = orders.List(Query() with
        {
            Statuses = [PurchaseOrderStatus.Sent, PurchaseOrderStatus.PartReceived],
        });

        var drafts = orders.List(Query() with { Statuses = [PurchaseOrderStatus.Draft] });

        // An order on both lists is one order: newest first by order date,
        // then by number.
        var combined = new Dictionary<Guid, PurchaseOrderRow>();
        // Demand lists are left out, and a later copy of an order replaces an earlier one with the
        // same uid, so an order found both in the range and open appears once.
        foreach (var order in inPeriod.Items.Concat(open.Items).Where(each => !each.IsDemandList))
            combined[order.OrderUid] = order;
        // Truncated when any of the three lists reported more matches than it returned.
        var truncated = inPeriod.TotalCount > inPeriod.Items.Count
            || open.TotalCount > open.Items.Count
            || drafts.TotalCount > drafts.Items.Count;
        var ordered = combined.Values
            .OrderByDescending(row => row.OrderDate)
            .ThenByDescending(row => row.DocumentNumber, StringComparer.Ordinal)
            .ThenBy(row => row.OrderUid)
            .ToList();

        return writer.ReadInBackground(connection =>
        {
            var extras = OrderExtrasOf(connection, [.. ordered.Select(order => order.OrderUid)]);
            // Rows are built for every combined order so the ordered and arrived totals cover all
            // of them; only the first limit rows are returned.
            var page = ordered.Select(Row).ToList();
            var rows = page.Take(limit).ToList();

            Money orderedValue = Money.Zero(currency), arrived = Money.Zero(currency);
            foreach (var row in page) { orderedValue += row.Ordered; arrived += row.Arrived; }

            // Value still to come is summed from the open list only, and draft value skips demand
            // lists.
            var inTransit = Money.Zero(currency);
            foreach (var row in open.Items) inTransit += row.StillToCome;
            var toPlace = Money.Zero(currency);
            foreach (var row in drafts.Items.Where(static row => !row.IsDemandList)) toPlace += row.Total;
            var figures = new SupplierFigures()
                .With(SupplierFigure.OrdersMade, inPeriod.Items.Count(row => row.Status != PurchaseOrderStatus.Draft && row.Status != PurchaseOrderStatus.Cancelled))
                .With(SupplierFigure.OrdersOpen, open.Items.Count)
                .With(SupplierFigure.OrdersStillToCome, inTransit)
                .With(SupplierFigure.OrdersLate, open.Items.Count(row => row.DaysLate > 0))
                .With(SupplierFigure.Drafts, drafts.Items.Count(static row => !row.IsDemandList))
                .With(SupplierFigure.DraftValue, toPlace)
                .With(SupplierFigure.Ordered, orderedValue)
                .With(SupplierFigure.Arrived, arrived);

            return Suite(request, rows.Count, orderedValue,
                    truncated || page.Count > limit, Orders: rows)
                with { Figures = figures };

            // ── Local folding helpers ─────────────────────────────────────────
            SupplierOrderRow Row(PurchaseOrderRow order)
            {
                // An order with no deliveries and no lines read has no extras.
                var gathered = extras.GetValueOrDefault(order.OrderUid) ?? new OrderExtras();

                // An order with no receipts reads zero arrived and no deliveries, and one with no
                // first line read reads a zero quantity in pieces. Other lines is the order's line
                // count less one, never below 0.
                return new SupplierOrderRow(
                    order.OrderUid,
                    order.DocumentNumber,
                    order.OrderDate,
                    order.SupplierUid,
                    order.SupplierName,
                    order.Status,
                    order.ExpectedDate,
                    order.DaysLate,
                    order.Total,
                    Money.FromScaledUnits(gathered.ArrivedE4, currency),
                    gathered.FirstProduct,
                    gathered.FirstQuantity ?? Quantity.Zero(Piece),
                    Math.Max(0, order.LineCount - 1),
                    gathered.Deliveries);
            }
        });
    }

    /// <summary>The deliveries, arrived value and first line of every listed order.</summary>
    private static Dictionary<Guid, OrderExtras> OrderExtrasOf(
        DatastoreConnection connection,
        IReadOnlyList<Guid> orderUids)
    {
        var found = new Dictionary<Guid, OrderExtras>();

        foreach (var page in orderUids.Chunk(400)) // bound uid chunk per statement
        {
            var arguments = new SqlArguments();
            // One argument set serves both statements in the chunk, since both use the same
            // IN-list placeholders.
            var list = string.Join(",", page.Select(arguments.Add));

            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT r.order_uid, r.document_number, r.total_e4
                FROM goods_receipt r
                WHERE r.order_uid IN ({list}) AND {ReceiptNotVoided}
                ORDER BY r.received_at_utc, r.business_number;
                """),
                arguments,
                row =>
                {
                    var order = ProcurementRead.Uid(row, 0);

                    var extras = found.TryGetValue(order, out var existing)
                        ? existing
                        : found[order] = new OrderExtras();

                    // Receipts arrive oldest first, so Deliveries lists document numbers in
                    // arrival order and ArrivedE4 sums every unvoided receipt's total.
                    extras.Deliveries.Add(ProcurementRead.Text(row, 1));
                    extras.ArrivedE4 += sqlite3_column_int64(row, 2);
                });

            // The first line of each order, by line number.
            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT l.order_uid, COALESCE(pr.name, ''), COALESCE(pr.unit_code, ''),
                       COALESCE((SELECT u.decimal_places FROM unit u
                                 WHERE u.code = pr.unit_code LIMIT 1), 0),
                       l.quantity_e6
                FROM purchase_order_line l
                LEFT JOIN product pr ON pr.uid = l.product_uid
                WHERE l.order_uid IN ({list}) AND l.line_no = (
                    SELECT min(m.line_no) FROM purchase_order_line m WHERE m.order_uid = l.order_uid);
                """),
                arguments,
                row =>
                {
                    var order = ProcurementRead.Uid(row, 0);

                    var extras = found.TryGetValue(order, out var existing)
                        ? existing
                        : found[order] = new OrderExtras();

                    // Only each order's lowest-numbered line is returned; an order with no lines
                    // gets no first product and keeps the empty default.
                    extras.FirstProduct = ProcurementRead.Text(row, 1);
                    extras.FirstQuantity = Quantity.FromScaledUnits(
                        sqlite3_column_int64(row, 4),
                        UnitOf(ProcurementRead.Text(row, 2), sqlite3_column_int(row, 3)));
                });
        }

        return found;
    }

    // ── Returns to supplier ───────────────────────────────────────────────────

    private SupplierReportSuite ReadReturns(SupplierReportRequest request, int limit)
    {
        var filter = request.Filter;
        var lines = LineScoped(filter);

        return writer.ReadInBackground(connection =>
        {
            var arguments = new SqlArguments();
            var where = new List<string>();
            Days(where, arguments, "r", filter.Range);
            Dimensions(where, arguments, "r", filter);

            if (lines) LineScope(where, arguments, "rl", filter);
            var limitParam = arguments.Add(limit + 1);

            // Narrowed to lines, a return's amount is the sum of its matching lines.
            var amountQuery = lines
                ? "coalesce(sum(rl.line_total_e4), 0)"
                : "r.total_e4";

            var source = lines
                ? "purchase_return_line rl JOIN purchase_return r ON r.uid = rl.return_uid"
                : "purchase_return r";

            // Narrowed to lines, a return spans several joined rows, so rows are grouped per
            // return and summed. Unnarrowed, each return is one row carrying its header total.
            var grouping = lines ? "GROUP BY r.uid" : string.Empty;

            var read = new List<PurchaseReturnReportRow>();

            // The inner join to purchase_bill keeps only returns whose bill row exists, and no
            // void clause is applied to returns.
            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT r.supplier_uid, {SupplierDisplayName}, r.uid, r.document_number,
                       r.bill_uid, COALESCE(b.document_number, ''), r.business_day, r.reason,
                       {amountQuery}, COALESCE({SqliteStockNameDirectory.UserDisplay("u")}, '')
                FROM {source}
                JOIN supplier s ON s.uid = r.supplier_uid
                JOIN purchase_bill b ON b.uid = r.bill_uid
                LEFT JOIN app_user u ON u.uid = r.user_uid
                {WhereOf(where)}
                {grouping}
                ORDER BY r.business_day DESC, r.occurred_at_utc DESC, r.document_number
                LIMIT {limitParam};
                """),
                arguments,
                row => read.Add(new PurchaseReturnReportRow(
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    ProcurementRead.Uid(row, 2),
                    ProcurementRead.Text(row, 3),
                    ProcurementRead.Uid(row, 4),
                    ProcurementRead.Text(row, 5),
                    DateOnly.FromDayNumber(sqlite3_column_int(row, 6)), // _day
                    ProcurementRead.Text(row, 7),
                    Money.FromScaledUnits(sqlite3_column_int64(row, 8), currency),
                    ProcurementRead.Text(row, 9),
                    string.Empty,
                    Quantity.Zero(Piece),
                    0)));

            var rows = read.Take(limit).ToList();

            // Every listed return's first line and line count, read in chunks.
            var heads = ReturnFirstLines(connection, rows.Select(row => row.ReturnUid).ToArray());

            for (var row = 0; row < rows.Count; row++)
            {
                // The head line and line count come from all of the return's lines, not only those
                // matching a line filter; a return with no lines keeps the empty head set in the
                // query.
                if (heads.TryGetValue(rows[row].ReturnUid, out var head))
                    rows[row] = rows[row] with
                    {
                        FirstProductName = head.name,
                        FirstQuantity = head.quantity,
                        OtherLines = Math.Max(0, head.lines - 1),
                    };
            }

            // The totals cover the whole range, not just the page.
            long totalE4 = 0;
            var returns = 0;
            var suppliers = 0;

            {
                // The totals repeat the page's day, dimension and line filters, without the limit
                // and without the supplier and bill joins, and count distinct returns and
                // suppliers.
                var totalArguments = new SqlArguments();
                var totalWhere = new List<string>();
                Days(totalWhere, totalArguments, "r", filter.Range);
                Dimensions(totalWhere, totalArguments, "r", filter);

                if (lines) LineScope(totalWhere, totalArguments, "rl", filter);

                // Summing line totals directly here gives the same figure as adding the page's
                // per-return grouped sums.
                var amount = lines
                    ? "rl.line_total_e4"
                    : "r.total_e4";

                SqlitePurchaseOrderReads.Read(
                    connection,
                    Invariant($"""
                    SELECT coalesce(sum({amount}), 0), count(DISTINCT r.uid), count(DISTINCT r.supplier_uid)
                    FROM {source}
                    {WhereOf(totalWhere)};
                    """),
                    totalArguments,
                    row =>
                    {
                        totalE4 = sqlite3_column_int64(row, 0);
                        returns = sqlite3_column_int(row, 1);
                        suppliers = sqlite3_column_int(row, 2);
                    });
            }

            var figures = new SupplierFigures()
                .With(SupplierFigure.SentBack, Money.FromScaledUnits(totalE4, currency))
                .With(SupplierFigure.Returns, returns)
                .With(SupplierFigure.ReturnedSuppliers, suppliers);

            return Suite(request, rows.Count,
                    Money.FromScaledUnits(totalE4, currency),
                    read.Count > limit, Returns: rows)
                with
                {
                    Figures = figures,
                    NarrowedToLines = lines,
                    NarrowedByShelf = ShelfScoped(filter),
                };
        });
    }

    /// <summary>
    /// Every listed return's first line, with its line count.
    /// </summary>
    private static Dictionary<Guid, (string name, Quantity quantity, int lines)> ReturnFirstLines(
        DatastoreConnection connection,
        IReadOnlyList<Guid> returns)
    {
        var found = new Dictionary<Guid, (string, Quantity, int)>();

        foreach (var page in returns.Chunk(400)) // bound uid chunk per statement
        {
            var arguments = new SqlArguments();
            var list = string.Join(",", page.Select(arguments.Add));

            // Ordered by line number: the first row of each return is its
            // head, the rest are counted.
            SqlitePurchaseOrderReads.Read(
                connection,
                Invariant($"""
                SELECT rl.return_uid, COALESCE(pr.name, ''), COALESCE(pr.unit_code, ''),
                       COALESCE((SELECT u.decimal_places FROM unit u
                                 WHERE u.code = pr.unit_code LIMIT 1), 0),
                       rl.quantity_e6
                FROM purchase_return_line rl
                LEFT JOIN product pr ON pr.uid = rl.product_uid
                WHERE rl.return_uid IN ({list})
                ORDER BY rl.return_uid, rl.line_no;
                """),
                arguments,
                row =>
                {
                    var id = ProcurementRead.Uid(row, 0);

                    if (found.TryGetValue(id, out var head))
                        found[id] = (head.Item1, head.Item2, head.Item3 + 1);
                    else
                        found[id] = (
                            ProcurementRead.Text(row, 1),
                            Quantity.FromScaledUnits(
                                sqlite3_column_int64(row, 4),
                                UnitOf(ProcurementRead.Text(row, 2), sqlite3_column_int(row, 3))),
                            1);
                });
        }

        return found;
    }

    // ── The one suite block ───────────────────────────────────────────────────

    private SupplierReportSuite Suite(
        SupplierReportRequest request,
        int rowCount,
        Money total,
        bool truncated,
        IReadOnlyList<SupplierPurchaseRow>? Purchases = null,
        IReadOnlyList<SupplierPaymentReportRow>? Payments = null,
        IReadOnlyList<PayablesAgeingRow>? Ageing = null,
        IReadOnlyList<SupplierStatementLine>? Statement = null,
        IReadOnlyList<ProductPurchaseRow>? ProductHistory = null,
        IReadOnlyList<PurchaseReturnReportRow>? Returns = null,
        IReadOnlyList<SupplierOrderRow>? Orders = null)
        => new(SupplierReportVerdict.Reported, request.Report, request.Range,
            Purchases ?? Array.Empty<SupplierPurchaseRow>(),
            Payments ?? Array.Empty<SupplierPaymentReportRow>(),
            Ageing ?? Array.Empty<PayablesAgeingRow>(),
            Statement ?? Array.Empty<SupplierStatementLine>(),
            ProductHistory ?? Array.Empty<ProductPurchaseRow>(),
            Returns ?? Array.Empty<PurchaseReturnReportRow>(),
            rowCount, total, truncated, clock.Effective, currency) { Orders = Orders ?? Array.Empty<SupplierOrderRow>() };

    /// <summary>
    /// The product's unit with its decimal places; a piece when the product
    /// names none.
    /// </summary>
    private static Unit UnitOf(string code, int decimalPlaces)
        => string.IsNullOrWhiteSpace(code) ? Piece : Unit.CreateBase(code, decimalPlaces);

    // ── Shared reads ──────────────────────────────────────────────────────────

    /// <summary>
    /// The ledger net (debits less credits) of every supplier, optionally
    /// before a cutoff instant, for one supplier or one branch.
    /// </summary>
    private static Dictionary<Guid, long> LedgerNets(
        DatastoreConnection connection, long? beforeMicros, Guid? supplier, Guid? branch)
    {
        var arguments = new SqlArguments();
        var where = new List<string> { Invariant($"party_kind = {PartyKindSupplier}") };

        // Each given narrowing adds one clause. The cutoff is exclusive, so an entry stamped
        // exactly at it falls after. With every argument null the nets span the whole ledger for
        // all suppliers.
        if (beforeMicros is long before) where.Add("occurred_at_utc < " + arguments.Add(before));
        if (supplier is Guid supplierUid) where.Add("party_uid = " + arguments.Add(supplierUid));
        if (branch is Guid branchUid) where.Add("branch_uid = " + arguments.Add(branchUid));

        var nets = new Dictionary<Guid, long>();
        SqlitePurchaseOrderReads.Read(
            connection,
            Invariant($"SELECT party_uid, coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0)\nFROM party_ledger\n{WhereOf(where)}\nGROUP BY party_uid;"),
            arguments,
            row => nets[ProcurementRead.Uid(row, 0)] = sqlite3_column_int64(row, 1));
        // A supplier with no matching entries has no key, so callers either read it as 0 or leave
        // it out.
        return nets;
    }

    /// <summary>Every supplier's name as it reads on the reports.</summary>
    private static Dictionary<Guid, string> SupplierNames(DatastoreConnection connection)
    {
        // A supplier without a name reads as its primary phone number.
        var names = new Dictionary<Guid, string>();
        // Every supplier is read on each call, whatever the report's filters.
        SqlitePurchaseOrderReads.Read(
            connection,
            Invariant($"SELECT s.uid, {SupplierDisplayName} FROM supplier s;"),
            new SqlArguments(),
            row => names[ProcurementRead.Uid(row, 0)] = ProcurementRead.Text(row, 1));
        return names;
    }

    /// <summary>
    /// The active suppliers that are not customer-sellers.
    /// </summary>
    private static long CountActiveSuppliers(DatastoreConnection connection)
    {
        long count = 0;
        SqlitePurchaseOrderReads.Read(
            connection,
            "SELECT count(*) FROM supplier WHERE status = 1 AND customer_seller = 0;",
            new SqlArguments(),
            row => count = sqlite3_column_int64(row, 0));
        return count;
    }

    /// <summary>
    /// An empty clause list yields no WHERE at all, as in an unfiltered returns read; otherwise
    /// every clause is joined with AND.
    /// </summary>
    private static string WhereOf(List<string> where) => where.Count == 0
        ? string.Empty
        : "WHERE " + string.Join(" AND ", where);

    /// <summary>
    /// The range's business days, bound as parameters.
    /// </summary>
    private static void Days(List<string> where, SqlArguments arguments, string alias, ReportRange range)
    {
        where.Add(Invariant($"{alias}.business_day >= {arguments.Add(range.From.DayNumber)}"));
        where.Add(Invariant($"{alias}.business_day <= {arguments.Add(range.To.DayNumber)}"));
    }

    /// <summary>
    /// Each given dimension narrows the aliased table, so that table must carry supplier_uid,
    /// branch_uid and location_uid columns.
    /// </summary>
    private static void Dimensions(List<string> where, SqlArguments arguments, string alias, ReportFilter filter)
    {
        if (filter.SupplierUid is Guid supplier)
            where.Add(Invariant($"{alias}.supplier_uid = {arguments.Add(supplier)}"));
        if (filter.BranchUid is Guid branch)
            where.Add(Invariant($"{alias}.branch_uid = {arguments.Add(branch)}"));
        if (filter.LocationUid is Guid location)
            where.Add(Invariant($"{alias}.location_uid = {arguments.Add(location)}"));
    }

    /// <summary>
    /// The payment tables carry their supplier and branch but NO location:
    /// a line-level or a location narrowing cannot reach a payment.
    /// </summary>
    private static void PaymentDimensions(
        List<string> where,
        SqlArguments arguments,
        string alias,
        ReportFilter filter)
    {
        if (filter.SupplierUid is Guid supplier)
            where.Add(Invariant($"{alias}.supplier_uid = {arguments.Add(supplier)}"));
        if (filter.BranchUid is Guid branch)
            where.Add(Invariant($"{alias}.branch_uid = {arguments.Add(branch)}"));
    }

    /// <summary>A line-level narrowing: product, category or brand.</summary>
    /// <summary>True when the filter narrows to product lines: a product, category or brand.</summary>
    private static bool LineScoped(ReportFilter filter)
        => filter.ProductUid is not null || filter.CategoryUid is not null || filter.BrandUid is not null;

    /// <summary>True when the filter narrows to one location's shelf.</summary>
    private static bool ShelfScoped(ReportFilter filter) => filter.LocationUid is not null;

    /// <summary>
    /// The product, category and brand clauses are joined with AND, so a product outside the chosen
    /// category matches nothing. Category and brand are resolved through product subqueries on the
    /// line's product_uid.
    /// </summary>
    private static void LineScope(
        List<string> where,
        SqlArguments arguments,
        string alias,
        ReportFilter filter)
    {
        if (filter.ProductUid is Guid product)
            where.Add(Invariant($"{alias}.product_uid = {arguments.Add(product)}"));
        if (filter.CategoryUid is Guid category)
            where.Add(Invariant($"{alias}.product_uid IN (SELECT pc.uid FROM product pc WHERE pc.category_uid = {arguments.Add(category)})"));
        if (filter.BrandUid is Guid brand)
            where.Add(Invariant($"{alias}.product_uid IN (SELECT pb.uid FROM product pb WHERE pb.brand_uid = {arguments.Add(brand)})"));
    }

    /// <summary>One supplier's activity while the range ran.</summary>
    private sealed class SupplierFold
    {
        /// <summary>
        /// Money fields hold scaled units from the _e4 columns, while Bills and QuickBills are
        /// counts.
        /// </summary>
        public int Bills { get; set; }
        public long Gross { get; set; }
        public long Discounts { get; set; }
        public long Net { get; set; }
        public long Returns { get; set; }
        public long Quick { get; set; }
        public int QuickBills { get; set; }
        public long Paid { get; set; }
        public long OwedAtStart { get; set; }
        public long OwedNow { get; set; }
        /// <summary>
        /// Adds every field; used for both the grand total and the roll-up row.
        /// </summary>
        public void Add(SupplierFold other)
        {
            Bills += other.Bills;
            Gross += other.Gross;
            Discounts += other.Discounts;
            Net += other.Net;
            Returns += other.Returns;
            Quick += other.Quick;
            QuickBills += other.QuickBills;
            Paid += other.Paid;
            OwedAtStart += other.OwedAtStart;
            OwedNow += other.OwedNow;
        }
    }

    /// <summary>One measured bill line, carrying its product, unit and supplier.</summary>
    private readonly record struct ProductLine(
        Guid Product,
        string Name,
        Unit Unit,
        Guid Bill,
        Guid Supplier,
        long Quantity,
        long UnitCost,
        long Net);

    /// <summary>What the columns of one payment-mix query add up to.</summary>
    private readonly record struct PaidFigures(
        Money Total,
        int Count,
        Money Cash,
        Money Bank,
        Money Wallet);

    /// <summary>
    /// Filled across the two reads in OrderExtrasOf; FirstQuantity stays null when no first line
    /// was read.
    /// </summary>
    private sealed class OrderExtras
    {
        public long ArrivedE4 { get; set; }
        public List<string> Deliveries { get; } = new();
        public string FirstProduct { get; set; } = string.Empty;
        public Quantity? FirstQuantity { get; set; }
    }

    /// <summary>One product's purchase history while the range ran.</summary>
    private sealed class ProductFold
    {
        /// <summary>
        /// Every added line's unit cost, in fold order; Trend keeps the last points of them, so 30
        /// lines and 24 points skip the first 6.
        /// </summary>
        private readonly List<long> costs = new();

        /// <summary>
        /// First and last cost both start at the first line's cost, so a product with one line
        /// shows the same cost at both ends.
        /// </summary>
        public ProductFold(string name, Unit unit, long firstUnitCost)
        {
            Name = name;
            Unit = unit;
            FirstUnitCost = firstUnitCost;
            LastUnitCost = firstUnitCost;
        }

        public string Name { get; }
        public Unit Unit { get; }
        public long FirstUnitCost { get; }
        public long LastUnitCost { get; private set; }
        /// <summary>
        /// Quantity sums the lines' _e6 scaled amounts. AverageCost multiplies the net by 1,000,000
        /// before dividing by it, which gives the cost of one whole unit: net 250000 over quantity
        /// 2500000 gives 100000, with midpoints rounded away from zero. A zero quantity gives no
        /// average.
        /// </summary>
        public long Quantity { get; private set; }
        public long Net { get; private set; }
        public HashSet<Guid> Bills { get; } = new();
        public HashSet<Guid> Suppliers { get; } = new();
        public Guid LatestSupplier { get; private set; }

        /// <summary>
        /// Bills and suppliers are sets, so several lines on one bill count as one bill. The latest
        /// supplier is the one on the last line added, which is the newest because lines arrive
        /// oldest first.
        /// </summary>
        public void Add(ProductLine line)
        {
            Bills.Add(line.Bill);
            Suppliers.Add(line.Supplier);
            Quantity += line.Quantity;
            Net += line.Net;
            LastUnitCost = line.UnitCost;
            LatestSupplier = line.Supplier;
            costs.Add(line.UnitCost);
        }

        /// <summary>The average cost of one whole unit of the product.</summary>
        public Money? AverageCost(Currency currency)
            => Quantity > 0
                ? Money.FromScaledUnits(
                    (long)Math.Round(Net * 1_000_000m / Quantity, MidpointRounding.AwayFromZero), currency)
                : null;

        /// <summary>The most recent unit costs, oldest first, in whole currency units.</summary>
        public IReadOnlyList<decimal> Trend(Currency currency, int points)
            => [.. costs.Skip(Math.Max(0, costs.Count - points))
                .Select(cost => Money.FromScaledUnits(cost, currency).ToDecimal())];
    }
}
