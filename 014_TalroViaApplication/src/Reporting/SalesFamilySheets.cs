/*
 * Builds display sheets for the sales reports: a list of single sales, and grouped sheets by day,
 * product, category or brand, cashier, payment method and clock hour. Each grouped builder first
 * chooses its columns from what the report carries (tax, returns, cost). It then turns every group
 * row into cells through one local cell builder, and runs the total row through that same builder
 * so the totals line up under the columns. The sheet comes from ReportSheets.Of, and the totals,
 * tiles and notices are set on it with a with expression. Compared later copies figures from an
 * earlier sheet onto matching tiles, and shared helpers format amounts, shares and margins,
 * rounding percentages to three places of the fraction.
 */
using System.Collections.Immutable;
using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Reporting;

/// <summary>The SalesFamilySheets slice of the sales family.</summary>
[EditionFeature(Feature.CoreTill)]
internal static class SalesFamilySheets
{
    /// <summary>
    /// The windows are half-open hour ranges: evening counts hours 17, 18, 19 and 20, and hour 21
    /// itself falls outside it.
    /// </summary>
    private const int EveningFrom = 17;
    private const int EveningTo = 21;
    /// <summary>
    /// Lunch covers hours 12, 13 and 14; the end hour is only used for the tile's label.
    /// </summary>
    private const int LunchFrom = 12;
    private const int LunchTo = 15;

    /// <summary>
    /// Cells for one Daily row or its total row, in the same order as the columns Daily builds; the
    /// tax and returns flags must be the ones Daily used for its headers, or the cells shift under
    /// the wrong columns. When a day is given, the label cell also carries that date; the total row
    /// passes none and gets a plain text label.
    /// </summary>
    private static List<ReportCell> DailyCells(
        SalesGroupRow row,
        bool tax,
        bool returns,
        string label,
        ReportText text,
        DateOnly? day = null)
    {
        var cells = new List<ReportCell>(5)
        {
            day is { } opened ? ReportCell.OfDay(label, opened) : ReportCell.Of(label),
            ReportCell.Of(
                text.Formatter.Count(row.Transactions),
                row.Transactions),
            ReportCell.Of(text.Formatter.Count(row.Items), row.Items),
            Amount(row.Gross, text),
            Amount(row.Discounts, text),
        };
        // The tax cell sits between discounts and returns, matching where Daily inserts the tax
        // header.
        if (tax)
        {
            cells.Add(Amount(row.Tax, text));
        }

        // A row with no returns figure still gets an empty cell while the column is shown, which
        // keeps later cells in place. The figure is negated for display, so a Returns of 12.50
        // reads -12.50.
        if (returns)
        {
            cells.Add(row.Returns is { } refunded
                ? Amount(-refunded, text)
                : ReportCell.Empty);
        }

        // Net after returns and the average sale always close the row, whatever optional columns
        // came before.
        cells.Add(Amount(row.NetOfReturns, text));
        cells.Add(Amount(row.AverageNetSale, text));
        return cells;
    }

    /// <summary>
    /// Label for a day row: empty when the row has no day, the plain business date for a closed
    /// day, and for the day still open the date followed by an "until" phrase holding the report's
    /// generation time, which marks that row as partial.
    /// </summary>
    private static string DayLabel(DateOnly? day, DateOnly? open, ReportText text)
    {
        if (day is not { } opened)
        {
            return string.Empty;
        }

        var date = text.Formatter.BusinessDate(opened);
        // A null open day never equals a real date, so every row then gets the plain date.
        if (open != opened)
        {
            return date;
        }

        // Placeholders are swapped with ordinal comparison, so only the exact {time} token is
        // replaced.
        var until = text.Of("reports.sales.row.until")
            .Replace(
                "{time}",
                text.Formatter.TimeOf(text.GeneratedAt),
                StringComparison.Ordinal);
        return $"{date} {until}";
    }

    /// <summary>
    /// Notice text for a category or brand sheet whose split may not match the period: with no
    /// recorded snapshot date it names the missing history; otherwise it states the changeover and
    /// puts the snapshot's business date into {date}.
    /// </summary>
    private static string ChangeoverNotice(
        SalesGroupReport report,
        bool brand,
        ReportText text)
    {
        if (report.SnapshotFrom is not { } snapshot)
        {
            return text.Of(brand
                ? "reports.sales.notice.no-snapshot-brand"
                : "reports.sales.notice.no-snapshot-category");
        }

        return text.Of(brand
                ? "reports.sales.notice.changeover-brand"
                : "reports.sales.notice.changeover-category")
            .Replace(
                "{date}",
                text.Formatter.BusinessDate(snapshot),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Appends the optional cost, profit and margin cells to a product or category row. Nothing is
    /// added when cost is off, so these cells appear exactly when the caller added the three
    /// matching headers. An unknown row cost gives an empty cost cell.
    /// </summary>
    private static void AddCost(
        List<ReportCell> cells,
        bool cost,
        bool profit,
        Money? rowCost,
        Money taxable,
        ReportText text)
    {
        if (!cost)
        {
            return;
        }

        cells.Add(rowCost is { } value ? Amount(value, text) : ReportCell.Empty);
        if (profit)
        {
            // ProfitCells returns cost, profit and margin; the cost cell was already added just
            // above, so only entries 1 and 2 are taken.
            var profitCells = ProfitCells(rowCost, taxable, text);
            cells.Add(profitCells[1]);
            cells.Add(profitCells[2]);
        }
    }

    /// <summary>
    /// Clock range for one hour, its end wrapping at midnight: hour 23 gives a range from 23:00 to
    /// 0:00, because (23 + 1) % 24 is 0.
    /// </summary>
    private static string HourLabel(int hour, ReportText text) =>
        text.Of("reports.sales.hour.range")
            .Replace("{from}", ClockLabel(hour, text), StringComparison.Ordinal)
            .Replace("{to}", ClockLabel((hour + 1) % 24, text), StringComparison.Ordinal);

    /// <summary>
    /// The date and zero offset are fixed filler that give the formatter a timestamp carrying only
    /// the hour; hour must lie in 0 to 23, or TimeOnly throws.
    /// </summary>
    private static string ClockLabel(int hour, ReportText text) =>
        text.Formatter.LocalTime(new DateTimeOffset(new DateOnly(2000, 1, 1), new TimeOnly(hour, 0), TimeSpan.Zero));

    /// <summary>
    /// A text tile naming an hour range, with a caption holding that hour's net after returns and
    /// its number of sales. Its Number is null, so Compared never attaches a previous figure to it.
    /// </summary>
    private static ReportTile HourTile(
        ReportText text,
        string label,
        int hour,
        SalesGroupRow row) =>
        new(
            text.Of(label),
            HourLabel(hour, text),
            Number: null,
            Kind: ReportCellKind.Text)
        {
            Caption = text.Of("reports.sales.caption.hour").Replace(
                "{amount}",
                text.Formatter.Amount(row.NetOfReturns),
                StringComparison.Ordinal).Replace(
                    "{sales}",
                    text.Formatter.Count(row.Transactions),
                    StringComparison.Ordinal),
        };

    /// <summary>
    /// Adds a tile with the share of the period's net after returns taken in the hours from up to,
    /// but not including, to. Hours with no group row add nothing to the sum. Example: a whole of
    /// 1000.00 with lunch hours netting 250.00 gives 0.25, shown as a percent and kept as the
    /// tile's number.
    /// </summary>
    private static void AddWindowTile(
        List<ReportTile> tiles,
        ReportText text,
        string label,
        Dictionary<int, SalesGroupRow> byHour,
        int from,
        int to,
        Money whole)
    {
        // With a zero or negative whole, a share would be undefined or misleading, so the tile is
        // left out altogether.
        if (whole.ScaledUnits <= 0)
        {
            return;
        }

        // The sum is kept in scaled units so the whole window adds up exactly before the single
        // division.
        long sum = 0;
        for (var hour = from; hour < to; hour++)
        {
            if (byHour.TryGetValue(hour, out var row))
            {
                sum += row.NetOfReturns.ScaledUnits;
            }
        }

        var fraction = (decimal)sum / whole.ScaledUnits;
        tiles.Add(new ReportTile(
            text.Of(label)
                .Replace("{from}", ClockLabel(from, text), StringComparison.Ordinal)
                .Replace("{to}", ClockLabel(to, text), StringComparison.Ordinal),
            PercentText(fraction, text),
            fraction,
            ReportCellKind.Percent));
    }

    /// <summary>
    /// Cells for one cashier row or the cashier total, in the order of the Cashiers columns: no tax
    /// column, optional negated returns, net, average and finally the share of the whole period.
    /// </summary>
    private static List<ReportCell> CashierCells(
        string label,
        SalesGroupRow row,
        bool returns,
        Money whole,
        ReportText text)
    {
        var cells = new List<ReportCell>(5)
        {
            ReportCell.Of(label),
            ReportCell.Of(
                text.Formatter.Count(row.Transactions),
                row.Transactions),
            ReportCell.Of(text.Formatter.Count(row.Items), row.Items),
            Amount(row.Gross, text),
            Amount(row.Discounts, text),
        };
        if (returns)
        {
            cells.Add(row.Returns is { } refunded ? Amount(-refunded, text) : ReportCell.Empty);
        }

        cells.Add(Amount(row.NetOfReturns, text));
        cells.Add(Amount(row.AverageNetSale, text));
        cells.Add(ShareCell(row.NetOfReturns, whole, text));
        return cells;
    }

    /// <summary>
    /// Sheet listing single sales, one row per sale, with a drill from each row to that sale in the
    /// sales history. The totals row and RowsFound use the count of sales in the whole set, so they
    /// still give the full figure when the listed rows are truncated.
    /// </summary>
    internal static ReportSheet SalesList(
        ReportDefinition definition,
        SalesDetailReport report,
        ReportText text)
    {
        var total = report.Total;
        // Eight columns; every sale row and the totals row must supply eight cells in this order.
        IReadOnlyList<ReportColumn> columns =
        [
            new ReportColumn(text.Of("reports.port.column.sale"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.port.column.date"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.sales.column.time"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.port.column.customer"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.port.column.cashier"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.port.column.items"), ReportCellKind.Count),
            new ReportColumn(text.Of("reports.sales.column.paid-with"), ReportCellKind.Text),
            new ReportColumn(text.Of("reports.port.column.total"), ReportCellKind.Money),
        ];

        var rows = new List<ReportRow>();
        foreach (var sale in report.Sales)
        {
            // The date cell shows the business date but carries the UTC occurrence time as its
            // value, and the time column formats that same instant.
            rows.Add(new ReportRow(
                    [
                        ReportCell.Of(sale.Number),
                        ReportCell.Of(
                            text.Formatter.BusinessDate(sale.BusinessDay),
                            sale.OccurredAtUtc),
                        ReportCell.Of(text.Formatter.TimeOf(sale.OccurredAtUtc)),
                        ReportCell.Of(sale.CustomerName),
                        ReportCell.Of(sale.CashierName),
                        ReportCell.Of(text.Formatter.Count(sale.Items), sale.Items),
                        ReportCell.Of(string.Join(", ", sale.Methods)),
                        Amount(sale.Net, text),
                    ])
                {
                    // The sale id is written in the hyphenated "D" form with the invariant
                    // culture, so the drill key does not depend on the reader's culture.
                    Drill = new ReportRowDrill(ReportTarget.SalesHistory,
                        sale.SaleUid.ToString("D", CultureInfo.InvariantCulture)),
                });
        }

        var notices = new List<string>();
        if (report.Truncated)
        {
            notices.Add(text.Of("reports.port.notice.truncated"));
        }

        // A single notice covers both voided and superseded sales that were left out.
        if (report.VoidedExcluded > 0 || report.SupersededExcluded > 0)
        {
            notices.Add(text.Of("reports.port.notice.voided-excluded"));
        }

        // The same headline tiles HeadlineTiles gives a grouped sheet, built here from the detail
        // report's total.
        var tiles = new List<ReportTile>(3)
        {
            Tile(text, "reports.sales.tile.net-sales", total.NetOfReturns, upIsGood: true,
                captionKey: "reports.sales.caption.net-after-returns"),
            new(
                text.Of("reports.sales.tile.number-of-sales"),
                text.Formatter.Count(total.Transactions),
                total.Transactions,
                ReportCellKind.Count),
            Tile(text, "reports.sales.tile.average-sale", total.AverageNetSale, upIsGood: true),
        };
        if (total.Returns is { } refunded)
        {
            tiles.Add(Tile(text, "reports.sales.tile.returns", refunded, upIsGood: false));
        }

        // Cash, card and voucher are not separate numbers on a sale — one sale may carry
        // cash, card and a voucher together; those per-method amounts are _cashier-shift-detail_.
        IReadOnlyList<ReportCell> totals =
        [
            ReportCell.Of(
                text.Of("reports.sales.total.sales").Replace(
                    "{count}",
                    text.Formatter.Count(report.SalesInWholeSet),
                    StringComparison.Ordinal)),
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Empty,
            ReportCell.Of(text.Formatter.Count(total.Items), total.Items),
            ReportCell.Empty,
            Amount(total.Net, text),
        ];
        // The base sheet carries the definition, range, columns, rows and notices; the with
        // expression adds the totals row, tiles and whole-set count.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
            RowsFound = report.SalesInWholeSet,
        };
    }

    /// <summary>
    /// Sales day by day: one row per business day, the day still trading marked as
    /// partial, with the period's headline tiles.
    /// </summary>
    internal static ReportSheet Daily(
        ReportDefinition definition,
        SalesGroupReport report,
        ReportText text)
    {
        // Tax gets a column when the total or any listed day has non-zero tax, and returns get one
        // only when the total carries a returns figure.
        var total = report.Total;
        var tax = Shows(report, row => row.Tax.ScaledUnits != 0);
        var returns = total.Returns is not null;

        // Fixed leading columns; the tax and returns columns are inserted before net sales and the
        // average, in the order DailyCells writes them.
        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.sales.column.day"), ReportCellKind.Date),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.port.column.items"), ReportCellKind.Count),
            new(text.Of("reports.port.column.gross"), ReportCellKind.Money),
            new(text.Of("reports.port.column.discounts"), ReportCellKind.Money),
        };
        if (tax)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.tax"), ReportCellKind.Money));
        }

        if (returns)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.returns"), ReportCellKind.Money));
        }

        columns.Add(new ReportColumn(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money));
        columns.Add(new ReportColumn(text.Of("reports.sales.column.average-sale"), ReportCellKind.Money));

        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // Each group's ordinal is turned back into the day it stands for, which both labels
            // the row and, via DayLabel, marks the open business day.
            var day = SalesGroupings.PeriodStart(SalesGrouping.Day, row.Ordinal);
            rows.Add(new ReportRow(DailyCells(row, tax, returns, DayLabel(day, report.OpenBusinessDay, text), text, day)));
        }

        // The total row's label counts every day in the whole set, not just the listed ones, and
        // its first cell carries no date.
        var totals = DailyCells(total, tax, returns, Counted(text, "reports.sales.total.days", report.GroupsInWholeSet), text);
        return ReportSheets.Of(definition, report.Range, columns, rows, text, Notices(report, returns, text)) with
        {
            Totals = new ReportRow(totals),
            Tiles = HeadlineTiles(total, text),
        };
    }

    /// <summary>
    /// Sales by product: what each product sold, with cost and profit beside it where
    /// the reader may see cost, and each product's share of the period.
    /// </summary>
    internal static ReportSheet Product(
        ReportDefinition definition,
        SalesGroupReport report,
        ReportText text)
    {
        // The period's net after returns is the denominator of every share cell.
        var total = report.Total;
        var whole = total.NetOfReturns;
        // Cost, profit and margin appear only when the report's cost status is Projected; any
        // other status leaves those three columns out.
        var cost = report.CostStatus == CostAvailability.Projected;

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.port.column.product"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.code"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.sold"), ReportCellKind.Quantity),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money),
        };
        if (cost)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.cost"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.sales.column.profit"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.port.column.margin"), ReportCellKind.Percent));
        }

        columns.Add(new ReportColumn(text.Of("reports.sales.column.share"), ReportCellKind.Percent));

        // Builds the cells for a product row and, below, for the total row, so both follow the
        // same column layout including the optional cost cells.
        List<ReportCell> Cells(string label, string code, SalesGroupRow row)
        {
            var cells = new List<ReportCell>
            {
                ReportCell.Of(label),
                ReportCell.Of(code),
                QuantityCell(row.NetQuantity, text),
                ReportCell.Of(text.Formatter.Count(row.Transactions), row.Transactions),
                Amount(row.NetOfReturns, text),
            };
            // Profit is always asked for here; AddCost still adds nothing while cost is off.
            AddCost(cells, cost, profit: true, row.NetCost, row.NetTaxable, text);
            cells.Add(ShareCell(row.NetOfReturns, whole, text));
            return cells;
        }

        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // The unnamed group gathering everything past the listed products reads as all other
            // products.
            rows.Add(new ReportRow(Cells(
                RestLabel(row, "reports.sales.row.all-other-products", text),
                row.Code,
                row)));
        }

        // The totals row has no product code, and its label counts products in the whole set.
        var totals = Cells(Counted(text, "reports.sales.total.products", report.GroupsInWholeSet), string.Empty, total);
        // Units of different products do not add up, so the sold column stays empty on the total.
        totals[2] = ReportCell.Empty;

        var tiles = HeadlineTiles(total, text);
        // The best seller tile names the top listed product by net after returns; its caption
        // leaves {sold} blank when that product's quantity is unspecified.
        if (BestOf(report) is { } best)
        {
            tiles.Add(new ReportTile(
                text.Of("reports.sales.tile.best-seller"),
                best.Label,
                Number: null,
                Kind: ReportCellKind.Text)
            {
                Caption = text.Of("reports.sales.caption.best-seller")
                    .Replace("{amount}", text.Formatter.Amount(best.NetOfReturns), StringComparison.Ordinal)
                    .Replace("{sold}", best.NetQuantity.IsSpecified ? text.Formatter.Quantity(best.NetQuantity) : string.Empty, StringComparison.Ordinal),
            });
        }

        // The returns-filtered notice depends on the total carrying a returns figure, the same
        // test the other grouped sheets use.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, Notices(report, total.Returns is not null, text)) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Sales by category or by brand: each one's net sales and share, with profit where
    /// the reader may see it, and a notice where the split changed during the period.
    /// </summary>
    internal static ReportSheet Category(
        ReportDefinition definition,
        SalesGroupReport report,
        bool profit,
        ReportText text)
    {
        // One builder serves both groupings; the brand flag swaps the column header, the rest
        // label, the total label, the tile, the notice keys and the title.
        var brand = report.Grouping == SalesGrouping.Brand;
        var total = report.Total;
        var whole = total.NetOfReturns;
        // Cost columns need both the caller's profit flag and a Projected cost status.
        var cost = profit && report.CostStatus == CostAvailability.Projected;

        var columns = new List<ReportColumn>
        {
            new(text.Of(brand ? "reports.port.column.brand" : "reports.port.column.category"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money),
        };
        if (cost)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.cost"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.sales.column.profit"), ReportCellKind.Money));
            columns.Add(new ReportColumn(text.Of("reports.port.column.margin"), ReportCellKind.Percent));
        }

        columns.Add(new ReportColumn(text.Of("reports.sales.column.share"), ReportCellKind.Percent));

        // Shared cell builder for category or brand rows and their total, including the optional
        // cost, profit and margin cells.
        List<ReportCell> Cells(string label, SalesGroupRow row)
        {
            var cells = new List<ReportCell>
            {
                ReportCell.Of(label),
                ReportCell.Of(text.Formatter.Count(row.Transactions), row.Transactions),
                Amount(row.NetOfReturns, text),
            };
            AddCost(cells, cost, profit: true, row.NetCost, row.NetTaxable, text);
            cells.Add(ShareCell(row.NetOfReturns, whole, text));
            return cells;
        }

        // A product with none reads "No brand"/"No category"; the store keys other items apart.
        var rest = brand ? "products.form.brand-none" : "products.form.category-none";
        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // The other-items group is picked out by its report key and gets its own label; an
            // unnamed group reads as no brand or no category.
            rows.Add(new ReportRow(Cells(row.KeyUid == Sales.OtherItems.ReportKey ? text.Of("reports.sales.row.other-item-lines") : RestLabel(row, rest, text), row)));
        }

        // The count names brands or categories, so the other items' group is not one of them.
        var named = report.GroupsInWholeSet - (report.Groups.Any(row => row.KeyUid == Sales.OtherItems.ReportKey) ? 1 : 0);
        var totals = Cells(
            Counted(text, brand ? "reports.sales.total.brands" : "reports.sales.total.categories", named),
            total);

        var tiles = HeadlineTiles(total, text);
        if (BestOf(report) is { } top)
        {
            tiles.Add(new ReportTile(
                text.Of(brand ? "reports.sales.tile.top-brand" : "reports.sales.tile.top-category"),
                top.Label,
                Number: null,
                Kind: ReportCellKind.Text)
            {
                Caption = ShareCaption("reports.sales.caption.net-after-returns", top.NetOfReturns, whole, text),
            });
        }

        var notices = Notices(report, total.Returns is not null, text);
        // The split is the one recorded at sale time, else the product's own; a period that began
        // before the first recorded split, or that crosses a changeover, says so where sales show
        // under other.
        if ((report.SnapshotFrom is not { } snapshot || snapshot > report.Range.From)
            && report.GroupedFromTodaysCatalogue
            && report.Groups.Any(row => string.IsNullOrEmpty(row.Label)))
        {
            notices.Add(ChangeoverNotice(report, brand, text));
        }

        // The brand variant gets its own title; categories keep the definition's name.
        return ReportSheets.Of(definition, report.Range, columns, rows, text, notices) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
            Title = text.Of(brand ? "reports.sales.variant.brand" : definition.NameKey),
        };
    }

    /// <summary>
    /// Sales by cashier: what each cashier sold and their share of the period.
    /// </summary>
    internal static ReportSheet Cashiers(
        ReportDefinition definition,
        SalesGroupReport report,
        ReportText text)
    {
        var total = report.Total;
        var whole = total.NetOfReturns;
        // As in Daily, returns get a column only when the total carries a returns figure, and
        // CashierCells reads the same flag.
        var returns = total.Returns is not null;

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.port.column.cashier"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.port.column.items"), ReportCellKind.Count),
            new(text.Of("reports.port.column.gross"), ReportCellKind.Money),
            new(text.Of("reports.port.column.discounts"), ReportCellKind.Money),
        };
        if (returns)
        {
            columns.Add(new ReportColumn(text.Of("reports.port.column.returns"), ReportCellKind.Money));
        }

        columns.Add(new ReportColumn(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money));
        columns.Add(new ReportColumn(text.Of("reports.sales.column.average-sale"), ReportCellKind.Money));
        columns.Add(new ReportColumn(text.Of("reports.sales.column.share"), ReportCellKind.Percent));

        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // The unnamed group reads as all other cashiers.
            rows.Add(new ReportRow(CashierCells(RestLabel(row, "reports.sales.row.all-other-cashiers", text), row, returns, whole, text)));
        }

        // The total row's share cell compares the total with itself, so it shows the full share
        // whenever the whole is non-zero.
        var totals = CashierCells(Counted(text, "reports.sales.total.cashiers", report.GroupsInWholeSet), total, returns, whole, text);

        var tiles = HeadlineTiles(total, text);
        if (BestOf(report) is { } top)
        {
            tiles.Add(new ReportTile(
                text.Of("reports.sales.tile.top-cashier"),
                top.Label,
                Number: null,
                Kind: ReportCellKind.Text)
            {
                Caption = ShareCaption("reports.sales.caption.net-after-returns", top.NetOfReturns, whole, text),
            });
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, Notices(report, returns, text)) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Sales by payment method: what each method took and paid back. A sale taken
    /// against credit is paid on no till method, so its bucket reads as against debt.
    /// </summary>
    internal static ReportSheet Methods(
        ReportDefinition definition,
        SalesGroupReport report,
        ReportText text)
    {
        // Here net sales before returns is what each method took, and the returns figure is what
        // it paid back.
        var total = report.Total;
        var whole = total.NetOfReturns;

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.port.column.method"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.payments"), ReportCellKind.Count),
            new(text.Of("reports.sales.column.taken"), ReportCellKind.Money),
            new(text.Of("reports.sales.column.paid-back"), ReportCellKind.Money),
            new(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money),
            new(text.Of("reports.sales.column.share"), ReportCellKind.Percent),
        };

        // Paid back is shown as it stands, not negated as in the daily and cashier sheets, and it
        // stays empty where a method has no returns figure.
        List<ReportCell> Cells(string label, SalesGroupRow row) =>
        [
            ReportCell.Of(label),
            ReportCell.Of(text.Formatter.Count(row.Transactions), row.Transactions),
            Amount(row.Net, text),
            row.Returns is { } back ? Amount(back, text) : ReportCell.Empty,
            Amount(row.NetOfReturns, text),
            ShareCell(row.NetOfReturns, whole, text),
        ];

        var rows = new List<ReportRow>();
        foreach (var row in report.Groups)
        {
            // A group with no method label is the credit bucket and reads as against debt.
            rows.Add(new ReportRow(Cells(RestLabel(row, "reports.sales.row.against-debt", text), row)));
        }

        var totals = Cells(Counted(text, "reports.sales.total.methods", report.GroupsInWholeSet), total);
        // Shares of the whole add up to the whole, so the total says nothing in that column.
        totals[^1] = ReportCell.Empty;

        // Payment sheets use their own tiles, taken and paid back, in place of the headline tiles.
        var tiles = new List<ReportTile>
        {
            Tile(text, "reports.sales.tile.taken", total.Net, upIsGood: true),
        };
        if (total.Returns is { } paidBack)
        {
            tiles.Add(Tile(text, "reports.sales.tile.paid-back", paidBack, upIsGood: false));
        }

        return ReportSheets.Of(definition, report.Range, columns, rows, text, Notices(report, total.Returns is not null, text)) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
        };
    }

    /// <summary>
    /// Sales by hour of the day: each clock hour's trade, with the busiest and quietest
    /// hours and the lunch and evening windows' share of the day.
    /// </summary>
    internal static ReportSheet Hourly(
        ReportDefinition definition,
        SalesGroupReport report,
        ReportText text)
    {
        // Shares, the window tiles and the total row all measure against the period's net after
        // returns.
        var total = report.Total;
        var whole = total.NetOfReturns;

        var columns = new List<ReportColumn>
        {
            new(text.Of("reports.port.column.hour"), ReportCellKind.Text),
            new(text.Of("reports.sales.column.number-of-sales"), ReportCellKind.Count),
            new(text.Of("reports.port.column.items"), ReportCellKind.Count),
            new(text.Of("reports.sales.column.net-sales"), ReportCellKind.Money),
            new(text.Of("reports.sales.column.average-sale"), ReportCellKind.Money),
            new(text.Of("reports.sales.column.share"), ReportCellKind.Percent),
        };

        List<ReportCell> Cells(string label, SalesGroupRow row) =>
        [
            ReportCell.Of(label),
            ReportCell.Of(text.Formatter.Count(row.Transactions), row.Transactions),
            ReportCell.Of(text.Formatter.Count(row.Items), row.Items),
            Amount(row.NetOfReturns, text),
            Amount(row.AverageNetSale, text),
            ShareCell(row.NetOfReturns, whole, text),
        ];

        // The hours are listed in clock order whatever order the store returned them in.
        var byHour = new Dictionary<int, SalesGroupRow>();
        foreach (var row in report.Groups)
        {
            // The group ordinal is read as the clock hour; a repeated ordinal replaces the earlier
            // row with the later one.
            byHour[(int)row.Ordinal] = row;
        }

        var rows = new List<ReportRow>();
        // Rows are emitted in ascending clock order from 0 to 23, listing only the hours present.
        foreach (var (hour, row) in byHour.OrderBy(pair => pair.Key))
        {
            rows.Add(new ReportRow(Cells(HourLabel(hour, text), row)));
        }

        var totals = Cells(Counted(text, "reports.sales.total.hours", report.GroupsInWholeSet), total);
        // As in Methods, the total's share cell is blanked.
        totals[^1] = ReportCell.Empty;

        var tiles = HeadlineTiles(total, text);
        // Only hours that traded compete for busiest and quietest; ties go to the earlier hour.
        var traded = byHour.Where(pair => pair.Value.Transactions > 0).OrderBy(pair => pair.Key).ToList();
        if (traded.Count > 0)
        {
            // A later hour replaces the current pick only on a strictly higher net, and hours are
            // in clock order, so ties go to the earlier hour: two hours of 300.00 at 10 and 14
            // make 10 the busiest.
            var busiest = traded.Aggregate((best, next) =>
                next.Value.NetOfReturns.ScaledUnits > best.Value.NetOfReturns.ScaledUnits ? next : best);
            // The same strict comparison picks the quietest, so among equal nets the earliest hour
            // wins; with one traded hour, that hour is both busiest and quietest.
            var quietest = traded.Aggregate((low, next) =>
                next.Value.NetOfReturns.ScaledUnits < low.Value.NetOfReturns.ScaledUnits ? next : low);
            tiles.Add(HourTile(text, "reports.sales.tile.busiest-hour", busiest.Key, busiest.Value));
            tiles.Add(HourTile(text, "reports.sales.tile.quietest-hour", quietest.Key, quietest.Value));
        }

        // The window tiles come after the hour tiles and are skipped when the period's net is not
        // positive.
        AddWindowTile(tiles, text, "reports.sales.tile.lunch", byHour, LunchFrom, LunchTo, whole);
        AddWindowTile(tiles, text, "reports.sales.tile.evening", byHour, EveningFrom, EveningTo, whole);

        return ReportSheets.Of(definition, report.Range, columns, rows, text, Notices(report, total.Returns is not null, text)) with
        {
            Totals = new ReportRow(totals),
            Tiles = tiles,
        };
    }

    /// <summary>The three headline tiles every grouped sheet opens with: net sales after
    /// returns, the number of sales, and the average sale, with returns beside them when the
    /// period carries a returns figure.</summary>
    private static List<ReportTile> HeadlineTiles(SalesGroupRow total, ReportText text)
    {
        // Money tiles carry their amount as a number, so Compared can pair them with the same
        // tiles of an earlier period.
        var tiles = new List<ReportTile>
        {
            Tile(text, "reports.sales.tile.net-sales", total.NetOfReturns, upIsGood: true,
                captionKey: "reports.sales.caption.net-after-returns"),
            new(
                text.Of("reports.sales.tile.number-of-sales"),
                text.Formatter.Count(total.Transactions),
                total.Transactions,
                ReportCellKind.Count),
            Tile(text, "reports.sales.tile.average-sale", total.AverageNetSale, upIsGood: true),
        };
        if (total.Returns is { } refunded)
        {
            tiles.Add(Tile(text, "reports.sales.tile.returns", refunded, upIsGood: false));
        }

        return tiles;
    }

    /// <summary>Whether any group, or the total, carries the figure the test looks for.</summary>
    private static bool Shows(SalesGroupReport report, Func<SalesGroupRow, bool> test) =>
        test(report.Total) || report.Groups.Any(test);

    /// <summary>The group that sold the most after returns, or <c>null</c> where none sold.
    /// A group without a label (a rolled-up rest) never wins.</summary>
    private static SalesGroupRow? BestOf(SalesGroupReport report)
    {
        // Groups are scanned in report order and a later one wins only on a strictly larger net,
        // so the first of equal leaders is kept; groups with zero or negative net never qualify.
        SalesGroupRow? best = null;
        foreach (var row in report.Groups)
        {
            if (string.IsNullOrEmpty(row.Label) || row.NetOfReturns.ScaledUnits <= 0)
            {
                continue;
            }

            if (best is not { } current || row.NetOfReturns.ScaledUnits > current.NetOfReturns.ScaledUnits)
            {
                best = row;
            }
        }

        return best;
    }

    /// <summary>A group's own label, or the rest caption for the unnamed group that gathers
    /// everything past the listed ones.</summary>
    private static string RestLabel(SalesGroupRow row, string restKey, ReportText text) =>
        string.IsNullOrEmpty(row.Label) ? text.Of(restKey) : row.Label;

    /// <summary>A count total, "{count} days" and the like.</summary>
    private static string Counted(ReportText text, string key, int count) =>
        text.Of(key).Replace("{count}", text.Formatter.Count(count), StringComparison.Ordinal);

    /// <summary>
    /// Notices for grouped sheets, in this order: truncation, returns filtered out when the returns
    /// figure is missing, and cost not folded in when the cost status is NotProjected.
    /// </summary>
    private static List<string> Notices(SalesGroupReport report, bool returnsShown, ReportText text)
    {
        var notices = new List<string>();
        if (report.Truncated)
        {
            notices.Add(text.Of("reports.port.notice.truncated"));
        }

        if (!returnsShown)
        {
            notices.Add(text.Of("reports.sales.notice.returns-filtered"));
        }

        if (report.CostStatus == CostAvailability.NotProjected)
        {
            notices.Add(text.Of("reports.port.notice.cost-not-folded"));
        }

        return notices;
    }

    /// <summary>
    /// Returns the current sheet with each numeric tile given the number of the first earlier tile
    /// bearing the same label text. Tiles are matched by their displayed label, so both sheets must
    /// come from the same text; tiles with no match, and text tiles without a number, are left
    /// unchanged. Everything else on the current sheet is kept as it is.
    /// </summary>
    internal static ReportSheet Compared(ReportSheet now, ReportSheet before)
    {
        var tiles = new List<ReportTile>();
        foreach (var tile in now.Tiles)
        {
            decimal? previous = null;
            foreach (var old in before.Tiles)
            {
                if (old.Label == tile.Label && old.Number is { } s && tile.Number is not null)
                {
                    previous = s;
                    break;
                }
            }

            tiles.Add(previous is { } value ? tile with { Previous = value } : tile);
        }

        return now with
        {
            Tiles = tiles,
        };
    }

    /// <summary>
    /// The fraction is rounded to three places, half away from zero, before formatting: 0.12345
    /// becomes 0.123, and 0.0125 becomes 0.013.
    /// </summary>
    private static string PercentText(decimal fraction, ReportText text) =>
        text.Formatter.Percent(decimal.Round(fraction, 3, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A zero whole yields the text for zero percent instead of dividing; used in captions, where
    /// some text is always needed.
    /// </summary>
    private static string SharePercent(Money part, Money whole, ReportText text) =>
        whole.ScaledUnits == 0
            ? PercentText(0, text)
            : PercentText((decimal)part.ScaledUnits / whole.ScaledUnits, text);

    private static string ShareCaption(string key, Money part, Money whole, ReportText text) =>
        text.Of(key).Replace(
            "{share}",
            SharePercent(part, whole, text),
            StringComparison.Ordinal);

    /// <summary>
    /// Money tile whose number is the amount as a decimal, which Compared needs to attach a
    /// previous figure. UpIsGood is passed through with the tile, and a caption is set only when a
    /// key is given.
    /// </summary>
    private static ReportTile Tile(ReportText text, string label, Money value, bool upIsGood, string? captionKey = null) =>
        new(
            text.Of(label),
            text.Formatter.Amount(value),
            value.ToDecimal(),
            ReportCellKind.Money,
            Previous: null,
            UpIsGood: upIsGood)
        {
            Caption = captionKey is null ? null : text.Of(captionKey),
        };

    /// <summary>
    /// The cell shows plain amount text and carries the Money itself as its value.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text) =>
        ReportCell.Of(text.Formatter.AmountPlain(amount), amount);

    private static Money Zero(SalesGroupRow like) =>
        Money.Zero(like.Net.Currency);

    /// <summary>
    /// An unspecified quantity gives an empty cell rather than a zero.
    /// </summary>
    private static ReportCell QuantityCell(Quantity quantity, ReportText text) =>
        quantity.IsSpecified
            ? ReportCell.Of(text.Formatter.Quantity(quantity), quantity.ToDecimal())
            : ReportCell.Empty;

    /// <summary>
    /// Unlike SharePercent, a zero whole gives an empty cell here. Example: a part of 250.00 out of
    /// 1000.00 gives 0.25, shown as a percent and kept as the cell's value.
    /// </summary>
    private static ReportCell ShareCell(Money part, Money whole, ReportText text)
    {
        if (whole.ScaledUnits == 0)
        {
            return ReportCell.Empty;
        }

        var fraction = (decimal)part.ScaledUnits / whole.ScaledUnits;
        return ReportCell.Of(PercentText(fraction, text), fraction);
    }

    /// <summary>
    /// Returns cost, profit and margin cells, all empty when cost is unknown. Profit is the taxable
    /// amount less cost, and margin is profit over taxable: taxable 100.00 with cost 60.00 gives a
    /// profit of 40.00 and a margin of 0.4. With zero taxable, the margin cell is left empty to
    /// avoid dividing by zero.
    /// </summary>
    private static IReadOnlyList<ReportCell> ProfitCells(Money? cost, Money taxable, ReportText text)
    {
        if (cost is not { } paid)
        {
            return [ReportCell.Empty, ReportCell.Empty, ReportCell.Empty];
        }

        var profit = taxable - paid;
        return
        [
            Amount(paid, text),
            Amount(profit, text),
            taxable.ScaledUnits == 0
                ? ReportCell.Empty
                : MarginCell((decimal)profit.ScaledUnits / taxable.ScaledUnits, text),
        ];
    }

    /// <summary>Margin is a fraction, and it rides along as one.</summary>
    private static ReportCell MarginCell(decimal fraction, ReportText text) =>
        ReportCell.Of(PercentText(fraction, text), fraction);
}
