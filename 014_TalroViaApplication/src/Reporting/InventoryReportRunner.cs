/*
 * Turns a report id into a finished inventory page. The id picks a projection, the matching
 * guarded operation runs for the calling actor, and the result is laid out as columns, rows, an
 * optional totals row, notices and tiles. Every page calls its main operation first and returns a
 * refusal carrying the outcome's permission when the verdict is not Executed. Some pages make
 * extra calls to the same operations, for comparison figures or tile counts, and simply leave
 * those figures out when such a call is refused. The static helpers at the end are shared across
 * the pages and hand each number to the sheet both as display text and as a raw value.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Reporting;

/// <summary>Every operations report the back office reads — which product fills the
/// shelf, what each location holds and what it is worth, what is running short, what
/// can no longer be sold, and the spell a product spent in the red.</summary>
[EditionFeature(Feature.FullPos)]
public sealed partial class InventoryReportRunner : IReportRunner
{
    /// <summary>
    /// Called only by the summary page, which builds its own request from the filter and row limit.
    /// </summary>
    private readonly ViewStockSummaryOperation summaries;
    /// <summary>
    /// Called only by the flow page. Its result becomes either the per-shelf listing or the
    /// single-product ledger.
    /// </summary>
    private readonly ViewStockFlowOperation flows;
    /// <summary>
    /// Serves the valuation page and also EarlierValuationAsync, which the summary and valuation
    /// pages both use for their tiles' previous figures.
    /// </summary>
    private readonly ViewStockValuationOperation valuations;
    /// <summary>
    /// Shared by the low and out pages, which differ only in scope, and by LevelCountsAsync, which
    /// fetches both counts for the summary tiles.
    /// </summary>
    private readonly ViewStockLevelsOperation levels;
    /// <summary>
    /// Shared by the expiring-soon page, which calls it twice (once for the listing and once for
    /// the expired count), and by the expired page.
    /// </summary>
    private readonly ViewExpiringStockOperation expiring;
    /// <summary>
    /// Called only by the history page, and only after the filter names both a product and a
    /// location.
    /// </summary>
    private readonly ViewProductMovementReportOperation history;
    /// <summary>
    /// Takes the row limit alone as its request, so the negative page passes no filter to it.
    /// </summary>
    private readonly ViewNegativeStockReportOperation negatives;
    /// <summary>
    /// Products and locations are read only by the negative page, to turn a position's ids into
    /// names.
    /// </summary>
    private readonly IProductStore products;
    private readonly ILocationStore locations;

    /// <summary>
    /// Fills the documents cell of the ledger's opening row, which has no documents of its own.
    /// </summary>
    private const string Dash = "—";

    /// <exception cref="ArgumentNullException">A wired operation is missing.</exception>
    public InventoryReportRunner(
        ViewStockSummaryOperation summaries,
        ViewStockFlowOperation flows,
        ViewStockValuationOperation valuations,
        ViewStockLevelsOperation levels,
        ViewExpiringStockOperation expiring,
        ViewProductMovementReportOperation history,
        ViewNegativeStockReportOperation negatives,
        IProductStore products,
        ILocationStore locations)
    {
        // Each dependency is checked here, so an absent one fails at construction rather than the
        // first time the one report that needs it is run.
        ArgumentNullException.ThrowIfNull(summaries);
        ArgumentNullException.ThrowIfNull(flows);
        ArgumentNullException.ThrowIfNull(valuations);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(expiring);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(negatives);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(locations);

        this.summaries = summaries;
        this.flows = flows;
        this.valuations = valuations;
        this.levels = levels;
        this.expiring = expiring;
        this.history = history;
        this.negatives = negatives;
        this.products = products;
        this.locations = locations;
    }

    /// <summary>
    /// Every definition this runner projects belongs to the inventory family, whichever of the nine
    /// ids it carries.
    /// </summary>
    public ReportFamily Family => ReportFamily.Inventory;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// Dispatches on the projection that Selector derives from the definition's id. Each branch
    /// awaits exactly one page method or Sheet call and returns its run. Only definition and actor
    /// are null-checked here.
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

        // Ids are matched by exact string. For example, "rpt-inv-006" maps to Negative and
        // "rpt-inv-008" to ExpiringSoon. Any id not listed yields null and therefore a
        // NotProjected run, not an exception.
        if (Selector(definition.Id) is not { } projection)
        {
            return ReportRun.NotProjected();
        }

        // This shared request carries the filter and row limit, but only the low, out and expired
        // branches use it. The other pages build their own requests, some of them more than once.
        var report = new InventoryReportRequest(request.Filter, request.RowLimit);
        switch (projection)
        {
            case InventoryProjection.Summary:
                return await SummaryPageAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            case InventoryProjection.Flow:
                return await FlowPageAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            case InventoryProjection.Valuation:
                return await ValuationPageAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            case InventoryProjection.LowStock:
                // Low stock and out of stock go through the same operation and the same
                // projection. The scope in the request is the only difference, and Levels reads it
                // back to label its tile.
                return await Sheet<StockLevelRequest, StockLevelReport>(
                        levels,
                        definition,
                        new StockLevelRequest(report, StockLevelScope.Low),
                        actor,
                        text,
                        Levels,
                        cancellationToken)
                    .ConfigureAwait(false);
            case InventoryProjection.OutOfStock:
                return await Sheet<StockLevelRequest, StockLevelReport>(
                        levels,
                        definition,
                        new StockLevelRequest(report, StockLevelScope.Out),
                        actor,
                        text,
                        Levels,
                        cancellationToken)
                    .ConfigureAwait(false);
            case InventoryProjection.ExpiringSoon:
                return await ExpiringSoonPageAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            case InventoryProjection.Expired:
                // The expired list is a plain Sheet projection over the expiring operation. The
                // expiring-soon page has its own method because it adds receipt columns, totals
                // and several tiles.
                return await Sheet<ExpiryRequest, ExpiringStockReport>(
                        expiring,
                        definition,
                        new ExpiryRequest(report, ExpiryScope.Expired),
                        actor,
                        text,
                        Expiring,
                        cancellationToken)
                    .ConfigureAwait(false);
            case InventoryProjection.Negative:
                return await NegativeAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            case InventoryProjection.History:
                return await HistoryAsync(definition, request, actor, text, cancellationToken).ConfigureAwait(false);
            default:
                // Reached only if Selector returns a projection this switch has no case for. The
                // nine cases above cover every value Selector currently returns.
                throw new ArgumentOutOfRangeException(nameof(definition));
        }
    }

    // ------------------------------------------------------------------ the page

    private static InventoryProjection? Selector(ReportId id) => id.Value switch
    {
        "rpt-inv-001" => InventoryProjection.Summary,
        "rpt-inv-002" => InventoryProjection.Flow,
        "rpt-inv-003" => InventoryProjection.Valuation,
        "rpt-inv-004" => InventoryProjection.LowStock,
        "rpt-inv-005" => InventoryProjection.OutOfStock,
        "rpt-inv-006" => InventoryProjection.Negative,
        "rpt-inv-008" => InventoryProjection.ExpiringSoon,
        "rpt-inv-009" => InventoryProjection.Expired,
        "rpt-inv-013" => InventoryProjection.History,
        _ => null,
    };

    /// <summary>Project one operation's report, or the refusal where the operation
    /// did not execute.</summary>
    private static async Task<ReportRun> Sheet<TRequest, TResult>(
        GuardedOperation<TRequest, TResult> operation,
        ReportDefinition definition,
        TRequest request,
        UserActor actor,
        ReportText text,
        Func<ReportDefinition, TResult, ReportText, ReportSheet> project,
        CancellationToken cancellationToken)
        where TResult : struct
    {
        // Shared by the low, out and expired branches. The operation runs for the actor, and the
        // projection delegate turns a successful result into a sheet. TResult is constrained to a
        // value type so the result is read directly, never checked for null.
        GuardedOutcome<TResult> outcome = await operation
            .InvokeAsync(actor, request, cancellationToken)
            .ConfigureAwait(false);

        // The result is read only on an Executed verdict. Any other verdict becomes a refusal
        // built from the outcome's permission, which is null-forgiven here on the expectation that
        // a refused outcome carries one.
        return outcome.Verdict != GuardVerdict.Executed
            ? ReportRun.Refused(outcome.Permission!)
            : ReportRun.Of(project(definition, outcome.Result, text));
    }

    // ------------------------------------------------------------------ projections

    /// <summary>The flow listing — one row per product and location, one column per
    /// movement reason that occurred. A single product's flow is laid out as a ledger
    /// instead.</summary>
    private static ReportSheet Flow(
        ReportDefinition definition,
        StockFlowReport report,
        ReportText text,
        bool oneProduct)
    {
        // The ledger applies only when the filter named a product and the report holds exactly one
        // group. A product at two locations yields two groups and falls through to the ordinary
        // listing.
        if (oneProduct && report.Groups.Count == 1)
        {
            return ProductFlow(definition, report, report.Groups[0], text);
        }

        // Only the reasons that actually occurred get a column, in the order first met.
        var reasons = new List<MovementReason>();
        // For example, if the first group holds Sale then PurchaseReceipt and the second holds
        // Damage then Sale, the reason columns come out as Sale, PurchaseReceipt, Damage. Every
        // row then uses this same order.
        foreach (StockFlowGroup group in report.Groups)
        {
            // A group whose Movements is null counts as having no movements, both here and in
            // Movement below.
            foreach (StockFlowByReason by in group.Movements ?? Array.Empty<StockFlowByReason>())
            {
                if (!reasons.Contains(by.Reason))
                {
                    reasons.Add(by.Reason);
                }
            }
        }

        // The capacity of three is only an initial size. The list grows as the reason, closing,
        // discrepancy and value columns are appended, in the same order the row cells are added
        // below.
        var columns = new List<ReportColumn>(3)
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.location"), ReportCellKind.Text),
            new(text.Of("reports.port.column.opening"), ReportCellKind.Quantity),
        };
        foreach (MovementReason reason in reasons)
        {
            columns.Add(new ReportColumn(
                text.Of(MovementReasons.ResourceKeyOf(reason)),
                ReportCellKind.Quantity));
        }

        // Closing and discrepancy follow the reason columns. The value pair is added only when
        // ShowsValue is set, and each row adds its value cells under the same test, so every row's
        // width matches the header's.
        columns.Add(new ReportColumn(text.Of("reports.port.column.closing"), ReportCellKind.Quantity));
        columns.Add(new ReportColumn(text.Of("reports.port.column.discrepancy"), ReportCellKind.Quantity));
        if (report.ShowsValue)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.opening-value"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.port.column.closing-value"), ReportCellKind.Money));
        }

        var rows = new List<ReportRow>();
        int unknown = 0;
        foreach (StockFlowGroup group in report.Groups)
        {
            // Unknown-reason entries are summed across all groups. A single non-zero group is
            // enough to add the unknown-reasons notice below.
            unknown += group.UnknownReasonEntries;

            var cells = new List<ReportCell>(3)
            {
                ReportCell.Of(group.ProductName),
                ReportCell.Of(group.LocationName),
                Count(group.Opening, text),
            };
            // itemCells refers to the same list as cells, so every cell appended through it ends
            // up in the row built from cells.
            List<ReportCell> itemCells = cells;
            foreach (MovementReason reason in reasons)
            {
                // One cell per collected reason, taken in column order. A group without that
                // reason gets an empty cell, which keeps later columns aligned.
                itemCells.Add(Movement(group, reason, text));
            }

            itemCells.Add(Count(group.Closing, text));
            itemCells.Add(Count(group.Discrepancy, text));
            if (report.ShowsValue)
            {
                // A group with no opening or closing value still gets an empty cell, so the
                // closing-value column stays under its header.
                itemCells.Add(group.OpeningValue is { } op ? Amount(op, text) : ReportCell.Empty);
                itemCells.Add(group.ClosingValue is { } cl ? Amount(cl, text) : ReportCell.Empty);
            }

            // Each row drills to the shelf it describes, meaning that product at that location.
            rows.Add(new ReportRow(cells) { Drill = StockDrill.ForShelf(group.ProductUid, group.LocationUid) });
        }

        // Truncation gives a fresh list, so the unknown-reasons notice can be appended to it.
        List<string> notices = Truncation(report.IsTruncated, text);
        if (unknown > 0)
        {
            notices.Add(text.Of("reports.port.notice.unknown-reasons"));
        }

        // The sheet spans the report's own range, which is also what the ledger's opening and
        // closing rows are dated from.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices);
    }

    /// <summary>
    /// Returns the quantity of the first entry in the group with the given reason. If a group
    /// listed the same reason twice, only the first would show. No matching entry gives an empty
    /// cell.
    /// </summary>
    private static ReportCell Movement(StockFlowGroup group, MovementReason reason, ReportText text)
    {
        foreach (StockFlowByReason by in group.Movements ?? Array.Empty<StockFlowByReason>())
        {
            if (by.Reason == reason)
            {
                return Count(by.Quantity, text);
            }
        }

        return ReportCell.Empty;
    }

    /// <summary>Low stock and the out list share a row and a column set; the tile says
    /// which one the page is.</summary>
    private static ReportSheet Levels(
        ReportDefinition definition,
        StockLevelReport report,
        ReportText text)
    {
        // Nine fixed columns, shared by the low and out pages. Each row below supplies exactly
        // nine cells in this order.
        var columns = new List<ReportColumn>(9)
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.location"), ReportCellKind.Text),
            new(text.Of("reports.port.column.on-hand"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.minimum"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.reorder-quantity"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.condition"), ReportCellKind.Text),
            new(text.Of("reports.port.column.net-sold"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.last-sale"), ReportCellKind.Date),
            new(text.Of("reports.port.column.days-of-cover"), ReportCellKind.Count),
        };

        var rows = new List<ReportRow>();
        // Optional figures (minimum, reorder quantity, last sale and days of cover) become empty
        // cells when absent, so each row keeps nine cells. Days of cover is printed to one decimal
        // place but carries its full value.
        foreach (StockLevelRow row in report.Rows)
        {
            rows.Add(new ReportRow(new[]
            {
                ReportCell.Of(row.ProductName),
                ReportCell.Of(row.LocationName),
                Count(row.OnHand, text),
                row.Minimum is { } minimum ? Count(minimum, text) : ReportCell.Empty,
                row.ReorderQuantity is { } reorder ? Count(reorder, text) : ReportCell.Empty,
                ReportCell.Of(text.Of(Replenishment.ResourceKeyOf(row.Condition))),
                Count(row.NetSold, text),
                row.LastSoldOn is { } day ? ReportCell.Of(text.Formatter.BusinessDate(day)) : ReportCell.Empty,
                row.DaysOfCover is { } cover ? ReportCell.Of(text.Formatter.Number(cover, 1), cover) : ReportCell.Empty,
            })
            { Drill = StockDrill.ForShelf(row.ProductUid, row.LocationUid) });
        }

        // Truncation and the scan ceiling are separate limits, so both notices can appear on the
        // same page.
        List<string> notices = Truncation(report.IsTruncated, text);
        if (report.ScanCeilingReached)
        {
            notices.Add(text.Of("reports.port.notice.scan-ceiling"));
        }

        // The low report against a catalogue with no minimum anywhere produces an empty
        // sheet that says nothing about why — the state rather than the nonsense.
        if (report.Scope == StockLevelScope.Low && report.MinimumsConfigured == 0)
        {
            // The check is limited to the low scope, because the out list does not depend on
            // minimums being set.
            notices.Add(text.Of("reports.port.notice.no-minimums"));
        }

        // Both ends of the range are the as-at day, so the page shows a single date. The tile
        // counts MatchedRows, which can exceed the rows listed when the report is truncated.
        ReportSheet sheet = ReportSheets.Of(
            definition,
            new ReportRange(report.AsAtDay, report.AsAtDay),
            columns,
            rows,
            text,
            notices) with
        {
            Tiles = new[]
            {
                CountTile(
                    report.Scope == StockLevelScope.Low
                        ? text.Of("reports.stock.tile.low")
                        : text.Of("reports.stock.tile.out"),
                    report.MatchedRows,
                    text,
                    upIsGood: false),
            },
        };

        // Returned as built. The sheet from ReportSheets.Of is extended only with the tile.
        return sheet;
    }

    /// <summary>
    /// Projection for the expired list, reached through Sheet. It lists every batch with its
    /// status, with a value column only when the report shows value.
    /// </summary>
    private static ReportSheet Expiring(
        ReportDefinition definition,
        ExpiringStockReport report,
        ReportText text)
    {
        // Seven fixed columns. The value column is appended only when ShowsValue is set, and each
        // row adds its value cell under the same test.
        var columns = new List<ReportColumn>(7)
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.batch"), ReportCellKind.Text),
            new(text.Of("reports.port.column.location"), ReportCellKind.Text),
            new(text.Of("reports.port.column.expires-on"), ReportCellKind.Date),
            new(text.Of("reports.port.column.days-remaining"), ReportCellKind.Count),
            new(text.Of("reports.port.column.status"), ReportCellKind.Text),
            new(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity),
        };
        if (report.ShowsValue)
        {
            columns.Add(new(text.Of("reports.port.column.value"), ReportCellKind.Money));
        }

        var rows = new List<ReportRow>();
        foreach (ExpiringBatchRow row in report.Rows)
        {
            // Days remaining is formatted for display and also carried as its raw integer, so the
            // column can be sorted by number.
            var cells = new List<ReportCell>(7)
            {
                ReportCell.Of(row.ProductName),
                ReportCell.Of(row.BatchNo),
                ReportCell.Of(row.LocationName),
                ReportCell.Of(text.Formatter.BusinessDate(row.ExpiresOn)),
                ReportCell.Of(text.Formatter.Count(row.DaysRemaining), row.DaysRemaining),
                ReportCell.Of(text.Of(ExpiryClassification.ResourceKeyOf(row.Status))),
                Count(row.Quantity, text),
            };
            if (report.ShowsValue)
            {
                // A batch without a value gets an empty cell. The rows-without-cost notice below
                // tells the reader why such cells are blank.
                cells.Add(row.Value is { } value ? Amount(value, text) : ReportCell.Empty);
            }

            rows.Add(new ReportRow(cells) { Drill = StockDrill.ForShelf(row.ProductUid, row.LocationUid) });
        }

        // The notices are independent: truncation, scan ceiling and rows without cost can all
        // appear together.
        List<string> notices = Truncation(report.IsTruncated, text);
        if (report.ScanCeilingReached)
        {
            notices.Add(text.Of("reports.port.notice.scan-ceiling"));
        }

        if (report.RowsWithoutCost > 0)
        {
            notices.Add(text.Of("reports.port.notice.rows-without-cost"));
        }

        // A single-day range at the report's as-at day, like the other point-in-time stock pages.
        return ReportSheets.Of(definition, new ReportRange(report.AsAtDay, report.AsAtDay), columns, rows, text, notices);
    }

    /// <summary>The batches expiring within the horizon, with the receipt and supplier
    /// they came in on; the count already expired rides along as a tile.</summary>
    private async Task<ReportRun> ExpiringSoonPageAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The request is built by ExpiryRequest.Soon with 30, then its Report is replaced so that
        // this page's row limit applies. The horizon shown in the notice and tile is read back
        // from report.HorizonDays.
        GuardedOutcome<ExpiringStockReport> outcome = await expiring
            .InvokeAsync(
                actor,
                ExpiryRequest.Soon(request.Filter, 30) with
                {
                    Report = new InventoryReportRequest(request.Filter, request.RowLimit),
                },
                cancellationToken)
            .ConfigureAwait(false);

        // Only the main listing's refusal refuses the page. The expired count below is optional.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        ExpiringStockReport report = outcome.Result;

        // A row limit of one suffices because only the expired report's MatchedRows is read. A
        // refusal here leaves out the expired tile and does not fail the page.
        GuardedOutcome<ExpiringStockReport> expired = await expiring
            .InvokeAsync(
                actor,
                new ExpiryRequest(new InventoryReportRequest(request.Filter, 1), ExpiryScope.Expired),
                cancellationToken)
            .ConfigureAwait(false);

        // True only when the rows hold at least two distinct location ids. Rows all at one
        // location, or no rows at all, hide the location column.
        bool showLocation = report.Rows.Select(row => row.LocationUid).Distinct().Skip(1).Any();
        // Column order: product and batch, an optional location, then expiry date, days left and
        // quantity, an optional value, and finally the three receipt columns. The totals row below
        // depends on this order.
        List<ReportColumn> columns = new(2)
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.batch"), ReportCellKind.Text),
        };
        if (showLocation)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.location"), ReportCellKind.Text));
        }

        columns.Add(new ReportColumn(text.Of("reports.port.column.expires-on"), ReportCellKind.Date));
        columns.Add(new ReportColumn(text.Of("reports.stock.column.days-left"), ReportCellKind.Count));
        columns.Add(new ReportColumn(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity));
        if (report.ShowsValue)
        {
            columns.Add(new ReportColumn(text.Of("reports.stock.column.value-at-cost"), ReportCellKind.Money));
        }

        columns.Add(new ReportColumn(text.Of("reports.stock.column.received-on"), ReportCellKind.Date));
        columns.Add(new ReportColumn(text.Of("reports.stock.column.receipt"), ReportCellKind.Text));
        columns.Add(new ReportColumn(text.Of("reports.port.column.supplier"), ReportCellKind.Text));

        var rows = new List<ReportRow>();
        // Collects only the values actually printed, so the rounding check compares the shown
        // figures against the total.
        var values = new List<Money>();
        foreach (ExpiringBatchRow row in report.Rows)
        {
            List<ReportCell> cells = new(2)
            {
                ReportCell.Of(row.ProductName),
                ReportCell.Of(row.BatchNo),
            };
            if (showLocation)
            {
                cells.Add(ReportCell.Of(row.LocationName));
            }

            cells.Add(ReportCell.Of(text.Formatter.BusinessDate(row.ExpiresOn)));
            cells.Add(ReportCell.Of(text.Formatter.Count(row.DaysRemaining), row.DaysRemaining));
            cells.Add(Count(row.Quantity, text));
            if (report.ShowsValue)
            {
                // A batch with no value adds an empty cell and nothing to values, so it plays no
                // part in the rounding check.
                if (row.Value is { } value)
                {
                    cells.Add(Amount(value, text));
                    values.Add(value);
                }
                else
                {
                    cells.Add(ReportCell.Empty);
                }
            }

            // Batches without a receipt date show an empty cell. The receipt number and supplier
            // name are passed through as they come.
            cells.Add(row.ReceivedOn is { } received ? ReportCell.Of(text.Formatter.BusinessDate(received)) : ReportCell.Empty);
            cells.Add(ReportCell.Of(row.ReceiptNumber));
            cells.Add(ReportCell.Of(row.SupplierName));
            rows.Add(new ReportRow(cells) { Drill = StockDrill.ForShelf(row.ProductUid, row.LocationUid) });
        }

        // The totals label counts MatchedRows, not just the rows shown, so a truncated page still
        // states the full number of consignments.
        List<ReportCell> totalCells = new(1)
        {
            ReportCell.Of(Fill(
                text,
                "reports.stock.total.consignments",
                ("count", text.Formatter.Count(report.MatchedRows)))),
        };

        // The label sits under the first column, and the value under the value column, followed by
        // the three receipt columns. For example, with no location and with value there are nine
        // columns: 9 − 1 − 3 − 1 = 4 gaps, which places the value at index 5.
        for (int gap = columns.Count - 1 - 3 - (report.ShowsValue ? 1 : 0); gap > 0; gap--)
        {
            totalCells.Add(ReportCell.Empty);
        }

        // The value cell goes in only when the value column exists, so the totals row has exactly
        // as many cells as there are columns.
        if (report.ShowsValue)
        {
            totalCells.Add(report.TotalValue is { } due ? Amount(due, text) : ReportCell.Empty);
        }

        // Three trailing empties sit under received-on, receipt and supplier.
        for (int trailing = 0; trailing < 3; trailing++)
        {
            totalCells.Add(ReportCell.Empty);
        }

        List<string> notices = Truncation(report.IsTruncated, text);
        // The horizon notice is always shown, so the reader knows how far ahead the page looks.
        notices.Add(Fill(text, "reports.stock.notice.horizon", ("days", text.Formatter.Count(report.HorizonDays))));
        if (report.ScanCeilingReached)
        {
            notices.Add(text.Of("reports.port.notice.scan-ceiling"));
        }

        if (report.RowsWithoutCost > 0)
        {
            notices.Add(text.Of("reports.port.notice.rows-without-cost"));
        }

        // Batches without a supplier get a counted notice, in addition to their blank supplier
        // cells.
        if (report.WithoutSupplier > 0)
        {
            notices.Add(Fill(text, "reports.stock.notice.no-supplier", ("count", text.Formatter.Count(report.WithoutSupplier))));
        }

        // Compares the displayed row values with the displayed total, and adds a notice only when
        // they visibly disagree.
        AddRoundingNotice(notices, values, report.TotalValue, text);

        // The first two tiles are always present. The expired tile follows only when the second
        // call executed, and the supplier tile always comes last.
        List<ReportTile> tiles = new(2)
        {
            CountTile(
                Fill(text, "reports.stock.tile.expiring", ("days", text.Formatter.Count(report.HorizonDays))),
                report.MatchedRows,
                text,
                upIsGood: false),
            CountTile(text.Of("reports.stock.tile.within-week"), report.NearCount, text, upIsGood: false),
        };
        if (expired.Verdict == GuardVerdict.Executed)
        {
            tiles.Add(CountTile(text.Of("reports.stock.tile.expired"), expired.Result.MatchedRows, text, upIsGood: false));
        }

        tiles.Add(CountTile(text.Of("reports.stock.tile.suppliers"), report.SupplierCount, text, upIsGood: true));

        // Totals and tiles are applied to the sheet ReportSheets.Of builds, leaving its columns,
        // rows and notices as they are.
        return ReportRun.Of(ReportSheets.Of(
            definition,
            new ReportRange(report.AsAtDay, report.AsAtDay),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = new ReportRow(totalCells),
            Tiles = tiles,
        });
    }

    private async Task<ReportRun> NegativeAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The operation takes only the row limit, so this page ignores the request's filter and
        // range.
        GuardedOutcome<NegativeStockReport> outcome = await negatives
            .InvokeAsync(actor, request.RowLimit, cancellationToken)
            .ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        NegativeStockReport report = outcome.Result;
        var columns = new List<ReportColumn>(5)
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.port.column.location"), ReportCellKind.Text),
            new(text.Of("reports.port.column.on-hand"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.since"), ReportCellKind.Date),
            new(text.Of("reports.port.column.movements"), ReportCellKind.Count),
        };

        var rows = new List<ReportRow>();
        // A null Positions gives an empty sheet, but the sheet still carries its tile.
        foreach (NegativePosition position in report.Positions ?? Array.Empty<NegativePosition>())
        {
            // A position with no causes list shows zero movements rather than an empty cell.
            int causes = position.Causes?.Count ?? 0;
            rows.Add(new ReportRow(new[]
            {
                // A position carries only the shelf's ids, so the page resolves the names.
                ReportCell.Of(products.Find(position.ProductUid)?.Name ?? string.Empty),
                ReportCell.Of(locations.Find(position.LocationUid)?.Name ?? string.Empty),
                Count(position.OnHand, text),
                // No went-negative time recorded: the page says so rather than invent one.
                ReportCell.Of(position.WentNegativeAt is { } when ? text.Formatter.DateAndTime(when) : text.Of("reports.port.column.unexplained")),
                ReportCell.Of(text.Formatter.Count(causes), causes),
            })
            { Drill = StockDrill.ForShelf(position.ProductUid, position.LocationUid) });
        }

        // The sheet's range is the day the report was computed; it never feeds the
        // operation, only the page's period and the file name.
        DateOnly today = DateOnly.FromDateTime(text.GeneratedAt.Date);
        // The tile counts rows.Count, meaning the positions listed. When the operation reports
        // MoreThanReported, the truncation notice says there are more.
        return ReportRun.Of(ReportSheets.Of(
            definition,
            new ReportRange(today, today),
            columns,
            rows,
            text,
            Truncation(report.MoreThanReported, text)) with
        {
            Tiles = new[] { CountTile(text.Of("reports.stock.tile.below-zero"), rows.Count, text, upIsGood: false) },
        });
    }

    private async Task<ReportRun> HistoryAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // Both the range and the product and location ids come from this filter.
        ReportFilter filter = request.Filter;

        // One product's history at one location is the report; without both the page
        // asks for them rather than showing nothing.
        List<ReportColumn> columns =
        [
            new(text.Of("reports.port.column.date"), ReportCellKind.Date),
            new(text.Of("reports.port.column.reason"), ReportCellKind.Text),
            new(text.Of("reports.port.column.change"), ReportCellKind.Quantity),
            new(text.Of("reports.port.column.balance"), ReportCellKind.Quantity),
        ];

        // With either id absent, no operation is called. The page returns the four base columns,
        // no rows, and a notice asking for a choice, over the filter's own range.
        if (filter.ProductUid is not { } product || filter.LocationUid is not { } location)
        {
            return ReportRun.Of(ReportSheets.Of(
                definition,
                filter.Range,
                columns,
                Array.Empty<ReportRow>(),
                text,
                new[] { text.Of("reports.port.notice.choose-product") }));
        }

        // The two ids and the range's ends make up the whole request, so the row limit is applied
        // by this page, not by the operation.
        GuardedOutcome<StockMovementView> outcome = await history
            .InvokeAsync(actor, new StockMovementRequest2(product, location, filter.Range.From, filter.Range.To), cancellationToken)
            .ConfigureAwait(false);

        // A missing result is also treated as a refusal, so the code below can read Result without
        // a check.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        // Cost and value columns only where the trace carries a unit cost.
        bool showsCost = outcome.Result.Fields?.Contains("unit_cost") ?? false;
        // The two money columns are added to the header only here. Every row then adds two
        // matching cells under the same flag, and Frame does the same for the totals.
        if (showsCost)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.unit-cost"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.port.column.value"), ReportCellKind.Money));
        }

        // A null Lines gives no rows, and no in or out totals for the tiles.
        IReadOnlyList<PermittedRow> lines = outcome.Result.Lines ?? Array.Empty<PermittedRow>();
        var rows = new List<ReportRow>();
        foreach (PermittedRow row in lines.Reverse().Take(request.RowLimit))
        {
            // The trace runs oldest first, the direction its running balance was carried;
            // the page lists it newest first and keeps the newest rows when it clips.
            List<ReportCell> cells = new(4)
            {
                row["occurred_at"] is DateTimeOffset at
                    ? ReportCell.Of(text.Formatter.DateAndTime(at), at)
                    : row["business_day"] is DateOnly day
                    ? ReportCell.OfDay(text.Formatter.BusinessDate(day), day)
                    : ReportCell.Of(string.Empty),
                ReportCell.Of(row["reason"] is MovementReason reason ? text.Of(MovementReasons.ResourceKeyOf(reason)) : string.Empty),
                row["quantity_delta"] is Quantity signed ? SignedQuantity(signed, text, signed: true) : ReportCell.Empty,
                row["running_quantity"] is Quantity balance ? Count(balance, text) : ReportCell.Empty,
            };
            // forRow is the same list as cells, so the cost cells land in the row built from
            // cells.
            List<ReportCell> forRow = cells;
            if (showsCost)
            {
                forRow.Add(row["unit_cost"] is Money cost ? Amount(cost, text) : ReportCell.Empty);
                forRow.Add(row["running_value"] is Money value ? Amount(value, text) : ReportCell.Empty);
            }

            rows.Add(new ReportRow(cells));
        }

        var notices = new List<string>();
        // In the example above, the notice would read 50 shown of 120, through the shown and total
        // placeholders.
        if (lines.Count > rows.Count)
        {
            notices.Add(Fill(
                text,
                "reports.stock.notice.newest",
                ("shown", text.Formatter.Count(rows.Count)),
                ("total", text.Formatter.Count(lines.Count))));
        }

        // The never-edited notice is always present on this page, whether or not anything was
        // clipped.
        notices.Add(text.Of("reports.stock.notice.never-edited"));

        StockMovementView view = outcome.Result;
        var tiles = new List<ReportTile>();
        // Tiles appear only when both the opening and closing balances are specified. Otherwise
        // the page has no tiles.
        if (view.Opening.IsSpecified && view.Closing.IsSpecified)
        {
            // Everything that came in and everything that went out, over every line of
            // the trace, not only the ones shown.
            var sold = Quantity.Zero(view.Opening.Unit);
            var producedOut = sold;
            // For example, deltas of +10, −3 and −2 give an in tile of +10 and an out tile of −5.
            // The opening balance plus both equals 5 more than the opening.
            foreach (PermittedRow line in lines)
            {
                if (line["quantity_delta"] is Quantity movement)
                {
                    // A zero delta falls into the in total, where it changes nothing.
                    if (movement.ScaledUnits >= 0)
                    {
                        sold += movement;
                    }
                    else
                    {
                        producedOut += movement;
                    }
                }
            }

            // The in and out tiles are signed, so a positive in total reads with a plus. Out is
            // marked as a figure where a rise is not good.
            tiles = new List<ReportTile>(4)
            {
                QuantityTile(text.Of("reports.stock.tile.opening"), view.Opening, text),
                QuantityTile(text.Of("reports.stock.tile.in"), sold, text, signed: true),
                QuantityTile(text.Of("reports.stock.tile.out-movement"), producedOut, text, signed: true, upIsGood: false),
                QuantityTile(text.Of("reports.stock.tile.on-hand-now"), view.Closing, text),
            };
        }

        // The totals row is the closing balance laid out by Frame, in the same columns as the
        // lines.
        return ReportRun.Of(ReportSheets.Of(definition, filter.Range, columns, rows, text, notices) with
        {
            Totals = new ReportRow(Frame(text.Of("reports.port.column.closing"), view.Closing, showsCost, text)),
            Tiles = tiles,
        });
    }

    /// <summary>A balance frame in the trace's own arrangement: the label under the
    /// reason, the balance under the balance column.</summary>
    private static List<ReportCell> Frame(string label, Quantity balance, bool showsCost, ReportText text)
    {
        // Four cells matching date, reason, change and balance: the label goes under reason and
        // the balance under balance.
        List<ReportCell> cells = new(4)
        {
            ReportCell.Empty,
            ReportCell.Of(label),
            ReportCell.Empty,
            Count(balance, text),
        };
        // Two more empties sit under unit cost and value, so the frame is as wide as a
        // cost-bearing row.
        if (showsCost)
        {
            cells.Add(ReportCell.Empty);
            cells.Add(ReportCell.Empty);
        }

        return cells;
    }

    /// <summary>
    /// The text is the formatter's quantity and the raw value is the decimal, so the cell both
    /// reads and sorts as a number.
    /// </summary>
    private static ReportCell Count(Quantity quantity, ReportText text)
        => ReportCell.Of(text.Formatter.Quantity(quantity), quantity.ToDecimal());

    /// <summary>
    /// Always a new mutable list, either empty or holding the truncated notice, because callers
    /// append their own notices to it.
    /// </summary>
    private static List<string> Truncation(bool truncated, ReportText text)
        => truncated ? new List<string> { text.Of("reports.port.notice.truncated") } : new List<string>();

    /// <summary>
    /// The cell keeps the Money itself as its value, not a decimal, unlike Count.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text)
        => ReportCell.Of(text.Formatter.Amount(amount), amount);

    /// <summary>Every product on every shelf against its reorder floor, with a location
    /// column only when more than one location is in view.</summary>
    private async Task<ReportRun> SummaryPageAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The main summary call. Its refusal refuses the page, while the level counts and the
        // comparison valuation fetched next only feed tiles.
        GuardedOutcome<StockSummaryReport> outcome = await summaries
            .InvokeAsync(actor, new InventoryReportRequest(request.Filter, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        StockSummaryReport report = outcome.Result;

        (int? low, int? out_) = await LevelCountsAsync(request.Filter, actor, cancellationToken)
            .ConfigureAwait(false);

        // The comparison range's valuation, for the tiles' previous figures.
        StockValuationReport? earlier = await EarlierValuationAsync(request, actor, cancellationToken)
            .ConfigureAwait(false);

        // The location column appears only when the report spans more than one location. Rows,
        // gaps and totals all follow this flag.
        bool showLocation = report.LocationCount > 1;
        // Column order: product, an optional location, category, on hand, reorder-at, an optional
        // value, then status. The gap arithmetic below relies on this order.
        List<ReportColumn> columns = new(1) { new(text.Of("reports.port.column.product"), ReportCellKind.Text) };
        if (showLocation)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.location"), ReportCellKind.Text));
        }

        columns.Add(new ReportColumn(text.Of("reports.stock.column.category"), ReportCellKind.Text));
        columns.Add(new ReportColumn(text.Of("reports.port.column.on-hand"), ReportCellKind.Quantity));
        columns.Add(new ReportColumn(text.Of("reports.stock.column.reorder-at"), ReportCellKind.Quantity));
        if (report.ShowsValue)
        {
            columns.Add(new ReportColumn(text.Of("reports.stock.column.value-at-cost"), ReportCellKind.Money));
        }

        columns.Add(new ReportColumn(text.Of("reports.stock.column.status"), ReportCellKind.Text));

        var rows = new List<ReportRow>();
        var values = new List<Money>();
        // The running sum of the shown rows' values, started at zero in the total's currency. It
        // is needed to derive the value of the rows not shown.
        Money total = report.ShowsValue && report.TotalValue is { } present
            ? Money.Zero(present.Currency)
            : default;

        foreach (StockSummaryRow row in report.Rows)
        {
            List<ReportCell> cells = new(1) { ReportCell.Of(row.ProductName) };
            if (showLocation)
            {
                // A location that is in transit has the localised in-transit word appended in
                // parentheses, so that stock stays distinct from shelf stock under the same name.
                cells.Add(ReportCell.Of(
                    row.LocationIsInTransit
                        ? FormattableString.Invariant($"{row.LocationName} ({text.Of("reports.port.column.in-transit")})")
                        : row.LocationName));
            }

            // CategoryText prints the parent and category as a path when both are present, the
            // category alone when there is no parent, and the no-category text when the name is
            // empty.
            cells.Add(ReportCell.Of(CategoryText(row.ParentCategoryName, row.CategoryName, text)));
            cells.Add(Count(row.OnHand, text));
            cells.Add(row.Minimum is { } minimum ? Count(minimum, text) : ReportCell.Empty);
            if (report.ShowsValue)
            {
                if (row.Value is { } value)
                {
                    cells.Add(Amount(value, text));
                    values.Add(value);
                    // Only values that are both present and shown are added, so total is the value
                    // visible on the page.
                    total += value;
                }
                else
                {
                    cells.Add(ReportCell.Empty);
                }
            }

            cells.Add(ReportCell.Of(text.Of(StatusKey(row.Status))));
            rows.Add(new ReportRow(cells) { Drill = StockDrill.ForShelf(row.ProductUid, row.LocationUid) });
        }

        // The rows past the page's limit, admitted as one line rather than hidden.
        int rest = report.MatchedRows - report.Rows.Count;
        // For example, 240 matched rows with 200 listed gives one extra row labelled with the
        // count 40.
        if (rest > 0)
        {
            // The remainder's value is the report total minus what the shown rows summed. For
            // example, a total of 1,000 with 750 shown gives 250.
            Money? restValue = report.ShowsValue && report.TotalValue is { } totalKnown
                ? totalKnown - total
                : null;

            List<ReportCell> cells = new(1)
            {
                ReportCell.Of(Fill(
                    text,
                    "reports.stock.all-other-products",
                    ("count", text.Formatter.Count(rest)))),
            };

            // The gaps run from the second column up to the column before value, or before status
            // when there is no value. For example, seven columns with value gives 7 − 1 − 2 = 4
            // empties, putting the value at index 5.
            for (int gap = columns.Count - 1 - (report.ShowsValue ? 2 : 1); gap > 0; gap--)
            {
                cells.Add(ReportCell.Empty);
            }

            if (report.ShowsValue)
            {
                if (restValue is { } rem)
                {
                    cells.Add(Amount(rem, text));
                    // The remainder joins values, so the rounding check compares shown rows plus
                    // remainder with the total.
                    values.Add(rem);
                }
                else
                {
                    cells.Add(ReportCell.Empty);
                }
            }

            // The remainder row has no single status, so the status column stays empty.
            cells.Add(ReportCell.Empty);
            rows.Add(new ReportRow(cells));
        }

        // The totals label counts ProductCount, which is distinct from the matched shelf rows
        // shown above.
        List<ReportCell> totalCells = new(1)
        {
            ReportCell.Of(Fill(
                text,
                "reports.stock.total.products",
                ("count", text.Formatter.Count(report.ProductCount)))),
        };

        // The same gap arithmetic as the remainder row, so the total value lines up under the
        // value column.
        for (int gap = columns.Count - 1 - (report.ShowsValue ? 2 : 1); gap > 0; gap--)
        {
            totalCells.Add(ReportCell.Empty);
        }

        if (report.ShowsValue)
        {
            totalCells.Add(report.TotalValue is { } due ? Amount(due, text) : ReportCell.Empty);
        }

        totalCells.Add(ReportCell.Empty);

        List<string> notices = Truncation(report.IsTruncated, text);
        // values holds every shown row value plus any remainder. Their displayed sum is compared
        // with the displayed total.
        AddRoundingNotice(notices, values, report.TotalValue, text);

        List<ReportTile> tiles = new();
        // The stock-value tile appears only when value is shown and a total exists. Its previous
        // figure comes from the comparison valuation's cost total, when there is one.
        if (report.ShowsValue && report.TotalValue is { } valueNow)
        {
            tiles.Add(MoneyTile(
                text.Of("reports.stock.tile.stock-value"),
                valueNow,
                text,
                upIsGood: true,
                previous: earlier?.TotalCost));
        }

        // The previous product count is the comparison valuation's count, converted to a decimal.
        // It is null when there was no comparison or the comparison was refused.
        tiles.Add(CountTile(
            text.Of("reports.stock.tile.products"),
            report.ProductCount,
            text,
            upIsGood: true,
            previous: earlier?.ProductCount is { } before ? before : null));
        // The low and out tiles appear only when their count call executed. A refusal drops the
        // tile without affecting the page.
        if (low is { } lowCount)
        {
            tiles.Add(CountTile(text.Of("reports.stock.tile.low"), lowCount, text, upIsGood: false));
        }

        if (out_ is { } outCount)
        {
            tiles.Add(CountTile(text.Of("reports.stock.tile.out"), outCount, text, upIsGood: false));
        }

        return ReportRun.Of(ReportSheets.Of(
            definition,
            new ReportRange(report.AsAtDay, report.AsAtDay),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = new ReportRow(totalCells),
            Tiles = tiles,
        });
    }

    /// <summary>The flow page: one row per product and location, or one product's ledger when
    /// the filter names a product.</summary>
    private async Task<ReportRun> FlowPageAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The flow operation gets the page's filter and row limit as they are.
        GuardedOutcome<StockFlowReport> outcome = await flows
            .InvokeAsync(actor, new InventoryReportRequest(request.Filter, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        // The ledger is offered whenever the filter names a product. Flow still falls back to the
        // listing unless exactly one group comes back.
        return ReportRun.Of(Flow(definition, outcome.Result, text, oneProduct: request.Filter.ProductUid is not null));
    }

    /// <summary>The valuation page: what the stock is worth, one row per category, with the
    /// selling-price side beside the cost side where the reporter may see cost.</summary>
    private async Task<ReportRun> ValuationPageAsync(
        ReportDefinition definition,
        ReportRunRequest request,
        UserActor actor,
        ReportText text,
        CancellationToken cancellationToken)
    {
        // The main valuation call. A refusal refuses the page, while the comparison call after it
        // only affects the tiles' previous figures.
        GuardedOutcome<StockValuationReport> outcome = await valuations
            .InvokeAsync(actor, new InventoryReportRequest(request.Filter, request.RowLimit), cancellationToken)
            .ConfigureAwait(false);

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission!);
        }

        StockValuationReport report = outcome.Result;

        // The comparison range's valuation, for the tiles' previous figures.
        StockValuationReport? earlier = await EarlierValuationAsync(request, actor, cancellationToken)
            .ConfigureAwait(false);

        // Cost, profit and margin show only to a reporter who may see cost; the share is taken of
        // the cost total then, and of the selling-price total otherwise.
        bool showsCost = report.ShowsCost;
        // For example, a category at cost 250 against a cost total of 1,000 shows 25%. Without
        // cost, shares are taken of the selling-price total instead.
        Money? basis = showsCost ? report.TotalCost : report.TotalRetail;

        // Category and product count always lead. Cost comes before selling price, and profit and
        // margin follow it, only when cost is shown. Share is always last.
        List<ReportColumn> columns = new(7)
        {
            new(text.Of("reports.stock.column.category"), ReportCellKind.Text),
            new(text.Of("reports.stock.column.products"), ReportCellKind.Count),
        };
        if (showsCost)
        {
            columns.Add(new ReportColumn(text.Of("reports.stock.column.value-at-cost"), ReportCellKind.Money));
        }

        columns.Add(new ReportColumn(text.Of("reports.stock.column.value-at-selling-price"), ReportCellKind.Money));
        if (showsCost)
        {
            columns.Add(new ReportColumn(text.Of("reports.stock.column.profit-if-all-sold"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.stock.column.margin"), ReportCellKind.Percent));
        }

        columns.Add(new ReportColumn(text.Of("reports.stock.column.share"), ReportCellKind.Percent));

        var rows = new List<ReportRow>();
        var costs = new List<Money>();
        bool uncategorised = false;
        foreach (StockValueCategory category in report.Categories)
        {
            // The fold of products without a category carries no uid and reads as no category.
            uncategorised |= category.CategoryUid is null;
            // The fold's name is passed as null, so CategoryText prints the no-category text
            // whatever the parent name is.
            List<ReportCell> cells = new(7)
            {
                ReportCell.Of(CategoryText(
                    category.ParentName,
                    category.CategoryUid is null ? null : category.Name,
                    text)),
                ReportCell.Of(text.Formatter.Count(category.Products), category.Products),
            };
            if (showsCost)
            {
                cells.Add(category.CostValue is { } cost ? Amount(cost, text) : ReportCell.Empty);
                // Only present cost values are gathered, and only for the rounding check against
                // the cost total.
                if (category.CostValue is { } counted)
                {
                    costs.Add(counted);
                }
            }

            cells.Add(category.RetailValue is { } retail ? Amount(retail, text) : ReportCell.Empty);
            if (showsCost)
            {
                cells.Add(category.Profit is { } profit ? Amount(profit, text) : ReportCell.Empty);
                // Margin arrives in points and is printed as a fraction. For example, 12.5 becomes
                // 0.125, shown as 12.5%.
                cells.Add(PercentPoints(category.Margin, text));
            }

            // The share uses the same side as the basis, so each category's part and the whole are
            // always in the same measure.
            cells.Add(Share(showsCost ? category.CostValue : category.RetailValue, basis, text));
            rows.Add(new ReportRow(cells));
        }

        // The totals label counts the category rows. The second cell carries the report's product
        // count as both text and number.
        List<ReportCell> totalCells = new(7)
        {
            ReportCell.Of(Fill(
                text,
                "reports.stock.total.categories",
                ("count", text.Formatter.Count(report.Categories.Count)))),
            ReportCell.Of(text.Formatter.Count(report.ProductCount), report.ProductCount),
        };
        if (showsCost)
        {
            totalCells.Add(report.TotalCost is { } totalCost ? Amount(totalCost, text) : ReportCell.Empty);
        }

        totalCells.Add(report.TotalRetail is { } totalRetail ? Amount(totalRetail, text) : ReportCell.Empty);
        if (showsCost)
        {
            totalCells.Add(report.TotalProfit is { } totalProfit ? Amount(totalProfit, text) : ReportCell.Empty);
            totalCells.Add(PercentPoints(report.OverallMargin, text));
        }

        // The share column is left empty in the totals row, where the share would always be the
        // whole.
        totalCells.Add(ReportCell.Empty);

        List<string> notices = Truncation(report.IsTruncated, text);
        if (report.ScanCeilingReached)
        {
            notices.Add(text.Of("reports.port.notice.scan-ceiling"));
        }

        if (uncategorised)
        {
            notices.Add(text.Of("reports.stock.notice.no-category"));
        }

        // Only the cost side is checked for rounding. Without cost the costs list stays empty and
        // no check runs.
        if (showsCost)
        {
            AddRoundingNotice(notices, costs, report.TotalCost, text);
        }

        // Tiles for cost value and profit appear only with cost. The selling-price tile needs only
        // a retail total, and the product count tile always appears.
        List<ReportTile> tiles = new();
        if (showsCost && report.TotalCost is { } valueNow)
        {
            tiles.Add(MoneyTile(
                text.Of("reports.stock.tile.stock-value"),
                valueNow,
                text,
                upIsGood: true,
                previous: earlier?.TotalCost));
        }

        if (report.TotalRetail is { } sellingNow)
        {
            tiles.Add(MoneyTile(
                text.Of("reports.stock.tile.value-at-selling"),
                sellingNow,
                text,
                upIsGood: true,
                previous: earlier?.TotalRetail));
        }

        if (showsCost && report.TotalProfit is { } profitNow)
        {
            tiles.Add(MoneyTile(
                text.Of("reports.stock.tile.profit"),
                profitNow,
                text,
                upIsGood: true,
                previous: earlier?.TotalProfit));
        }

        tiles.Add(CountTile(
            text.Of("reports.stock.tile.products"),
            report.ProductCount,
            text,
            upIsGood: true,
            previous: earlier?.ProductCount is { } before ? before : null));

        return ReportRun.Of(ReportSheets.Of(
            definition,
            new ReportRange(report.AsAtDay, report.AsAtDay),
            columns,
            rows,
            text,
            notices) with
        {
            Totals = new ReportRow(totalCells),
            Tiles = tiles,
        });
    }

    /// <summary>The valuation over the comparison range, or <c>null</c> where there is
    /// none or the operation refuses.</summary>
    private async Task<StockValuationReport?> EarlierValuationAsync(
        ReportRunRequest request,
        UserActor actor,
        CancellationToken cancellationToken)
    {
        // With no comparison range there is nothing to fetch, so every previous figure is null.
        if (request.CompareWith is not { } range)
        {
            return null;
        }

        // The same filter moved onto the comparison range through Over, with the page's row limit.
        // Only the totals and product count are read from the result.
        GuardedOutcome<StockValuationReport> outcome = await valuations
            .InvokeAsync(actor, new InventoryReportRequest(request.Filter.Over(range, null), request.RowLimit), cancellationToken)
            .ConfigureAwait(false);

        // A refusal gives null, so the tiles show no previous figure rather than failing the page.
        return outcome.Verdict != GuardVerdict.Executed ? null : outcome.Result;
    }

    /// <summary>The low and out counts for the summary's tiles; <c>null</c> where the
    /// operation refuses.</summary>
    private async Task<(int? Low, int? Out)> LevelCountsAsync(
        ReportFilter filter,
        UserActor actor,
        CancellationToken cancellationToken)
    {
        // A row limit of one is enough, because only MatchedRows is read from either report.
        InventoryReportRequest request = new(filter, 1);
        // The two calls run one after another, and each can be refused on its own.
        GuardedOutcome<StockLevelReport> lows = await levels
            .InvokeAsync(actor, new StockLevelRequest(request, StockLevelScope.Low), cancellationToken)
            .ConfigureAwait(false);
        GuardedOutcome<StockLevelReport> outs = await levels
            .InvokeAsync(actor, new StockLevelRequest(request, StockLevelScope.Out), cancellationToken)
            .ConfigureAwait(false);

        // Each count is null exactly when its own call was refused, so the summary shows whichever
        // tiles it can.
        return (
            lows.Verdict == GuardVerdict.Executed ? lows.Result.MatchedRows : null,
            outs.Verdict == GuardVerdict.Executed ? outs.Result.MatchedRows : null);
    }

    /// <summary>
    /// Any status other than these three, including any value added later, reads as in stock.
    /// </summary>
    private static string StatusKey(StockShelfStatus status) => status switch
    {
        StockShelfStatus.Low => "reports.stock.status.low",
        StockShelfStatus.OutOfStock => "reports.stock.status.out",
        StockShelfStatus.BelowZero => "reports.stock.status.below-zero",
        _ => "reports.stock.status.in-stock",
    };

    /// <summary>
    /// An empty name wins over any parent. For example, a parent but no name gives the no-category
    /// text, and a name without a parent gives the name alone.
    /// </summary>
    private static string CategoryText(string? parent, string? name, ReportText text)
    {
        if (string.IsNullOrEmpty(name))
        {
            return text.Of("reports.stock.no-category");
        }

        return string.IsNullOrEmpty(parent)
            ? name
            : Fill(text, "reports.stock.category-path", ("parent", parent), ("category", name));
    }

    /// <summary>
    /// Replaces each "{name}" placeholder in the localised text. For example, ("count", "3") turns
    /// "{count} products" into "3 products". Placeholders with no argument stay as they are.
    /// </summary>
    private static string Fill(ReportText text, string key, params (string Name, string Value)[] arguments)
    {
        string value = text.Of(key);
        foreach ((string name, string replacement) in arguments)
        {
            // Matching is ordinal and replaces every occurrence, so a placeholder used twice in
            // the text is filled twice.
            value = value.Replace("{" + name + "}", replacement, StringComparison.Ordinal);
        }

        return value;
    }

    /// <summary>
    /// The count goes in as both display text and raw value. The optional previous figure lets the
    /// tile show the change against the comparison.
    /// </summary>
    private static ReportTile CountTile(string label, int count, ReportText text, bool upIsGood, decimal? previous = null)
        => new(label, text.Formatter.Count(count), count, ReportCellKind.Count, previous, upIsGood);

    /// <summary>
    /// The previous amount is converted to a decimal, just like the current one, so the two compare
    /// as plain numbers.
    /// </summary>
    private static ReportTile MoneyTile(string label, Money amount, ReportText text, bool upIsGood, Money? previous = null)
        => new(label, text.Formatter.Amount(amount), amount.ToDecimal(), ReportCellKind.Money, previous?.ToDecimal(), upIsGood);

    /// <summary>
    /// Quantity tiles never carry a previous figure. The signed flag only adds a plus to a growth,
    /// as SignedQuantity does.
    /// </summary>
    private static ReportTile QuantityTile(string label, Quantity quantity, ReportText text, bool signed = false, bool upIsGood = true)
        => new(
            label,
            SignedQuantity(quantity, text, signed).Text,
            quantity.ToDecimal(),
            ReportCellKind.Quantity,
            null,
            upIsGood);

    /// <summary>Signed with a plus on a growth only; the value itself always carries
    /// the sign.</summary>
    private static ReportCell SignedQuantity(Quantity quantity, ReportText text, bool signed)
        => ReportCell.Of(
            signed && quantity.ScaledUnits > 0 ? "+" + text.Formatter.Quantity(quantity) : text.Formatter.Quantity(quantity),
            quantity.ToDecimal());

    /// <summary>A figure in points printed as a percentage. The value travels as a
    /// fraction, the unit every other percentage on the page uses.</summary>
    private static ReportCell PercentPoints(decimal? points, ReportText text)
        => points is { } value
            ? ReportCell.Of(text.Formatter.Percent(value / 100), value / 100)
            : ReportCell.Empty;

    /// <summary>
    /// Returns part divided by whole as a fraction, or an empty cell when either is absent or the
    /// whole is zero, which avoids dividing by zero.
    /// </summary>
    private static ReportCell Share(Money? part, Money? whole, ReportText text)
    {
        if (part is not { } share || whole is not { } basis || basis.ScaledUnits == 0)
        {
            return ReportCell.Empty;
        }

        // The ratio of the scaled units is rounded to six places, away from zero. For example,
        // 2,500 over 10,000 gives 0.25, shown as 25%.
        decimal fraction = decimal.Round((decimal)share.ScaledUnits / basis.ScaledUnits, 6, MidpointRounding.AwayFromZero);
        return ReportCell.Of(text.Formatter.Percent(fraction), fraction);
    }

    /// <summary>Notice, rather than failure, when independent rounding is visible.</summary>
    private static void AddRoundingNotice(List<string> notices, List<Money> rows, Money? total, ReportText text)
    {
        // With no total or no rows there is nothing to compare, so no notice is added.
        if (total is not { } amount || rows.Count == 0)
        {
            return;
        }

        Money sum = Money.Zero(amount.Currency);
        foreach (Money row in rows)
        {
            // Each amount is round-tripped through its plain display text, so the check sums the
            // figures as printed. If any fails to parse, the check is abandoned silently.
            if (!text.Formatter.TryParseAmount(text.Formatter.AmountPlain(row), out Money recovered))
            {
                return;
            }

            sum += recovered;
        }

        // For example, rows shown as 1.33 and 1.33 against a total shown as 2.67 sum to 2.66,
        // which adds the rounding notice.
        if (text.Formatter.TryParseAmount(text.Formatter.AmountPlain(amount), out Money expected) && sum != expected)
        {
            notices.Add(text.Of("reports.stock.notice.rounding"));
        }
    }

    /// <summary>One movement row in the details' shape — label, documents, signed
    /// quantity, signed value.</summary>
    private static ReportRow LedgerRow(
        string label,
        string documents,
        Quantity quantity,
        Money? value,
        bool signed,
        bool showsValue,
        ReportText text)
    {
        // Three cells — label, documents and quantity — plus a value cell when value is shown,
        // matching the ledger's columns.
        List<ReportCell> cells = new(3)
        {
            ReportCell.Of(label),
            ReportCell.Of(documents),
            SignedQuantity(quantity, text, signed),
        };

        if (showsValue)
        {
            // The value gets a plus under the same rule as the quantity: only when signed and
            // above zero. An absent value leaves an empty cell.
            cells.Add(value is { } amount
                ? ReportCell.Of(
                    signed && amount.ScaledUnits > 0
                        ? "+" + text.Formatter.Amount(amount)
                        : text.Formatter.Amount(amount),
                    amount)
                : ReportCell.Empty);
        }

        return new ReportRow(cells);
    }

    /// <summary>One product's flow as a ledger: the opening row, a row per reason and
    /// the closing frame, with tiles for what came in, went out, came back and the
    /// rest.</summary>
    private static ReportSheet ProductFlow(
        ReportDefinition definition,
        StockFlowReport report,
        StockFlowGroup group,
        ReportText text)
    {
        // The ledger's own columns, independent of the listing's: what happened, documents,
        // quantity, and value at cost when shown.
        List<ReportColumn> columns = new(3)
        {
            new(text.Of("reports.stock.column.what-happened"), ReportCellKind.Text),
            new(text.Of("reports.stock.column.documents"), ReportCellKind.Text),
            new(text.Of("reports.port.column.quantity"), ReportCellKind.Quantity),
        };

        if (report.ShowsValue)
        {
            columns.Add(new ReportColumn(text.Of("reports.stock.column.value-at-cost"), ReportCellKind.Money));
        }

        (Quantity received, Quantity sold, Quantity returned, Quantity adjusted) = Strip(group);

        // The opening row is dated to the range's start and is unsigned, because it is a balance,
        // not a movement.
        List<ReportRow> rows = new(1)
        {
            LedgerRow(
                Fill(text, "reports.stock.movement.opening", ("date", text.Formatter.BusinessDate(report.Range.From))),
                Dash,
                group.Opening,
                group.OpeningValue,
                signed: false,
                report.ShowsValue,
                text),
        };

        // The ledger reads ByReason, while the listing's cells read Movements. A row is added for
        // each entry, in its given order.
        foreach (StockFlowByReason by in group.ByReason)
        {
            // A single entry uses the singular text. Any other count, including zero, uses the
            // counted plural.
            rows.Add(LedgerRow(
                text.Of(MovementReasons.ResourceKeyOf(by.Reason)),
                by.Entries == 1
                    ? text.Of("reports.stock.movement.entries-one")
                    : Fill(text, "reports.stock.movement.entries-other", ("count", text.Formatter.Count(by.Entries))),
                by.Quantity,
                by.Value,
                signed: true,
                report.ShowsValue,
                text));
        }

        // The closing frame is dated to the range's end, not to the latest entry.
        var closing = LedgerRow(
            Fill(text, "reports.stock.movement.closing", ("date", text.Formatter.BusinessDate(report.Range.To))),
            string.Empty,
            group.Closing,
            group.ClosingValue,
            signed: false,
            report.ShowsValue,
            text);

        // The unknown-reasons notice appears either for unknown entries or when Ties is false.
        List<string> notices = Truncation(report.IsTruncated, text);
        if (group.UnknownReasonEntries > 0 || !group.Ties)
        {
            notices.Add(text.Of("reports.port.notice.unknown-reasons"));
        }

        // The never-edited notice is always present on the ledger, as it is on the history page.
        notices.Add(text.Of("reports.stock.notice.never-edited"));

        // Six tiles are always present, even when a bucket is zero. The returned and adjusted
        // tiles are marked as figures where a rise is not good.
        List<ReportTile> tiles = new()
        {
            QuantityTile(text.Of("reports.stock.tile.opening"), group.Opening, text),
            QuantityTile(text.Of("reports.stock.tile.received"), received, text, signed: true),
            QuantityTile(text.Of("reports.stock.tile.sold"), sold, text, signed: true),
            QuantityTile(text.Of("reports.stock.tile.returned"), returned, text, signed: true, upIsGood: false),
            QuantityTile(text.Of("reports.stock.tile.adjusted"), adjusted, text, signed: true, upIsGood: false),
            QuantityTile(text.Of("reports.stock.tile.on-hand-now"), group.Closing, text),
        };

        // The closing frame becomes the totals row, so it sits apart from the movement rows, below
        // them.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices) with
        {
            Totals = closing,
            Tiles = tiles,
        };
    }

    /// <summary>A group's movements banked by reason: received, sold, returned, and
    /// everything else as adjusted.</summary>
    private static (Quantity Received, Quantity Sold, Quantity Returned, Quantity Adjusted) Strip(StockFlowGroup group)
    {
        // All four buckets start at zero in the opening balance's unit, so each reason's quantity
        // adds onto a matching unit.
        Quantity received = Quantity.Zero(group.Opening.Unit);
        Quantity sold = received;
        Quantity returned = received;
        Quantity adjusted = received;
        foreach (StockFlowByReason by in group.ByReason)
        {
            switch (by.Reason)
            {
                case MovementReason.PurchaseReceipt:
                    received += by.Quantity;
                    break;
                case MovementReason.Sale:
                    sold += by.Quantity;
                    break;
                // Damage and LossOrTheft both go into the third bucket, which ProductFlow shows
                // under the returned tile.
                case MovementReason.Damage:
                case MovementReason.LossOrTheft:
                    returned += by.Quantity;
                    break;
                // Every other reason, including any added later, is summed into the adjusted
                // bucket.
                default:
                    adjusted += by.Quantity;
                    break;
            }
        }

        return (received, sold, returned, adjusted);
    }

    /// <summary>
    /// These numbers are independent of the ids' suffixes. For example, ExpiringSoon is 7 but is
    /// selected by "rpt-inv-008".
    /// </summary>
    private enum InventoryProjection
    {
        Summary = 1,
        Flow = 2,
        Valuation = 3,
        LowStock = 4,
        OutOfStock = 5,
        Negative = 6,
        ExpiringSoon = 7,
        Expired = 8,
        History = 9,
    }
}
