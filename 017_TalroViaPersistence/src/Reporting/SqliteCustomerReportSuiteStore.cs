/*
 * Builds the customer report pages from a SQLite datastore. The ageing and overdue pages go to the
 * receivables ageing engine through RequestFor. Every other report runs inside the writer's
 * background read on one connection. Each SQL query is built from two parallel lists, predicate
 * fragments and bind delegates. Compose numbers the fragments ?1 to ?N and Bind fills those
 * numbers in the same order, so every helper adds one fragment and one delegate together. The
 * sales-side reports read per-customer dictionaries keyed by customer uid, then merge, sort and
 * cut them to the page in memory; their totals cover the whole scope, not only the page.
 */
using System.Runtime.CompilerServices;

using TalroVia.Application.Customers;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Reporting;

/// <summary>
/// SQLite statements for the customer reports: purchases, profitability,
/// payments, exposure, statement, new customers, and the age-bucket pages.
/// </summary>
/// <remarks>
/// <para>
/// <b>Figures reconcile across reports</b>: purchases and profit
/// draw on finalised, unvoided sales, returns count only while standing, and
/// payments and exposure read the customer ledger.
/// </para>
/// <para>
/// <b>The branch predicate is applied only when the filter names a branch</b>,
/// so an all-shops report reads every branch's ledger.
/// </para>
/// <para>
/// <b>The ageing buckets come from the one engine</b>
/// (<see cref="IReceivablesAgeingStore"/>), so they reconcile with the
/// receivables report and the customer's balance screen exactly.
/// </para>
/// </remarks>
[EditionFeature(Feature.BasicReporting)]
public sealed class SqliteCustomerReportSuiteStore(
    DatastoreWriter writer,
    BusinessDayCalendar calendar,
    IReceivablesAgeingStore receivables,
    Currency currency,
    Func<long>? shopDefaultLimit = null) : ICustomerReportSuiteStore
{
    // Stored values of the domain enums these queries filter on.
    //   FINALISED = 0                        SaleStatus.FINALISED
    //   CUSTOMER  = 0                        PartyKind.CUSTOMER
    //   PAYMENT_RECEIVED = 3                 LedgerEntryType.PAYMENT_RECEIVED
    //   MANUAL_ADJUSTMENT = 10               LedgerEntryType.MANUAL_ADJUSTMENT
    private const int Finalised = 0;
    private const int CustomerParty = 0;
    private const int PaymentReceived = 3;
    private const int ManualAdjustment = 10;
    private const long UnlimitedCredit = -1;  // CustomerCredit.UNLIMITED

    /// <summary>
    /// When no provider is given, the shop default credit limit reads as zero. ReadExposure calls
    /// the provider once per report, before the background read starts, and raises a negative
    /// result to zero.
    /// </summary>
    private readonly Func<long> shopDefaultLimit = shopDefaultLimit ?? (() => 0L);
    /// <summary>
    /// A null writer, calendar or receivables engine fails at construction with
    /// ArgumentNullException rather than at the first report.
    /// </summary>
    private readonly DatastoreWriter writer = writer
        ?? throw new ArgumentNullException(nameof(writer));
    private readonly BusinessDayCalendar calendar = calendar
        ?? throw new ArgumentNullException(nameof(calendar));
    private readonly IReceivablesAgeingStore receivables = receivables
        ?? throw new ArgumentNullException(nameof(receivables));

    /// <inheritdoc />
    public CustomerAgeingPage ReadAgeing(
        ReportFilter filter,
        DateOnly asAt,
        int limit)
    {
        // A limit of zero or less falls back to 200 rows. The engine is read twice. The first read
        // fetches the page of customers who owe, with no sort named. The second reads one row
        // under the longest-wait sort, and that row supplies the oldest-days figure and the
        // longest-wait summary.
        int bound = Bound(limit);
        ReceivablesAgeing page = receivables.Read(RequestFor(
            ReceivablesView.OweYou, filter, asAt, bound, null));

        // The worst wait in scope comes from the same engine, so the two
        // figures cannot disagree.
        ReceivablesAgeing longest = receivables.Read(RequestFor(
            ReceivablesView.OweYou, filter, asAt, 1, ReceivablesSort.LongestWait));

        // The header ageing and the total count come from the page read's Total, not from the
        // returned rows. When the longest-wait read returns no row, OldestDays is 0 and the
        // summary is null; a row without OldestDays also reads as 0.
        ReceivablesTotal total = page.Total;
        BillAgeing ageing = new(
            Total: total.Balance,
            Days0To30: total.Days0To30,
            Days31To60: total.Days31To60,
            Days61To90: total.Days61To90,
            Over90: total.Over90,
            OldestDays: longest.Rows.Count > 0 ? longest.Rows[0].OldestDays ?? 0 : 0,
            LastPaidUtc: null);

        // Each engine row becomes a report row in the engine's order, with an empty string in the
        // code position and its ageing figures built by Ageing.
        IReadOnlyList<CustomerAgeingRow> rows = [.. page.Rows.Select(row => new CustomerAgeingRow(
            row.CustomerUid, row.Name, string.Empty, row.GroupName, Ageing(row)))];
        return new CustomerAgeingPage(
            rows, total.Count, ageing, LongestOf(longest));
    }

    /// <inheritdoc />
    public CustomerOverduePage ReadOverdue(
        ReportFilter filter,
        DateOnly asAt,
        int limit,
        bool includeContacts)
    {
        // Three engine reads share the filter and the as-at day. The first is the overdue view in
        // most-overdue order, cut to the page bound. The second is the overdue view with one row
        // in longest-wait order. The third is the owe-you view with one row, and only its total
        // balance is used.
        int bound = Bound(limit);

        // The top customer is the engine's top of the worst-first sort.
        ReceivablesAgeing byAge = receivables.Read(RequestFor(
            ReceivablesView.Overdue, filter, asAt, bound, ReceivablesSort.MostOverdue));
        ReceivablesAgeing byWait = receivables.Read(RequestFor(
            ReceivablesView.Overdue, filter, asAt, 1, ReceivablesSort.LongestWait));

        ReceivablesAgeing everything = receivables.Read(RequestFor(
            ReceivablesView.OweYou, filter, asAt, 1, null));

        // The header ageing and the count come from the overdue read's Total, so they describe
        // overdue balances. The fourth constructor argument instead carries the owe-you view's
        // total balance.
        ReceivablesTotal total = byAge.Total;
        BillAgeing ageing = new(
            Total: total.Balance,
            Days0To30: total.Days0To30,
            Days31To60: total.Days31To60,
            Days61To90: total.Days61To90,
            Over90: total.Over90,
            OldestDays: byWait.Rows.Count > 0 ? byWait.Rows[0].OldestDays ?? 0 : 0,
            LastPaidUtc: null);

        // The contact columns are filled only when asked for.
        IReadOnlyList<OverdueCustomerRow> rows = [.. byAge.Rows.Select(row => new OverdueCustomerRow(
            row.CustomerUid, row.Name, string.Empty, row.GroupName, Ageing(row),
            includeContacts ? row.Phone : string.Empty))];
        return new CustomerOverduePage(
            rows, total.Count, ageing, everything.Total.Balance, LongestOf(byWait));
    }

    /// <summary>
    /// Builds one engine request for the given view, size and sort, always at page zero, carrying
    /// the filter's customer and group. AsAtBoundMicroseconds is the exclusive end of the as-at
    /// business day, so events anywhere on that day are included.
    /// </summary>
    private ReceivablesAgeingRequest RequestFor(
        ReceivablesView view,
        ReportFilter filter,
        DateOnly asAt,
        int size,
        ReceivablesSort? sort)
    {
        BusinessDayRange bounds = calendar.Bounds(asAt);
        // The offset is the business-local UTC offset, in whole minutes, at the instant the as-at
        // day starts. A zone at +05:30 gives 330 and one at -04:00 gives -240.
        int offset = (int)calendar.TimeZone.ToBusinessLocal(bounds.StartUtc).Offset.TotalMinutes;
        return new ReceivablesAgeingRequest(
            view, string.Empty, 0, size, asAt, offset)
        {
            CustomerUid = filter.CustomerUid,
            GroupUid = filter.CustomerGroupUid,
            AsAtBoundMicroseconds = CalendarBound(asAt, start: false),
            Sort = sort
        };
    }

    /// <summary>
    /// Maps one engine row to its ageing figures. A row with no OldestDays reads as 0 days.
    /// </summary>
    private static BillAgeing Ageing(ReceivableRow row) => new(
        Total: row.Balance.Amount,
        Days0To30: row.Days0To30,
        Days31To60: row.Days31To60,
        Days61To90: row.Days61To90,
        Over90: row.Over90,
        OldestDays: row.OldestDays ?? 0,
        LastPaidUtc: row.LastMoneyIn);  // the last payment, not the sale (RPT-CUS-002)

    /// <summary>
    /// Turns the first row of a longest-wait read into the longest-waiting customer, or null when
    /// the read returned no rows. The caller must pass a read sorted by LongestWait for that first
    /// row to be the right customer.
    /// </summary>
    private static CustomerWait? LongestOf(ReceivablesAgeing byWait) => byWait.Rows.Count > 0
        ? new CustomerWait(
            byWait.Rows[0].Name, byWait.Rows[0].OldestDays ?? 0, byWait.Rows[0].Overdue)
        : null;

    /// <inheritdoc />
    public CustomerPaymentsPage ReadPayments(ReportFilter filter, int limit)
    {
        // The same predicate and bind lists serve three queries in order: the header totals, the
        // single largest payment, and the page. All three therefore share one scope. The limit
        // bind is added only after the first two have run, because their SQL has no slot for it.
        int bound = Bound(limit);
        return writer.ReadInBackground(connection =>
        {
            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            // With no optional dimensions this adds six predicates: party kind ?1, positive credit
            // ?2, entry type ?3, the adjustment exclusion ?4, and the window ?5 and ?6. The limit
            // therefore binds later at ?7.
            PaymentPredicates(predicates, binds, filter);

            // The header picks out the largest by the one number the ledger records.
            (int count, long received) = HeaderTotal(
                connection,
                "SELECT count(*), coalesce(sum(pl.credit_e4), 0)"
                + "\nFROM party_ledger pl",
                predicates,
                binds);
            // The largest payment is chosen by credit amount. Equal amounts resolve to the latest
            // time and then the highest uid. When no row is in scope, peak stays null.
            IReadOnlyList<(long Received, Guid Party)?> peaks = CatalogRead.Many<(long Received, Guid Party)?>(
                connection,
                Compose(
                    "SELECT pl.credit_e4, pl.party_uid"
                    + "\nFROM party_ledger pl",
                    predicates,
                    "ORDER BY pl.credit_e4 DESC, pl.occurred_at_utc DESC, pl.uid DESC LIMIT 1;"),
                statement => Bind(statement, binds),
                statement => (
                    Received: SQLitePCL.raw.sqlite3_column_int64(statement, 0),
                    Party: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1))));
            (long Received, Guid Party)? peak = peaks.Count > 0 ? peaks[0] : null;

            // bindAt is the index of the LIMIT placeholder, one past the last predicate. The
            // appended delegate fills that index because Bind numbers the delegates from one in
            // list order.
            int bindAt = binds.Count + 1;
            binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, bound));

            // Only customer parties are read, so a supplier's outgoing payment
            // is never a customer payment.
            IReadOnlyList<CustomerPaymentRow> loaded = CatalogRead.Many(
                connection,
                Compose(
                    "SELECT pl.uid, pl.party_uid, pl.occurred_at_utc, pl.description,"
                    + "\n       pl.document_number, pl.credit_e4,"
                    + "\n       coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username, ''),"
                    + "\n       coalesce(d.name, '')"
                    + "\nFROM party_ledger pl"
                    + "\nLEFT JOIN app_user u ON u.uid = pl.user_uid"
                    + "\nLEFT JOIN device d ON d.ordinal = pl.device_ordinal",
                    predicates,
                    FormattableString.Invariant(
                        $"{"ORDER BY pl.occurred_at_utc DESC, pl.uid DESC LIMIT"} ?{bindAt};")),
                statement => Bind(statement, binds),
                statement =>
                {
                    // Columns are read by position, so the SELECT column order and these indices
                    // must change together. The customer name and code are left empty here and
                    // filled from the directory below.
                    Guid customer = Uuid7Storage.FromBytes(
                        SQLitePCL.raw.sqlite3_column_blob(statement, 1));
                    // The stored microsecond stamp becomes the row's instant, and the calendar
                    // maps that instant to its business day.
                    DateTimeOffset stamp = SecurityRowStamp.FromMicroseconds(
                        SQLitePCL.raw.sqlite3_column_int64(statement, 2));
                    return new CustomerPaymentRow(
                        customer, string.Empty, string.Empty,
                        Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                        stamp,
                        calendar.DayOf(stamp),
                        SQLitePCL.raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                        SQLitePCL.raw.sqlite3_column_text(statement, 4).utf8_to_string(),
                        Money.FromScaledUnits(
                            SQLitePCL.raw.sqlite3_column_int64(statement, 5), currency),
                        SQLitePCL.raw.sqlite3_column_text(statement, 6).utf8_to_string(),
                        SQLitePCL.raw.sqlite3_column_text(statement, 7).utf8_to_string());
                });

            // Names are resolved from the directory, not from the posting, so
            // a renamed customer reads the same everywhere.
            Dictionary<Guid, CustomerIdentity> identities =
                ReadIdentities(connection, filter);
            // A customer uid with no directory entry gets an empty name and code through Named
            // instead of failing.
            List<CustomerPaymentRow> page = [.. loaded.Select(row =>
            {
                CustomerIdentity named = Named(identities, row.CustomerUid);
                return row with { CustomerName = named.Name, CustomerCode = named.Code };
            })];

            // The credit given in the same scope.
            Money creditGiven = ReadCreditGiven(connection, filter);
            // The count and the received total come from the header query and cover the whole
            // scope, while the rows are only the newest page. The peak's name comes from the same
            // directory lookup.
            return new CustomerPaymentsPage(
                page,
                count,
                Money.FromScaledUnits(received, currency),
                creditGiven,
                peak is null
                    ? null
                    : new CustomerPaymentPeak(
                        Money.FromScaledUnits(peak.Value.Received, currency),
                        Named(identities, peak.Value.Party).Name));
        });
    }

    // The credit given to customers in scope, on the ledger's own amounts:
    // the debits of entry type 2 less the credits of entry type 6.
    private Money ReadCreditGiven(DatastoreConnection connection, ReportFilter filter)
    {
        // The query has no GROUP BY, so it returns exactly one row even when nothing matches; that
        // is what makes the [0] index below hold. coalesce turns an empty sum into 0. For example,
        // type-2 debits of 50000 and type-6 credits of 12000 give 38000 scaled units.
        const string Head =
            "SELECT coalesce(sum(CASE WHEN pl.entry_type = 2 THEN pl.debit_e4 ELSE 0 END), 0)"
            + "\n     - coalesce(sum(CASE WHEN pl.entry_type = 6 THEN pl.credit_e4 ELSE 0 END), 0)"
            + "\nFROM party_ledger pl";
        // These lists are built fresh, apart from the payment predicates. Only party kind, the
        // instant window, customer, group and branch apply here.
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        Party(predicates, binds);
        Instants(predicates, binds, "pl", filter.Range);
        LedgerDimensions(predicates, binds, filter);
        LedgerBranch(predicates, binds, filter);
        return Money.FromScaledUnits(
            CatalogRead.Many(
                connection,
                Compose(Head, predicates, ";"),
                statement => Bind(statement, binds),
                statement => SQLitePCL.raw.sqlite3_column_int64(statement, 0))[0],
            currency);
    }

    /// <inheritdoc />
    public CustomerReportPage<CustomerPurchaseRow> ReadPurchases(ReportFilter filter, int limit)
    {
        // Three independent reads run on the same connection: finalised sale totals per customer,
        // standing return totals per customer, and the customer directory. They are merged in
        // memory by customer uid.
        int bound = Bound(limit);
        return writer.ReadInBackground(connection =>
        {
            Dictionary<Guid, SaleHeaderTotals> headers =
                ReadSaleHeaders(connection, filter);
            Dictionary<Guid, long> returned = ReadReturns(connection, filter);
            Dictionary<Guid, CustomerIdentity> identities =
                ReadIdentities(connection, filter);

            // The shown total sums every customer's net sales in scope, not just the page, so it
            // stays the same whatever limit is asked for.
            Money shown = Money.Zero(currency);
            foreach (SaleHeaderTotals h in headers.Values)
            {
                shown += Money.FromScaledUnits(h.Net, currency);
            }

            // Customers are ranked by net sales, highest first, then by name in ordinal order,
            // then by uid, so the order is fixed before the page is cut. Rows come only from the
            // sale headers, so a customer with returns but no finalised sale in the window is not
            // listed.
            List<CustomerPurchaseRow> page = [.. headers
                .OrderByDescending(each => each.Value.Net)
                .ThenBy(each => Named(identities, each.Key).Name, StringComparer.Ordinal)
                .ThenBy(each => each.Key)
                .Take(bound)
                .Select(each =>
                {
                    CustomerIdentity named = Named(identities, each.Key);
                    // The returned amount comes from the return read, or is 0 when the customer
                    // has none. The first and last days are stored day numbers turned back into
                    // dates.
                    return new CustomerPurchaseRow(
                        each.Key, named.Name, named.Code, named.GroupName,
                        each.Value.Sales,
                        Money.FromScaledUnits(each.Value.Net, currency),
                        Money.FromScaledUnits(
                            returned.TryGetValue(each.Key, out long back) ? back : 0L, currency),
                        DateOnly.FromDayNumber(each.Value.FirstDay),
                        DateOnly.FromDayNumber(each.Value.LastDay));
                })];
            // The total count is the number of customers with sales in scope, not the page size.
            return new CustomerReportPage<CustomerPurchaseRow>(page, headers.Count, shown);
        });
    }

    /// <inheritdoc />
    public CustomerReportPage<CustomerProfitRow> ReadProfitability(ReportFilter filter, int limit)
    {
        // Reads the same sale headers and returns as the purchases report, plus costed line
        // totals. The line totals drive the ranking, the total count and the shown profit.
        int bound = Bound(limit);
        return writer.ReadInBackground(connection =>
        {
            Dictionary<Guid, SaleHeaderTotals> headers =
                ReadSaleHeaders(connection, filter);
            Dictionary<Guid, long> returned = ReadReturns(connection, filter);
            Dictionary<Guid, (Money Net, Money Cost)> lines =
                ReadLineCosts(connection, filter);
            Dictionary<Guid, CustomerIdentity> identities =
                ReadIdentities(connection, filter);

            // Shown profit is net less cost, summed over every customer in scope. For example, one
            // customer at 100000 net and 60000 cost and another at 40000 net and 45000 cost give
            // 40000 plus -5000, that is 35000 scaled units.
            Money shown = Money.Zero(currency);
            foreach ((Money net, Money cost) in lines.Values)
            {
                shown += net - cost;
            }

            // Customers are ranked by profit, highest first, with the same name and uid tie-breaks
            // as purchases. A loss-making customer sorts below every profitable one.
            List<CustomerProfitRow> page = [.. lines
                .OrderByDescending(each => (each.Value.Net - each.Value.Cost).ScaledUnits)
                .ThenBy(each => Named(identities, each.Key).Name, StringComparer.Ordinal)
                .ThenBy(each => each.Key)
                .Take(bound)
                .Select(each =>
                {
                    CustomerIdentity named = Named(identities, each.Key);
                    // The sale count falls back to 0 when the header read has no entry for the
                    // customer.
                    return new CustomerProfitRow(
                        each.Key, named.Name, named.Code, named.GroupName,
                        headers.TryGetValue(each.Key, out SaleHeaderTotals h)
                            ? h.Sales : 0,
                        each.Value.Net,
                        Money.FromScaledUnits(
                            returned.TryGetValue(each.Key, out long back) ? back : 0L, currency),
                        each.Value.Cost);
                })];
            return new CustomerReportPage<CustomerProfitRow>(page, lines.Count, shown);
        });
    }

    /// <inheritdoc />
    public CustomerReportPage<CustomerExposureRow> ReadExposure(
        ReportFilter filter,
        DateOnly asAt,
        int limit,
        CreditBreachPolicy businessDefault)
    {
        // Lists every customer that the customer and group filter selects, with or without a
        // balance. The total count is therefore the number of customers in scope, not the number
        // who owe.
        int bound = Bound(limit);
        long shopDefault = Math.Max(0L, shopDefaultLimit?.Invoke() ?? 0L);
        return writer.ReadInBackground(connection =>
        {
            // Exposure is the balance each customer owes, set against the
            // effective credit limit: an explicit per-customer
            // limit, a group default, or the shop default. Every customer in
            // scope is listed, with or without a balance.
            Dictionary<Guid, CustomerCredit> terms = ReadCreditTerms(
                connection, filter, shopDefault);
            // Balances run to the exclusive end of the as-at day. Approvals are read for all
            // customers and looked up by uid.
            Dictionary<Guid, (long Balance, Guid LastBranch)> balances =
                ReadBalances(connection, filter, asAt);
            Dictionary<Guid, CreditApprovalTotals> approvals = ReadApprovals(connection);

            // The zero amount serves as the starting total and as the two further amounts passed
            // to the credit check.
            Money none = Money.Zero(currency);
            Money outstanding = none;
            List<CustomerExposureRow> rows = new(terms.Count);
            foreach ((Guid customer, CustomerCredit credit) in terms)
            {
                // A customer with no ledger rows up to the day gets a net of 0. The out variable
                // stays at its default, so that row's last-branch uid is the default value.
                long net = balances.TryGetValue(customer, out (long Balance, Guid LastBranch) balance)
                    ? balance.Balance
                    : 0L;
                // The scaled net becomes Money and then a ledger balance. Its Outstanding feeds
                // both the credit verdict and the scope total.
                LedgerBalance ledgerBalance = LedgerBalance.FromNet(Money.FromScaledUnits(net, currency));
                CreditVerdict verdict = CreditCheck.Evaluate(
                    credit.Terms,
                    ledgerBalance.Outstanding,
                    none,
                    none,
                    businessDefault);
                // A customer with no approvals gets a count of 0, an amount of 0 and no approver.
                CreditApprovalTotals approval = approvals.TryGetValue(customer, out CreditApprovalTotals hit)
                    ? hit : new CreditApprovalTotals(0, 0L, null);
                // The outstanding total builds up over all customers in scope before the page is
                // cut.
                outstanding += ledgerBalance.Outstanding;
                rows.Add(new CustomerExposureRow(
                    customer, credit.Identity.Name, credit.Identity.Code, credit.Identity.GroupName,
                    balance.LastBranch,
                    verdict,
                    credit.Terms.IsUnlimited,
                    credit.Terms.IsManuallyBlocked,
                    approval.Count,
                    Money.FromScaledUnits(approval.Amount, currency),
                    approval.LastApproverUid));
            }
            // Rows are ranked by their outstanding amount, largest first, then by name and uid,
            // and only then cut to the bound. rows.Count stays the scope-wide count.
            List<CustomerExposureRow> page = [.. rows
                .OrderByDescending(row => row.Outstanding.ScaledUnits)
                .ThenBy(row => row.CustomerName, StringComparer.Ordinal)
                .ThenBy(row => row.CustomerUid)
                .Take(bound)];
            return new CustomerReportPage<CustomerExposureRow>(page, rows.Count, outstanding);
        });
    }

    /// <inheritdoc />
    public CustomerReportPage<NewCustomerRow> ReadNewCustomers(ReportFilter filter, int limit)
    {
        // Customers are chosen by their occurred_at_utc stamp within the window's calendar
        // instants and by the customer and group filter. The count query runs before the LIMIT
        // bind is added.
        int bound = Bound(limit);
        return writer.ReadInBackground(connection =>
        {
            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            Instants(predicates, binds, "c", filter.Range);
            CustomerDimensions(predicates, binds, "c", filter);

            (int count, _) = HeaderTotal(
                connection,
                "SELECT count(*), 0"
                + "\nFROM customer c LEFT JOIN customer_group g ON g.uid = c.group_uid",
                predicates,
                binds);
            // The header query used exactly the predicate binds, so the LIMIT placeholder takes
            // the next index. With no customer or group filter that is ?3.
            int bindAt = binds.Count + 1;
            binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, bound));

            // Only whether a phone exists is read, never the number, so
            // contact data never leaves this query.
            IReadOnlyList<NewCustomerRow> rows = CatalogRead.Many(
                connection,
                Compose(
                    "SELECT c.uid, coalesce(c.code, ''), c.name, coalesce(g.name, ''), c.occurred_at_utc,"
                    + "\n       EXISTS (SELECT 1 FROM customer_phone p WHERE p.customer_uid = c.uid)"
                    + "\nFROM customer c LEFT JOIN customer_group g ON g.uid = c.group_uid",
                    predicates,
                    FormattableString.Invariant(
                        $"{"ORDER BY c.occurred_at_utc DESC, c.uid DESC LIMIT"} ?{bindAt};")),
                statement => Bind(statement, binds),
                statement =>
                {
                    // The EXISTS column reads as 0 or 1 and becomes a flag. The SELECT puts the
                    // code second and the name third, so columns 2 and 1 are read in swapped
                    // order, matching the order the row's constructor takes them.
                    DateTimeOffset stamp = SecurityRowStamp.FromMicroseconds(
                        SQLitePCL.raw.sqlite3_column_int64(statement, 4));
                    return new NewCustomerRow(
                        Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                        SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                        SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                        SQLitePCL.raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                        stamp,
                        calendar.DayOf(stamp),
                        SQLitePCL.raw.sqlite3_column_int(statement, 5) != 0);
                });
            // New customers carry no money figure, so the page total is a zero amount.
            return new CustomerReportPage<NewCustomerRow>(rows, count, Money.Zero(currency));
        });
    }

    // The net balance and the branch of each customer's last event, up to a day.
    private Dictionary<Guid, (long Balance, Guid LastBranch)> ReadBalances(
        DatastoreConnection connection,
        ReportFilter filter,
        DateOnly asAt)
    {
        // Only customer parties count, up to the exclusive end of the as-at day, narrowed by the
        // customer and group filter.
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        Party(predicates, binds);
        UpTo(predicates, binds, asAt);
        LedgerDimensions(predicates, binds, filter);

        // SQLite allows a bare column beside max() in an aggregate and takes it from the row
        // holding the maximum. branch_uid is therefore the branch of the customer's latest entry;
        // the max value itself is selected but never read. Net is debits less credits, so 500000
        // debited and 200000 credited give 300000.
        IReadOnlyList<(Guid Customer, long Net, Guid LastBranch)> loaded = CatalogRead.Many(
            connection,
            Compose(
                "SELECT pl.party_uid, coalesce(sum(pl.debit_e4 - pl.credit_e4), 0),"
                + "\n       pl.branch_uid, max(pl.occurred_at_utc)"
                + "\nFROM party_ledger pl",
                predicates,
                "GROUP BY pl.party_uid;"),
            statement => Bind(statement, binds),
            statement => (
                Customer: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Net: SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                LastBranch: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2))));
        // GROUP BY yields one row per party, so each key is written once.
        Dictionary<Guid, (long, Guid)> result = [];
        foreach ((Guid customer, long net, Guid last) in loaded)
        {
            result[customer] = (net, last);
        }
        return result;
    }

    /// <summary>
    /// Totals of finalised, unvoided sales per customer, within the business-day range and the
    /// sales filter dimensions. Each total holds the sale count, the net from total_e4, and the
    /// first and last business-day numbers.
    /// </summary>
    private static Dictionary<Guid, SaleHeaderTotals> ReadSaleHeaders(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        FinalisedDays(predicates, binds, filter.Range);
        NamedCustomer(predicates, binds, "s");
        SaleDimensions(predicates, binds, filter);

        // Column 1 is a count read as a 32-bit int. Columns 3 and 4 are business-day numbers in
        // the same DayNumber form that Days binds against.
        IReadOnlyList<(Guid Customer, SaleHeaderTotals Totals)> loaded = CatalogRead.Many(
            connection,
            Compose(
                "SELECT s.customer_uid, count(*), coalesce(sum(s.total_e4), 0),"
                + "\n       min(s.business_day), max(s.business_day)"
                + "\nFROM sale s",
                predicates,
                "GROUP BY s.customer_uid;"),
            statement => Bind(statement, binds),
            statement => (
                Customer: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Totals: new SaleHeaderTotals(
                    SQLitePCL.raw.sqlite3_column_int(statement, 1),
                    SQLitePCL.raw.sqlite3_column_int64(statement, 2),
                    SQLitePCL.raw.sqlite3_column_int(statement, 3),
                    SQLitePCL.raw.sqlite3_column_int(statement, 4))));
        Dictionary<Guid, SaleHeaderTotals> result = [];
        foreach ((Guid customer, SaleHeaderTotals totals) in loaded)
        {
            result[customer] = totals;
        }
        return result;
    }

    /// <summary>
    /// Sums standing returns per customer over the business-day range. Passing the alias rd to Days
    /// is what adds the standing-return predicate, so the alias must stay rd.
    /// </summary>
    private static Dictionary<Guid, long> ReadReturns(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        Days(predicates, binds, "rd", filter.Range);
        NamedCustomer(predicates, binds, "rd");
        ReturnDimensions(predicates, binds, filter);

        IReadOnlyList<(Guid Customer, long Net)> loaded = CatalogRead.Many(
            connection,
            Compose(
                "SELECT rd.customer_uid, coalesce(sum(rd.total_e4), 0)"
                + "\nFROM return_document rd",
                predicates,
                "GROUP BY rd.customer_uid;"),
            statement => Bind(statement, binds),
            statement => (
                Customer: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Net: SQLitePCL.raw.sqlite3_column_int64(statement, 1)));
        Dictionary<Guid, long> result = [];
        foreach ((Guid customer, long net) in loaded)
        {
            result[customer] = net;
        }
        return result;
    }

    // What was sold, per finalised line, and at what cost - the one calculation
    // that every profitability figure reconciles to.
    //
    // Both money figures are line arithmetic, which is the line-level property
    // the report asks for. The quantity is scaled by the unit factor before
    // it meets the unit cost.
    private Dictionary<Guid, (Money Net, Money Cost)> ReadLineCosts(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        // Lines are filtered by the same sale predicates as the header read, so line totals and
        // header totals cover the same sales.
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        FinalisedDays(predicates, binds, filter.Range);
        NamedCustomer(predicates, binds, "s");
        SaleDimensions(predicates, binds, filter);

        // Lines are grouped by customer, unit cost and unit factor, so each group has one cost to
        // apply to its summed quantity. The quantity is scaled up by the unit factor; a factor of
        // 0 or NULL reads as 1. A product too large for a long throws OverflowException.
        IReadOnlyList<(Guid Customer, long CostEach, long Quantity, long Net)> lines = CatalogRead.Many(
            connection,
            Compose(
                "SELECT s.customer_uid, sl.unit_cost_e4,"
                + "\n       coalesce(sum(sl.qty_e6), 0), coalesce(sum(sl.net_e4), 0), sl.unit_factor"
                + "\nFROM sale_line sl JOIN sale s ON s.uid = sl.sale_uid",
                predicates,
                "GROUP BY s.customer_uid, sl.unit_cost_e4, sl.unit_factor;"),
            statement => Bind(statement, binds),
            statement => (
                Customer: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                CostEach: SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                Quantity: checked(
                    SQLitePCL.raw.sqlite3_column_int64(statement, 2)
                    * Math.Max(1L, SQLitePCL.raw.sqlite3_column_int64(statement, 4))),
                Net: SQLitePCL.raw.sqlite3_column_int64(statement, 3)));
        Dictionary<Guid, (Money Net, Money Cost)> result = [];
        // Quantities carry six decimal places, so dividing by 1,000,000 gives whole units, which
        // multiply the unit cost with half-up rounding. For example, a unit cost of 25000 with a
        // summed qty_e6 of 3000000 and a factor of 2 gives a quantity of 6 and a cost of 150000.
        foreach ((Guid customer, long costEach, long qty, long net) in lines)
        {
            Money cost = Money.FromScaledUnits(costEach, currency)
                .Multiply(qty / 1_000_000m, RoundingMode.HalfUp);
            (Money Net, Money Cost) total = result.TryGetValue(customer, out (Money Net, Money Cost) hit)
                ? hit
                : (Money.Zero(currency), Money.Zero(currency));
            // Several groups for one customer add up into a single entry of net and cost.
            result[customer] = (total.Net + Money.FromScaledUnits(net, currency), total.Cost + cost);
        }
        return result;
    }

    // The credit terms of every customer in scope, so a customer with no
    // outstanding balance still appears. The limit is resolved
    // up the effective-limit chain here (customer, else group, else the
    // shop default).
    private Dictionary<Guid, CustomerCredit> ReadCreditTerms(
        DatastoreConnection connection,
        ReportFilter filter,
        long shopDefault)
    {
        // The only predicates are the customer and group filters, so with neither set every
        // customer row is read.
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        CustomerDimensions(predicates, binds, "c", filter);

        IReadOnlyList<(Guid Uid, CustomerCredit Credit)> loaded = CatalogRead.Many(
            connection,
            Compose(
                "SELECT c.uid, coalesce(c.code, ''), c.name, coalesce(g.name, ''),"
                + "\n       c.credit_limit_e4, c.credit_period_days, c.credit_breach_policy,"
                + "\n       c.is_credit_blocked, g.credit_limit_e4, c.is_walk_in"
                + "\nFROM customer c LEFT JOIN customer_group g ON g.uid = c.group_uid",
                predicates,
                ";"),
            statement => Bind(statement, binds),
            statement =>
            {
                // A NULL customer limit reads as 0 through the column accessor. The group limit
                // instead keeps NULL as null, so a missing group limit is passed on as null rather
                // than 0.
                long customerLimit = SQLitePCL.raw.sqlite3_column_int64(statement, 4);
                long? groupLimit = SQLitePCL.raw.sqlite3_column_type(statement, 8) == SQLitePCL.raw.SQLITE_NULL
                    ? null
                    : SQLitePCL.raw.sqlite3_column_int64(statement, 8);
                // The walk-in flag is the fourth input to the limit resolution. A resolved value
                // equal to UnlimitedCredit becomes a null limit in the terms below.
                long effectiveLimit = CreditLimitStorage.Effective(
                    customerLimit,
                    groupLimit,
                    shopDefault,
                    SQLitePCL.raw.sqlite3_column_int(statement, 9) != 0);
                // A NULL breach policy stays null; otherwise its stored text is parsed by
                // CreditCheck.Parse.
                return (
                    Uid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                    Credit: new CustomerCredit(
                        new CustomerIdentity(
                            SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                            SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                            SQLitePCL.raw.sqlite3_column_text(statement, 3).utf8_to_string()),
                        new CreditTerms(
                            effectiveLimit == UnlimitedCredit
                                ? null
                                : Money.FromScaledUnits(effectiveLimit, currency),
                            SQLitePCL.raw.sqlite3_column_int(statement, 5),
                            SQLitePCL.raw.sqlite3_column_type(statement, 6) == SQLitePCL.raw.SQLITE_NULL
                                ? null
                                : CreditCheck.Parse(
                                    SQLitePCL.raw.sqlite3_column_text(statement, 6).utf8_to_string()),
                            SQLitePCL.raw.sqlite3_column_int(statement, 7) != 0,
                            false)));
            });
        Dictionary<Guid, CustomerCredit> result = [];
        foreach ((Guid customer, CustomerCredit credit) in loaded)
        {
            result[customer] = credit;
        }
        return result;
    }

    // The number and sum of credit approvals per customer, and who gave the latest.
    private static Dictionary<Guid, CreditApprovalTotals> ReadApprovals(DatastoreConnection connection)
    {
        // Reads every approval with no scope filter, ordered per customer and newest first, so the
        // first row seen for a customer is its latest.
        const string Sql =
            "SELECT ca.customer_uid, ca.approved_amount_e4, ca.approver_uid"
            + "\nFROM credit_approval ca"
            + "\nORDER BY ca.customer_uid, ca.occurred_at_utc DESC, ca.uid DESC;";
        IReadOnlyList<(Guid Customer, long Amount, Guid Approver)> loaded = CatalogRead.Many(
            connection,
            Sql,
            null,
            statement => (
                Customer: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Amount: SQLitePCL.raw.sqlite3_column_int64(statement, 1),
                Approver: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 2))));
        Dictionary<Guid, CreditApprovalTotals> result = [];
        foreach ((Guid customer, long amount, Guid approver) in loaded)
        {
            // The first row for a customer sets the approver; later rows only add to the count and
            // amount. For example, an approval of 1000 followed by an older one of 500 from
            // another approver gives a count of 2, an amount of 1500 and the first approver.
            result[customer] = result.TryGetValue(customer, out CreditApprovalTotals current)
                ? current with { Count = current.Count + 1, Amount = current.Amount + amount }
                : new CreditApprovalTotals(1, amount, approver);
        }
        return result;
    }

    /// <summary>
    /// Reads the names, codes and group names of customers in the filter's customer and group
    /// scope, keyed by uid, for the lookups done through Named.
    /// </summary>
    private static Dictionary<Guid, CustomerIdentity> ReadIdentities(
        DatastoreConnection connection,
        ReportFilter filter)
    {
        List<string> predicates = [];
        List<Action<sqlite3_stmt, int>> binds = [];
        CustomerDimensions(predicates, binds, "c", filter);
        IReadOnlyList<(Guid Uid, CustomerIdentity Identity)> loaded = CatalogRead.Many(
            connection,
            Compose(
                "SELECT c.uid, coalesce(c.code, ''), c.name, coalesce(g.name, '')"
                + "\nFROM customer c LEFT JOIN customer_group g ON g.uid = c.group_uid",
                predicates,
                ";"),
            statement => Bind(statement, binds),
            statement => (
                Uid: Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                Identity: new CustomerIdentity(
                    SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                    SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    SQLitePCL.raw.sqlite3_column_text(statement, 3).utf8_to_string())));
        Dictionary<Guid, CustomerIdentity> result = [];
        foreach ((Guid customer, CustomerIdentity identity) in loaded)
        {
            result[customer] = identity;
        }
        return result;
    }

    // The count and the summed second column of a header query.
    private static (int Count, long Sum) HeaderTotal(
        DatastoreConnection connection,
        string select,
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds)
    {
        // The statement is finalised in the finally block even when binding or stepping throws. A
        // query that yields no row gives (0, 0); the count is read as int and the second column as
        // long.
        sqlite3_stmt statement = SqliteCall.PrepareForRead(
            connection.Handle, Compose(select, predicates, ";"));
        try
        {
            Bind(statement, binds);
            return SqliteCall.Step(statement, connection.Handle)
                ? (SQLitePCL.raw.sqlite3_column_int(statement, 0),
                    SQLitePCL.raw.sqlite3_column_int64(statement, 1))
                : (0, 0L);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <inheritdoc />
    public CustomerStatementPage ReadStatement(ReportFilter filter, int limit)
    {
        // A missing or empty customer uid is rejected before any read, because the statement is
        // one customer's running ledger.
        if (filter.CustomerUid is not { } customer || customer == Guid.Empty)
        {
            throw new ArgumentException(
                "A customer statement must name one customer (RPT-CUS-002, CUS-LDG-005).",
                nameof(filter));
        }

        int bound = Bound(limit);
        return writer.ReadInBackground(connection =>
        {
            // Everything before the window is folded into one opening figure
            // rather than shipped as rows to be walked on the UI thread.
            long opening = ReadOpeningBalance(connection, customer, filter.Range.From);

            // LedgerDimensions adds the customer predicate because the filter names a customer,
            // and it scopes the window sums and the rows alike.
            List<string> predicates = [];
            List<Action<sqlite3_stmt, int>> binds = [];
            LedgerDimensions(predicates, binds, filter);
            Instants(predicates, binds, "pl", filter.Range);
            (long debits, long credits) = CatalogRead.Many(
                connection,
                Compose(
                    "SELECT coalesce(sum(pl.debit_e4), 0), coalesce(sum(pl.credit_e4), 0)"
                    + "\nFROM party_ledger pl",
                    predicates,
                    ";"),
                statement => Bind(statement, binds),
                statement => (
                    SQLitePCL.raw.sqlite3_column_int64(statement, 0),
                    SQLitePCL.raw.sqlite3_column_int64(statement, 1)))[0];

            // The rows query asks for one row more than the bound, for example 201 when the bound
            // is 200, to learn whether the window runs past the page.
            int bindAt = binds.Count + 1;
            binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, bound + 1));

            // Rows come oldest first, by instant and then uid, which is the order the running
            // balance walks them.
            List<StatementLine> loaded = [.. CatalogRead.Many(
                connection,
                Compose(
                    "SELECT pl.uid, coalesce(pl.document_number, ''), coalesce(pl.description, ''),"
                    + "\n       pl.debit_e4, pl.credit_e4, pl.occurred_at_utc,"
                    + "\n       c.name, coalesce(c.code, ''), pl.entry_type, pl.document_uid"
                    + "\nFROM party_ledger pl"
                    + "\nJOIN customer c ON c.uid = pl.party_uid",
                    predicates,
                    FormattableString.Invariant(
                        $"{"ORDER BY pl.occurred_at_utc, pl.uid LIMIT "} ?{bindAt};")),
                statement => Bind(statement, binds),
                statement => new StatementLine(
                    EntryUid: Uuid7Storage.FromBytes(
                        SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                    DocumentNumber: SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    Description: SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                    Debit: SQLitePCL.raw.sqlite3_column_int64(statement, 3),
                    Credit: SQLitePCL.raw.sqlite3_column_int64(statement, 4),
                    OccurredAtUtc: SQLitePCL.raw.sqlite3_column_int64(statement, 5),
                    CustomerName: SQLitePCL.raw.sqlite3_column_text(statement, 6).utf8_to_string(),
                    CustomerCode: SQLitePCL.raw.sqlite3_column_text(statement, 7).utf8_to_string(),
                    EntryType: (LedgerEntryType)SQLitePCL.raw.sqlite3_column_int(statement, 8),
                    DocumentUid: SQLitePCL.raw.sqlite3_column_type(statement, 9) == SQLitePCL.raw.SQLITE_NULL
                        ? null
                        : Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 9))))];

            // An extra row found past the bound says the window runs on; it is
            // not shown, so the limit is honoured exactly.
            bool truncated = loaded.Count > bound;
            if (truncated)
            {
                loaded.RemoveAt(loaded.Count - 1);
            }

            List<CustomerStatementRow> rows = new(loaded.Count);
            // The running balance starts at the opening and moves by debit less credit on each
            // line. For example, an opening of 10000, a debit of 5000 and then a credit of 8000
            // give 15000 and then 7000.
            long running = opening;
            foreach (StatementLine line in loaded)
            {
                running += line.Debit - line.Credit;
                rows.Add(new CustomerStatementRow(
                    customer,
                    line.CustomerName,
                    line.CustomerCode,
                    line.EntryUid,
                    line.DocumentNumber,
                    line.Description,
                    Money.FromScaledUnits(line.Debit, currency),
                    Money.FromScaledUnits(line.Credit, currency),
                    Money.FromScaledUnits(running, currency),
                    SecurityRowStamp.FromMicroseconds(line.OccurredAtUtc),
                    line.EntryType,
                    line.DocumentUid));
            }
            // The closing figure uses the window's full debit and credit sums, not the shown rows,
            // so it does not depend on truncation. The count is bound + 1 when more rows exist,
            // otherwise the number shown.
            return new CustomerStatementPage(
                Money.FromScaledUnits(opening, currency),
                rows,
                truncated ? bound + 1 : rows.Count,
                Money.FromScaledUnits(opening + debits - credits, currency),
                Money.FromScaledUnits(debits, currency),
                Money.FromScaledUnits(credits, currency));
        });
    }

    /// <summary>
    /// Sums debits less credits for the customer strictly before the start of the From day. The
    /// window query starts at that same instant inclusively, so an entry at exactly that instant is
    /// counted once, in the window.
    /// </summary>
    private long ReadOpeningBalance(
        DatastoreConnection connection,
        Guid customer,
        DateOnly from)
    {
        // The opening must be measured at the same instant the window opens,
        // or the first day would be counted twice.
        long boundary = CalendarBound(from, start: true);
        // Only the customer uid and the boundary scope this sum. An empty result reads as 0.
        IReadOnlyList<long> balance = CatalogRead.Many(
            connection,
            "SELECT coalesce(sum(pl.debit_e4 - pl.credit_e4), 0)"
            + "\nFROM party_ledger pl"
            + "\nWHERE pl.party_uid = ?1 AND pl.occurred_at_utc < ?2;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, customer);
                SQLitePCL.raw.sqlite3_bind_int64(statement, 2, boundary);
            },
            statement => SQLitePCL.raw.sqlite3_column_int64(statement, 0));
        return balance.Count > 0 ? balance[0] : 0L;
    }

    // --- helpers ----------------------------------------------------------

    // The lines already carry every figure a row needs, so the names are
    // resolved in the one pass rather than paid for once per row.
    private readonly record struct StatementLine(
        Guid EntryUid,
        string DocumentNumber,
        string Description,
        long Debit,
        long Credit,
        long OccurredAtUtc,
        string CustomerName,
        string CustomerCode,
        LedgerEntryType EntryType,
        Guid? DocumentUid);

    /// <summary>
    /// A limit of zero or below means the default of 200 rows; a positive limit is used as given.
    /// For example, 50 stays 50 and -1 becomes 200.
    /// </summary>
    private static int Bound(int limit) => limit <= 0 ? 200 : limit;

    // A customer's name, code and group as the reports show them.
    private readonly record struct CustomerIdentity(
        string Name,
        string Code,
        string GroupName);

    /// <summary>
    /// Pairs a customer's identity with the resolved credit terms for the exposure report.
    /// </summary>
    private readonly record struct CustomerCredit(CustomerIdentity Identity, CreditTerms Terms);

    /// <summary>
    /// Holds a customer's sale count, net in scaled units, and first and last business-day numbers.
    /// </summary>
    private readonly record struct SaleHeaderTotals(int Sales, long Net, int FirstDay, int LastDay);
    /// <summary>
    /// Holds the approval count, the summed approved amount in scaled units, and the latest
    /// approver, which is null for a customer with none.
    /// </summary>
    private readonly record struct CreditApprovalTotals(int Count, long Amount, Guid? LastApproverUid);

    /// <summary>
    /// Falls back to an empty name, code and group for a uid missing from the lookup; under ordinal
    /// comparison an empty name sorts first.
    /// </summary>
    private static CustomerIdentity Named(
        Dictionary<Guid, CustomerIdentity> identities,
        Guid uid) => identities.TryGetValue(uid, out CustomerIdentity hit)
            ? hit
            : new CustomerIdentity(string.Empty, string.Empty, string.Empty);

    // Predicates are added in bind order and pasted against "?N" in that same
    // order by Compose; the two are never allowed to drift apart.
    private static void Party(List<string> predicates, List<Action<sqlite3_stmt, int>> binds)
    {
        // The fragment ends with the comparison operator so that Compose can append ?N to it.
        predicates.Add("pl.party_kind = ");
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, CustomerParty));
    }

    /// <summary>
    /// Adds the customer-party predicate and a positive debit or credit test: two predicates and
    /// two binds in all.
    /// </summary>
    private static void LedgerSide(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        bool debits)
    {
        Party(predicates, binds);
        predicates.Add(debits ? "pl.debit_e4 > " : "pl.credit_e4 > ");
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int64(statement, index, 0L));
    }

    /// <summary>
    /// Keeps ledger entries before the exclusive end of the as-at business day, so the whole of
    /// that day is included.
    /// </summary>
    private void UpTo(List<string> predicates, List<Action<sqlite3_stmt, int>> binds, DateOnly asAt)
    {
        predicates.Add("pl.occurred_at_utc < ");
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int64(statement, index,
            CalendarBound(asAt, start: false)));
    }

    /// <summary>
    /// Payments are customer ledger credits above zero of the payment-received type, within the
    /// window, the filter and the branch.
    /// </summary>
    private void PaymentPredicates(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        LedgerSide(predicates, binds, debits: false);
        predicates.Add("pl.entry_type = ");
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, PaymentReceived));

        // A payment that a manual adjustment refers back to is left out, so
        // it is not counted as money received.
        predicates.Add(
            "NOT EXISTS (SELECT 1 FROM party_ledger v"
            + " WHERE v.document_uid = pl.uid AND v.entry_type = )");
        // The bound value sits inside the subquery's brackets, which Compose handles by placing ?N
        // before the closing bracket.
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, ManualAdjustment));

        Instants(predicates, binds, "pl", filter.Range);
        LedgerDimensions(predicates, binds, filter);
        LedgerBranch(predicates, binds, filter);
    }

    // A day's events are those that fall within the business day as the
    // calendar bounds it, so an event late in the evening is not counted
    // again the next day.
    private void Instants(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        string table,
        ReportRange range)
    {
        // The window is half open: from the start of the From day, inclusive, to the end of the To
        // day, exclusive. With From and To on the same day, exactly that one business day is
        // covered.
        predicates.Add(FormattableString.Invariant($"{table}.occurred_at_utc >= "));
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int64(statement, index,
            CalendarBound(range.From, start: true)));

        predicates.Add(FormattableString.Invariant($"{table}.occurred_at_utc < "));
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int64(statement, index,
            CalendarBound(range.To, start: false)));
    }

    // The instant a business day begins and the one at which the next begins,
    // as the owner's calendar reads them.
    private long CalendarBound(DateOnly day, bool start)
    {
        // Both ends come from the calendar's bounds for the day, converted to the microsecond
        // stamps stored in occurred_at_utc.
        BusinessDayRange bounds = calendar.Bounds(day);
        return SecurityRowStamp.ToMicroseconds(start ? bounds.StartUtc : bounds.EndUtcExclusive);
    }

    /// <summary>
    /// Adds three conditions: status equal to finalised, no void record, and the business-day
    /// range.
    /// </summary>
    private static void FinalisedDays(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportRange range)
    {
        predicates.Add("s.status = ");
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, Finalised));

        // A voided sale is never counted.
        predicates.Add("NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = s.uid AND 1 = )");
        // Comparing 1 = 1 gives this predicate the one placeholder every fragment needs; it has no
        // filtering effect of its own.
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, 1));

        Days(predicates, binds, "s", range);
    }

    private static void Days(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        string table,
        ReportRange range)
    {
        // A day is a business day, never the day the event fell on the wall
        // clock.
        predicates.Add(FormattableString.Invariant($"{table}.business_day >= "));
        // Both ends are inclusive business-day numbers, unlike the half-open instant windows. For
        // example, a Monday-to-Sunday range covers seven days.
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, range.From.DayNumber));

        predicates.Add(FormattableString.Invariant($"{table}.business_day <= "));
        binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, range.To.DayNumber));

        // Only standing returns count.
        if (table is "return_document" or "rd")
        {
            // The standing test has no slot of its own, so " AND 1 = " is appended to give Compose
            // a place for ?N, which is bound to 1.
            string live = ReturnStanding.Live(table + ".uid");
            predicates.Add(live + " AND 1 = ");
            binds.Add((statement, index) => SQLitePCL.raw.sqlite3_bind_int(statement, index, 1));
        }
    }

    private static void NamedCustomer(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        string table)
    {
        // Documents with no customer (the empty uid) are left out.
        predicates.Add(FormattableString.Invariant($"{table}.customer_uid <> "));
        binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, Guid.Empty));
    }

    private static void LedgerDimensions(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // Each dimension adds a predicate only when it is set, which shifts every later
        // placeholder. Binds appended afterwards, such as LIMIT, must take their index from
        // binds.Count rather than a fixed number.
        if (filter.CustomerUid is { } customer)
        {
            predicates.Add("pl.party_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, customer));
        }
        if (filter.CustomerGroupUid is { } group)
        {
            // The ledger has no group column; it is scoped by the named parties.
            predicates.Add(
                "EXISTS (SELECT 1 FROM customer c WHERE c.uid = pl.party_uid AND c.group_uid = )");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, group));
        }
    }

    private static void LedgerBranch(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // Applied only when the filter names a branch, and only by the queries that call this
        // helper.
        if (filter.BranchUid is { } branch)
        {
            predicates.Add("pl.branch_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, branch));
        }
    }

    private static void CustomerDimensions(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        string table,
        ReportFilter filter)
    {
        // The alias is passed in so that one helper serves every query reading the customer table.
        if (filter.CustomerUid is { } customer)
        {
            predicates.Add(FormattableString.Invariant($"{table}.uid = "));
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, customer));
        }
        if (filter.CustomerGroupUid is { } group)
        {
            predicates.Add(FormattableString.Invariant($"{table}.group_uid = "));
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, group));
        }
    }

    // The filter dimensions a sales-side query applies: the customer, the
    // customer's group, the location, the register and the product.
    private static void SaleDimensions(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // Every fragment here uses the alias s, so the calling query must name the sale table s.
        if (filter.CustomerUid is { } customer)
        {
            predicates.Add("s.customer_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, customer));
        }
        if (filter.CustomerGroupUid is { } group)
        {
            predicates.Add(
                "EXISTS (SELECT 1 FROM customer c WHERE c.uid = s.customer_uid AND c.group_uid = )");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, group));
        }
        if (filter.LocationUid is { } location)
        {
            predicates.Add("s.location_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, location));
        }
        if (filter.RegisterUid is { } register)
        {
            predicates.Add("s.register_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, register));
        }
        // A product filter keeps a sale when any of its lines holds that product. Whole-sale
        // figures are still counted, not only that product's lines.
        if (filter.ProductUid is { } product)
        {
            predicates.Add("EXISTS (SELECT 1 FROM sale_line l WHERE l.sale_uid = s.uid AND l.product_uid = )");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, product));
        }
    }

    private static void ReturnDimensions(
        List<string> predicates,
        List<Action<sqlite3_stmt, int>> binds,
        ReportFilter filter)
    {
        // Mirrors the sale dimensions for return documents under the alias rd, matching the
        // product on return lines.
        if (filter.CustomerUid is { } customer)
        {
            predicates.Add("rd.customer_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, customer));
        }
        if (filter.CustomerGroupUid is { } group)
        {
            predicates.Add(
                "EXISTS (SELECT 1 FROM customer c WHERE c.uid = rd.customer_uid AND c.group_uid = )");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, group));
        }
        if (filter.LocationUid is { } location)
        {
            predicates.Add("rd.location_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, location));
        }
        if (filter.RegisterUid is { } register)
        {
            predicates.Add("rd.register_uid = ");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, register));
        }
        if (filter.ProductUid is { } product)
        {
            predicates.Add("EXISTS (SELECT 1 FROM return_line rl WHERE rl.return_uid = rd.uid AND rl.product_uid = )");
            binds.Add((statement, index) => SecurityRowStamp.BindUid(statement, index, product));
        }
    }

    // Pastes each constructed predicate's index after it; the bind delegates
    // then fill the same indices in the same order (DatastoreStatements).
    private static string Compose(string select, List<string> predicates, string tail)
    {
        // With no predicates there is no WHERE clause, only the select and the tail.
        if (predicates.Count == 0)
        {
            return FormattableString.Invariant($"{select} {tail}");
        }
        string[] indexed = new string[predicates.Count];
        for (int index = 0; index < predicates.Count; index++)
        {
            string host = predicates[index];
            string place = FormattableString.Invariant($"?{index + 1}");
            // A fragment ending in a closing bracket gets its placeholder inside the bracket; any
            // other gets it at the end. For example, "pl.party_kind = " and "NOT EXISTS (...
            // v.entry_type = )" become "pl.party_kind = ?1 AND NOT EXISTS (... v.entry_type =
            // ?2)".
            indexed[index] = host.EndsWith(')')
                ? host[..^1] + place + ")"
                : host + place;
        }
        return FormattableString.Invariant($"{select} WHERE {string.Join(" AND ", indexed)} {tail}");
    }

    private static void Bind(sqlite3_stmt statement, List<Action<sqlite3_stmt, int>> binds)
    {
        // Calls each delegate with its 1-based position, so the delegate at list index 0 fills ?1.
        // This must mirror Compose's numbering.
        for (int index = 0; index < binds.Count; index++)
        {
            binds[index](statement, index + 1);
        }
    }
}
