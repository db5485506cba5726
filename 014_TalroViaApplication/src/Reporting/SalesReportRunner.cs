/*
 * Turns a sales report definition into a printed sheet. It uses the definition's id to pick one of
 * nine injected guarded operations and the layout that goes with it. RunAsync maps the id through
 * Selector to a projection. Grouped projections go through GroupedAsync, the sales list through
 * DetailAsync, and the document lists (returns, voids, price deviations, held orders, custom
 * items) through Sheet with a projector method passed in. Each path checks the guard's verdict
 * first and answers a refusal with the permission it names. Grouped and detail runs also honour a
 * refusal carried inside the report. When the request names a comparison range, those two kinds
 * query the earlier period a second time and merge the two sheets.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>Runs the sales family from its own guarded operations.</summary>
[EditionFeature(Feature.SalesReports)]
public sealed partial class SalesReportRunner : IReportRunner
{
    /// <summary>
    /// One guarded operation per data source. Several projections share one: Grouped always uses
    /// this field, while Cashiers and GrossProfit go to their own operations but still through the
    /// grouped path.
    /// </summary>
    private readonly ViewSalesByGroupOperation grouped;
    private readonly ViewCashierSalesOperation cashiers;
    private readonly ViewGrossProfitOperation profit;
    private readonly ViewSalesDetailOperation detail;
    private readonly ViewReturnReportOperation returns;
    private readonly ViewVoidReportOperation voids;
    private readonly ViewPriceDeviationReportOperation deviations;
    private readonly ViewHeldOrderReportOperation held;
    private readonly ViewCustomItemReportOperation customItems;

    /// <summary>
    /// All nine operations are required; each is null-checked before any field is assigned, so a
    /// half-built runner is never produced.
    /// </summary>
    public SalesReportRunner(
        ViewSalesByGroupOperation grouped,
        ViewCashierSalesOperation cashiers,
        ViewGrossProfitOperation profit,
        ViewSalesDetailOperation detail,
        ViewReturnReportOperation returns,
        ViewVoidReportOperation voids,
        ViewPriceDeviationReportOperation deviations,
        ViewHeldOrderReportOperation held,
        ViewCustomItemReportOperation customItems)
    {
        ArgumentNullException.ThrowIfNull(grouped);
        ArgumentNullException.ThrowIfNull(cashiers);
        ArgumentNullException.ThrowIfNull(profit);
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentNullException.ThrowIfNull(returns);
        ArgumentNullException.ThrowIfNull(voids);
        ArgumentNullException.ThrowIfNull(deviations);
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(customItems);

        this.grouped = grouped;
        this.cashiers = cashiers;
        this.profit = profit;
        this.detail = detail;
        this.returns = returns;
        this.voids = voids;
        this.deviations = deviations;
        this.held = held;
        this.customItems = customItems;
    }

    /// <summary>
    /// Fixed family tag; Projects decides which individual report ids inside the family this runner
    /// answers.
    /// </summary>
    public ReportFamily Family => ReportFamily.Sales;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// Answers NotProjected rather than throwing when the definition's id is not one Selector
    /// knows, so a caller can offer the id to other runners.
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

        // The projection is chosen once from the id; everything after depends only on this value
        // and the request.
        var selector = Selector(definition.Id);
        if (selector is null)
        {
            return ReportRun.NotProjected();
        }

        var filter = request.Filter;
        // Built up front, but read only by the five document-list arms of the switch below; the
        // grouped and detail arms build their own requests.
        var documents = new SalesDocumentRequest(filter, request.RowLimit);

        // The grouped arm passes the grain from ChosenGrouping, while Cashiers and GrossProfit
        // pass null so GroupedAsync falls back to the grain the id opens with. A projection with
        // no arm here throws.
        return selector.Value switch
        {
            SalesProjection.Grouped => await GroupedAsync(
                grouped, definition, ChosenGrouping(definition, request), request, actor, text, cancellationToken)
                .ConfigureAwait(false),
            SalesProjection.Cashiers => await GroupedAsync(
                cashiers, definition, null, request, actor, text, cancellationToken).ConfigureAwait(false),
            SalesProjection.GrossProfit => await GroupedAsync(
                profit, definition, null, request, actor, text, cancellationToken).ConfigureAwait(false),
            SalesProjection.Detail => await DetailAsync(
                definition, request, actor, text, cancellationToken).ConfigureAwait(false),
            SalesProjection.Returns => await Sheet(
                returns, definition, documents, actor, text, Returns, cancellationToken).ConfigureAwait(false),
            SalesProjection.Voids => await Sheet(
                voids, definition, documents, actor, text, Voids, cancellationToken).ConfigureAwait(false),
            SalesProjection.Deviations => await Sheet(
                deviations, definition, documents, actor, text, Deviations, cancellationToken).ConfigureAwait(false),
            SalesProjection.HeldOrders => await Sheet(
                held, definition, documents, actor, text, Held, cancellationToken).ConfigureAwait(false),
            SalesProjection.CustomItems => await Sheet(
                customItems, definition, documents, actor, text, Custom, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(definition)),
        };
    }

    /// <summary>
    /// Eight ids share the Grouped projection and differ only in grain and layout, decided later by
    /// SalesGroupings.Opens and Draw. Any id not listed yields null, which Projects and RunAsync
    /// read as not belonging to this family.
    /// </summary>
    private static SalesProjection? Selector(ReportId id) => id.Value switch
    {
        "rpt-sal-001" or "rpt-sal-002" or "rpt-sal-004" or "rpt-sal-014"
            or "rpt-sal-005" or "rpt-sal-006" or "rpt-sal-009" or "rpt-sal-013" => SalesProjection.Grouped,
        "rpt-sal-003" => SalesProjection.Detail,
        "rpt-sal-007" => SalesProjection.Cashiers,
        "rpt-sal-011" => SalesProjection.Returns,
        "rpt-sal-012" => SalesProjection.Voids,
        "rpt-sal-016" => SalesProjection.Deviations,
        "rpt-sal-018" => SalesProjection.GrossProfit,
        "rpt-sal-019" => SalesProjection.HeldOrders,
        "rpt-sal-020" => SalesProjection.CustomItems,
        _ => null,
    };

    /// <summary>
    /// Shared path for the document-list reports. It runs the operation once and hands its result
    /// to the projector. Unlike the grouped and detail paths, it has no second, report-level
    /// verdict check and no comparison period.
    /// </summary>
    private static async Task<ReportRun> Sheet<TResult>(
        GuardedOperation<SalesDocumentRequest, TResult> operation,
        ReportDefinition definition,
        SalesDocumentRequest request,
        UserActor actor,
        ReportText text,
        Func<ReportDefinition, TResult, ReportText, ReportSheet> project,
        CancellationToken cancellationToken)
        where TResult : struct
    {
        // A verdict other than Executed means the guard stopped the call; the run then reports
        // only the permission the guard names, and the projector is never called.
        var outcome = await operation.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
        return outcome.Verdict != GuardVerdict.Executed
            ? ReportRun.Refused(outcome.Permission)
            : ReportRun.Of(project(definition, outcome.Result, text));
    }

    /// <summary>The permission a report's verdict says was missing, if any.</summary>
    private static PermissionKey? RefusedBy(SalesSuiteVerdict verdict) => verdict switch
    {
        SalesSuiteVerdict.StaffPerformanceRefused => Permissions.ReportViewStaffPerformance,
        SalesSuiteVerdict.ProfitRefused => Permissions.ReportViewProfit,
        _ => null,
    };

    /// <summary>Which grain a definition prints when it can print more than one.</summary>
    private static SalesGrouping? ChosenGrouping(ReportDefinition definition, ReportRunRequest request)
        => definition.Id.Value == "rpt-sal-005" && request.Variant == "brand" ? SalesGrouping.Brand : null;

    /// <summary>
    /// Prints a grouped sales report at a grain the caller chose, where the report offers that choice.
    /// </summary>
    public async Task<ReportRun> RunGroupingAsync(
        ReportDefinition definition,
        SalesGrouping grouping,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);
        // Only two ids offer a caller-chosen grain, each with exactly two grains. For example
        // rpt-sal-013 with Week passes, rpt-sal-013 with Month throws, and any other id throws
        // whatever grain is asked.
        var offered = definition.Id.Value switch
        {
            "rpt-sal-005" => grouping is SalesGrouping.Category or SalesGrouping.Brand,
            "rpt-sal-013" => grouping is SalesGrouping.Day or SalesGrouping.Week,
            _ => false,
        };
        if (!offered)
        {
            throw new ArgumentOutOfRangeException(nameof(grouping), grouping, null);
        }

        // A Day or Week grain for rpt-sal-013 has no sheet of its own in Draw, so it is laid out
        // by the generic Grouped sheet.
        return await GroupedAsync(
            grouped, definition, grouping, request, actor, text, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Common path for every grouped report. The grain is the caller's choice, or else the one the
    /// id opens with. The operation runs and two kinds of refusal are checked in turn, then the
    /// sheet is drawn and the comparison period is optionally added.
    /// </summary>
    private static async Task<ReportRun> GroupedAsync(
        GuardedOperation<SalesGroupRequest, SalesGroupReport> operation,
        ReportDefinition definition,
        SalesGrouping? chosen,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // With no chosen grain and none that the id opens with, nothing can be queried, so the run
        // is NotProjected rather than an error.
        if ((chosen ?? SalesGroupings.Opens(definition.Id)) is not { } grouping)
        {
            return ReportRun.NotProjected();
        }

        // The row limit and filter pass straight through; the grain is the only thing this path
        // adds to the request.
        var outcome = await operation
            .InvokeAsync(actor, new SalesGroupRequest(request.Filter, grouping, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission);
        }

        var report = outcome.Result;
        // Even after the guard lets the call run, the report may say a sub-permission was missing
        // (staff performance or profit). That permission is returned as the refusal and no partial
        // sheet is shown. Any other verdict draws normally.
        if (RefusedBy(report.Verdict) is { } refused)
        {
            return ReportRun.Refused(refused);
        }

        // Draw picks the layout from the id and the grain the report actually carries, not the
        // grain requested.
        var sheet = Draw(definition, report, actor, text);
        // A comparison is tried only when the request carries a range.
        if (request.CompareWith is { } range)
        {
            // The earlier period is read again with the same grain, so the comparison
            // column is the same question asked of the earlier period and nothing else.
            var earlier = new SalesGroupRequest(request.Filter.Over(range, null), grouping, request.RowLimit);
            // Re-asked through the same guard and actor, so a refusal here is possible even after
            // the main run succeeded.
            var compared = await operation.InvokeAsync(actor, earlier, cancellationToken).ConfigureAwait(false);
            // A failed or refused comparison is dropped without a message: the run still succeeds
            // with the main sheet alone.
            if (compared.Verdict == GuardVerdict.Executed
                && RefusedBy(compared.Result.Verdict) is null)
            {
                sheet = SalesFamilySheets.Compared(sheet, Draw(definition, compared.Result, actor, text));
            }
        }

        return ReportRun.Of(sheet);
    }

    /// <summary>
    /// Lays out a grouped report on the sheet its definition and grain call for.
    /// </summary>
    private static ReportSheet Draw(ReportDefinition definition, SalesGroupReport report, UserActor actor, ReportText text)
        => (definition.Id.Value, report.Grouping) switch
        {
            ("rpt-sal-001", SalesGrouping.Day) => SalesFamilySheets.Daily(definition, report, text),
            ("rpt-sal-004", SalesGrouping.Product) or ("rpt-sal-018", SalesGrouping.Product)
                => SalesFamilySheets.Product(definition, report, text),
            ("rpt-sal-005", SalesGrouping.Category) or ("rpt-sal-005", SalesGrouping.Brand)
                => SalesFamilySheets.Category(
                    definition, report, actor.Permissions.Has(Permissions.ReportViewProfit), text),
            ("rpt-sal-007", SalesGrouping.Cashier) => SalesFamilySheets.Cashiers(definition, report, text),
            ("rpt-sal-009", SalesGrouping.PaymentMethod) => SalesFamilySheets.Methods(definition, report, text),
            ("rpt-sal-013", SalesGrouping.HourOfDay) => SalesFamilySheets.Hourly(definition, report, text),
            _ => Grouped(definition, report, text),
        };

    /// <summary>
    /// Any grain without a sheet of its own (months, weekdays, customers, sale types and the
    /// like): one row per group with its sales, gross, discounts, tax and net, and the period's
    /// total beneath.
    /// </summary>
    private static ReportSheet Grouped(ReportDefinition definition, SalesGroupReport report, ReportText text)
    {
        // Whether the two return columns appear is decided once from the total row. Each group row
        // then follows that layout, with an empty cell when that group has no returns. That makes
        // six columns without returns and eight with them.
        var returns = report.Total.Returns is not null;
        var columns = new List<ReportColumn>
        {
            new(text.Of(HeadingFor(report.Grouping)), ReportCellKind.Text),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.port.column.gross"), ReportCellKind.Money),
            new(text.Of("reports.port.column.discounts"), ReportCellKind.Money),
            new(text.Of("reports.port.column.tax"), ReportCellKind.Money),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
        };
        if (returns)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.returns"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money));
        }

        // Local builder shared by the group rows and the totals row, so both always have the same
        // number and order of cells as the columns above.
        List<ReportCell> Cells(string label, SalesGroupRow row)
        {
            var cells = new List<ReportCell>
            {
                ReportCell.Of(label),
                ReportCell.Of(text.Formatter.Count(row.Transactions), row.Transactions),
                Amount(row.Gross, text),
                Amount(row.Discounts, text),
                Amount(row.Tax, text),
                Amount(row.Net, text),
            };
            if (returns)
            {
                // A group with no returns gets a blank cell rather than a zero amount.
                // NetOfReturns is still printed for it.
                cells.Add(row.Returns is { } refunded ? Amount(refunded, text) : ReportCell.Empty);
                cells.Add(Amount(row.NetOfReturns, text));
            }

            return cells;
        }

        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // Rows keep the order in which the report lists its groups; nothing is sorted here.
            rows.Add(new ReportRow(Cells(LabelOf(report.Grouping, row, text), row)));
        }

        // Only the truncation notice can appear for this layout; an untruncated report has none.
        var notices = report.Truncated ? new List<string> { text.Of("reports.port.notice.truncated") } : [];
        // The totals row is attached with a with-expression after the sheet is built, labelled
        // with the localized total heading and filled from the report's Total.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices) with
        {
            Totals = new ReportRow(Cells(text.Of("reports.port.column.total"), report.Total)),
        };
    }

    /// <summary>
    /// Every period grain shares the one period heading. A grain not listed throws, and with it the
    /// whole generic sheet.
    /// </summary>
    private static string HeadingFor(SalesGrouping grouping) => grouping switch
    {
        SalesGrouping.Product => "reports.port.column.product",
        SalesGrouping.Category => "reports.port.column.category",
        SalesGrouping.Brand => "reports.port.column.brand",
        SalesGrouping.Customer => "reports.port.column.customer",
        SalesGrouping.Cashier => "reports.port.column.cashier",
        SalesGrouping.PaymentMethod => "reports.port.column.method",
        SalesGrouping.SaleType => "reports.port.column.sale-type",
        SalesGrouping.HourOfDay => "reports.port.column.hour",
        SalesGrouping.DayOfWeek => "reports.port.column.weekday",
        SalesGrouping.Day or SalesGrouping.Week or SalesGrouping.Month
            or SalesGrouping.Quarter or SalesGrouping.Year => "reports.port.column.period",
        _ => throw new ArgumentOutOfRangeException(nameof(grouping)),
    };

    /// <summary>
    /// Turns a group's ordinal into readable text when the row brings no label of its own.
    /// </summary>
    private static string LabelOf(SalesGrouping grouping, SalesGroupRow row, ReportText text)
    {
        // A non-empty label from the report always wins over any label derived from the ordinal.
        if (!string.IsNullOrEmpty(row.Label))
        {
            return row.Label;
        }

        // Period grains turn the ordinal into that period's start day, or blank when
        // SalesGroupings finds none. Hour prints the ordinal as a plain count. Weekday looks up a
        // calendar key, so ordinal 3 becomes "calendar.day.3". Any other grain without a label
        // stays blank.
        return grouping switch
        {
            SalesGrouping.Day or SalesGrouping.Week or SalesGrouping.Month
                or SalesGrouping.Quarter or SalesGrouping.Year
                => SalesGroupings.PeriodStart(grouping, row.Ordinal) is { } day
                    ? text.Formatter.BusinessDate(day)
                    : string.Empty,
            SalesGrouping.HourOfDay => text.Formatter.Count(row.Ordinal),
            SalesGrouping.DayOfWeek => text.Of(FormattableString.Invariant($"calendar.day.{row.Ordinal}")),
            SalesGrouping.SaleType => text.Of(SaleTypeKey(row.Ordinal)),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The ordinal is cast straight to the sale type enum; a value outside the six listed types
    /// gives an empty key instead of an exception.
    /// </summary>
    private static string SaleTypeKey(long ordinal)
        => (SaleTypeFilter)ordinal switch
        {
            SaleTypeFilter.Retail => "reports.port.sale-type.retail",
            SaleTypeFilter.Wholesale => "reports.port.sale-type.wholesale",
            SaleTypeFilter.Credit => "reports.port.sale-type.credit",
            SaleTypeFilter.DineIn => "reports.port.sale-type.dine-in",
            SaleTypeFilter.Takeaway => "reports.port.sale-type.takeaway",
            SaleTypeFilter.Delivery => "reports.port.sale-type.delivery",
            _ => string.Empty,
        };

    /// <summary>
    /// Reads the sales list through the detail operation, with the same guard-then-report checks
    /// and optional comparison as the grouped path.
    /// </summary>
    private async Task<ReportRun> DetailAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        var outcome = await detail
            .InvokeAsync(actor, new SalesDocumentRequest(request.Filter, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission);
        }

        // Only the staff-performance refusal is turned into a permission refusal here; every other
        // report verdict goes on to the sheet.
        if (outcome.Result.Verdict == SalesSuiteVerdict.StaffPerformanceRefused)
        {
            return ReportRun.Refused(Permissions.ReportViewStaffPerformance);
        }

        var sheet = Detail(definition, outcome.Result, text);
        // Same question at the earlier range, compared only when it was fully reported.
        if (request.CompareWith is { } range)
        {
            var earlier = await detail
                .InvokeAsync(actor, new SalesDocumentRequest(request.Filter.Over(range, null), request.RowLimit), cancellationToken)
                .ConfigureAwait(false);
            // Stricter than the grouped comparison: the earlier period is merged only when its
            // verdict is exactly Reported, not merely free of a refusal.
            if (earlier.Verdict == GuardVerdict.Executed && earlier.Result.Verdict == SalesSuiteVerdict.Reported)
            {
                sheet = SalesFamilySheets.Compared(sheet, Detail(definition, earlier.Result, text));
            }
        }

        return ReportRun.Of(sheet);
    }

    /// <summary>
    /// Thin indirection so the main and comparison sheets are laid out by the same call.
    /// </summary>
    private static ReportSheet Detail(ReportDefinition definition, SalesDetailReport report, ReportText text)
        => SalesFamilySheets.SalesList(definition, report, text);

    private static ReportSheet Returns(ReportDefinition definition, ReturnReport report, ReportText text)
    {
        // Ten columns, and each row below fills them in this same order.
        var columns = new List<ReportColumn>(10)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.document"), ReportCellKind.Text),
            new(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.reason"), ReportCellKind.Text),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
            new(text.Of("reports.port.column.tax"), ReportCellKind.Money),
            new(text.Of("reports.port.column.total"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();
        foreach (var returned in report.Lines)
        {
            // Date and quantity cells carry the raw timestamp and decimal beside their formatted
            // text. A return made without an invoice shows the localized marker in place of a sale
            // number.
            rows.Add(new ReportRow([
                ReportCell.Of(text.Formatter.DateAndTime(returned.OccurredAtUtc), returned.OccurredAtUtc),
                ReportCell.Of(returned.ReturnNumber),
                ReportCell.Of(returned.WithoutInvoice ? text.Of("reports.port.column.without-invoice") : returned.SaleNumber),
                ReportCell.Of(returned.CustomerName),
                ReportCell.Of(returned.ProductName),
                ReportCell.Of(text.Formatter.Quantity(returned.Quantity), returned.Quantity.ToDecimal()),
                ReportCell.Of(returned.Reason),
                Amount(returned.Net, text),
                Amount(returned.Tax, text),
                Amount(returned.Total, text),
            ]));
        }

        // Only the truncation notice can be added to this list.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, Truncation(report.Truncated, text));
    }

    private static ReportSheet Voids(ReportDefinition definition, VoidReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(6)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new(text.Of("reports.port.column.reason"), ReportCellKind.Text),
            new(text.Of("reports.port.column.user"), ReportCellKind.Text),
            new(text.Of("reports.port.column.approver"), ReportCellKind.Text),
            new(text.Of("reports.port.column.total"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();
        foreach (var voided in report.Voids)
        {
            // A void whose session was already closed gets the localized after-close marker in
            // parentheses after its sale number; the invariant format keeps the join free of
            // culture rules.
            rows.Add(new ReportRow([
                ReportCell.Of(text.Formatter.DateAndTime(voided.OccurredAtUtc), voided.OccurredAtUtc),
                ReportCell.Of(voided.WasClosedSession
                    ? FormattableString.Invariant($"{voided.SaleNumber} ({text.Of("reports.port.column.after-close")})")
                    : voided.SaleNumber),
                ReportCell.Of(voided.Reason),
                ReportCell.Of(voided.UserName),
                ReportCell.Of(voided.ApproverName),
                Amount(voided.Total, text),
            ]));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, Truncation(report.Truncated, text));
    }

    private static ReportSheet Deviations(ReportDefinition definition, PriceDeviationReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(10)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new(text.Of("reports.port.column.cashier"), ReportCellKind.Text),
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.reason"), ReportCellKind.Text),
            new(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.unit-price"), ReportCellKind.Money),
            new(text.Of("reports.port.column.bound"), ReportCellKind.Money),
            new(text.Of("reports.port.column.deviation"), ReportCellKind.Money),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();
        foreach (var deviation in report.Deviations)
        {
            // Deviation rows are dated by business day rather than a timestamp. Any kind other
            // than AboveMaximumRetailPrice is printed as below the minimum price.
            rows.Add(new ReportRow([
                ReportCell.OfDay(text.Formatter.BusinessDate(deviation.BusinessDay), deviation.BusinessDay),
                ReportCell.Of(deviation.SaleNumber),
                ReportCell.Of(deviation.CashierName),
                ReportCell.Of(deviation.ProductName),
                ReportCell.Of(text.Of(deviation.Kind == PriceDeviationKind.AboveMaximumRetailPrice
                    ? "reports.port.column.above-maximum-price"
                    : "reports.port.column.below-minimum-price")),
                ReportCell.Of(text.Formatter.Quantity(deviation.Quantity), deviation.Quantity.ToDecimal()),
                Amount(deviation.UnitPrice, text),
                Amount(deviation.Bound, text),
                Amount(deviation.Deviation, text),
                Amount(deviation.Net, text),
            ]));
        }

        // Truncation returns a new list on each call, so notices can be added to it here without
        // touching any other sheet.
        var notices = Truncation(report.Truncated, text);
        // Lines without a price bound cannot appear as rows, so their presence is only flagged
        // with a notice and not counted on the sheet.
        if (report.LinesWithNoBound > 0)
        {
            notices.Add(text.Of("reports.port.notice.lines-without-bound"));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices);
    }

    private static ReportSheet Held(ReportDefinition definition, HeldOrderReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(8)
        {
            new(text.Of("reports.port.column.reference"), ReportCellKind.Text),
            new(text.Of("reports.port.column.name"), ReportCellKind.Text),
            new(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new(text.Of("reports.port.column.held-by"), ReportCellKind.Text),
            new(text.Of("reports.port.column.held-at"), ReportCellKind.Date),
            new(text.Of("reports.port.column.days-held"), ReportCellKind.Count),
            new(text.Of("reports.port.column.lines"), ReportCellKind.Count),
            new(text.Of("reports.port.column.total"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();
        foreach (var order in report.HeldOrders)
        {
            // The cast cuts toward zero, so an order held 2.9 days shows 2, and one held under a
            // day shows 0.
            var days = (long)order.Age.TotalDays;
            rows.Add(new ReportRow([
                ReportCell.Of(order.Reference),
                ReportCell.Of(order.Name),
                ReportCell.Of(order.CustomerDisplayName),
                ReportCell.Of(order.HeldByName),
                ReportCell.Of(text.Formatter.DateAndTime(order.HeldAtUtc), order.HeldAtUtc),
                ReportCell.Of(text.Formatter.Count(days), days),
                ReportCell.Of(text.Formatter.Count(order.LineCount), order.LineCount),
                Amount(order.Total, text),
            ]));
        }

        var notices = Truncation(report.Truncated, text);
        // This notice is always added, whatever the request's range was.
        notices.Add(text.Of("reports.port.notice.range-not-applied"));
        // The sheet's range is set to the single day the text was generated, not the requested
        // range, which matches the notice above.
        var today = DateOnly.FromDateTime(text.GeneratedAt.Date);
        return ReportSheets.Of(definition, new ReportRange(today, today), columns, rows, text, notices);
    }

    private static ReportSheet Custom(ReportDefinition definition, CustomItemReport report, ReportText text)
    {
        var columns = new List<ReportColumn>(10)
        {
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new(text.Of("reports.port.column.cashier"), ReportCellKind.Text),
            new(text.Of("reports.port.column.description"), ReportCellKind.Text),
            new(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.unit-price"), ReportCellKind.Money),
            new(text.Of("reports.port.column.gross"), ReportCellKind.Money),
            new(text.Of("reports.port.column.discounts"), ReportCellKind.Money),
            new(text.Of("reports.port.column.tax"), ReportCellKind.Money),
            new(text.Of("reports.port.column.net"), ReportCellKind.Money),
        };

        var rows = new List<ReportRow>();
        foreach (var item in report.Items)
        {
            rows.Add(new ReportRow([
                ReportCell.Of(text.Formatter.DateAndTime(item.OccurredAtUtc), item.OccurredAtUtc),
                ReportCell.Of(item.SaleNumber),
                ReportCell.Of(item.CashierName),
                ReportCell.Of(item.Description),
                ReportCell.Of(text.Formatter.Quantity(item.Quantity), item.Quantity.ToDecimal()),
                Amount(item.UnitPrice, text),
                Amount(item.Gross, text),
                Amount(item.Discounts, text),
                Amount(item.Tax, text),
                Amount(item.Net, text),
            ]));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, Truncation(report.Truncated, text));
    }

    /// <summary>
    /// Gives each caller its own list, empty when the report was not truncated.
    /// </summary>
    private static List<string> Truncation(bool truncated, ReportText text)
        => truncated ? [text.Of("reports.port.notice.truncated")] : [];

    /// <summary>
    /// Every money cell carries the formatted amount for display and the Money value itself.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text)
        => ReportCell.Of(text.Formatter.Amount(amount), amount);

    /// <summary>
    /// Internal routing key from Selector to a branch in RunAsync; the numeric values are not read
    /// anywhere in this class.
    /// </summary>
    private enum SalesProjection
    {
        Grouped = 2,
        Cashiers = 3,
        GrossProfit = 4,
        Detail = 5,
        Returns = 6,
        Voids = 7,
        Deviations = 8,
        HeldOrders = 9,
        CustomItems = 10,
    }
}
