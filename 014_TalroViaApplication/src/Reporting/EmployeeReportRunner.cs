/*
 * Turns the staff report operation's result into a report sheet for six staff reports. RunAsync
 * maps the definition id to a report kind through Selector, runs the guarded operation, and turns
 * a refusal into a refused run. When a comparison is asked for, it runs the operation a second
 * time. Project then builds the sheet: Draw hands the suite to one builder per kind, and each
 * returns columns, rows, an optional totals row and tiles, and may add notices to the list Project
 * passes in. Tiles from the comparison suite are matched by label so each number tile can carry
 * its earlier value. The splitByComputer flag only affects the sales report, where it adds one
 * money column per register.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Shows what people did at the till.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed class EmployeeReportRunner(ViewEmployeeReportOperation reports, bool splitByComputer) : IReportRunner
{
    /// <summary>
    /// Null-checks the primary constructor parameter as it is stored, so a missing operation fails
    /// when the runner is built rather than on its first run.
    /// </summary>
    private readonly ViewEmployeeReportOperation reports = reports ?? throw new ArgumentNullException(nameof(reports));

    public ReportFamily Family => ReportFamily.Employee;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// There are three outcomes. Ids the selector doesn't map give NotProjected. A guard that
    /// didn't execute gives Refused with the operation's permission. A missing result or an
    /// OthersRefused verdict gives Refused with the staff-performance permission. Anything else
    /// becomes a projected sheet.
    /// </summary>
    public async Task<ReportRun> RunAsync(
        ReportDefinition definition, ReportRunRequest request, UserActor actor, ReportText text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);

        // A null here means the id isn't a staff report, which is the same test Projects uses.
        var selector = Selector(definition.Id);
        if (selector is null)
        {
            return ReportRun.NotProjected();
        }

        // The request carries the caller's filter, the chosen report kind and the row limit.
        var run = await reports.InvokeAsync(actor, new EmployeeReportRequest(request.Filter, selector.Value, request.RowLimit), cancellationToken).ConfigureAwait(false);
        if (run.Verdict != GuardVerdict.Executed)
        {
            // Relies on the operation setting Permission whenever its verdict is not Executed.
            return ReportRun.Refused(run.Permission!);
        }

        var suite = run.Result;
        // A missing suite and an OthersRefused verdict are reported the same way, naming the
        // staff-performance permission rather than whatever the guard checked.
        if (suite is null || suite.Verdict == EmployeeReportVerdict.OthersRefused)
        {
            return ReportRun.Refused(Permissions.ReportViewStaffPerformance);
        }

        // The comparison refuses nothing either. Without permission it is simply left out, so
        // the report shows this day alone rather than failing because the other one is old.
        EmployeeReportSuite? earlier = null;
        // The second request keeps the report kind and row limit and changes only the filter,
        // through Over(against).
        if (request.CompareWith is { } against)
        {
            var second = await reports.InvokeAsync(
                actor, new EmployeeReportRequest(request.Filter.Over(against), selector.Value, request.RowLimit), cancellationToken).ConfigureAwait(false);
            // Only a suite with the Reported verdict is kept. Any other outcome leaves earlier
            // null, and no notice is added.
            if (second.Verdict == GuardVerdict.Executed && second.Result is { Verdict: EmployeeReportVerdict.Reported } done)
            {
                earlier = done;
            }
        }

        return ReportRun.Of(Project(definition, suite, earlier, text));
    }

    /// <summary>
    /// Only these six ids are mapped. Any other id, such as "rpt-emp-005", gives null, so Projects
    /// returns false and RunAsync returns NotProjected.
    /// </summary>
    private static EmployeeReport? Selector(ReportId id) => id.Value switch
    {
        "rpt-emp-001" => EmployeeReport.SalesByStaff,
        "rpt-emp-002" => EmployeeReport.Discounts,
        "rpt-emp-003" => EmployeeReport.Returns,
        "rpt-emp-004" => EmployeeReport.Voids,
        "rpt-emp-008" => EmployeeReport.Approvals,
        "rpt-emp-011" => EmployeeReport.SignIns,
        _ => null,
    };

    /// <summary>
    /// Notices come out in a fixed order: the own-row notice when the suite is pinned to one
    /// person, then the builder's notices, then the truncation notice last.
    /// </summary>
    private ReportSheet Project(
        ReportDefinition definition, EmployeeReportSuite suite, EmployeeReportSuite? earlier, ReportText text)
    {
        var pinned = suite.PinnedTo is not null;
        var notices = new List<string>();
        if (pinned)
        {
            notices.Add(text.Of("reports.staff.notice.own-row"));
        }

        // Draw may append its own notices to the list, so it must run after the own-row notice is
        // added.
        var (columns, rows, totals, tiles) = Draw(suite, text, notices);

        if (earlier is not null)
        {
            // The earlier suite is drawn with a fresh empty list, so its notices are thrown away
            // and only its tiles are used.
            var before = Draw(earlier, text, []).Tiles;
            // A tile gets Previous only when it has a Number and the earlier tile with the same
            // label has a decimal Number. For example, a net-sales tile of 1200 whose earlier
            // counterpart shows 1000 gets Previous = 1000. Name tiles have no Number, so they stay
            // as they are.
            tiles = [.. tiles.Select(tile => tile.Number is not null && before.FirstOrDefault(each => each.Label == tile.Label).Number is decimal was
                ? tile with { Previous = was }
                : tile)];
        }

        // Approvals and sign-ins list events, so their cap cuts events. The other reports list
        // people, so their cap cuts people.
        if (suite.Truncated)
        {
            notices.Add(text.Of(suite.Report is EmployeeReport.Approvals or EmployeeReport.SignIns
                ? "reports.staff.notice.events-cut"
                : "reports.staff.notice.people-cut"));
        }

        // For approvals, RowsFound is the sum of the granted and refused totals rather than the
        // length of the listed rows. Reports that list people set no RowsFound.
        return ReportSheets.Of(definition, suite.Range, columns, rows, text, notices) with
        {
            Totals = totals,
            Tiles = tiles,
            RowsFound = suite.Report switch
            {
                EmployeeReport.Approvals => suite.ApprovalTotals.Granted + suite.ApprovalTotals.Refused,
                // Sign-ins are counted without a cap, so this is the whole range; deriving it
                // from the capped list would be the truth up to the cap and calling it all.
                EmployeeReport.SignIns => suite.SignInTotals.Events,
                _ => null,
            },
        };
    }

    /// <summary>
    /// Every report kind has its own builder, and an unknown kind throws. The sales and sign-in
    /// builders take no notice list and add no notices.
    /// </summary>
    private (List<ReportColumn> Columns, List<ReportRow> Rows, ReportRow? Totals, List<ReportTile> Tiles) Draw(
        EmployeeReportSuite suite, ReportText text, List<string> notices) => suite.Report switch
    {
        EmployeeReport.SalesByStaff => SalesByStaff(suite, text),
        EmployeeReport.Discounts => Discounts(suite, text, notices),
        EmployeeReport.Returns => Returns(suite, text, notices),
        EmployeeReport.Voids => Voids(suite, text, notices),
        EmployeeReport.Approvals => Approvals(suite, text, notices),
        EmployeeReport.SignIns => SignIns(suite, text),
        _ => throw new ArgumentOutOfRangeException(nameof(suite)),
    };

    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) SalesByStaff(EmployeeReportSuite suite, ReportText text)
    {
        // With the flag off, the register list is empty. This removes the per-register columns
        // here and the matching cells in SalesCells, so rows stay the same width as the columns.
        var registers = splitByComputer ? suite.Registers : [];
        var columns = new List<ReportColumn> { new(text.Of("reports.staff.column.person"), ReportCellKind.Text) };
        // A register with an empty name gets the shared unnamed-computer label.
        columns.AddRange(registers.Select(r => new ReportColumn(r.Name.Length > 0 ? r.Name : text.Of("reports.staff.column.unnamed-computer"), ReportCellKind.Money)));
        columns.Add(new(text.Of("reports.staff.column.net-sales"), ReportCellKind.Money));
        columns.Add(new(text.Of("reports.staff.column.sales"), ReportCellKind.Count));
        columns.Add(new(text.Of("reports.staff.column.average-sale"), ReportCellKind.Money));
        columns.Add(new(text.Of("reports.staff.column.discounts"), ReportCellKind.Money));
        columns.Add(new(text.Of("reports.staff.column.returns"), ReportCellKind.Money));

        // Rows keep the suite's order. The aggregated "all other people" row goes after the named
        // people and before the totals row.
        var rows = suite.SalesRows.Select(row => SalesCells(row, row.Name, registers, text)).ToList();
        if (suite.SalesOthers is { } others)
        {
            rows.Add(SalesCells(others, text.Of("reports.staff.all-other-people"), registers, text));
        }

        // The totals row is built by the same cell builder, so its cells line up with the person
        // rows.
        var totals = suite.SalesTotal is { } total ? SalesCells(total, text.Of("reports.staff.total"), registers, text) : (ReportRow?)null;

        var tiles = new List<ReportTile>();
        if (suite.SalesTotal is { } shop)
        {
            // The sales tiles pass upIsGood as true, while the discount, return and void tiles
            // pass false.
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.net-sales"), shop.Net, text, true));
            tiles.Add(CountTile(text.Of("reports.staff.tile.sales"), shop.Sales, text, true));
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.average-sale"), shop.AverageSale, text, true));
            // The biggest single share of what this whole business sold is worth reading on
            // one manager's screen - aimed at one person it would be a whole report about how
            // much they sold rather than a picture of how a team compares.
            if (suite.PinnedTo is null)
            {
                // The first sales row is taken as the leader, so this relies on the suite listing
                // people with the biggest seller first. With no rows the name is empty and
                // NameTile shows the no-one text.
                var tile = NameTile(text.Of("reports.staff.tile.sold-the-most"), suite.SalesRows.Count > 0 ? suite.SalesRows[0].Name : string.Empty, text);
                // A zero shop net would divide by zero, so the caption is only filled when it is
                // nonzero. For example, a leader at 250.00 out of 1000.00 gives 0.25, which fills
                // {share}, while {amount} gets the leader's formatted net.
                if (suite.SalesRows.Count > 0 && shop.Net.ScaledUnits != 0)
                {
                    var leader = suite.SalesRows[0];
                    tile = tile with
                    {
                        Caption = Fill(
                            Fill(text.Of("reports.staff.caption.sold-the-most"), "amount", text.Formatter.Amount(leader.Net)),
                            "share",
                            PercentText((decimal)leader.Net.ScaledUnits / shop.Net.ScaledUnits, text)),
                    };
                }

                tiles.Add(tile);
            }
        }

        // The collection expression copies the column list into a new list for the tuple.
        return ([.. columns], rows, totals, tiles);
    }

    /// <summary>
    /// The cell order must match the columns built in SalesByStaff: label, then one net amount per
    /// register (looked up by RegisterUid through NetOn), then net, sales count, average sale,
    /// discounts and returns.
    /// </summary>
    private static ReportRow SalesCells(StaffSalesRow row, string label, IReadOnlyList<StaffRegister> registers, ReportText text)
    {
        var cells = new List<ReportCell> { ReportCell.Of(label) };
        cells.AddRange(registers.Select(r => Amount(row.NetOn(r.RegisterUid), text)));
        cells.Add(Amount(row.Net, text));
        cells.Add(Count(row.Sales, text));
        cells.Add(Amount(row.AverageSale, text));
        cells.Add(Amount(row.Discounts, text));
        cells.Add(Amount(row.Returns, text));
        return new ReportRow([.. cells]);
    }

    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) Discounts(EmployeeReportSuite suite, ReportText text, List<string> notices)
    {
        var columns = new ReportColumn[]
        {
            new(text.Of("reports.staff.column.person"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.discounts-given"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.group-discount"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.sales-with-discount"), ReportCellKind.Count),
            new(text.Of("reports.staff.column.share-of-their-sales"), ReportCellKind.Percent),
            new(text.Of("reports.staff.column.biggest"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.needed-approval"), ReportCellKind.Count),
        };
        // Each person's label comes from the row's own Name. The others row and the totals row get
        // fixed labels instead.
        var rows = suite.DiscountRows.Select(row => DiscountCells(row, row.Name, text)).ToList();
        if (suite.DiscountOthers is { } others)
        {
            rows.Add(DiscountCells(others, text.Of("reports.staff.all-other-people"), text));
        }

        var totals = suite.DiscountTotal is { } total ? DiscountCells(total, text.Of("reports.staff.total"), text) : (ReportRow?)null;

        var tiles = new List<ReportTile>();
        if (suite.DiscountTotal is { } shop)
        {
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.discounts-given"), shop.Given, text, false));
            tiles.Add(CountTile(text.Of("reports.staff.tile.sales-with-discount"), shop.SalesWithDiscount, text, false));
            // When the shop has no share of its sales, the tile text is empty and Number is null,
            // so Project can't attach an earlier value. The caption is filled either way, with the
            // amount given and the gross of those sales.
            tiles.Add(new ReportTile(text.Of("reports.staff.tile.share-of-gross"),
                shop.ShareOfTheirSales is { } share ? PercentText(share, text) : string.Empty,
                shop.ShareOfTheirSales, ReportCellKind.Percent, null, false)
            { Caption = Fill(Fill(text.Of("reports.staff.caption.part-of-whole"), "part", text.Formatter.Amount(shop.Given)), "whole", text.Formatter.Amount(shop.GrossOfTheirSales)) });
            tiles.Add(CountTile(text.Of("reports.staff.tile.needed-approval"), shop.Approvals, text, false));
        }

        // This notice is added on every draw of the discount report, whether or not there are any
        // rows.
        notices.Add(text.Of("reports.staff.notice.no-discount-reason"));
        return ([.. columns], rows, totals, tiles);
    }

    /// <summary>
    /// Seven cells matching the seven discount columns. The share cell carries both the formatted
    /// text and the raw decimal, or is empty when there is no share.
    /// </summary>
    private static ReportRow DiscountCells(StaffDiscountRow row, string label, ReportText text) => new(
        ReportCell.Of(label),
        Amount(row.Given, text),
        Amount(row.GroupDiscount, text),
        Count(row.SalesWithDiscount, text),
        row.ShareOfTheirSales is { } share ? ReportCell.Of(PercentText(share, text), share) : ReportCell.Empty,
        Amount(row.Biggest, text),
        Count(row.Approvals, text));

    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) Returns(EmployeeReportSuite suite, ReportText text, List<string> notices)
    {
        var columns = new ReportColumn[]
        {
            new(text.Of("reports.staff.column.person"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.return-count"), ReportCellKind.Count),
            new(text.Of("reports.staff.column.value"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.paid-back-cash"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.paid-back-other"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.to-account"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.without-receipt"), ReportCellKind.Count),
            new(text.Of("reports.staff.column.without-receipt-value"), ReportCellKind.Money),
        };
        // Same layout as the other person reports: named rows first, then others, with the total
        // kept separate.
        var rows = suite.ReturnRows.Select(row => ReturnCells(row, row.Name, text)).ToList();
        if (suite.ReturnOthers is { } others)
        {
            rows.Add(ReturnCells(others, text.Of("reports.staff.all-other-people"), text));
        }

        var totals = suite.ReturnTotal is { } total ? ReturnCells(total, text.Of("reports.staff.total"), text) : (ReportRow?)null;

        var tiles = new List<ReportTile>();
        if (suite.ReturnTotal is { } shop)
        {
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.returned"), shop.Value, text, false));
            tiles.Add(CountTile(text.Of("reports.staff.tile.returns"), shop.Returns, text, false));
            // The cash caption is the cash share of the returned value. For example, 20.00 paid in
            // cash out of 80.00 returned gives 0.25. With a zero value the caption is null, which
            // avoids a division by zero.
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.paid-back-cash"), shop.PaidBackInCash, text, false) with
            {
                Caption = shop.Value.ScaledUnits == 0 ? null : Fill(text.Of("reports.staff.caption.share-of-value"), "share", PercentText((decimal)shop.PaidBackInCash.ScaledUnits / shop.Value.ScaledUnits, text)),
            });
            tiles.Add(CountTile(text.Of("reports.staff.tile.without-receipt"), shop.WithoutReceipt, text, false));
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.without-receipt-value"), shop.WithoutReceiptValue, text, false));
        }

        // This notice is always added to the return report.
        notices.Add(text.Of("reports.staff.notice.returns-by-taker"));
        return ([.. columns], rows, totals, tiles);
    }

    /// <summary>
    /// Eight cells in the same order as the eight return columns.
    /// </summary>
    private static ReportRow ReturnCells(StaffReturnRow row, string label, ReportText text) => new(
        ReportCell.Of(label),
        Count(row.Returns, text),
        Amount(row.Value, text),
        Amount(row.PaidBackInCash, text),
        Amount(row.PaidBackOtherwise, text),
        Amount(row.ToAccount, text),
        Count(row.WithoutReceipt, text),
        Amount(row.WithoutReceiptValue, text));

    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) Voids(EmployeeReportSuite suite, ReportText text, List<string> notices)
    {
        var columns = new ReportColumn[]
        {
            new(text.Of("reports.staff.column.person"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.voided-sales"), ReportCellKind.Count),
            new(text.Of("reports.staff.column.value"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.most-common-reason"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.approved-by"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.after-day-closed"), ReportCellKind.Count),
        };
        var rows = suite.VoidRows.Select(row => VoidCells(row, row.Name, text)).ToList();
        if (suite.VoidOthers is { } others)
        {
            rows.Add(VoidCells(others, text.Of("reports.staff.all-other-people"), text));
        }

        var totals = suite.VoidTotal is { } total ? VoidCells(total, text.Of("reports.staff.total"), text) : (ReportRow?)null;

        var tiles = new List<ReportTile>();
        if (suite.VoidTotal is { } shop)
        {
            tiles.Add(CountTile(text.Of("reports.staff.tile.voided-sales"), shop.Voids, text, false));
            tiles.Add(MoneyTile(text.Of("reports.staff.tile.their-value"), shop.Value, text, false));
            tiles.Add(CountTile(text.Of("reports.staff.tile.after-day-closed"), shop.AfterDayClosed, text, false));
            // The most-voids tile takes the first void row as the leader, and like the sales
            // leader it is left out when the report is pinned to one person.
            if (suite.PinnedTo is null)
            {
                tiles.Add(NameTile(text.Of("reports.staff.tile.most-voids"), suite.VoidRows.Count > 0 ? suite.VoidRows[0].Name : string.Empty, text));
            }
        }

        // The latest void is shown in full; the rest are only counted.
        if (suite.Latest is { } latest)
        {
            // The parts are sale number, person's name, and date and time. They are joined with "
            // · ", and the approver is added only when it has a name.
            var detail = new List<string> { latest.SaleNumber, latest.Name, $"{text.Formatter.DateOf(latest.At)} {text.Formatter.TimeOf(latest.At)}" };
            if (latest.ApproverName.Length > 0)
            {
                detail.Add($"{text.Of("reports.staff.column.approved-by")}: {latest.ApproverName}");
            }

            // The latest void and the voids-excluded text are combined into one notice. The
            // after-day-closed notice follows either way.
            notices.Add($"{text.Of("reports.staff.notice.latest-void")} {string.Join(" · ", detail)}. {text.Of("reports.staff.notice.voids-excluded")}");
        }
        else
        {
            notices.Add(text.Of("reports.staff.notice.voids-excluded"));
        }

        notices.Add(text.Of("reports.staff.notice.after-day-closed"));
        return ([.. columns], rows, totals, tiles);
    }

    /// <summary>
    /// Reason and approver are plain text cells with no raw value, matching the two text columns.
    /// </summary>
    private static ReportRow VoidCells(StaffVoidRow row, string label, ReportText text) => new(
        ReportCell.Of(label),
        Count(row.Voids, text),
        Amount(row.Value, text),
        ReportCell.Of(row.MostCommonReason),
        ReportCell.Of(row.LatestApproverName),
        Count(row.AfterDayClosed, text));

    /// <summary>
    /// Unlike the person reports, this one lists one row per approval event, and its totals come
    /// from the suite's counters rather than from the listed rows.
    /// </summary>
    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) Approvals(EmployeeReportSuite suite, ReportText text, List<string> notices)
    {
        var columns = new ReportColumn[]
        {
            new(text.Of("reports.staff.column.when"), ReportCellKind.Date),
            new(text.Of("reports.staff.column.what-was-approved"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.asked-by"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.approved-by"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.amount"), ReportCellKind.Money),
            new(text.Of("reports.staff.column.outcome"), ReportCellKind.Text),
        };
        var rows = new List<ReportRow>();
        foreach (var entry in suite.ApprovalRows)
        {
            // The operation maps to a text key, which is then turned into localised text. The
            // subject is appended with " · " only when it is non-empty.
            var operation = text.Of(EmployeeReportText.OperationName(entry.Operation));
            rows.Add(new ReportRow(
                When(entry.At, text),
                ReportCell.Of(entry.Subject.Length > 0 ? $"{operation} · {entry.Subject}" : operation),
                ReportCell.Of(entry.AskedBy),
                ReportCell.Of(entry.ApprovedBy),
                entry.Amount is { } amount ? Amount(amount, text) : ReportCell.Empty,
                ReportCell.Of(text.Of(entry.Granted ? "reports.staff.outcome.approved" : "reports.staff.outcome.refused"))));
        }

        var totals = suite.ApprovalTotals;
        var decided = totals.Granted + totals.Refused;
        // The footer always has six cells to match the six columns. The count of decisions sits
        // under the second column, and the rest are empty. With no approvals it still shows 0.
        var footer = new ReportRow(ReportCell.Of(text.Of("reports.staff.total")), Count(decided, text), ReportCell.Empty, ReportCell.Empty, ReportCell.Empty, ReportCell.Empty);

        var count = new ReportTile[]
        {
            CountTile(text.Of("reports.staff.tile.approvals-given"), totals.Granted, text, false),
            CountTile(text.Of("reports.staff.tile.refused"), totals.Refused, text, false),
        };
        // The list starts with the two count tiles, and the top-approver tile is added only for
        // unpinned reports. An empty TopApproverName shows the no-one text.
        var tiles = new List<ReportTile>(count);
        if (suite.PinnedTo is null)
        {
            tiles.Add(NameTile(text.Of("reports.staff.tile.approved-the-most"), totals.TopApproverName, text));
        }

        // This notice is always added to the approval report.
        notices.Add(text.Of("reports.staff.notice.approval-amount"));
        return ([.. columns], rows, footer, tiles);
    }

    /// <summary>
    /// Sign-ins add no notices and no name tile, so the tile set is the same whether or not the
    /// report is pinned.
    /// </summary>
    private (List<ReportColumn>, List<ReportRow>, ReportRow?, List<ReportTile>) SignIns(EmployeeReportSuite suite, ReportText text)
    {
        var columns = new ReportColumn[]
        {
            new(text.Of("reports.staff.column.when"), ReportCellKind.Date),
            new(text.Of("reports.staff.column.who"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.computer"), ReportCellKind.Text),
            new(text.Of("reports.staff.column.what-happened"), ReportCellKind.Text),
        };
        var rows = new List<ReportRow>();
        foreach (var entry in suite.SignInRows)
        {
            rows.Add(new ReportRow(
                When(entry.At, text),
                ReportCell.Of(entry.Name.Length > 0 ? entry.Name : text.Of("reports.staff.who.unknown")),
                ReportCell.Of(entry.RegisterUid is null ? text.Of("reports.staff.computer.none") : entry.ComputerName.Length > 0 ? entry.ComputerName : text.Of("reports.staff.column.unnamed-computer")),
                ReportCell.Of(text.Of(EventName(entry.Event)))));
        }

        var totals = suite.SignInTotals;
        // Four cells to match the four columns, with the uncapped event total under the second
        // column.
        var footer = new ReportRow(ReportCell.Of(text.Of("reports.staff.total")), Count(totals.Events, text), ReportCell.Empty, ReportCell.Empty);

        var count = new ReportTile[]
        {
            CountTile(text.Of("reports.staff.tile.sign-ins"), totals.SignIns, text, true),
            CountTile(text.Of("reports.staff.tile.wrong-pins"), totals.WrongPins, text, false),
            CountTile(text.Of("reports.staff.tile.locked-out"), totals.LockedOut, text, false),
            CountTile(text.Of("reports.staff.tile.screen-locks"), totals.ScreenLocks, text, false),
        };
        var tiles = new List<ReportTile>(count);
        return ([.. columns], rows, footer, tiles);
    }

    /// <summary>
    /// Each sign-in event has its own text key, and an unmapped value throws rather than showing a
    /// blank.
    /// </summary>
    private static string EventName(SignInEvent value) => value switch
    {
        SignInEvent.SignedIn => "reports.staff.event.signed-in",
        SignInEvent.SignedOut => "reports.staff.event.signed-out",
        SignInEvent.WrongPin => "reports.staff.event.wrong-pin",
        SignInEvent.LockedOut => "reports.staff.event.locked-out",
        SignInEvent.ScreenLocked => "reports.staff.event.screen-locked",
        SignInEvent.ScreenUnlocked => "reports.staff.event.screen-unlocked",
        SignInEvent.Switched => "reports.staff.event.switched",
        SignInEvent.CredentialChanged => "reports.staff.event.credential-changed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Rounds the fraction to three places, with halves going away from zero, before formatting.
    /// For example, 0.1235 becomes 0.124 and 0.12345 becomes 0.123.
    /// </summary>
    private static string PercentText(decimal fraction, ReportText text) =>
        text.Formatter.Percent(Math.Round(fraction, 3, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Replaces each "{name}" placeholder using ordinal matching, and treats a null template or
    /// value as empty. Two placeholders are filled by nesting two calls.
    /// </summary>
    private static string Fill(string template, string name, string value) =>
        (template ?? string.Empty).Replace("{" + name + "}", value ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Money and count cells carry the formatted text together with the raw value.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text) => ReportCell.Of(text.Formatter.Amount(amount), amount);

    private static ReportCell Count(int value, ReportText text) => ReportCell.Of(text.Formatter.Count(value), value);

    /// <summary>
    /// Date and time are joined with a single space, and the raw DateTimeOffset is kept alongside
    /// the text.
    /// </summary>
    private static ReportCell When(DateTimeOffset at, ReportText text) =>
        ReportCell.Of($"{text.Formatter.DateOf(at)} {text.Formatter.TimeOf(at)}", at);

    /// <summary>
    /// The tile's Number is the money as a decimal, which is what Project compares when it attaches
    /// an earlier value.
    /// </summary>
    private static ReportTile MoneyTile(string label, Money value, ReportText text, bool upIsGood) =>
        new(label, text.Formatter.Amount(value), value.ToDecimal(), ReportCellKind.Money, null, upIsGood);

    private static ReportTile CountTile(string label, int value, ReportText text, bool upIsGood) =>
        new(label, text.Formatter.Count(value), value, ReportCellKind.Count, null, upIsGood);

    /// <summary>
    /// Name tiles have no Number, so Project never gives them an earlier value. An empty name shows
    /// the no-one text.
    /// </summary>
    private static ReportTile NameTile(string label, string name, ReportText text) =>
        new(label, name.Length > 0 ? name : text.Of("reports.staff.tile.no-one"), null, ReportCellKind.Text, null, true);
}
