/*
 * Turns a request for one of eight customer report ids into a finished report sheet. RunAsync maps
 * the definition id to a report kind and, for a statement, settles which customer it is for. It
 * then calls the guarded customer report operation and turns any refusal into a refused run. For
 * three kinds it can also fetch a one-row run over an earlier range for comparison. Project then
 * sends the result to a builder for its kind, which lays out columns, rows, a totals row, headline
 * tiles and notices; when the result was cut short, some builders add a remainder row computed as
 * report-wide total minus the listed rows.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The eight customer reports: who owes what and for how long, a customer's statement,
/// payments received, purchases, profitability, credit exposure and new customers.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class CustomerReportRunner : IReportRunner
{
    /// <summary>
    /// The guarded operation behind every query here, both the main report and the comparison run;
    /// each call passes the acting user so the guard can refuse.
    /// </summary>
    private readonly ViewCustomerReportOperation reports;
    /// <summary>
    /// Adds a computer column to the payments report when true. It is read only by Payments and is
    /// fixed for the lifetime of the runner.
    /// </summary>
    private readonly bool showComputer;

    /// <summary>
    /// Takes the computer-column flag from whether the edition has the MultipleTills feature.
    /// </summary>
    public CustomerReportRunner(ViewCustomerReportOperation reports)
        : this(reports, EditionFeatures.Has(Feature.MultipleTills))
    {
    }

    /// <summary>
    /// Lets the flag be given directly. A null operation throws before any field is set.
    /// </summary>
    public CustomerReportRunner(ViewCustomerReportOperation reports, bool showComputer)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
        this.showComputer = showComputer;
    }

    public ReportFamily Family => ReportFamily.Customer;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// Ends in one of four ways. An unmapped id gives NotProjected. A statement with no customer
    /// gives an empty sheet with a notice. A guard or report-level refusal gives Refused with a
    /// permission. Otherwise the report is projected into a sheet.
    /// </summary>
    public async Task<ReportRun> RunAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);

        // Selector gives null for any id outside its eight, so other families' reports are
        // rejected here without any query.
        CustomerReportKind? selected = Selector(definition.Id);

        if (selected is not { } kind)
        {
            return ReportRun.NotProjected();
        }

        // A local copy of the filter, so the statement path can swap in a customer with a
        // with-expression and request.Filter stays as it was.
        ReportFilter filter = request.Filter;

        // The one report that is about somebody: the filter names the customer, or else
        // the subject does. Either is taken; neither is guessed.
        if (kind == CustomerReportKind.Statement)
        {
            // The subject is consulted only when the filter names no customer, and only if it
            // parses as a non-empty Guid. A subject of "abc" or null leaves the filter unchanged.
            if (filter.CustomerUid is null
                && Guid.TryParse(request.Subject, out Guid customer)
                && customer != Guid.Empty)
            {
                filter = filter with { CustomerUid = customer };
            }

            // Also catches a filter that itself carried Guid.Empty. In both cases the operation is
            // never called.
            if (filter.CustomerUid is not { } chosen || chosen == Guid.Empty)
            {
                // Uses the same columns as a real statement, so the empty sheet has the same
                // layout, just no rows and one notice asking for a customer.
                return ReportRun.Of(ReportSheets.Of(
                    definition,
                    filter.Range,
                    StatementColumns(text),
                    Array.Empty<ReportRow>(),
                    text,
                    new[] { text.Of("reports.customers.notice.choose-customer") }));
            }
        }

        // The row limit from the request caps the listed rows. The report still reports RowsFound
        // and Truncated, which the builders use for their remainder rows.
        GuardedOutcome<CustomerReport> outcome = await reports
            .InvokeAsync(actor, new CustomerReportRequest(kind, filter, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);

        // Any verdict other than Executed means the guard did not run the query; the outcome names
        // the permission that was missing.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission);
        }

        // An executed outcome is taken to carry a result.
        CustomerReport report = outcome.Result!;

        // Even an executed query can be refused inside the report, for profit figures or balances.
        // Each refusal maps to the permission named here, and any other verdict goes on to
        // projection.
        if (report.Verdict == CustomerReportVerdict.ProfitRefused)
        {
            return ReportRun.Refused(Permissions.ReportViewProfit);
        }

        if (report.Verdict == CustomerReportVerdict.BalanceRefused)
        {
            return ReportRun.Refused(Permissions.CustomerViewBalance);
        }

        // The figure next to the headline, asked only where there is an earlier period to
        // be against and a figure said against a figure.
        CustomerReport? earlier = null;

        // Only these three kinds show a previous figure on their tiles. The comparison asks for a
        // single row over the prior range, because only its totals, counts and longest wait are
        // read.
        if (request.CompareWith is { } prior
            && kind is CustomerReportKind.ReceivablesAgeing
                    or CustomerReportKind.Payments
                    or CustomerReportKind.OverdueCustomers)
        {
            GuardedOutcome<CustomerReport> compared = await reports.InvokeAsync(
                    actor,
                    new CustomerReportRequest(kind, filter with { Range = prior }, RowLimit: 1) { IsComparison = true },
                    cancellationToken)
                .ConfigureAwait(false);

            // A refused or unreported comparison is dropped without a message. Earlier stays null
            // and the tiles then carry no Previous value.
            if (compared.Verdict == GuardVerdict.Executed && compared.Result!.Verdict == CustomerReportVerdict.Reported)
            {
                earlier = compared.Result;
            }
        }

        return ReportRun.Of(Project(definition, report, earlier, text));
    }

    /// <summary>
    /// Maps the eight report ids to kinds. Ids in the gaps, such as "rpt-cus-006", give null, so
    /// Projects returns false for them too.
    /// </summary>
    private static CustomerReportKind? Selector(ReportId id) => id.Value switch
    {
        "rpt-cus-001" => CustomerReportKind.ReceivablesAgeing,
        "rpt-cus-002" => CustomerReportKind.Statement,
        "rpt-cus-003" => CustomerReportKind.Payments,
        "rpt-cus-004" => CustomerReportKind.Purchases,
        "rpt-cus-005" => CustomerReportKind.Profitability,
        "rpt-cus-008" => CustomerReportKind.CreditExposure,
        "rpt-cus-009" => CustomerReportKind.OverdueCustomers,
        "rpt-cus-012" => CustomerReportKind.NewCustomers,
        _ => null,
    };

    /// <summary>
    /// Sends the report to its builder by the kind the report carries. The last four kinds have no
    /// totals, tiles or notices, so Plain wraps them. A kind with no builder throws.
    /// </summary>
    private ReportSheet Project(
        ReportDefinition definition,
        CustomerReport report,
        CustomerReport? earlier,
        ReportText text)
    {
        var projection = report.Kind switch
        {
            CustomerReportKind.ReceivablesAgeing => WhoOwesYou(report, earlier, text),
            CustomerReportKind.OverdueCustomers => OverdueCustomers(report, earlier, text),
            CustomerReportKind.Statement => Statement(report, text),
            CustomerReportKind.Payments => Payments(report, earlier, text),
            CustomerReportKind.Purchases => Plain(Purchases(report, text)),
            CustomerReportKind.Profitability => Plain(Profit(report, text)),
            CustomerReportKind.CreditExposure => Plain(Exposure(report, text)),
            CustomerReportKind.NewCustomers => Plain(NewCustomers(report, text)),
            _ => throw new ArgumentOutOfRangeException(nameof(report)),
        };

        var notices = new List<string>();

        // The truncation notice goes first, ahead of the builder's own notices.
        if (report.Truncated)
        {
            notices.Add(text.Of("reports.port.notice.truncated"));
        }

        notices.AddRange(projection.Notices);

        // The sheet takes its date range from the report, not from the filter, and gets totals and
        // tiles added after construction.
        return ReportSheets.Of(definition, report.Range, projection.Columns, projection.Rows, text, notices)
            with { Totals = projection.Totals, Tiles = projection.Tiles };
    }

    /// <summary>
    /// Builds the receivables ageing sheet. There is one row per listed customer with four age
    /// bands, total owed and last payment date, and each row opens that customer's statement. Rows
    /// of other types in Listed are skipped by OfType.
    /// </summary>
    private static Projection WhoOwesYou(CustomerReport report, CustomerReport? earlier, ReportText text)
    {
        var columns = new List<ReportColumn>(8)
        {
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.group"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.band-0-30"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.band-31-60"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.band-61-90"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.band-over-90"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.total-owed"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.last-paid"), ReportCellKind.Date),
        };

        var rows = new List<ReportRow>();
        // A running sum of the listed customers' bands, starting at zero in the report's currency.
        // The remainder row subtracts it from the report-wide figures.
        BillAgeing listed = BillAgeing.None(report.Currency);

        foreach (CustomerAgeingRow each in report.Listed.OfType<CustomerAgeingRow>())
        {
            rows.Add(new ReportRow(
                ReportCell.Of(each.CustomerName),
                ReportCell.Of(each.GroupName),
                Band(each.Ageing.Days0To30, text),
                Band(each.Ageing.Days31To60, text),
                Band(each.Ageing.Days61To90, text),
                Band(each.Ageing.Over90, text),
                Amount(each.Ageing.Total, text),
                LastPaid(each.Ageing, text))
            {
                Drill = StatementDrill(each.CustomerUid)
            });
            listed = Sum(listed, each.Ageing);
        }

        // The report-wide ageing covers every customer found, including those cut off by the row
        // limit.
        BillAgeing ageing = report.Ageing;

        // The remainder row stands for the customers not listed. For example, with 120 found and
        // 100 listed it says 20, and a band with 5,000 in all and 4,200 listed shows 800.
        if (report.Truncated)
        {
            rows.Add(new ReportRow(
                ReportCell.Of(CustomerReportKeys.Fill(
                    text.Of("reports.customers.row.all-other-customers"),
                    ("count", text.Formatter.Count(report.RowsFound - report.Listed.Count)))),
                ReportCell.Empty,
                Band(ageing.Days0To30 - listed.Days0To30, text),
                Band(ageing.Days31To60 - listed.Days31To60, text),
                Band(ageing.Days61To90 - listed.Days61To90, text),
                Band(ageing.Over90 - listed.Over90, text),
                Amount(ageing.Total - listed.Total, text),
                ReportCell.Empty));
        }

        // The totals row uses the report-wide ageing, not the listed sum, so it stays right when
        // rows were cut. The label switches to its singular key when exactly one customer was
        // found.
        var totals = new ReportRow(
            ReportCell.Of(CustomerReportKeys.Fill(
                text.Of(report.RowsFound == 1 ? "reports.customers.total.all-one" : "reports.customers.total.all"),
                ("count", text.Formatter.Count(report.RowsFound)))),
            ReportCell.Empty,
            Band(ageing.Days0To30, text),
            Band(ageing.Days31To60, text),
            Band(ageing.Days61To90, text),
            Band(ageing.Over90, text),
            Amount(ageing.Total, text),
            ReportCell.Empty);

        // The third tile's caption gives the overdue amount as a share of the total owed. Each
        // tile gets a Previous value only when a comparison report exists.
        var tiles = new List<ReportTile>(3)
        {
            MoneyTile(text.Of("reports.customers.tile.owed-to-you"), ageing.Total, text)
                with { Previous = earlier is null ? null : earlier.Value.Ageing.Total.ToDecimal() },
            CountTile(text.Of("reports.customers.tile.customers-owing"), report.RowsFound, text)
                with { Previous = earlier is null ? null : earlier.Value.RowsFound },
            MoneyTile(text.Of("reports.customers.tile.older-than-30"), ageing.Overdue, text)
                with { Caption = ShareOf(ageing.Overdue, ageing.Total, text), Previous = earlier is null ? null : earlier.Value.Ageing.Overdue.ToDecimal() },
        };

        // The longest-wait tile appears only when the report has one. Its Previous value is set
        // only when the earlier report also had one.
        if (report.LongestWait is { } wait)
        {
            tiles.Add(WaitTile(wait, text)
                with { Previous = earlier?.LongestWait is { } then ? then.Days : null });
        }

        return new Projection(columns, rows, totals, tiles, new[] { text.Of("reports.customers.notice.how-bands-are-counted") });
    }

    /// <summary>
    /// Builds the overdue-customers sheet. A phone column appears only when the report discloses
    /// contacts, so every data row, the remainder row and the totals row add a phone cell or a
    /// blank in the same place. That keeps each row's cells lined up with the columns.
    /// </summary>
    private static Projection OverdueCustomers(CustomerReport report, CustomerReport? earlier, ReportText text)
    {
        bool phone = report.ContactsDisclosed;
        // The capacity matches the column count: customer, optional phone, then four more.
        var columns = new List<ReportColumn>(1 + (phone ? 1 : 0) + 4)
        {
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
        };

        if (phone)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.phone"), ReportCellKind.Text));
        }

        columns.Add(new ReportColumn(text.Of("reports.customers.column.overdue"), ReportCellKind.Money));
        columns.Add(new ReportColumn(text.Of("reports.customers.column.waiting"), ReportCellKind.Count));
        columns.Add(new ReportColumn(text.Of("reports.customers.column.last-paid"), ReportCellKind.Date));
        columns.Add(new ReportColumn(text.Of("reports.port.column.group"), ReportCellKind.Text));

        var rows = new List<ReportRow>();
        // A running sum of each listed customer's overdue amount, used for the remainder row.
        Money listed = Money.Zero(report.Currency);

        foreach (OverdueCustomerRow each in report.Listed.OfType<OverdueCustomerRow>())
        {
            var cells = new List<ReportCell>(1 + (phone ? 1 : 0) + 5) { ReportCell.Of(each.CustomerName) };

            if (phone)
            {
                cells.Add(ReportCell.Of(each.Phone));
            }

            cells.Add(Amount(each.Overdue, text));
            // The waiting column shows the age in days of that customer's oldest item, with the
            // raw number kept for sorting.
            cells.Add(Days(each.Ageing.OldestDays, text));
            cells.Add(LastPaid(each.Ageing, text));
            cells.Add(ReportCell.Of(each.GroupName));
            rows.Add(new ReportRow(cells) { Drill = StatementDrill(each.CustomerUid) });
            listed += each.Overdue;
        }

        BillAgeing ageing = report.Ageing;
        // The report-wide overdue figure drives both the remainder row and the totals.
        Money overdue = ageing.Overdue;

        if (report.Truncated)
        {
            var other = new List<ReportCell>(1 + (phone ? 1 : 0) + 5)
            {
                ReportCell.Of(CustomerReportKeys.Fill(
                    text.Of("reports.customers.row.all-other-customers"),
                    ("count", text.Formatter.Count(report.RowsFound - report.Listed.Count)))),
            };

            if (phone)
            {
                other.Add(ReportCell.Empty);
            }

            // Only the amount is filled in the remainder row: all overdue minus the listed
            // customers' overdue. For example, 900 in all with 700 listed shows 200.
            other.Add(Amount(overdue - listed, text));
            other.Add(ReportCell.Empty);
            other.Add(ReportCell.Empty);
            other.Add(ReportCell.Empty);
            rows.Add(new ReportRow(other));
        }

        var totalCells = new List<ReportCell>(1 + (phone ? 1 : 0) + 5)
        {
            ReportCell.Of(CustomerReportKeys.Fill(
                text.Of(report.RowsFound == 1 ? "reports.customers.total.overdue-one" : "reports.customers.total.overdue"),
                ("count", text.Formatter.Count(report.RowsFound)))),
        };

        if (phone)
        {
            totalCells.Add(ReportCell.Empty);
        }

        totalCells.Add(Amount(overdue, text));
        totalCells.Add(ReportCell.Empty);
        totalCells.Add(ReportCell.Empty);
        totalCells.Add(ReportCell.Empty);

        // The first tile's share is taken against everything owed (OwedInAll), not against the
        // overdue total. For example, 300 overdue of 1,200 owed gives 0.25.
        var tiles = new List<ReportTile>(4)
        {
            MoneyTile(text.Of("reports.customers.tile.overdue-in-total"), overdue, text)
                with { Caption = ShareOf(overdue, report.OwedInAll, text), Previous = earlier is null ? null : earlier.Value.Ageing.Overdue.ToDecimal() },
            CountTile(text.Of("reports.customers.tile.customers-to-call"), report.RowsFound, text)
                with { Caption = text.Of("reports.customers.detail.owing-over-30"), Previous = earlier is null ? null : earlier.Value.RowsFound },
        };

        if (report.LongestWait is { } wait)
        {
            tiles.Add(WaitTile(wait, text) with { Previous = earlier?.LongestWait is { } then ? then.Days : null });
        }

        // The over-90 tile is always added last. The caption step below relies on that when it
        // uses tiles[^1].
        tiles.Add(MoneyTile(text.Of("reports.customers.tile.over-90"), report.Ageing.Over90, text)
            with { Previous = earlier is null ? null : earlier.Value.Ageing.Over90.ToDecimal() });

        // The count comes from the listed rows, so it matches the whole report only when nothing
        // was cut. A truncated report leaves this tile without a caption.
        if (!report.Truncated)
        {
            int over90 = report.Listed.OfType<OverdueCustomerRow>().Count(each => each.Ageing.Over90.ScaledUnits > 0);
            tiles[^1] = tiles[^1] with { Caption = over90 == 1
                ? text.Of("reports.customers.detail.one-customer")
                : CustomerReportKeys.Fill(
                    text.Of("reports.customers.detail.customers"),
                    ("count", text.Formatter.Count(over90))) };
        }

        return new Projection(
            columns,
            rows,
            new ReportRow(totalCells),
            tiles,
            new[] { text.Of("reports.customers.notice.what-overdue-means") });
    }

    /// <summary>
    /// Opens the customer's statement, passing the id as a hyphenated Guid string formatted with
    /// the invariant culture.
    /// </summary>
    private static ReportRowDrill StatementDrill(Guid customerUid)
        => new(ReportTarget.CustomerStatement, customerUid.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Adds the five amounts field by field. The last two constructor values are fixed, and callers
    /// read only the amount fields of the result.
    /// </summary>
    private static BillAgeing Sum(BillAgeing running, BillAgeing next)
        => new(
            running.Total + next.Total,
            running.Days0To30 + next.Days0To30,
            running.Days31To60 + next.Days31To60,
            running.Days61To90 + next.Days61To90,
            running.Over90 + next.Over90,
            0,
            null);

    /// <summary>
    /// A zero band shows as a blank cell, so only bands with money stand out. Total-owed cells use
    /// Amount and show zero instead.
    /// </summary>
    private static ReportCell Band(Money amount, ReportText text)
        => amount.ScaledUnits == 0 ? ReportCell.Empty : Amount(amount, text);

    /// <summary>
    /// Blank when the ageing has no last payment time.
    /// </summary>
    private static ReportCell LastPaid(BillAgeing ageing, ReportText text)
        => ageing.LastPaidUtc is { } at
            ? ReportCell.Of(text.Formatter.DateAndTime(at))
            : ReportCell.Empty;

    /// <summary>
    /// Picks the singular key for exactly one day and keeps the raw day count as the cell's value.
    /// </summary>
    private static ReportCell Days(int days, ReportText text)
        => ReportCell.Of(CustomerReportKeys.Fill(
                text.Of(days == 1 ? "reports.customers.days.one" : "reports.customers.days.other"),
                ("count", text.Formatter.Count(days))),
            days);

    /// <summary>
    /// A tile carries both the formatted text and the decimal value, which is the same kind of
    /// number that Previous holds.
    /// </summary>
    private static ReportTile MoneyTile(string label, Money amount, ReportText text)
        => new(label, text.Formatter.Amount(amount), amount.ToDecimal(), ReportCellKind.Money);

    private static ReportTile CountTile(string label, int count, ReportText text)
        => new(label, text.Formatter.Count(count), count, ReportCellKind.Count);

    /// <summary>
    /// Shows the longest wait in days, with a caption naming the customer and how much they have
    /// overdue.
    /// </summary>
    private static ReportTile WaitTile(CustomerWait wait, ReportText text)
        => new(
            text.Of("reports.customers.tile.longest-wait"),
            CustomerReportKeys.Fill(
                text.Of(wait.Days == 1 ? "reports.customers.days.one" : "reports.customers.days.other"),
                ("count", text.Formatter.Count(wait.Days))),
            wait.Days,
            ReportCellKind.Count)
        {
            Caption = CustomerReportKeys.Fill(
                text.Of("reports.customers.detail.wait-who"),
                ("name", wait.CustomerName),
                ("amount", text.Formatter.Amount(wait.Overdue))),
        };

    /// <summary>
    /// Returns no caption when the whole is zero, which avoids dividing by zero. The ratio is
    /// rounded to three places, away from zero, before being formatted as a percent; for example, 2
    /// of 3 gives 0.667.
    /// </summary>
    private static string? ShareOf(Money part, Money whole, ReportText text)
        => whole.ScaledUnits == 0
            ? null
            : CustomerReportKeys.Fill(
                text.Of("reports.customers.detail.share-of-owed"),
                ("share", text.Formatter.Percent(Math.Round(part.ToDecimal() / whole.ToDecimal(), 3, MidpointRounding.AwayFromZero))));

    /// <summary>
    /// Wraps a builder's columns and rows as a projection with no totals, tiles or notices.
    /// </summary>
    private static Projection Plain(
        (IReadOnlyList<ReportColumn> Columns, IReadOnlyList<ReportRow> Rows) shape)
        => new(shape.Columns, shape.Rows, null, Array.Empty<ReportTile>(), Array.Empty<string>());

    /// <summary>
    /// Builds a customer statement. An opening-balance row comes first, then one row per ledger
    /// entry with its running balance, then a totals row of debits, credits and the closing figure.
    /// Four tiles repeat the opening, added, paid and owed-now amounts.
    /// </summary>
    private static Projection Statement(CustomerReport report, ReportText text)
    {
        var columns = StatementColumns(text);
        var rows = new List<ReportRow>
        {
            new(
                ReportCell.Of(text.Formatter.BusinessDate(report.Range.From), DateTimeOffset.MinValue),
                ReportCell.Of(text.Of("reports.customers.row.opening-balance")),
                ReportCell.Empty,
                ReportCell.Empty,
                ReportCell.Empty,
                Amount(report.Opening, text)),
        };

        foreach (CustomerStatementRow each in report.Listed.OfType<CustomerStatementRow>())
        {
            var row = new ReportRow(
                ReportCell.Of(text.Formatter.DateAndTime(each.OccurredAtUtc), each.OccurredAtUtc),
                ReportCell.Of(WhatHappened(each, text)),
                ReportCell.Of(each.DocumentNumber),
                each.Debit.IsZero ? ReportCell.Empty : Amount(each.Debit, text),
                each.Credit.IsZero ? ReportCell.Empty : Amount(each.Credit, text),
                Amount(each.BalanceAfter, text));

            // Only a sale on credit is a document that opens: a payment, a return, a note,
            // a discount and an adjustment each carry an identity nothing else answers for,
            // so the sale that caused them opens instead. The opening balance has neither.
            row = row with { Drill = each.EntryType == LedgerEntryType.CreditSale && each.DocumentUid is { } sold
                ? new ReportRowDrill(ReportTarget.SalesHistory, sold.ToString("D", System.Globalization.CultureInfo.InvariantCulture))
                : null };

            // Rows keep the order in which Listed gives them, and the running balance column
            // follows that order.
            rows.Add(row);
        }

        // The last total is report.Total, the same figure the "they owe now" tile shows.
        var totals = new ReportRow(
            ReportCell.Of(text.Of("reports.customers.total.totals")),
            ReportCell.Empty,
            ReportCell.Empty,
            Amount(report.Debits, text),
            Amount(report.Credits, text),
            Amount(report.Total, text));

        var tiles = new List<ReportTile>(4)
        {
            MoneyTile(
                    CustomerReportKeys.Fill(
                        text.Of("reports.customers.tile.they-owed-on"),
                        ("date", text.Formatter.BusinessDate(report.Range.From))),
                    report.Opening,
                    text),
            MoneyTile(text.Of("reports.customers.column.added"), report.Debits, text),
            MoneyTile(text.Of("reports.port.column.paid"), report.Credits, text),
            MoneyTile(text.Of("reports.customers.tile.they-owe-now"), report.Total, text),
        };

        return new Projection(columns, rows, totals, tiles, Array.Empty<string>());
    }

    /// <summary>
    /// Shared by Statement and by RunAsync's empty no-customer sheet, so both have the same six
    /// columns.
    /// </summary>
    private static List<ReportColumn> StatementColumns(ReportText text)
        => new(6)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.customers.column.what-happened"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.number"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.added"), ReportCellKind.Money),
            new(text.Of("reports.port.column.paid"), ReportCellKind.Money),
            new(text.Of("reports.customers.column.they-owe"), ReportCellKind.Money),
        };

    /// <summary>
    /// Gives each ledger entry a localized label. Entry types not named here read as an adjustment.
    /// </summary>
    private static string WhatHappened(CustomerStatementRow row, ReportText text)
    {
        string entry = row.EntryType switch
        {
            LedgerEntryType.OpeningBalance => text.Of("reports.customers.row.opening-balance"),
            LedgerEntryType.CreditSale => text.Of("reports.customers.event.sale-on-credit"),
            LedgerEntryType.PaymentReceived => text.Of("reports.customers.event.payment-received"),
            LedgerEntryType.Return => text.Of("reports.customers.event.return"),
            LedgerEntryType.Refund => text.Of("reports.customers.event.refund"),
            LedgerEntryType.CreditNote => text.Of("reports.customers.event.credit-note"),
            LedgerEntryType.DebitNote => text.Of("reports.customers.event.debit-note"),
            LedgerEntryType.LateDiscount => text.Of("reports.customers.event.late-discount"),
            LedgerEntryType.WriteOff => text.Of("reports.customers.event.write-off"),
            _ => text.Of("reports.customers.event.adjustment"),
        };

        // A credit sale, or an entry with an empty description, gets only the label.
        if (row.EntryType == LedgerEntryType.CreditSale || row.Description.Length == 0)
        {
            return entry;
        }

        // A sale already names itself in its document number; any other entry's
        // description is worth reading beside the sentence.
        return entry + " · " + row.Description;
    }

    /// <summary>
    /// An instance method, unlike the other builders, because it reads showComputer. The computer
    /// column, when shown, sits just before the amount, and every row, remainder row and totals row
    /// adds a matching cell.
    /// </summary>
    private Projection Payments(CustomerReport report, CustomerReport? earlier, ReportText text)
    {
        var columns = new List<ReportColumn>(5 + (showComputer ? 1 : 0) + 1)
        {
            new(text.Of("reports.customers.column.receipt"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.when"), ReportCellKind.Date),
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.paid-by"), ReportCellKind.Text),
            new(text.Of("reports.customers.column.taken-by"), ReportCellKind.Text),
        };

        if (showComputer)
        {
            columns.Add(new ReportColumn(text.Of("reports.customers.column.computer"), ReportCellKind.Text));
        }

        columns.Add(new ReportColumn(text.Of("reports.port.column.amount"), ReportCellKind.Money));

        var rows = new List<ReportRow>();
        // A running sum of listed payment amounts, subtracted from report.Total for the remainder
        // row.
        Money listed = Money.Zero(report.Currency);

        foreach (CustomerPaymentRow each in report.Listed.OfType<CustomerPaymentRow>())
        {
            var cells = new List< ReportCell>(5 + (showComputer ? 1 : 0) + 1)
            {
                ReportCell.Of(each.Reference),
                ReportCell.Of(text.Formatter.DateAndTime(each.ReceivedAtUtc), each.ReceivedAtUtc),
                ReportCell.Of(each.CustomerName),
                ReportCell.Of(each.Description),
                ReportCell.Of(each.TakenBy),
            };

            if (showComputer)
            {
                cells.Add(ReportCell.Of(each.Computer));
            }

            cells.Add(Amount(each.Amount, text));
            rows.Add(new ReportRow(cells) { Drill = StatementDrill(each.CustomerUid) });
            listed += each.Amount;
        }

        // The remainder row counts payments not listed and carries report.Total minus the listed
        // sum. For example, 10,000 received with 9,400 listed shows 600.
        if (report.Truncated)
        {
            var other = new List<ReportCell>(5 + (showComputer ? 1 : 0) + 1)
            {
                ReportCell.Of(CustomerReportKeys.Fill(
                    text.Of("reports.customers.row.all-other-payments"),
                    ("count", text.Formatter.Count(report.RowsFound - report.Listed.Count)))),
                ReportCell.Empty,
                ReportCell.Empty,
                ReportCell.Empty,
                ReportCell.Empty,
            };

            if (showComputer)
            {
                other.Add(ReportCell.Empty);
            }

            other.Add(Amount(report.Total - listed, text));
            rows.Add(new ReportRow(other));
        }

        var totalCells = new List<ReportCell>(5 + (showComputer ? 1 : 0) + 1)
        {
            ReportCell.Of(CustomerReportKeys.Fill(
                text.Of(report.RowsFound == 1 ? "reports.customers.total.payments-one" : "reports.customers.total.payments"),
                ("count", text.Formatter.Count(report.RowsFound)))),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
        };

        if (showComputer)
        {
            totalCells.Add(ReportCell.Empty);
        }

        totalCells.Add(Amount(report.Total, text));

        // Computed once here for the tile. The earlier period's average is computed the same way
        // for its Previous value.
        Money average = Average(report.Total, report.RowsFound);

        // The first three tiles mark a rise as good. The credit-given tile leaves UpIsGood at
        // whatever its default is.
        var tiles = new List<ReportTile>(4)
        {
            MoneyTile(text.Of("reports.customers.tile.received"), report.Total, text)
                with { UpIsGood = true, Previous = earlier is null ? null : earlier.Value.Total.ToDecimal() },
            CountTile(text.Of("reports.customers.tile.payments"), report.RowsFound, text)
                with { UpIsGood = true, Previous = earlier is null ? null : earlier.Value.RowsFound },
            MoneyTile(text.Of("reports.customers.tile.average-payment"), average, text)
                with {
                    // The caption names the single biggest payment and its payer when the report
                    // has one; otherwise it is null.
                    Caption = report.Biggest is { } biggest
                        ? CustomerReportKeys.Fill(
                            text.Of("reports.customers.detail.biggest"),
                            ("amount", text.Formatter.Amount(biggest.Amount)),
                            ("name", biggest.CustomerName))
                        : null,
                    Previous = earlier is null ? null : Average(earlier.Value.Total, earlier.Value.RowsFound).ToDecimal(),
                    UpIsGood = true,
                },
            MoneyTile(text.Of("reports.customers.tile.credit-given"), report.CreditGiven, text)
                with { Caption = text.Of("reports.customers.detail.put-on-accounts"), Previous = earlier is null ? null : earlier.Value.CreditGiven.ToDecimal() },
        };

        return new Projection(columns, rows, new ReportRow(totalCells), tiles, Array.Empty<string>());
    }

    /// <summary>
    /// Divides scaled units as integers, so the result truncates toward zero; for example, 1,000
    /// units over 3 payments gives 333. A count of zero or less gives zero instead of throwing.
    /// </summary>
    private static Money Average(Money total, int count)
        => count <= 0 ? Money.Zero(total.Currency) : Money.FromScaledUnits(total.ScaledUnits / count, total.Currency);

    /// <summary>
    /// One row per listed customer with document count, net, returns and last sale day. The last
    /// sale cell gets only formatted text, with no sort value passed.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) Purchases(CustomerReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(5)
        {
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.documents"), ReportCellKind.Count),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
            new(text.Of("reports.port.column.returns"), ReportCellKind.Money),
            new(text.Of("reports.port.column.last-sale"), ReportCellKind.Date),
        };

        var rows = new List<ReportRow>();

        foreach (CustomerPurchaseRow each in report.Listed.OfType<CustomerPurchaseRow>())
        {
            rows.Add(new ReportRow(
                ReportCell.Of(each.CustomerName),
                ReportCell.Of(text.Formatter.Count(each.Sales), each.Sales),
                Amount(each.Net, text),
                Amount(each.Returns, text),
                ReportCell.Of(text.Formatter.BusinessDate(each.LastDay))));
        }

        return (columns, rows);
    }

    /// <summary>
    /// One row per listed customer with document count, net, returns and cost. No margin is worked
    /// out here.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) Profit(CustomerReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(5)
        {
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.documents"), ReportCellKind.Count),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
            new(text.Of("reports.port.column.returns"), ReportCellKind.Money),
            new(text.Of("reports.port.column.cost"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();

        foreach (CustomerProfitRow each in report.Listed.OfType<CustomerProfitRow>())
        {
            rows.Add(new ReportRow(
                ReportCell.Of(each.CustomerName),
                ReportCell.Of(text.Formatter.Count(each.Sales), each.Sales),
                Amount(each.Net, text),
                Amount(each.Returns, text),
                Amount(each.Cost, text)));
        }

        return (columns, rows);
    }

    /// <summary>
    /// For customers with no limit, the limit and headroom cells are blank. Outstanding and the
    /// approved-breach count are always shown.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) Exposure(CustomerReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(5)
        {
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.limit"), ReportCellKind.Money),
            new(text.Of("reports.port.column.outstanding"), ReportCellKind.Money),
            new(text.Of("reports.port.column.headroom"), ReportCellKind.Money),
            new(text.Of("reports.port.column.approved-breaches"), ReportCellKind.Count),
        };

        var rows = new List<ReportRow>();

        foreach (CustomerExposureRow each in report.Listed.OfType<CustomerExposureRow>())
        {
            rows.Add(new ReportRow(
                ReportCell.Of(each.CustomerName),
                each.IsUnlimited ? ReportCell.Empty : Amount(each.Verdict.Limit, text),
                Amount(each.Verdict.Outstanding, text),
                each.IsUnlimited ? ReportCell.Empty : Amount(each.Verdict.Headroom, text),
                ReportCell.Of(text.Formatter.Count(each.ApprovedBreaches), each.ApprovedBreaches)));
        }

        return (columns, rows);
    }

    /// <summary>
    /// One row per new customer. The created day goes through OfDay with both its formatted text
    /// and the day value.
    /// </summary>
    private static (IReadOnlyList<ReportColumn>, IReadOnlyList<ReportRow>) NewCustomers(CustomerReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(3)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.group"), ReportCellKind.Text),
        };

        var rows = new List<ReportRow>();

        foreach (NewCustomerRow each in report.Listed.OfType<NewCustomerRow>())
        {
            rows.Add(new ReportRow(
                ReportCell.OfDay(text.Formatter.BusinessDate(each.CreatedDay), each.CreatedDay),
                ReportCell.Of(each.CustomerName),
                ReportCell.Of(each.GroupName)));
        }

        return (columns, rows);
    }

    /// <summary>
    /// Every money cell pairs plain formatted text with the Money value itself.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text)
        => ReportCell.Of(text.Formatter.AmountPlain(amount), amount);

    /// <summary>
    /// Carries a builder's output to Project. Totals is null for the four plain reports, and
    /// Notices is added after the truncation notice.
    /// </summary>
    private readonly record struct Projection(
        IReadOnlyList<ReportColumn> Columns,
        IReadOnlyList<ReportRow> Rows,
        ReportRow? Totals,
        IReadOnlyList<ReportTile> Tiles,
        IReadOnlyList<string> Notices);
}
