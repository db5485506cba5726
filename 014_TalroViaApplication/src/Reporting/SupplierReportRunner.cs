/*
 * Turns a request for one of seven supplier reports into a finished report sheet. RunAsync maps
 * the report id to a SupplierReport, reads that report's suite through the guarded
 * ViewSupplierReportOperation and, when a comparison range is given, reads the same report again
 * for that range. Project passes each suite to Draw, which hands it to the one per-report method
 * that builds columns, rows, a totals row, summary tiles and notice keys into a private
 * Projection. The earlier suite is drawn the same way only so that Compared can copy its tile
 * numbers, matched by label, into the current tiles as previous-period values. Notices turns the
 * projection's resource keys into text and adds caveats for truncated and rolled-up rows, and
 * ReportSheets.Of assembles the sheet from the current period alone.
 */
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Reporting;

/// <summary>The seven supplier reports, drawn out of procurement by one runner:
/// <see cref="SupplierReport.Purchases"/> (what you have bought from each supplier),
/// <see cref="SupplierReport.Payments"/> (the money that left to pay them),
/// <see cref="SupplierReport.PayablesAgeing"/> (the bills still owed, by how overdue they are),
/// <see cref="SupplierReport.Statement"/> (every bill, payment and return against one
/// supplier, in order, with the balance as it moves),
/// <see cref="SupplierReport.PurchaseHistory"/> (per product, what was bought and what it
/// cost — quantity, cost, percentage change, trend), <see cref="SupplierReport.PurchaseOrders"/>
/// (every order you placed, what arrived and how late it is) and
/// <see cref="SupplierReport.Returns"/> (what was sent back and why).</summary>
[EditionFeature(Feature.ReportsSuppliers)]
public sealed partial class SupplierReportRunner : IReportRunner
{
    /// <summary>
    /// The guarded operation that reads every suite. It is the runner's only field, and every
    /// projection method is static, so nothing is shared from one run to the next.
    /// </summary>
    private readonly ViewSupplierReportOperation reports;

    public SupplierReportRunner(ViewSupplierReportOperation reports)
    {
        // A missing operation fails here, at construction, rather than at the first run.
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    public ReportFamily Family => ReportFamily.Supplier;

    /// <summary>Whether <paramref name="id"/> is one of this family's reports: the ids the selector maps.</summary>
    public bool Projects(ReportId id) => Selector(id) is not null;

    /// <summary>
    /// Reads the requested report and, when asked, the same report over the comparison range, then
    /// projects both into one sheet. A refusal of the main read returns a refused run carrying the
    /// missing permission. A refusal of the comparison read only drops the previous figures and
    /// never fails the run.
    /// </summary>
    public async Task<ReportRun> RunAsync(ReportDefinition definition, ReportRunRequest request, UserActor actor, ReportText text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);

        // An id outside the seven mapped ones is a caller error here, unlike Projects, which
        // simply answers false for it.
        var report = Selector(definition.Id) ?? throw new ArgumentException(
            $"'{definition.Id.Value}' is not a supplier report.", nameof(definition));

        // The filter is a record, so the with expression below builds a new one and leaves
        // request.Filter as it was.
        var filter = request.Filter;
        // The statement is about one supplier: the filter names it, or else the subject does.
        if (report == SupplierReport.Statement && filter.SupplierUid is null
            && Guid.TryParse(request.Subject, out var supplier) && supplier != Guid.Empty)
        {
            // Only a subject that parses as a non-empty GUID is used. An unparsable subject, or
            // Guid.Empty, leaves the statement filter without a supplier. A supplier already named
            // in the filter always wins over the subject.
            filter = filter with { SupplierUid = supplier };
        }

        // A row limit of zero or less is passed as zero, which ReadAsync treats as no limit. For
        // example, a RowLimit of -5 reads the same as a request with no limit at all.
        var outcome = await ReadAsync(actor, report, filter, request.RowLimit > 0 ? request.RowLimit : 0, cancellationToken).ConfigureAwait(false);
        // Any verdict other than Executed means the guard stopped the read, so there is no suite
        // to project and only the permission goes back.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ReportRun.Refused(outcome.Permission);
        }

        // The main suite's own verdict is not checked here. Only the comparison read below must be
        // Reported before it is used.
        var suite = outcome.Result;

        // The earlier period is read only where a comparison range was asked for; a refused or
        // unreported earlier run leaves the tiles without their previous figures.
        var comparing = request.CompareWith is not null;
        SupplierReportSuite? earlier = null;
        if (request.CompareWith is { } prior)
        {
            // The earlier read reuses the filter as prepared above, including a supplier taken
            // from the subject, and swaps only the range. It never carries a row limit.
            var compared = await ReadAsync(actor, report, filter with { Range = prior }, 0, cancellationToken).ConfigureAwait(false);
            // Both checks must pass. A guard refusal, or an earlier suite with any other verdict,
            // leaves earlier null and the tiles without previous numbers from this run.
            if (compared.Verdict == GuardVerdict.Executed && compared.Result.Verdict == SupplierReportVerdict.Reported)
            {
                earlier = compared.Result;
            }
        }

        // comparing is passed on even when earlier is null, because the ageing owed tile takes its
        // previous figure from the current suite rather than from the earlier run.
        return ReportRun.Of(Project(definition, suite, text, comparing, earlier));
    }

    /// <summary>
    /// Builds the request with the row-limit overload only for a positive limit, so zero means "no
    /// limit" for both the main read and the comparison read.
    /// </summary>
    private Task<GuardedOutcome<SupplierReportSuite>> ReadAsync(UserActor actor, SupplierReport report, ReportFilter filter, int rowLimit, CancellationToken cancellationToken) =>
        reports.InvokeAsync(actor,
            rowLimit > 0 ? SupplierReportRequest.For(report, filter, rowLimit) : SupplierReportRequest.For(report, filter),
            cancellationToken);

    /// <summary>
    /// The one map from report ids to reports. Projects and RunAsync both go through it, so a new
    /// report needs its id here and its case in Draw; an unknown id yields null.
    /// </summary>
    private static SupplierReport? Selector(ReportId id) => id.Value switch
    {
        "rpt-sup-001" => SupplierReport.Purchases,
        "rpt-sup-002" => SupplierReport.Payments,
        "rpt-sup-003" => SupplierReport.PayablesAgeing,
        "rpt-sup-004" => SupplierReport.Statement,
        "rpt-sup-005" => SupplierReport.PurchaseHistory,
        "rpt-sup-006" => SupplierReport.PurchaseOrders,
        "rpt-sup-007" => SupplierReport.Returns,
        _ => null,
    };

    // ---- Projection --------------------------------------------------------

    private static ReportSheet Project(ReportDefinition definition, SupplierReportSuite suite, ReportText text, bool comparing, SupplierReportSuite? earlier)
    {
        // The current period's projection supplies the columns, rows, totals and notices. Only its
        // tiles may be replaced by the comparison step.
        var projection = Draw(suite, text, comparing);
        var tiles = projection.Tiles;
        if (earlier is { } previous)
        {
            // The earlier suite is drawn in full, but only its tiles are used. The same comparing
            // flag is passed, so both drawings build their tiles the same way.
            tiles = Compared(projection, Draw(previous, text, comparing).Tiles);
        }

        // Caveats come from the current suite and projection only; nothing in the earlier period
        // adds a notice.
        var notices = Notices(suite, text, projection);

        // ReportSheets.Of builds the sheet from the columns, rows and notices. Totals and tiles
        // are then set on the returned sheet with a with expression.
        return ReportSheets.Of(definition, suite.Range, projection.Columns, projection.Rows, text, notices)
            with
            {
                Totals = projection.Totals,
                Tiles = tiles,
            };
    }

    /// <summary>Picks the drawing for the suite's report, so the current and the
    /// earlier period share one projection logic.</summary>
    private static Projection Draw(SupplierReportSuite suite, ReportText text, bool comparing) => suite.Report switch
    {
        SupplierReport.Purchases => Purchases(suite, text),
        SupplierReport.Payments => Payments(suite, text),
        SupplierReport.PayablesAgeing => Ageing(suite, text, comparing),
        SupplierReport.Statement => Statement(suite, text),
        SupplierReport.PurchaseHistory => History(suite, text),
        SupplierReport.PurchaseOrders => Orders(suite, text),
        SupplierReport.Returns => Returns(suite, text),
        _ => throw new ArgumentOutOfRangeException(nameof(suite)),
    };

    /// <summary>The earlier run supplies a tile's earlier-period number only where the
    /// projection did not already supply one, matching tiles by label. Tiles listed in
    /// <see cref="Projection.NotCompared"/> keep none.</summary>
    private static List<ReportTile> Compared(Projection now, IReadOnlyList<ReportTile> before)
    {
        // The result keeps the current tiles' order and count. The earlier list only lends numbers
        // and never adds or removes a tile.
        var tiles = new List<ReportTile>(now.Tiles.Count);
        for (var index = 0; index < now.Tiles.Count; index++)
        {
            var tile = now.Tiles[index];
            var earlier = tile.Previous;
            // A tile that already has a previous value keeps it, such as the ageing owed tile when
            // comparing. An index listed in NotCompared is skipped by its position, not by its
            // label.
            if (earlier is null && !now.NotCompared.Contains(index))
            {
                foreach (var candidate in before)
                {
                    // Labels are compared as finished strings. A tile whose label embeds a value,
                    // such as the late-over days or the owed-on date, matches only when that value
                    // is the same in both periods. The first earlier tile with a number wins, and
                    // an earlier tile without a number is passed over.
                    if (candidate.Label == tile.Label && candidate.Number is { } number)
                    {
                        earlier = number;
                        tile = tile with { Previous = number };
                        break;
                    }
                }
            }
            tiles.Add(tile);
        }
        return tiles;
    }

    /// <summary>Every caveat the projection knows about, in the reader's language: the
    /// projection's own notices, rows cut off by the row limit, and rows rolled up into
    /// one.</summary>
    private static List<string> Notices(SupplierReportSuite suite, ReportText text, Projection projection)
    {
        // Projection notices are resource keys. Each is turned into text here, in its original
        // order, ahead of the truncation and roll-up caveats.
        var notices = projection.Notices.Select(text.Of).ToList();
        if (suite.Truncated)
        {
            // Truncation is taken from the suite's own flag, not worked out from the number of
            // rows.
            notices.Add(text.Of("reports.port.notice.truncated"));
        }

        if (projection.RolledUp)
        {
            notices.Add(text.Of("reports.suppliers.notice.roll-up"));
        }

        return notices;
    }

    // ---- Report 1: what was bought, supplier by supplier --------------------

    private static Projection Purchases(SupplierReportSuite suite, ReportText text)
    {
        // The balance columns show only where the store filled them, which it does for a reader
        // who may see what is owed.
        var withBalances = suite.PurchaseRows.Any(row => row.OwedNow is not null)
            || suite.PurchaseTotals is { OwedNow: not null };

        // Five columns are always present. The three balance columns are appended only when
        // withBalances is true, and Cells below appends matching cells under the same flag, so
        // every row has as many cells as there are columns.
        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.supplier"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.bills"), ReportCellKind.Count),
            new(text.Of("reports.suppliers.column.on-bills"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.quick"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.sent-back"), ReportCellKind.Money),
        };
        if (withBalances)
        {
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.paid"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.owed-at-start"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.owed-now"), ReportCellKind.Money));
        }

        // Shared by the data rows and the totals row so that both line up with the columns. Paid
        // and the two owed figures are nullable, and a missing one shows as an empty cell instead
        // of a zero.
        List<ReportCell> Cells(string label, SupplierPurchaseRow row)
        {
            var cells = new List<ReportCell>
            {
                ReportCell.Of(label),
                ReportCell.Of(text.Formatter.Count(row.Bills), row.Bills),
                Amount(row.Net, text),
                Amount(row.Quick, text),
                Amount(row.Returns, text),
            };
            if (withBalances)
            {
                cells.Add(MaybeAmount(row.Paid, text));
                cells.Add(MaybeAmount(row.OwedAtStart, text));
                cells.Add(MaybeAmount(row.OwedNow, text));
            }

            return cells;
        }

        var rows = new List<ReportRow>();
        // Rows keep the order in which the suite lists them.
        foreach (var row in suite.PurchaseRows)
        {
            // The suppliers past the row limit arrive as one rolled-up row, which leads nowhere.
            rows.Add(row.IsRollUp
                ? new ReportRow(Cells(text.Of("reports.suppliers.row.all-other-suppliers"), row))
                : Drill(Cells(row.SupplierName, row), ReportTarget.SupplierStatement, row.SupplierUid));
        }

        var figures = suite.Numbers;
        // The supplier count prefers the Suppliers figure. Without that figure, only the rows that
        // are not roll-ups are counted, which leaves out suppliers folded into a roll-up. For
        // example, 12 supplier rows plus one roll-up row count as 12.
        var suppliers = figures.Has(SupplierFigure.Suppliers)
            ? figures.Count(SupplierFigure.Suppliers)
            : suite.PurchaseRows.Count(row => !row.IsRollUp);
        // Counted picks the singular key only for exactly one; zero and every larger count use the
        // plural key.
        var totalLabel = Counted(text, "reports.suppliers.total.one", "reports.suppliers.total.many", suppliers);
        // When the suite gives no totals row, the label is followed by empty cells, one fewer than
        // the columns. Five columns give four empty cells; eight give seven.
        var totals = suite.PurchaseTotals is { } total
            ? new ReportRow(Cells(totalLabel, total))
            : new ReportRow(
            [
                ReportCell.Of(totalLabel),
                .. Enumerable.Repeat(ReportCell.Empty, columns.Count - 1),
            ]);

        var bills = figures.Count(SupplierFigure.Bills);
        var deliveries = figures.Count(SupplierFigure.Deliveries);
        // When there are deliveries, the detail fills one template with both counts, for example
        // 14 bills and 3 deliveries. With no deliveries it falls back to the singular or plural
        // bills text.
        var boughtDetail = deliveries > 0
            ? Fill(
                text.Of("reports.suppliers.detail.bills-deliveries"),
                ("bills", text.Formatter.Count(bills)),
                ("deliveries", text.Formatter.Count(deliveries)))
            : Counted(text, "reports.suppliers.detail.bills-one", "reports.suppliers.detail.bills", bills);
        var quickBills = figures.Count(SupplierFigure.QuickBills);
        // Both purchase tiles count up as good. Their previous values are left for Compared to
        // fill.
        var tiles = new List<ReportTile>
        {
            MoneyTile(text, "reports.suppliers.tile.bought", figures.Amount(SupplierFigure.Bought, suite.Currency), true, detail: boughtDetail),
            MoneyTile(
                text, "reports.suppliers.tile.quick", figures.Amount(SupplierFigure.Quick, suite.Currency), true,
                detail: Counted(text, "reports.suppliers.detail.quick-one", "reports.suppliers.detail.quick", quickBills)),
        };

        // Goods that came in without a bill yet are said apart from what is owed. They stand as
        // of today, so the earlier period never fills in their tile.
        var notCompared = new List<int>();
        var notices = new List<string>();
        var waitingCount = figures.Count(SupplierFigure.WaitingCount);
        // The waiting tile needs both the figure to be present and a positive count. A present
        // figure with a zero count adds neither the tile nor its notice.
        if (figures.Has(SupplierFigure.Waiting) && waitingCount > 0)
        {
            // Records the index the waiting tile is about to take before adding it. Here that
            // index is always 2, after the bought and quick tiles.
            notCompared.Add(tiles.Count);
            tiles.Add(MoneyTile(
                text, "reports.suppliers.tile.waiting", figures.Amount(SupplierFigure.Waiting, suite.Currency), false,
                detail: Counted(text, "reports.suppliers.detail.waiting-one", "reports.suppliers.detail.waiting", waitingCount)));
            // The notice is kept as a key; Notices turns it into text later.
            notices.Add("reports.suppliers.notice.waiting-not-owed");
        }

        // The two narrowing flags from the suite each add their own caveat, independently of each
        // other.
        if (suite.NarrowedToLines)
        {
            notices.Add("reports.suppliers.notice.lines-only");
        }

        if (suite.NarrowedByShelf)
        {
            notices.Add("reports.suppliers.notice.location-only");
        }

        // RolledUp makes Notices add the roll-up caveat once, however many roll-up rows the suite
        // holds.
        return new Projection(columns, rows, totals, tiles)
        {
            Notices = notices,
            RolledUp = suite.PurchaseRows.Any(row => row.IsRollUp),
            NotCompared = notCompared,
        };
    }

    // ---- Report 3: money you owe, by how overdue it is ---------------------

    private static Projection Ageing(SupplierReportSuite suite, ReportText text, bool comparing)
    {
        // Without ageing totals, an empty row is used: no bands and zero outstanding in the
        // suite's currency. The sheet then has only the supplier column, the optional not-on-bill
        // column and owed-now, with zero totals.
        var totals = suite.AgeingTotals ?? new PayablesAgeingRow(Guid.Empty, string.Empty, Array.Empty<AgeingBucket>(), Money.Zero(suite.Currency), false);
        var offBill = totals.NotOnBill;
        // The not-on-bill column appears if the totals or any single row has a nonzero amount
        // there, so the data rows and the totals row get the same column set.
        var showOffBill = offBill.ScaledUnits != 0L || suite.AgeingRows.Any(row => row.NotOnBill.ScaledUnits != 0L);

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.supplier"), ReportCellKind.Text),
        };
        // The band columns come from the totals row. Each data row below adds one cell per band
        // from its own band list.
        foreach (var band in totals.Rows)
        {
            // A band that ends at day zero is headed with the not-yet-due text; every other band
            // keeps the label it carries.
            columns.Add(new ReportColumn(band.ToDaysInclusive == 0 ? text.Of("reports.suppliers.column.not-yet-due") : band.Label, ReportCellKind.Money));
        }
        if (showOffBill)
        {
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.not-on-bill"), ReportCellKind.Money));
        }
        columns.Add(new ReportColumn(text.Of("reports.suppliers.column.owed-now"), ReportCellKind.Money));

        var rows = new List<ReportRow>();
        foreach (var row in suite.AgeingRows)
        {
            var cells = new List<ReportCell>
            {
                ReportCell.Of(row.IsRollUp ? text.Of("reports.suppliers.row.all-other-suppliers") : row.SupplierName),
            };
            cells.AddRange(row.Rows.Select(band => Amount(band.Total, text)));
            if (showOffBill)
            {
                cells.Add(Amount(row.NotOnBill, text));
            }
            cells.Add(Amount(row.Outstanding, text));
            // Roll-up rows lead nowhere; every other row drills into that supplier's statement.
            rows.Add(row.IsRollUp
                ? new ReportRow(cells)
                : Drill(cells, ReportTarget.SupplierStatement, row.SupplierUid));
        }

        // The supplier count comes from the OwingSuppliers figure, not from the printed rows, so
        // rolled-up suppliers are still counted.
        var supplierCount = suite.Numbers.Count(SupplierFigure.OwingSuppliers);
        var totalCells = new List<ReportCell>
        {
            ReportCell.Of(Counted(text, "reports.suppliers.total.one", "reports.suppliers.total.many", supplierCount)),
        };
        totalCells.AddRange(totals.Rows.Select(band => Amount(band.Total, text)));
        if (showOffBill)
        {
            totalCells.Add(Amount(totals.NotOnBill, text));
        }
        totalCells.Add(Amount(totals.Outstanding, text));

        var figures = suite.Numbers;
        var owed = figures.Amount(SupplierFigure.OwedNow, suite.Currency);
        var late = figures.Amount(SupplierFigure.OwedOverFirstBand, suite.Currency);
        // The share of what is owed that is past the first band. For example, 250.00 late out of
        // 1,000.00 owed gives 0.25, shown as 25%. Percent rounds the fraction to three places away
        // from zero before formatting, so 0.1235 becomes 0.124. When nothing is owed, the detail
        // is empty and no division takes place.
        var lateShare = owed.ScaledUnits > 0
            ? Fill(text.Of("reports.suppliers.detail.share-of-owed"), ("percent", Percent(text, (decimal)late.ScaledUnits / owed.ScaledUnits)))
            : string.Empty;

        // The owed tile carries OwedAtStart as its previous value whenever a comparison was asked
        // for, even if the earlier read was refused.
        var tiles = new List<ReportTile>
        {
            MoneyTile(
                text, "reports.suppliers.tile.owed", owed, false,
                previous: comparing ? figures.Amount(SupplierFigure.OwedAtStart, suite.Currency) : null),
            CountTile(text, "reports.suppliers.tile.suppliers-you-owe", supplierCount, false,
                Fill(text.Of("reports.suppliers.detail.of-suppliers"), ("count", text.Formatter.Count(figures.Count(SupplierFigure.ActiveSuppliers))))),
            MoneyTile(
                text, Fill(text.Of("reports.suppliers.tile.late-over"), ("days", text.Formatter.Count(figures.Count(SupplierFigure.FirstBandDays)))), late, false,
                detail: lateShare, labelIsText: true),
            MoneyTile(text, "reports.suppliers.tile.paid-on-bills", figures.Amount(SupplierFigure.Paid, suite.Currency), true),
        };

        // Index 3, paid on bills, is the only ageing tile that Compared may fill from the earlier
        // run.
        return new Projection(columns, rows, new ReportRow(totalCells), tiles)
        {
            Notices = showOffBill
                ? new[] { "reports.suppliers.notice.not-on-bill" }
                : Array.Empty<string>(),
            RolledUp = suite.AgeingRows.Any(row => row.IsRollUp),
            // "Overdue" bands are defined against 'now' rather than the window's
            // To-date, so an earlier window's figures are not comparable with these tiles.
            NotCompared = new[] { 0, 1, 2 },
        };
    }

    // ---- Report 5: what you have been buying, and what it cost -------------

    private static Projection History(SupplierReportSuite suite, ReportText text)
    {
        // Cost columns and tiles appear only when the reader may see what things cost.
        var canSeeMoney = suite.Numbers.Has(SupplierFigure.Bought);
        var format = text.Formatter;

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.product"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.from"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.came-in"), ReportCellKind.Quantity),
        };
        // Six money columns follow only when costs may be seen. The roll-up and totals rows below
        // add five empty cells plus the spent cell to match them.
        if (canSeeMoney)
        {
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.average-cost"), ReportCellKind.Money));
            // The first-cost header names the start of the range, formatted as a business date.
            columns.Add(new ReportColumn(Fill(text.Of("reports.suppliers.column.cost-on"), ("date", format.BusinessDate(suite.Range.From))), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.cost-now"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.change"), ReportCellKind.Percent));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.trend"), ReportCellKind.Text));
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.spent"), ReportCellKind.Money));
        }

        var rows = new List<ReportRow>();
        foreach (var row in suite.ProductRows)
        {
            // A roll-up row fills only its name and, when costs are visible, the spent amount. The
            // supplier and quantity cells stay empty.
            if (row.IsRollUp)
            {
                var cells = new List<ReportCell>
                {
                    ReportCell.Of(text.Of("reports.suppliers.row.all-other-products")),
                    ReportCell.Empty,
                    ReportCell.Empty,
                };
                if (canSeeMoney)
                {
                    cells.AddRange(new[] { ReportCell.Empty, ReportCell.Empty, ReportCell.Empty, ReportCell.Empty, ReportCell.Empty });
                    cells.Add(MaybeAmount(row.Net, text));
                }
                rows.Add(new ReportRow(cells));
                continue;
            }

            // A product bought from more than one supplier shows a supplier count instead of a
            // name.
            var rowCells = new List<ReportCell>
            {
                ReportCell.Of(row.ProductName),
                ReportCell.Of(row.Suppliers > 1
                    ? Fill(text.Of("reports.suppliers.supplier.count"), ("count", text.Formatter.Count(row.Suppliers)))
                    : row.SupplierName),
                // The quantity shows in its own unit and sorts on its decimal value.
                ReportCell.Of(format.Quantity(row.Quantity), row.Quantity.ToDecimal()),
            };
            if (canSeeMoney)
            {
                rowCells.Add(MaybeAmount(row.AverageUnitCost, text));
                rowCells.Add(MaybeAmount(row.FirstUnitCost, text));
                rowCells.Add(MaybeAmount(row.LastUnitCost, text));
                // CostChangePercent is in percent points. Dividing by 100 gives the fraction that
                // Percent formats and that the cell sorts on, so 12.5 becomes 0.125. An unknown
                // change leaves the cell empty.
                rowCells.Add(row.CostChangePercent is decimal change
                    ? ReportCell.Of(Percent(text, change / 100m), change / 100m)
                    : ReportCell.Empty);
                // The trend cell has no text and no sort value; its Series carries the row's
                // trend.
                rowCells.Add(new ReportCell(string.Empty, null) { Series = row.Trend });
                rowCells.Add(MaybeAmount(row.Net, text));
            }
            rows.Add(new ReportRow(rowCells));
        }

        // The totals row counts distinct products; "Came in" stays blank, as units don't sum across products
        var productCount = suite.Numbers.Count(SupplierFigure.Products);
        var totalCells = new List<ReportCell>
        {
            ReportCell.Of(Counted(text, "reports.suppliers.total.products-one", "reports.suppliers.total.products-many", productCount)),
            ReportCell.Empty,
            ReportCell.Empty,
        };
        if (canSeeMoney)
        {
            totalCells.AddRange(new[] { ReportCell.Empty, ReportCell.Empty, ReportCell.Empty, ReportCell.Empty, ReportCell.Empty });
            // The spent total is suite.Total, not a sum of the printed rows.
            totalCells.Add(Amount(suite.Total, text));
        }

        var figures = suite.Numbers;

        var deliveries = figures.Count(SupplierFigure.Deliveries);
        // The tiles depend on whether costs are visible. With costs there are bought,
        // costs-went-up and an optional biggest rise; without them there is a product count. The
        // deliveries tile is appended last in both cases.
        var tiles = new List<ReportTile>();
        if (canSeeMoney)
        {
            tiles.Add(MoneyTile(text, "reports.suppliers.tile.bought", suite.Total, true));
            tiles.Add(CountTile(text, "reports.suppliers.tile.costs-went-up", figures.Count(SupplierFigure.CostsWentUp), false,
                Fill(text.Of("reports.suppliers.detail.of-products"), ("count", text.Formatter.Count(productCount)))));
            // The biggest-rise tile appears only when the suite names a product and that product's
            // change is known.
            if (suite.BiggestRise is { CostChangePercent: decimal pct } rise)
            {
                // Built directly rather than through MoneyTile or CountTile because its number is
                // a percent fraction. A rise counts as bad, so upIsGood is false, and it starts
                // with no previous value.
                tiles.Add(new ReportTile(
                        text.Of("reports.suppliers.tile.biggest-rise"),
                        Percent(text, pct / 100m),
                        pct / 100m,
                        ReportCellKind.Percent,
                        null,
                        false)
                {
                    Caption = Fill(
                        text.Of("reports.suppliers.detail.biggest-rise"),
                        ("name", rise.ProductName),
                        ("from", rise.FirstUnitCost is { } first ? text.Formatter.Amount(first) : string.Empty),
                        ("to", rise.LastUnitCost is { } last ? text.Formatter.Amount(last) : string.Empty)),
                });
            }
        }
        else
        {
            tiles.Add(CountTile(text, "reports.suppliers.tile.products", productCount, true, string.Empty));
        }

        // The deliveries tile counts up as good and is open to the earlier-period fill, as are all
        // History tiles, since this projection sets no NotCompared.
        tiles.Add(CountTile(text, "reports.suppliers.tile.deliveries", deliveries, true, string.Empty));

        var notices = new List<string>();
        if (!canSeeMoney)
        {
            // Explains why no cost columns appear when the Bought figure is absent.
            notices.Add("reports.suppliers.notice.no-cost");
        }
        if (suite.NarrowedByShelf)
        {
            notices.Add("reports.suppliers.notice.todays-shelves");
        }

        return new Projection(columns, rows, new ReportRow(totalCells), tiles)
        {
            Notices = notices,
            RolledUp = suite.ProductRows.Any(row => row.IsRollUp),
        };
    }

    // ---- Report 2: the money that left to pay them -------------------------

    private static Projection Payments(SupplierReportSuite suite, ReportText text)
    {
        // The kept-as-credit column appears only if some payment kept a positive advance. Rows
        // without one get an empty cell in that column.
        var withAdvance = suite.PaymentRows.Any(row => row.Advance.ScaledUnits > 0);

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.payment"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.date"), ReportCellKind.Date),
            new(text.Of("reports.suppliers.column.supplier"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.how"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.paid-from"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.amount"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.made-by"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.what-it-paid"), ReportCellKind.Text),
        };
        if (withAdvance)
        {
            columns.Add(new ReportColumn(text.Of("reports.suppliers.column.kept-as-credit"), ReportCellKind.Money));
        }

        var rows = new List<ReportRow>();
        foreach (var row in suite.PaymentRows)
        {
            // Voided payments and their reversals say so beside their number.
            var paymentNumber = row.IsReversal
                ? $"{row.DocumentNumber} ({text.Of("reports.suppliers.payment.reversal")})"
                : row.IsVoided
                    ? $"{row.DocumentNumber} ({text.Of("reports.suppliers.payment.voided")})"
                    : row.DocumentNumber;

            var cells = new List<ReportCell>
            {
                ReportCell.Of(paymentNumber),
                ReportCell.Of(text.Formatter.DateAndTime(row.OccurredAtUtc), row.OccurredAtUtc),
                ReportCell.Of(row.SupplierName),
                ReportCell.Of(row.MethodName),
                ReportCell.Of(row.AccountName),
                Amount(row.Amount, text),
                ReportCell.Of(row.MadeBy),
                ReportCell.Of(BillList(row.BillNumbers, text)),
            };
            // Only a positive advance is shown. A zero or negative one leaves the credit cell
            // empty, so the row keeps its full width.
            if (withAdvance)
            {
                cells.Add(row.Advance.ScaledUnits > 0 ? Amount(row.Advance, text) : ReportCell.Empty);
            }
            // Each payment row drills into its own payment.
            rows.Add(Drill(cells, ReportTarget.SupplierPayment, row.PaymentUid));
        }

        // The payment count comes from the figures, not from the rows printed above
        var paymentCount = suite.Numbers.Count(SupplierFigure.PaidCount);
        // These eight cells line up with the eight fixed columns, with the amount under the sixth.
        // The optional ninth cell below pads the credit column.
        var totalCells = new List<ReportCell>
        {
            ReportCell.Of(Counted(text, "reports.suppliers.total.payments-one", "reports.suppliers.total.payments-many", paymentCount)),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            Amount(suite.Total, text),
            ReportCell.Empty,
            ReportCell.Empty,
        };
        if (withAdvance)
        {
            totalCells.Add(ReportCell.Empty);
        }

        var figures = suite.Numbers;
        var paid = figures.Amount(SupplierFigure.Paid, suite.Currency);
        // A local function giving one payment method's portion of the total paid. For example, 300
        // in cash out of 1,200 paid gives 25%. When nothing was paid, the detail is empty.
        string share(Money part) => paid.ScaledUnits > 0
            ? Fill(text.Of("reports.suppliers.detail.share-of-paid"), ("percent", Percent(text, (decimal)part.ScaledUnits / paid.ScaledUnits)))
            : string.Empty;
        var cash = figures.Amount(SupplierFigure.PaidInCash, suite.Currency);
        var bank = figures.Amount(SupplierFigure.PaidByBank, suite.Currency);
        var wallet = figures.Amount(SupplierFigure.PaidByWallet, suite.Currency);
        // Cash, bank and wallet are read as separate figures, so their three shares are not forced
        // to add up to 100%.
        var tiles = new List<ReportTile>
        {
            MoneyTile(
                text, "reports.suppliers.tile.paid-on-bills", paid, true,
                detail: Counted(text, "reports.suppliers.detail.payments-one", "reports.suppliers.detail.payments", paymentCount)),
            MoneyTile(text, "reports.suppliers.tile.in-cash", cash, true, detail: share(cash)),
            MoneyTile(text, "reports.suppliers.tile.by-bank", bank, true, detail: share(bank)),
            MoneyTile(text, "reports.suppliers.tile.by-wallet", wallet, true, detail: share(wallet)),
        };

        // A voided or reversal row adds a caveat that such payments are not counted; otherwise
        // there are no notices.
        return new Projection(columns, rows, new ReportRow(totalCells), tiles)
        {
            Notices = suite.PaymentRows.Any(row => row.IsVoided || row.IsReversal)
                ? new[] { "reports.suppliers.notice.voided-not-counted" }
                : Array.Empty<string>(),
        };
    }

    /// <summary>The numbers of the bills a payment paid, the first three shown and the
    /// rest counted.</summary>
    private static string BillList(IReadOnlyList<string> numbers, ReportText text)
    {
        // Up to three numbers are joined with commas. Five numbers give the first three followed
        // by the more-text with a count of 2. An empty list gives an empty string.
        var shown = string.Join(", ", numbers.Take(3));
        return numbers.Count > 3
            ? $"{shown} {Fill(text.Of("reports.suppliers.payment.more"), ("count", text.Formatter.Count(numbers.Count - 3)))}"
            : shown;
    }

    // ---- Report 4: one supplier's ledger -----------------------------------

    private static Projection Statement(SupplierReportSuite suite, ReportText text)
    {
        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.date"), ReportCellKind.Date),
            new(text.Of("reports.suppliers.column.what"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.number"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.billed"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.reduced"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.owed-after"), ReportCellKind.Money),
        };

        // Without a book, zeros in the suite's currency and zero counts are used, so the opening,
        // the closing and every tile show zero.
        var book = suite.Book ?? new SupplierStatementBook(Guid.Empty, string.Empty, Money.Zero(suite.Currency), Money.Zero(suite.Currency), Money.Zero(suite.Currency), Money.Zero(suite.Currency), 0, 0);
        // The opening row sorts on DateTimeOffset.MinValue, so it stays first whatever the sort
        // direction of the dates; its date text is the start of the range.
        var rows = new List<ReportRow>
        {
            new([
                ReportCell.Of(text.Formatter.BusinessDate(suite.Range.From), DateTimeOffset.MinValue),
                ReportCell.Of(text.Of("reports.suppliers.statement.opening")),
                ReportCell.Empty,
                ReportCell.Empty,
                ReportCell.Empty,
                Amount(book.Opening, text),
            ]),
        };

        foreach (var line in suite.StatementRows)
        {
            // rows.Count is already 1 for the first line because the opening row is in the list.
            // The lines therefore get tick offsets of 1, 2, 3 and so on, in the order the suite
            // gives them.
            var cells = new List<ReportCell>
            {
                // The row's place in the ledger is added as ticks, so lines at one instant sort in the order their balances were summed.
                ReportCell.Of(text.Formatter.DateAndTime(line.OccurredAtUtc), line.OccurredAtUtc.AddTicks(rows.Count)),
                ReportCell.Of(text.Of(EntryLabel(line))),
                ReportCell.Of(line.DocumentNumber),
                line.Billed.ScaledUnits != 0 ? Amount(line.Billed, text) : ReportCell.Empty,
                // What reduced the balance is shown with a minus.
                line.Reduced.ScaledUnits != 0 ? Amount(-line.Reduced, text) : ReportCell.Empty,
                Amount(line.OwedAfter, text),
            };
            // Only bills, payments and returns have a drill target. Other entry kinds map to None,
            // and Drill leaves those rows plain.
            rows.Add(Drill(cells, StatementTarget(line), line.DocumentUid));
        }

        // The closing row sits in the totals. It holds the range's billed sum, the reduced sum
        // shown with a minus like the lines above it, and the closing balance.
        var closing = new List<ReportCell>
        {
            ReportCell.Of(text.Formatter.BusinessDate(suite.Range.To)),
            ReportCell.Of(Fill(text.Of("reports.suppliers.statement.closing"), ("date", text.Formatter.BusinessDate(suite.Range.To)))),
            ReportCell.Empty,
            Amount(book.Billed, text),
            Amount(-book.Reduced, text),
            Amount(book.Closing, text),
        };

        // Paid or credited counts up as good; the other three tiles have upIsGood false.
        var tiles = new List<ReportTile>
        {
            MoneyTile(text, "reports.suppliers.tile.owed-at-start", book.Opening, false),
            MoneyTile(text, "reports.suppliers.tile.billed", book.Billed, false,
                detail: Fill(text.Of("reports.suppliers.detail.billed-count"), ("count", text.Formatter.Count(book.Bills)))),
            MoneyTile(text, "reports.suppliers.tile.paid-or-credited", book.Reduced, true,
                detail: Fill(text.Of("reports.suppliers.detail.paid-count"), ("count", text.Formatter.Count(book.Payments)))),
            MoneyTile(
                text, Fill(text.Of("reports.suppliers.tile.owed-on"), ("date", text.Formatter.BusinessDate(suite.Range.To))), book.Closing, false,
                labelIsText: true, detail: string.Empty, previous: null),
        };

        // No NotCompared is set here, so Compared may fill each tile. The owed-on label embeds the
        // end date of the range, so it matches only an earlier tile with that same date.
        return new Projection(columns, rows, new ReportRow(closing), tiles);
    }

    /// <summary>The resource key naming the kind of each statement line.</summary>
    private static string EntryLabel(SupplierStatementLine line) => line.EntryType switch
    {
        LedgerEntryType.OpeningBalance => "reports.suppliers.entry.opening-balance",
        LedgerEntryType.CreditSale => "reports.suppliers.entry.bill",
        LedgerEntryType.PaymentReceived => "reports.suppliers.entry.payment",
        LedgerEntryType.Return => "reports.suppliers.entry.return",
        LedgerEntryType.ManualAdjustment or LedgerEntryType.DebitNote when line.Reduced.ScaledUnits > 0 => "reports.suppliers.entry.voided-bill",
        LedgerEntryType.ManualAdjustment when line.Billed.ScaledUnits > 0 => "reports.suppliers.entry.voided-payment",
        _ => "reports.suppliers.entry.other",
    };

    /// <summary>
    /// Only three entry types have a drill target. Every other type returns None, which Drill
    /// treats as no drill.
    /// </summary>
    private static ReportTarget StatementTarget(SupplierStatementLine line) => line.EntryType switch
    {
        LedgerEntryType.CreditSale => ReportTarget.PurchaseBill,
        LedgerEntryType.PaymentReceived => ReportTarget.SupplierPayment,
        LedgerEntryType.Return => ReportTarget.PurchaseReturn,
        _ => ReportTarget.None,
    };

    // ---- Report 6: what you placed and whether it is holding you up --------

    private static Projection Orders(SupplierReportSuite suite, ReportText text)
    {
        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.order"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.date"), ReportCellKind.Date),
            new(text.Of("reports.suppliers.column.supplier"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.what"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.ordered"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.arrived"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.expected"), ReportCellKind.Date),
            new(text.Of("reports.suppliers.column.status"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.late"), ReportCellKind.Count),
            new(text.Of("reports.suppliers.column.delivery"), ReportCellKind.Text),
        };

        var rows = new List<ReportRow>();
        foreach (var row in suite.OrderRows)
        {
            // An order with more than one line shows its first product and how many other lines it
            // has.
            var name = row.OtherLines > 0
                ? Fill(text.Of("reports.suppliers.order.and-more"), ("name", row.FirstProductName), ("count", text.Formatter.Count(row.OtherLines)))
                : row.FirstProductName;
            // The order date is a day cell whose sort value is the date itself. The expected date
            // is plain text with no sort value.
            var cells = new List<ReportCell>
            {
                ReportCell.Of(row.DocumentNumber),
                ReportCell.OfDay(text.Formatter.BusinessDate(row.OrderDate), row.OrderDate, 0),
                ReportCell.Of(row.SupplierName),
                ReportCell.Of(name),
                Amount(row.Ordered, text),
                Amount(row.Arrived, text),
                row.ExpectedDate is { } expectedDate ? ReportCell.Of(text.Formatter.BusinessDate(expectedDate)) : ReportCell.Empty,
                ReportCell.Of(text.Of(StatusKey(row.Status))),
                row.DaysLate > 0
                    ? ReportCell.Of(text.Formatter.Count(row.DaysLate), row.DaysLate)
                    : ReportCell.Empty,
                ReportCell.Of(string.Join(", ", row.Deliveries)),
            };
            // Each order row drills into its purchase order.
            rows.Add(Drill(cells, ReportTarget.PurchaseOrder, row.OrderUid));
        }

        var figures = suite.Numbers;
        // The count in the totals label is the number of printed order rows, while the ordered and
        // arrived totals come from the figures.
        var count = suite.OrderRows.Count;
        var totalCells = new List<ReportCell>
        {
            ReportCell.Of(Counted(text, "reports.suppliers.total.orders-one", "reports.suppliers.total.orders-many", count)),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            Amount(figures.Amount(SupplierFigure.Ordered, suite.Currency), text),
            Amount(figures.Amount(SupplierFigure.Arrived, suite.Currency), text),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
        };

        var made = figures.Count(SupplierFigure.OrdersMade);
        var open = figures.Count(SupplierFigure.OrdersOpen);
        var drafts = figures.Count(SupplierFigure.Drafts);
        // Orders made is the only order tile open to the earlier-period fill; indexes 1 to 3 are
        // listed in NotCompared below.
        var tiles = new List<ReportTile>
        {
            CountTile(text, "reports.suppliers.tile.orders-made", made, true, string.Empty),
            CountTile(text, "reports.suppliers.tile.still-open", open, false,
                Fill(
                    text.Of(open == 1L ? "reports.suppliers.detail.orders-open-one" : "reports.suppliers.detail.orders-open"),
                    ("count", text.Formatter.Count(open)),
                    ("value", text.Formatter.Amount(figures.Amount(SupplierFigure.OrdersStillToCome, suite.Currency))))),
            CountTile(text, "reports.suppliers.tile.late", figures.Count(SupplierFigure.OrdersLate), false,
                text.Of("reports.suppliers.detail.late-orders")),
            MoneyTile(text, "reports.suppliers.tile.drafts", figures.Amount(SupplierFigure.DraftValue, suite.Currency), true,
                detail: Fill(
                    text.Of(drafts == 1L ? "reports.suppliers.detail.drafts-one" : "reports.suppliers.detail.drafts"),
                    ("count", text.Formatter.Count(drafts)))),
        };

        // The open-orders caveat is always added for this report, whatever the suite holds.
        return new Projection(columns, rows, new ReportRow(totalCells), tiles)
        {
            Notices = ["reports.suppliers.notice.open-orders-shown"],
            NotCompared = new[] { 1, 2, 3 },
        };
    }

    /// <summary>The resource key for each purchase order status.</summary>
    private static string StatusKey(PurchaseOrderStatus status) => status switch
    {
        PurchaseOrderStatus.Draft => "reports.suppliers.status.draft",
        PurchaseOrderStatus.Sent => "reports.suppliers.status.waiting",
        PurchaseOrderStatus.PartReceived => "reports.suppliers.status.part-arrived",
        PurchaseOrderStatus.Received => "reports.suppliers.status.arrived",
        PurchaseOrderStatus.Closed => "reports.suppliers.status.closed",
        PurchaseOrderStatus.Cancelled => "reports.suppliers.status.cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(status)),
    };

    // ---- Report 7: what went back ------------------------------------------

    private static Projection Returns(SupplierReportSuite suite, ReportText text)
    {
        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.suppliers.column.return"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.date"), ReportCellKind.Date),
            new(text.Of("reports.suppliers.column.supplier"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.what-went-back"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.why"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.value"), ReportCellKind.Money),
            new(text.Of("reports.suppliers.column.against-bill"), ReportCellKind.Text),
            new(text.Of("reports.suppliers.column.made-by"), ReportCellKind.Text),
        };

        var rows = new List<ReportRow>();
        foreach (var row in suite.ReturnRows)
        {
            // The first line reads as the product name, a middle dot and its formatted quantity.
            // It then goes through the same and-more template the orders report uses.
            var first = $"{row.FirstProductName} · {text.Formatter.Quantity(row.FirstQuantity)}";
            var name = row.OtherLines > 0
                ? Fill(text.Of("reports.suppliers.order.and-more"), ("name", first), ("count", text.Formatter.Count(row.OtherLines)))
                : first;
            var cells = new List<ReportCell>
            {
                ReportCell.Of(row.DocumentNumber),
                ReportCell.OfDay(text.Formatter.BusinessDate(row.BusinessDay), row.BusinessDay, 0),
                ReportCell.Of(row.SupplierName),
                ReportCell.Of(name),
                ReportCell.Of(row.Reason),
                Amount(row.Total, text),
                ReportCell.Of(row.BillDocumentNumber),
                ReportCell.Of(row.MadeBy),
            };
            rows.Add(Drill(cells, ReportTarget.PurchaseReturn, row.ReturnUid));
        }

        var figures = suite.Numbers;
        var count = figures.Count(SupplierFigure.Returns);
        var totalCells = new List<ReportCell>
        {
            ReportCell.Of(Counted(text, "reports.suppliers.total.returns-one", "reports.suppliers.total.returns-many", count)),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            Amount(suite.Total, text),
            ReportCell.Empty,
            ReportCell.Empty,
        };

        // The returns tile caption is the nothing text for no returns and the single document
        // number for one. For more, the template's first placeholder takes the last row's number
        // and its last placeholder takes the first row's number.
        var numbers = suite.ReturnRows.Count switch
        {
            0 => text.Of("reports.suppliers.detail.nothing"),
            1 => suite.ReturnRows[0].DocumentNumber,
            _ => Fill(text.Of("reports.suppliers.detail.return-numbers"),
                    ("first", suite.ReturnRows[^1].DocumentNumber),
                    ("last", suite.ReturnRows[0].DocumentNumber)),
        };
        // The sent-back detail shows the nothing text only when the Returns count is zero;
        // otherwise the caption is left off.
        var tiles = new List<ReportTile>
        {
            MoneyTile(text, "reports.suppliers.tile.sent-back", figures.Amount(SupplierFigure.SentBack, suite.Currency), false,
                detail: count == 0 ? text.Of("reports.suppliers.detail.nothing") : string.Empty),
            CountTile(text, "reports.suppliers.tile.returns", count, false, numbers),
            CountTile(text, "reports.suppliers.tile.returned-to", figures.Count(SupplierFigure.ReturnedSuppliers), false, string.Empty),
        };

        // A lines-only narrowing adds its returns-specific caveat; otherwise there are no notices.
        return new Projection(columns, rows, new ReportRow(totalCells), tiles)
        {
            Notices = suite.NarrowedToLines
                ? new[] { "reports.suppliers.notice.lines-only-returns" }
                : Array.Empty<string>(),
        };
    }

    // ---- Shared helpers ----------------------------------------------------

    private static string Percent(ReportText text, decimal fraction) =>
        text.Formatter.Percent(Math.Round(fraction, 3, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A money cell keeps the Money value beside its formatted text for sorting.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text) =>
        ReportCell.Of(text.Formatter.Amount(amount), amount);

    /// <summary>
    /// A null amount gives an empty cell rather than a formatted zero.
    /// </summary>
    private static ReportCell MaybeAmount(Money? amount, ReportText text) =>
        amount is { } value ? Amount(value, text) : ReportCell.Empty;

    /// <summary>
    /// A row drills only when both a target other than None and an id are present. The id is
    /// written in GUID "D" form: 32 hex digits with hyphens.
    /// </summary>
    private static ReportRow Drill(IReadOnlyList<ReportCell> cells, ReportTarget target, Guid? uid) =>
        target is ReportTarget.None || uid is null
            ? new ReportRow(cells)
            : new ReportRow(cells) { Drill = new ReportRowDrill(target, uid.Value.ToString("D")) };

    private static ReportTile MoneyTile(
        ReportText text,
        string labelKeyOrText,
        Money value,
        bool upIsGood,
        string detail = "",
        Money? previous = null,
        bool labelIsText = false)
    {
        // A tile's label is a string resource, except the two whose number a parameterised
        // message must say to the day; those pass the finished line, not a key.
        var label = labelIsText ? labelKeyOrText : text.Of(labelKeyOrText);

        // An empty detail becomes a null caption, so tiles without detail carry no caption at all.
        return new ReportTile(
            label,
            text.Formatter.Amount(value),
            value.ToDecimal(),
            ReportCellKind.Money,
            previous?.ToDecimal(),
            upIsGood)
        { Caption = detail.Length == 0 ? null : detail };
    }

    /// <summary>
    /// A count tile never carries a previous value of its own; only Compared can add one.
    /// </summary>
    private static ReportTile CountTile(ReportText text, string labelKey, long value, bool upIsGood, string detail) =>
        new(
            text.Of(labelKey),
            text.Formatter.Count(value),
            value,
            ReportCellKind.Count,
            null,
            upIsGood)
        { Caption = detail.Length == 0 ? null : detail };

    /// <summary>
    /// Each pair replaces every "{key}" occurrence, with ordinal matching and in the order given. A
    /// placeholder with no matching pair stays in the text as it is.
    /// </summary>
    private static string Fill(string template, params (string Key, string Value)[] values)
    {
        var text = template;
        foreach (var (key, value) in values)
        {
            text = text.Replace("{" + key + "}", value, StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Picks the singular key only for a count of exactly one, then fills its count placeholder
    /// with the formatted number.
    /// </summary>
    private static string Counted(ReportText text, string oneKey, string manyKey, long count) =>
        Fill(text.Of(count == 1L ? oneKey : manyKey), ("count", text.Formatter.Count(count)));

    /// <summary>
    /// Carries one drawn report between the per-report methods, Compared, Notices and Project.
    /// Columns, rows, totals and tiles come from the constructor. Notices, RolledUp and NotCompared
    /// are optional init values that default to empty, false and empty.
    /// </summary>
    private sealed record Projection : IEquatable<Projection>
    {
        public Projection(
            IReadOnlyList<ReportColumn> Columns,
            IReadOnlyList<ReportRow> Rows,
            ReportRow Totals,
            IReadOnlyList<ReportTile> Tiles)
        {
            this.Columns = Columns;
            this.Rows = Rows;
            this.Totals = Totals;
            this.Tiles = Tiles;
        }
        private IReadOnlyList<ReportColumn> _Columns;

        public IReadOnlyList<ReportColumn> Columns { get => _Columns; init => _Columns = value; }
        private IReadOnlyList<ReportRow> _Rows;

        public IReadOnlyList<ReportRow> Rows { get => _Rows; init => _Rows = value; }
        private ReportRow _Totals;

        public ReportRow Totals { get => _Totals; init => _Totals = value; }
        private IReadOnlyList<ReportTile> _Tiles;

        public IReadOnlyList<ReportTile> Tiles { get => _Tiles; init => _Tiles = value; }
        private IReadOnlyList<string> _Notices = Array.Empty<string>();

        public IReadOnlyList<string> Notices { get => _Notices; init => _Notices = value; }
        private bool _RolledUp;

        public bool RolledUp { get => _RolledUp; init => _RolledUp = value; }
        private IReadOnlyCollection<int> _NotCompared = Array.Empty<int>();
        /// <summary>Indices of tiles that the earlier-period run must not fill in, because
        /// their figures are anchored on today rather than on the selected range.</summary>
        public IReadOnlyCollection<int> NotCompared { get => _NotCompared; init => _NotCompared = value; }

        /// <summary>
        /// Deconstructs only the four constructor values, not the optional notices, roll-up flag or
        /// NotCompared indices.
        /// </summary>
        public void Deconstruct(out IReadOnlyList<ReportColumn> Columns, out IReadOnlyList<ReportRow> Rows, out ReportRow Totals, out IReadOnlyList<ReportTile> Tiles)
        {
            Columns = this.Columns;
            Rows = this.Rows;
            Totals = this.Totals;
            Tiles = this.Tiles;
        }
    }

}
