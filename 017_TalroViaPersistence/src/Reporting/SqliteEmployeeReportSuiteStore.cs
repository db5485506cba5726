/*
 * Builds six per-employee reports over a chosen window: sales by staff, discounts, returns, voids,
 * approval decisions and sign-in events. Read picks the report from the request and caps its rows.
 * The sales, discount, return and void reports run aggregate SQL on a connection lent by
 * writer.ReadInBackground, each through SaleRead, ReturnRead or VoidRead, which add the filter's
 * clauses and bind their values. The approval and sign-in reports, and the discount approval
 * counts, come from AuditQueryStore's Query and Tally over a window built by AuditOver. Each
 * ranked report keeps its first rows up to the cap, folds the rest into one "others" row and flags
 * when it did so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Reporting;

/// <summary>Every employee report over the ledger tables, within a user-selected window.</summary>
[EditionFeature(Feature.Reporting)]
public sealed partial class SqliteEmployeeReportSuiteStore : IEmployeeReportSuiteStore
{
    // The reason an approval decision's audit row carries: the operation after this prefix, up to
    // its first semicolon; the subject follows a `;subject=` tag, so a row written without a
    // subject still parses.
    private const string ApprovalReasonPrefix = "operation=";

    /// <summary>
    /// Lends a connection to each ledger read's callback; everything a report needs from the tables
    /// is read inside one such callback.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly AuditQueryStore audit;
    private readonly IClock clock;
    /// <summary>
    /// Called again on every audit read in AuditOver, so each report uses the calendar as it stands
    /// at that moment rather than one captured at construction.
    /// </summary>
    private readonly Func<BusinessDayCalendar> calendar;
    /// <summary>
    /// Scales every stored amount into Money, and AmountOf compares an approval row's currency code
    /// against it.
    /// </summary>
    private readonly Currency currency;

    // A voided sale or a voided return, whichever kind it is, under one name: uid, register,
    // cashier, approver, reason, total, whether the session had closed, the business day, when,
    // the printed number, and the business day of the document it voided (its own day where that
    // document is not found).
    private const string VoidsSource = """
        (SELECT v.uid AS uid, v.register_uid AS register_uid, v.user_uid AS user_uid, v.approver_uid AS approver_uid,
        v.reason AS reason, v.total_e4 AS total_e4, v.was_closed_session AS was_closed_session,
        v.business_day AS business_day, v.occurred_at_utc AS occurred_at_utc, v.sale_number AS document_number,
        coalesce((SELECT s.business_day FROM sale s WHERE s.uid = v.sale_uid), v.business_day) AS document_day
        FROM void_record v
        UNION ALL
        SELECT r.uid, r.register_uid, r.user_uid, r.approver_uid, r.reason, r.total_e4, r.was_closed_session,
        r.business_day, r.occurred_at_utc, r.return_number,
        coalesce((SELECT d.business_day FROM return_document d WHERE d.uid = r.return_uid), r.business_day)
        FROM return_void r) AS void_record
        """;

    // Whether the session had closed when the void was taken, or the void falls on a later
    // business day than the document it voids.
    private const string AfterDayClosedCase = """
        CASE WHEN void_record.was_closed_session = 1
                  OR void_record.business_day > void_record.document_day
             THEN 1 ELSE 0 END
        """;

    public SqliteEmployeeReportSuiteStore(
        DatastoreWriter writer,
        AuditQueryStore audit,
        IClock clock,
        Func<BusinessDayCalendar> calendar,
        Currency currency)
    {
        // Failing here puts a missing dependency at construction rather than inside the first
        // report read.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.audit = audit;
        this.clock = clock;
        this.calendar = calendar;
        this.currency = currency;
    }

    /// <inheritdoc/>
    public EmployeeReportSuite Read(EmployeeReportRequest request)
    {
        // A zero or negative row limit falls back to 500, so RowLimit 0 shows up to 500 rows and
        // RowLimit 20 shows 20.
        var limit = request.RowLimit > 0 ? request.RowLimit : 500;
        // A report value outside the six handled cases throws instead of returning an empty suite.
        return request.Report switch
        {
            EmployeeReport.SalesByStaff => SalesByStaff(request, limit),
            EmployeeReport.Discounts => Discounts(request, limit),
            EmployeeReport.Returns => Returns(request, limit),
            EmployeeReport.Voids => Voids(request, limit),
            EmployeeReport.Approvals => Approvals(request, limit),
            EmployeeReport.SignIns => SignIns(request, limit),
            _ => throw new ArgumentOutOfRangeException(nameof(request)),
        };
    }

    // MARK: Sales.

    // A staff member's gross, discounts, net, and the net by register. The discount line is the
    // line discounts and the whole-bill discount together.
    private EmployeeReportSuite SalesByStaff(EmployeeReportRequest request, int limit)
    {
        // The same filter goes to every query below, so the per-cashier rows, per-register figures
        // and totals all cover the same days and dimensions.
        var filter = request.Filter;
        // Every query below runs inside this one callback, and the finished suite is what the
        // callback returns.
        return writer.ReadInBackground(connection =>
        {
            var people = ReadUserNames(connection);
            var registerNames = ReadRegisterNames(connection);
            // Keyed by the user uid column; a sale with a NULL user reads as Guid.Empty and
            // collects under that key.
            var cashiers = new Dictionary<Guid, SalesAccumulator>();
            // Per-cashier count, gross (subtotal), discounts (line plus whole-bill, as stored),
            // and net (total), one row per user.
            foreach (var (user, sales, gross, discounts, net) in SaleRead(connection, filter,
                         """
                         SELECT sale.user_uid, count(*),
                                coalesce(sum(sale.subtotal_e4), 0),
                                coalesce(sum(sale.item_discount_e4 + sale.invoice_discount_e4), 0),
                                coalesce(sum(sale.total_e4), 0)
                         FROM sale
                         """,
                         "GROUP BY sale.user_uid;",
                         statement => (Uid(statement, 0), raw.sqlite3_column_int(statement, 1),
                             raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int64(statement, 3),
                             raw.sqlite3_column_int64(statement, 4))))
            {
                // Accumulator creates a cashier's entry on first sight, so the later queries can
                // add to cashiers the first query did not return.
                var cashier = Accumulator(cashiers, user);
                cashier.Sales = sales;
                cashier.Gross = gross;
                cashier.Discounts = discounts;
                cashier.Net = net;
            }
            // A second grouping by user and register gives each cashier's net on each register.
            foreach (var (user, register, net) in SaleRead(connection, filter,
                         "SELECT sale.user_uid, sale.register_uid, coalesce(sum(sale.total_e4), 0) FROM sale",
                         "GROUP BY sale.user_uid, sale.register_uid;",
                         statement => (Uid(statement, 0), Uid(statement, 1), raw.sqlite3_column_int64(statement, 2))))
            {
                Accumulator(cashiers, user).ByRegister[register] = net;
            }
            // Returns come from return_document under its own day and dimension clauses, so a
            // cashier with returns but no sales still gets an accumulator with zero sales and
            // ranks on a net of zero.
            foreach (var (user, returned) in ReturnRead(connection, filter,
                         "SELECT return_document.user_uid, coalesce(sum(return_document.total_e4), 0) FROM return_document",
                         "GROUP BY return_document.user_uid;",
                         statement => (Uid(statement, 0), raw.sqlite3_column_int64(statement, 1))))
            {
                Accumulator(cashiers, user).Returns = returned;
            }

            // The total comes from its own ungrouped queries rather than from summing the cashier
            // accumulators.
            var total = new SalesAccumulator();
            // With the bare ";" tail there is no GROUP BY, so the aggregate yields one row even
            // over no sales, with coalesce turning the sums into zeros; the loop body runs once.
            foreach (var (sales, gross, discounts, net) in SaleRead(connection, filter,
                         """
                         SELECT count(*), coalesce(sum(sale.subtotal_e4), 0),
                                coalesce(sum(sale.item_discount_e4 + sale.invoice_discount_e4), 0),
                                coalesce(sum(sale.total_e4), 0)
                         FROM sale
                         """,
                         ";",
                         statement => (raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int64(statement, 1),
                             raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int64(statement, 3))))
            {
                total.Sales = sales;
                total.Gross = gross;
                total.Discounts = discounts;
                total.Net = net;
            }
            // Per-register totals across all cashiers; these keys also decide which registers the
            // report lists.
            foreach (var (register, net) in SaleRead(connection, filter,
                         "SELECT sale.register_uid, coalesce(sum(sale.total_e4), 0) FROM sale",
                         "GROUP BY sale.register_uid;",
                         statement => (Uid(statement, 0), raw.sqlite3_column_int64(statement, 1))))
            {
                total.ByRegister[register] = net;
            }
            // One ungrouped sum of return totals, read the same way as the sales total above.
            foreach (var returned in ReturnRead(connection, filter,
                         "SELECT coalesce(sum(return_document.total_e4), 0) FROM return_document",
                         ";",
                         statement => raw.sqlite3_column_int64(statement, 0)))
            {
                total.Returns = returned;
            }

            // Registers appear only if they had a sale in the window; an unknown uid gets an empty
            // name, and the uid breaks ties between equal names so the order is stable.
            var registers = total.ByRegister.Keys
                .Select(uid => new StaffRegister(uid, registerNames.GetValueOrDefault(uid, string.Empty)))
                .OrderBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(each => each.RegisterUid)
                .ToList();

            // Highest net first, then most sales, then uid, so cashiers with equal figures always
            // come out in the same order.
            var ranked = cashiers.OrderByDescending(each => each.Value.Net)
                .ThenByDescending(each => each.Value.Sales)
                .ThenBy(each => each.Key)
                .ToList();
            // Only the first limit cashiers become rows with a looked-up name; a uid missing from
            // app_user shows an empty name.
            var shown = ranked.Take(limit).Select(each => each.Value.ToRow(each.Key, NameOf(people, each.Key), currency))
                .ToList();
            StaffSalesRow? others = null;
            // With limit 2 and five cashiers, the last three are merged into one "others" row,
            // including their per-register amounts.
            if (ranked.Count > limit)
            {
                var remainder = new SalesAccumulator();
                foreach (var skipped in ranked.Skip(limit).Select(each => each.Value))
                {
                    remainder.Add(skipped);
                }
                // The merged row carries Guid.Empty and an empty name, as does the total below.
                others = remainder.ToRow(Guid.Empty, string.Empty, currency);
            }

            // ranked.Count > limit is passed as the flag that rows were folded; it is the same
            // condition that built the "others" row.
            return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
                request.Range, null, ranked.Count > limit, clock.Effective, currency)
            {
                Registers = registers,
                SalesRows = shown,
                SalesOthers = others,
                SalesTotal = total.ToRow(Guid.Empty, string.Empty, currency),
            };
        });
    }

    /// <summary>
    /// The discount approvals each cashier was granted over the window, counted from the audit
    /// rows whose reason names a whole-bill or a line discount.
    /// </summary>
    private Dictionary<Guid, int> DiscountApprovals(ReportFilter filter)
    {
        // Counts of granted discount approvals per actor uid, summed over both discount
        // operations.
        var counts = new Dictionary<Guid, int>();
        // Each discount operation is tallied separately, since each needs its own reason prefix.
        foreach (var operation in new[]
                     { ApprovableOperation.InvoiceDiscount, ApprovableOperation.LineDiscount })
        {
            // The prefix includes the semicolon that ends the operation token, so it matches only
            // rows whose token is exactly this operation and not a longer name that starts with
            // it.
            var count = AuditOver(filter) with
            {
                Action = AuditAction.ApprovalGranted,
                EntityType = AuditEntityType.ApprovalRequest,
                ReasonPrefix = FormattableString.Invariant($"{ApprovalReasonPrefix}{operation};"),
            };
            // Tally returns grouped counts; several rows for one actor, or one actor under both
            // operations, add into the same entry.
            foreach (var row in audit.Tally(count))
            {
                // GetValueOrDefault starts an unseen actor at zero.
                counts[row.ActorUid] = counts.GetValueOrDefault(row.ActorUid) + row.Count;
            }
        }
        return counts;
    }

    // Each cashier's discounts, the most given first.
    private EmployeeReportSuite Discounts(EmployeeReportRequest request, int limit)
    {
        // The same filter covers both the SQL figures and the audit approval tally, so the counts
        // line up with the window.
        var filter = request.Filter;

        // The discount figures in one SQL, shared by the cashier rows and the total: the amounts
        // as the columns hold them (discounts negative) so they sum, the count of sales with a
        // discount, and the biggest discount as the most-negative value.
        const string figures = """
            coalesce(sum(sale.item_discount_e4 + sale.invoice_discount_e4), 0),
            coalesce(sum(sale.group_discount_e4), 0),
            coalesce(sum(CASE WHEN sale.item_discount_e4 + sale.invoice_discount_e4 < 0 THEN 1 ELSE 0 END), 0),
            coalesce(sum(sale.subtotal_e4), 0),
            coalesce(min(sale.item_discount_e4 + sale.invoice_discount_e4), 0)
            """;

        // Names, per-cashier figures and the total are read on one connection; the approval counts
        // are tallied afterwards from the audit store, outside the callback.
        var (people, rows, total) = writer.ReadInBackground(connection =>
        {
            var people = ReadUserNames(connection);
            // Column 0 is the user uid, so the figures start at column 1.
            var rows = SaleRead(connection, filter,
                FormattableString.Invariant($"""
                    SELECT sale.user_uid, {figures}
                    FROM sale
                    """),
                "GROUP BY sale.user_uid;",
                statement => DiscountFigures.Read(statement, Uid(statement, 0), first: 1)).ToList();
            // The total has no user column, so its figures start at column 0; an aggregate with no
            // GROUP BY returns exactly one row, which Single relies on.
            var total = SaleRead(connection, filter,
                FormattableString.Invariant($"""
                    SELECT {figures}
                    FROM sale
                    """),
                ";",
                statement => DiscountFigures.Read(statement, Guid.Empty, first: 0)).Single();
            return (people, rows, total);
        });

        // The approval counts may include actors with no discounted sale in the window.
        var approvals = DiscountApprovals(filter);
        // The total approval count sums every actor's count, including actors who have no row in
        // the ranking.
        var totalApprovals = approvals.Values.Sum();

        // Given is stored negative, so ascending order puts the largest discount first; -5000
        // ranks ahead of -1200. Ties go to more discounted sales, then uid.
        var ranked = rows
            .OrderBy(each => each.Given)
            .ThenByDescending(each => each.SalesWithDiscount)
            .ThenBy(each => each.UserUid)
            .ToList();
        // A cashier with no tallied approvals shows zero.
        var shown = ranked.Take(limit)
            .Select(each => each.ToRow(NameOf(people, each.UserUid),
                approvals.GetValueOrDefault(each.UserUid), currency))
            .ToList();
        StaffDiscountRow? others = null;
        if (ranked.Count > limit)
        {
            // The folded row sums the skipped cashiers' figures and their approval counts; its
            // biggest discount is the most negative among them.
            var skipped = ranked.Skip(limit).ToList();
            others = DiscountFigures.Sum(skipped).ToRow(string.Empty,
                skipped.Sum(each => approvals.GetValueOrDefault(each.UserUid)), currency);
        }

        // Truncation is flagged by the same condition that built the "others" row.
        return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
            request.Range, null, ranked.Count > limit, clock.Effective, currency)
        {
            DiscountRows = shown,
            DiscountOthers = others,
            DiscountTotal = total.ToRow(string.Empty, totalApprovals, currency),
        };
    }

    // MARK: Returns.

    // Each cashier's returns and how they were settled.
    private EmployeeReportSuite Returns(EmployeeReportRequest request, int limit)
    {
        // Every query here filters by the same days and dimensions through ReturnRead.
        var filter = request.Filter;
        // The settlement method class counted as cash; settlements of any other class are summed
        // as refunded otherwise.
        const int Cash = 1;
        // Seven figures in ReturnFigures order: count, value, refunded, refunded through non-cash
        // settlements (a correlated sum per return), settled to khata, the count without an
        // invoice, and their value.
        var figures = FormattableString.Invariant($"""
            count(*),
            coalesce(sum(return_document.total_e4), 0),
            coalesce(sum(return_document.refunded_e4), 0),
            coalesce(sum((SELECT coalesce(sum(rs.amount_e4), 0) FROM return_settlement rs
                          WHERE rs.return_uid = return_document.uid
                            AND rs.method_class <> {Cash})), 0),
            coalesce(sum(return_document.settled_to_khata_e4), 0),
            coalesce(sum(return_document.is_without_invoice), 0),
            coalesce(sum(CASE WHEN return_document.is_without_invoice = 1 THEN return_document.total_e4 ELSE 0 END), 0)
            """);
        // Unlike the discount report, the ranking and row building also happen inside the
        // callback.
        return writer.ReadInBackground(connection =>
        {
            var people = ReadUserNames(connection);
            // Column 0 is the user uid, so ReturnFigures reads from column 1.
            var rows = ReturnRead(connection, filter,
                FormattableString.Invariant($"""
                    SELECT return_document.user_uid, {figures}
                    FROM return_document
                    """),
                "GROUP BY return_document.user_uid;",
                statement => ReturnFigures.Read(statement, Uid(statement, 0), first: 1)).ToList();
            // The ungrouped total yields a single row even when the window has no returns.
            var total = ReturnRead(connection, filter,
                FormattableString.Invariant($"""
                    SELECT {figures}
                    FROM return_document
                    """),
                ";",
                statement => ReturnFigures.Read(statement, Guid.Empty, first: 0)).Single();
            // Highest return value first, then the most returns, then uid for a stable order among
            // ties.
            var ranked = rows
                .OrderByDescending(each => each.Value)
                .ThenByDescending(each => each.Count)
                .ThenBy(each => each.UserUid)
                .ToList();
            var shown = ranked.Take(limit).Select(each => each.ToRow(NameOf(people, each.UserUid), currency))
                .ToList();
            StaffReturnRow? others = null;
            if (ranked.Count > limit)
            {
                // ReturnFigures.Sum adds every figure of the skipped cashiers into one row with
                // Guid.Empty.
                others = ReturnFigures.Sum(ranked.Skip(limit)).ToRow(string.Empty, currency);
            }

            return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
                request.Range, null, ranked.Count > limit, clock.Effective, currency)
            {
                ReturnRows = shown,
                ReturnOthers = others,
                ReturnTotal = total.ToRow(string.Empty, currency),
            };
        });
    }

    // MARK: Voids.

    // Who voided, how many and for how much, each one's most frequent reason, the approver of
    // their latest void, and how many fell after the day had closed.
    private EmployeeReportSuite Voids(EmployeeReportRequest request, int limit)
    {
        // Every read here goes through VoidRead over the union of voided sales and voided returns.
        var filter = request.Filter;
        // Count, total value, and how many of the voids AfterDayClosedCase marks as after the day
        // closed.
        var figures = $"count(*), coalesce(sum(void_record.total_e4), 0), coalesce(sum({AfterDayClosedCase}), 0)";
        return writer.ReadInBackground(connection =>
            {
                var people = ReadUserNames(connection);
                // Tuples of user uid, void count, total in scaled units and after-close count; the
                // ranking and rows below index them as Item1 to Item4.
                var rows = VoidRead(connection, filter,
                        FormattableString.Invariant($"""
                            SELECT void_record.user_uid, {figures}
                            FROM {VoidsSource}
                            """),
                        "GROUP BY void_record.user_uid;",
                        statement => (Uid(statement, 0), raw.sqlite3_column_int(statement, 1),
                            raw.sqlite3_column_int64(statement, 2), raw.sqlite3_column_int(statement, 3)))
                    .ToList();
                // The ungrouped read gives one row of count, total and after-close count across
                // all users.
                var total = VoidRead(connection, filter,
                        FormattableString.Invariant($"""
                            SELECT {figures}
                            FROM {VoidsSource}
                            """),
                        ";",
                        statement => (raw.sqlite3_column_int(statement, 0), raw.sqlite3_column_int64(statement, 1),
                            raw.sqlite3_column_int(statement, 2)))
                    .Single();
                // The query sorts each user's reasons by count descending, then reason text, and
                // TryAdd keeps only the first, so each user gets their most frequent reason. If
                // two reasons tie at 3 each, the one that sorts first wins.
                var reasons = new Dictionary<Guid, string>();
                foreach (var (user, reason) in VoidRead(connection, filter,
                             $"""
                             SELECT void_record.user_uid, void_record.reason, count(*)
                             FROM {VoidsSource}
                             """,
                             "GROUP BY void_record.user_uid, void_record.reason ORDER BY 1, 3 DESC, 2;",
                             statement => (Uid(statement, 0), Text(statement, 1))))
                {
                    reasons.TryAdd(user, reason);
                }
                // SQLite fills a bare column beside a single max() aggregate from the row holding
                // that maximum, so approver_uid here is the approver of each user's latest void.
                var approvers = new Dictionary<Guid, Guid>();
                foreach (var (user, approver) in VoidRead(connection, filter,
                             $"""
                             SELECT void_record.user_uid, void_record.approver_uid, max(void_record.occurred_at_utc)
                             FROM {VoidsSource}
                             """,
                             "GROUP BY void_record.user_uid;",
                             statement => (Uid(statement, 0), Uid(statement, 1))))
                {
                    // A NULL approver reads as Guid.Empty, which NameOf later turns into an empty
                    // name.
                    approvers[user] = approver;
                }
                // The newest void in the window, uid breaking a tie on time; its time column is
                // read as microseconds.
                var latests = VoidRead(connection, filter,
                    $"""
                    SELECT void_record.document_number, void_record.user_uid, void_record.occurred_at_utc, void_record.approver_uid
                    FROM {VoidsSource}
                    """,
                    "ORDER BY void_record.occurred_at_utc DESC, void_record.uid LIMIT 1;",
                    statement => new LatestVoid(Text(statement, 0), NameOf(people, Uid(statement, 1)),
                        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 2)),
                        NameOf(people, Uid(statement, 3))));
                // No voids in the window leaves the latest void null.
                LatestVoid? latest = latests.Count > 0 ? latests[0] : null;

                // Most voids first, then the highest voided value, then uid.
                var ranked = rows.OrderByDescending(each => each.Item2)
                    .ThenByDescending(each => each.Item3)
                    .ThenBy(each => each.Item1)
                    .ToList();
                // A user with no reason or approver on record shows empty strings.
                var shown = ranked.Take(limit)
                    .Select(each => new StaffVoidRow(each.Item1, NameOf(people, each.Item1), each.Item2,
                        Money.FromScaledUnits(each.Item3, currency),
                        reasons.GetValueOrDefault(each.Item1, string.Empty),
                        NameOf(people, approvers.GetValueOrDefault(each.Item1)), each.Item4))
                    .ToList();
                StaffVoidRow? others = null;
                if (ranked.Count > limit)
                {
                    var skipped = ranked.Skip(limit).ToList();
                    // The folded row adds counts, values and after-close counts but leaves reason
                    // and approver empty, since those do not combine across users.
                    others = new StaffVoidRow(Guid.Empty, string.Empty, skipped.Sum(each => each.Item2),
                        Money.FromScaledUnits(skipped.Sum(each => each.Item3), currency),
                        string.Empty, string.Empty, skipped.Sum(each => each.Item4));
                }

                return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
                    request.Range, null, ranked.Count > limit, clock.Effective, currency)
                {
                    VoidRows = shown,
                    VoidOthers = others,
                    VoidTotal = new StaffVoidRow(Guid.Empty, string.Empty, total.Item1,
                        Money.FromScaledUnits(total.Item2, currency), string.Empty, string.Empty, total.Item3),
                    Latest = latest,
                };
            });
    }

    // MARK: Approvals.

    // Every approval decision a manager made for an employee over the window, from the audit log.
    private EmployeeReportSuite Approvals(EmployeeReportRequest request, int limit)
    {
        // The filter's range and cashier feed the audit query through AuditOver.
        var filter = request.Filter;
        // The user names come from their own background read, since the rest of this report reads
        // only the audit store.
        var people = writer.ReadInBackground(ReadUserNames);
        // The register filter is cleared, so approvals are reported whatever register the filter
        // names. The bare "operation=" prefix matches every approval reason, and Limit caps the
        // entries Query lists.
        var over = AuditOver(filter) with
        {
            RegisterUid = null,
            Category = AuditCategory.UsersAndSecurity,
            EntityType = AuditEntityType.ApprovalRequest,
            ReasonPrefix = ApprovalReasonPrefix,
            Limit = limit,
        };
        var entries = new List<ApprovalEntryRow>();
        // The query can return other actions on approval requests; only grants and denials become
        // rows.
        foreach (var entry in audit.Query(over))
        {
            if (entry.Action is not (AuditAction.ApprovalGranted or AuditAction.ApprovalDenied))
            {
                continue;
            }
            // An unknown operation token gives a null operation; a reason without a subject tag
            // gives an empty subject.
            var (operation, subject) = ParseApprovalReason(entry.Reason);
            // A decision with no approver shows an empty approver name; AmountOf supplies an
            // amount only for money in the store's currency.
            entries.Add(new ApprovalEntryRow(entry.Timestamps.OccurredAtUtc, operation, subject,
                entry.ActorUid, NameOf(people, entry.ActorUid), entry.ApproverUid,
                entry.ApproverUid is { } found ? NameOf(people, found) : string.Empty,
                AmountOf(entry.AfterValue), entry.Action == AuditAction.ApprovalGranted));
        }

        // The counts come from Tally over the same query rather than from the listed entries.
        var granted = 0;
        var declined = 0;
        var byApprover = new Dictionary<Guid, int>();
        foreach (var row in audit.Tally(over))
        {
            if (row.Action == AuditAction.ApprovalGranted)
            {
                granted += row.Count;
                // Grants with no approver add to the granted count but to no approver's share.
                if (row.ApproverUid is { } approver)
                {
                    byApprover[approver] = byApprover.GetValueOrDefault(approver) + row.Count;
                }
            }
            else if (row.Action == AuditAction.ApprovalDenied)
            {
                declined += row.Count;
            }
        }
        // The approver with the most grants, lowest uid on a tie; with no grants FirstOrDefault
        // gives (Guid.Empty, 0), which shows as an empty name with a count of zero.
        var top = byApprover.OrderByDescending(each => each.Value)
            .ThenBy(each => each.Key)
            .Select(each => (each.Key, each.Value))
            .FirstOrDefault();

        // Truncation is flagged when the tallied decisions outnumber the entries listed.
        return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
            request.Range, null, granted + declined > entries.Count,
            clock.Effective, currency)
        {
            ApprovalRows = entries,
            ApprovalTotals = new ApprovalCounts(granted, declined,
                NameOf(people, top.Key), top.Value),
        };
    }

    /// <summary>The operation and the subject it reviewed, from the audit row's reason.</summary>
    internal static (ApprovableOperation?, string) ParseApprovalReason(string reason)
    {
        // An operation stays null unless the reason starts with the prefix and its token names a
        // defined value.
        ApprovableOperation? operation = null;
        var subject = string.Empty;
        if (reason.StartsWith(ApprovalReasonPrefix, StringComparison.Ordinal))
        {
            // The prefix contains no semicolon, so the first one found ends the operation token;
            // without one, the token runs to the end.
            var separator = reason.IndexOf(';', StringComparison.Ordinal);
            var token = separator >= 0
                ? reason[ApprovalReasonPrefix.Length..separator]
                : reason[ApprovalReasonPrefix.Length..];
            // Enum.TryParse also accepts numeric text such as "42", so IsDefined rejects numbers
            // that name no operation.
            if (Enum.TryParse<ApprovableOperation>(token, ignoreCase: false, out var parsed)
                && Enum.IsDefined(parsed))
            {
                operation = parsed;
            }
        }
        // The subject is looked for whether or not the prefix matched, and runs from the tag to
        // the end of the reason. For "operation=LineDiscount;subject=Item 7" the result is
        // LineDiscount and "Item 7".
        const string Tag = ";subject=";
        var tag = reason.IndexOf(Tag, StringComparison.Ordinal);
        if (tag >= 0)
        {
            subject = reason[(tag + Tag.Length)..];
        }
        return (operation, subject);
    }

    /// <summary>The amount an approval row carries: its stored after-value when that is money in the
    /// store's currency, otherwise none.</summary>
    private Money? AmountOf(byte[]? stored)
    {
        // Stored as the kind tag, the scaled units as a little-endian Int64, then the ASCII code.
        if (stored is not { Length: 12 } || stored[0] != (byte)AuditValueKind.Money)
        {
            // Anything but a 12-byte value tagged as money gives no amount.
            return null;
        }

        // Bytes 9 to 11 hold the currency code, after the 1-byte tag and the 8-byte amount.
        var code = System.Text.Encoding.ASCII.GetString(stored, 9, 3);
        // An amount in another currency gives none rather than being shown in this store's
        // currency.
        return string.Equals(code, currency.Code, StringComparison.Ordinal)
            ? Money.FromScaledUnits(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(stored.AsSpan(1, 8)), currency)
            : null;
    }

    // MARK: Sign-ins.

    // Every sign-in event over the window with the register it was made on, then the counts by
    // kind. An event with no register carries no register name.
    private EmployeeReportSuite SignIns(EmployeeReportRequest request, int limit)
    {
        // The filter's range, cashier and register feed the audit query through AuditOver.
        var filter = request.Filter;
        // User and register names are read together on one background connection.
        var (people, registers) = writer.ReadInBackground(connection =>
            (ReadUserNames(connection), ReadRegisterNames(connection)));
        // Limit caps the events Query lists, not the counts Tally returns.
        var over = AuditOver(filter) with { Category = AuditCategory.Authentication, Limit = limit };
        var rows = new List<SignInRow>();
        foreach (var entry in audit.Query(over))
        {
            // Actions EventOf does not map are left out of the list.
            if (EventOf(entry.Action) is not { } sign)
            {
                continue;
            }
            // An empty register uid is treated as no register, so such an event shows neither a
            // register uid nor a name.
            var register = entry.RegisterUid is { } on && on != Guid.Empty ? on : (Guid?)null;
            rows.Add(new SignInRow(entry.Timestamps.OccurredAtUtc, entry.ActorUid,
                NameOf(people, entry.ActorUid), register,
                register is { } placed ? registers.GetValueOrDefault(placed, string.Empty) : string.Empty,
                sign));
        }

        int signedIn = 0, wrongPin = 0, lockedOut = 0, screenLocks = 0;
        int totalCount = 0;
        // Counts only the actions that can be listed, so the truncation flag compares like with
        // like.
        int listable = 0;
        foreach (var row in audit.Tally(over))
        {
            // totalCount adds every tallied action, including sign-outs and credential changes that fall
            // into none of the four buckets. It is therefore at least the sum of the buckets.
            totalCount += row.Count;
            // Uses the same mapping as the list, so listable counts exactly the actions the loop
            // above would keep.
            if (EventOf(row.Action) is not null)
            {
                listable += row.Count;
            }
            switch (row.Action)
            {
                // An unlock signs in again and writes its own Login, so only the Login is counted.
                case AuditAction.Login: signedIn += row.Count; break;
                case AuditAction.LoginFailed: wrongPin += row.Count; break;
                case AuditAction.Lockout: lockedOut += row.Count; break;
                case AuditAction.SessionLocked: screenLocks += row.Count; break;
            }
        }

        // Truncation is flagged when more listable events were tallied than Query returned.
        return new EmployeeReportSuite(EmployeeReportVerdict.Reported, request.Report,
            request.Range, null, listable > rows.Count, clock.Effective, currency)
        {
            SignInRows = rows,
            SignInTotals = new SignInCounts(signedIn, wrongPin, lockedOut, screenLocks, totalCount),
        };
    }

    /// <summary>
    /// Maps the eight sign-in related actions to the events the report lists; every other action
    /// maps to null and is neither listed nor counted as listable.
    /// </summary>
    private static SignInEvent? EventOf(AuditAction action) => action switch
    {
        AuditAction.Login => SignInEvent.SignedIn,
        AuditAction.Logout => SignInEvent.SignedOut,
        AuditAction.LoginFailed => SignInEvent.WrongPin,
        AuditAction.Lockout => SignInEvent.LockedOut,
        AuditAction.PasswordChanged => SignInEvent.CredentialChanged,
        AuditAction.SessionLocked => SignInEvent.ScreenLocked,
        AuditAction.SessionUnlocked => SignInEvent.ScreenUnlocked,
        AuditAction.UserSwitched => SignInEvent.Switched,
        _ => null,
    };

    // MARK: The shared shape of a per-employee read.

    /// <summary>The audit reads' window: the half-open application-day bounds over its range.</summary>
    private AuditQuery AuditOver(ReportFilter filter)
    {
        // Turns the filter's from and to days into a UTC window that includes StartUtc and
        // excludes EndUtcExclusive; the filter's cashier is matched as the actor and its register
        // as the register.
        var bounds = calendar().Bounds(filter.Range.From, filter.Range.To);
        return new AuditQuery
        {
            From = bounds.StartUtc,
            Before = bounds.EndUtcExclusive,
            ActorUid = filter.CashierUid,
            RegisterUid = filter.RegisterUid,
        };
    }

    /// <summary>A sale read's dimensions bound as arguments, never spliced.</summary>
    private static IReadOnlyList<T> SaleRead<T>(DatastoreConnection connection, ReportFilter filter,
        string select, string tail, Func<sqlite3_stmt, T> read)
    {
        // Clauses and their bind actions are built as two parallel lists and must stay in step,
        // since each clause's value is bound by position.
        var clauses = new List<string>();
        var binds = new List<Action<sqlite3_stmt, int>>();
        // FinalisedDays adds the window's day clauses for sales, and SaleDimensions adds the
        // filter's other dimensions at sale level, not line level.
        SalesReportPredicates.FinalisedDays(clauses, binds, filter.Range);
        SalesReportPredicates.SaleDimensions(clauses, binds, filter, lineGrain: false);
        return CatalogRead.Many(connection,
            SalesReportPredicates.Compose(select, clauses, tail), statement =>
            {
                // Each bind action is applied to the compiled statement so filter values are never
                // spliced into the SQL text.
                SalesReportPredicates.Bind(statement, binds);
            },
            read);
    }

    /// <summary>A return read's dimensions bound as arguments, never spliced.</summary>
    private static IReadOnlyList<T> ReturnRead<T>(DatastoreConnection connection, ReportFilter filter,
        string select, string tail, Func<sqlite3_stmt, T> read)
    {
        var clauses = new List<string>();
        var binds = new List<Action<sqlite3_stmt, int>>();
        // Returns take the plain day clauses on return_document rather than FinalisedDays, then
        // their own dimension clauses.
        SalesReportPredicates.Days(clauses, binds, "return_document", filter.Range);
        SalesReportPredicates.ReturnDimensions(clauses, binds, filter, lineGrain: false);
        return CatalogRead.Many(connection,
            SalesReportPredicates.Compose(select, clauses, tail), statement =>
            {
                SalesReportPredicates.Bind(statement, binds);
            },
            read);
    }

    /// <summary>A void read over <see cref="VoidsSource"/>'s union, its dimensions bound as arguments.</summary>
    private static IReadOnlyList<T> VoidRead<T>(DatastoreConnection connection, ReportFilter filter,
        string select, string tail, Func<sqlite3_stmt, T> read)
    {
        var clauses = new List<string>();
        var binds = new List<Action<sqlite3_stmt, int>>();
        // The day clauses use the void_record alias that VoidsSource gives the union.
        SalesReportPredicates.Days(clauses, binds, "void_record", filter.Range);
        if (filter.RegisterUid is { } register)
        {
            // The clause text ends at the operator; its value comes from the bind action added
            // just after it, so both lists are appended together.
            clauses.Add("void_record.register_uid = ");
            binds.Add(
                (statement, index) =>
                    SecurityRowStamp.BindUid(statement, index, register));
        }
        if (filter.CashierUid is { } cashier)
        {
            // Filters by the user who took the void, matching how the report groups voids by
            // cashier.
            clauses.Add("void_record.user_uid = ");
            binds.Add(
                (statement, index) =>
                    SecurityRowStamp.BindUid(statement, index, cashier));
        }
        return CatalogRead.Many(connection,
            SalesReportPredicates.Compose(select, clauses, tail), statement =>
            {
                SalesReportPredicates.Bind(statement, binds);
            },
            read);
    }

    // MARK: Lookups.

    private static Dictionary<Guid, string> ReadUserNames(DatastoreConnection connection)
    {
        // Prefers display_name, then full_name, then display_username, then username, taking the
        // first that is not empty; a NULL column reads as empty and is skipped.
        static string NameOf(Guid uid, string kept, string full, string display, string username)
            => kept.Length > 0 ? kept : full.Length > 0 ? full : display.Length > 0 ? display : username;

        var names = new Dictionary<Guid, string>();
        // Every user is read, whatever the window, so any uid the reports meet can be named.
        foreach (var (uid, name) in CatalogRead.Many(connection,
                     "SELECT uid, display_name, full_name, display_username, username FROM app_user;",
                     null,
                     statement => (Uid(statement, 0), NameOf(Uid(statement, 0),
                         Text(statement, 1), Text(statement, 2), Text(statement, 3), Text(statement, 4)))))
        {
            // Indexing rather than Add keeps the last row for a uid instead of throwing on a
            // duplicate.
            names[uid] = name;
        }
        return names;
    }

    private static Dictionary<Guid, string> ReadRegisterNames(DatastoreConnection connection)
    {
        var names = new Dictionary<Guid, string>();
        // Every register is read; a NULL name becomes an empty string.
        foreach (var (uid, name) in CatalogRead.Many(connection, "SELECT uid, name FROM register;", null,
                     statement => (Uid(statement, 0), Text(statement, 1))))
        {
            names[uid] = name;
        }
        return names;
    }

    /// <summary>
    /// Guid.Empty, and any uid not read from app_user, give an empty name.
    /// </summary>
    private static string NameOf(Dictionary<Guid, string> people, Guid uid)
        => uid != Guid.Empty && people.TryGetValue(uid, out var name) ? name : string.Empty;

    /// <summary>
    /// A NULL column reads as Guid.Empty, which the reports use for "no user" or "no approver".
    /// </summary>
    private static Guid Uid(sqlite3_stmt statement, int index)
        => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? Guid.Empty
            : Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    /// <summary>
    /// A NULL column reads as an empty string, so callers never see null text.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index)
        => raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string();

    // MARK: Accumulators.

    private static SalesAccumulator Accumulator(Dictionary<Guid, SalesAccumulator> all, Guid user)
    {
        // Creates and stores an empty accumulator on first use of a user, so later queries can add
        // to users the first query did not return.
        if (!all.TryGetValue(user, out var accumulator))
        {
            accumulator = new SalesAccumulator();
            all[user] = accumulator;
        }
        return accumulator;
    }

    // One cashier's sales while they accumulate, then their row once shown.
    private sealed class SalesAccumulator
    {
        /// <summary>
        /// Net in scaled units per register uid.
        /// </summary>
        internal Dictionary<Guid, long> ByRegister { get; } = new();

        internal int Sales { get; set; }
        internal long Gross { get; set; }
        /// <summary>
        /// Line plus whole-bill discounts as stored, negative when a discount was given; ToRow
        /// flips the sign.
        /// </summary>
        internal long Discounts { get; set; }
        internal long Net { get; set; }
        internal long Returns { get; set; }

        /// <summary>
        /// Folds another cashier in; per-register amounts add into existing keys or start new ones.
        /// </summary>
        internal void Add(SalesAccumulator other)
        {
            Sales += other.Sales;
            Gross += other.Gross;
            Discounts += other.Discounts;
            Net += other.Net;
            Returns += other.Returns;
            foreach (var (register, amount) in other.ByRegister)
            {
                ByRegister[register] = ByRegister.GetValueOrDefault(register) + amount;
            }
        }

        /// <summary>
        /// The discounts are negated to show a positive amount, so -1500 stored shows as 1500;
        /// checked throws OverflowException on long.MinValue instead of wrapping. Per-register
        /// lines follow the dictionary's enumeration order.
        /// </summary>
        internal StaffSalesRow ToRow(Guid user, string name, Currency currency) => new(
            user, name, Sales,
            Money.FromScaledUnits(Gross, currency),
            Money.FromScaledUnits(checked(0 - Discounts), currency),
            Money.FromScaledUnits(Net, currency),
            Money.FromScaledUnits(Returns, currency),
            [.. ByRegister.Select(each =>
                new StaffRegisterNet(each.Key, Money.FromScaledUnits(each.Value, currency)))]);
    }

    /// <summary>One cashier's discount figures in the columns' scaled units, discounts as negative amounts.</summary>
    private readonly record struct DiscountFigures(Guid UserUid, long Given, long Group, int SalesWithDiscount,
        long Gross, long Biggest)
    {
        /// <summary>
        /// first is the column of Given, so the same reader serves queries with and without a
        /// leading user column.
        /// </summary>
        internal static DiscountFigures Read(sqlite3_stmt statement, Guid user, int first)
            => new(user, raw.sqlite3_column_int64(statement, first),
                raw.sqlite3_column_int64(statement, first + 1),
                raw.sqlite3_column_int(statement, first + 2),
                raw.sqlite3_column_int64(statement, first + 3),
                raw.sqlite3_column_int64(statement, first + 4));

        internal static DiscountFigures Sum(IEnumerable<DiscountFigures> rows)
        {
            // biggest starts at zero and keeps the minimum, so the most negative discount wins:
            // -300 and -1200 give -1200, and a set with no discounts stays at zero.
            long given = 0, group = 0, gross = 0, biggest = 0;
            int sales = 0;
            foreach (var each in rows)
            {
                given += each.Given;
                group += each.Group;
                sales += each.SalesWithDiscount;
                gross += each.Gross;
                biggest = Math.Min(biggest, each.Biggest);
            }
            return new DiscountFigures(Guid.Empty, given, group, sales, gross, biggest);
        }

        /// <summary>
        /// Given, Group and Biggest are negated so they show as positive amounts; checked throws on
        /// long.MinValue.
        /// </summary>
        internal StaffDiscountRow ToRow(string name, int approvals, Currency currency) => new(
            UserUid, name,
            Money.FromScaledUnits(checked(0 - Given), currency),
            Money.FromScaledUnits(checked(0 - Group), currency),
            SalesWithDiscount,
            Money.FromScaledUnits(Gross, currency),
            Money.FromScaledUnits(checked(0 - Biggest), currency),
            approvals);
    }

    // One cashier's returns.
    private readonly record struct ReturnFigures(Guid UserUid, int Count, long Value, long Refunded,
        long RefundedOtherwise, long ToAccount, int WithoutReceipt, long WithoutReceiptValue)
    {
        /// <summary>
        /// first is the column of Count; the seven figures follow in the order the SQL lists them.
        /// </summary>
        internal static ReturnFigures Read(sqlite3_stmt statement, Guid user, int first)
            => new(user, raw.sqlite3_column_int(statement, first),
                raw.sqlite3_column_int64(statement, first + 1),
                raw.sqlite3_column_int64(statement, first + 2),
                raw.sqlite3_column_int64(statement, first + 3),
                raw.sqlite3_column_int64(statement, first + 4),
                raw.sqlite3_column_int(statement, first + 5),
                raw.sqlite3_column_int64(statement, first + 6));

        internal static ReturnFigures Sum(IEnumerable<ReturnFigures> rows)
        {
            // default gives zero figures and Guid.Empty, so an empty sequence sums to an all-zero
            // row.
            var total = default(ReturnFigures);
            foreach (var each in rows)
            {
                total = new ReturnFigures(Guid.Empty, total.Count + each.Count,
                    total.Value + each.Value, total.Refunded + each.Refunded,
                    total.RefundedOtherwise + each.RefundedOtherwise,
                    total.ToAccount + each.ToAccount,
                    total.WithoutReceipt + each.WithoutReceipt,
                    total.WithoutReceiptValue + each.WithoutReceiptValue);
            }
            return total;
        }

        /// <summary>
        /// The refunded amount less the part settled by a non-cash method class: with 10000
        /// refunded and 4000 settled otherwise, 6000 goes in the first refund figure and 4000 in
        /// the second.
        /// </summary>
        internal StaffReturnRow ToRow(string name, Currency currency) => new(
            UserUid, name, Count,
            Money.FromScaledUnits(Value, currency),
            Money.FromScaledUnits(Refunded - RefundedOtherwise, currency),
            Money.FromScaledUnits(RefundedOtherwise, currency),
            Money.FromScaledUnits(ToAccount, currency),
            WithoutReceipt,
            Money.FromScaledUnits(WithoutReceiptValue, currency));
    }
}
