using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Stable catalogue keys for the sales report. Column heads and shell text only; England
/// English wording lives in the front end's single sales text source. Refusal reasons
/// come from the shared report_reason_codes family already bound to that family.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public static class SalesReportText
{
    /// <summary>
    /// Every key below is built on this prefix, so changing it renames every sales key at once and
    /// breaks any catalogue still bound to the old text.
    /// </summary>
    private const string Prefix = "reports.sales.";

    // Column heads.
    public const string ColumnDay = Prefix + "column.day";
    /// <summary>
    /// Column keys are looked up by their exact text; renaming one strands its wording in the front
    /// end's text source rather than failing at build.
    /// </summary>
    public const string ColumnTime = Prefix + "column.time";
    public const string ColumnNumberOfSales = Prefix + "column.number-of-sales";
    public const string ColumnSold = Prefix + "column.sold";
    public const string ColumnNetSales = Prefix + "column.net-sales";
    public const string ColumnAverageSale = Prefix + "column.average-sale";
    public const string ColumnCode = Prefix + "column.code";
    public const string ColumnPaidWith = Prefix + "column.paid-with";
    public const string ColumnProfit = Prefix + "column.profit";
    public const string ColumnShare = Prefix + "column.share";
    public const string ColumnPayments = Prefix + "column.payments";
    public const string ColumnTaken = Prefix + "column.taken";
    public const string ColumnPaidBack = Prefix + "column.paid-back";

    // Roll-up rows.
    public const string RowUntil = Prefix + "row.until";
    /// <summary>
    /// Roll-up rows gather whatever falls past the shown rows, one per breakdown, so each breakdown
    /// names its own remainder.
    /// </summary>
    public const string RowAllOtherProducts = Prefix + "row.all-other-products";
    public const string RowOtherItems = Prefix + "row.other-items";
    public const string RowAllOtherCashiers = Prefix + "row.all-other-cashiers";
    public const string RowAllOtherCategories = Prefix + "row.all-other-categories";
    public const string RowAllOtherBrands = Prefix + "row.all-other-brands";
    /// <summary>
    /// A separate row for money taken against debt, so it is not read as part of any other row.
    /// </summary>
    public const string RowAgainstDebt = Prefix + "row.against-debt";

    // Closing totals.
    public const string TotalDays = Prefix + "total.days";
    /// <summary>
    /// One closing total per breakdown; each counts the rows of its own breakdown, not the sales.
    /// </summary>
    public const string TotalProducts = Prefix + "total.products";
    public const string TotalHours = Prefix + "total.hours";
    public const string TotalCashiers = Prefix + "total.cashiers";
    public const string TotalCategories = Prefix + "total.categories";
    public const string TotalBrands = Prefix + "total.brands";
    public const string TotalMethods = Prefix + "total.methods";
    public const string TotalSales = Prefix + "total.sales";

    /// <summary>Mask-filled composite: the visible span of a selected hour.</summary>
    public const string HourRange = Prefix + "hour.range";

    // Summary tiles. Money and count captions are fixed; the rest are variants.
    public const string TileNetSales = Prefix + "tile.net-sales";
    /// <summary>
    /// These tiles keep fixed captions, as the comment above says; only the tiles carrying a
    /// variant take their word from the mask.
    /// </summary>
    public const string TileNumberOfSales = Prefix + "tile.number-of-sales";
    public const string TileAverageSale = Prefix + "tile.average-sale";
    public const string TileReturns = Prefix + "tile.returns";
    public const string TileProductsSold = Prefix + "tile.products-sold";
    public const string TileProfit = Prefix + "tile.profit";
    public const string TileBestSeller = Prefix + "tile.best-seller";
    public const string TileBusiestHour = Prefix + "tile.busiest-hour";
    public const string TileQuietestHour = Prefix + "tile.quietest-hour";
    public const string TileEvening = Prefix + "tile.evening";
    public const string TileLunch = Prefix + "tile.lunch";
    public const string TileTaken = Prefix + "tile.taken";
    public const string TilePaidBack = Prefix + "tile.paid-back";
    public const string TileTopCashier = Prefix + "tile.top-cashier";
    public const string TileTopCategory = Prefix + "tile.top-category";
    public const string TileTopBrand = Prefix + "tile.top-brand";

    // Tile captions carrying a placeholder.
    public const string CaptionHour = Prefix + "caption.hour";
    /// <summary>
    /// Each caption carries a placeholder the report fills, so the placeholder names must stay as
    /// the wording expects them.
    /// </summary>
    public const string CaptionBestSeller = Prefix + "caption.best-seller";
    public const string CaptionNetAfterReturns = Prefix + "caption.net-after-returns";
    public const string CaptionProfit = Prefix + "caption.profit";

    // The by-variant tiles and columns pick their English word through the mask.
    public const string VariantCategory = Prefix + "variant.category";
    /// <summary>
    /// Holds the same variant word as SalesVariants.Brand; a new variant needs a key here and a
    /// word there.
    /// </summary>
    public const string VariantBrand = Prefix + "variant.brand";

    // The chart's own title.
    public const string ChartTitle = Prefix + "chart.title";

    /// <summary>
    /// The chart's plain words: how much was sold in each hour. The picture cannot carry the
    /// reading and an accessibility reader cannot see it, so these are always filled with the
    /// real day and the real busiest and quietest hours.
    /// </summary>
    public const string ChartSummary = Prefix + "chart.summary";
    /// <summary>
    /// Filled with the real busiest and quietest hours beside the chart summary, so a reader who
    /// cannot see the chart gets the same reading.
    /// </summary>
    public const string ChartBusiest = Prefix + "chart.busiest";
    public const string ChartQuiet = Prefix + "chart.quiet";

    // Closed reasons. One notice per reason, wording filled by the report.
    public const string NoticeReturnsFiltered = Prefix + "notice.returns-filtered";
    /// <summary>
    /// Each notice stands for one closed reason; a new reason needs its own key rather than reusing
    /// the wording of another.
    /// </summary>
    public const string NoticeBeforeReturns = Prefix + "notice.before-returns";
    public const string NoticeChangeoverCategory = Prefix + "notice.changeover-category";
    public const string NoticeChangeoverBrand = Prefix + "notice.changeover-brand";
    /// <summary>
    /// Category and brand have separate notices, so the report can say which breakdown lacked a
    /// snapshot.
    /// </summary>
    public const string NoticeNoSnapshotCategory = Prefix + "notice.no-snapshot-category";
    public const string NoticeNoSnapshotBrand = Prefix + "notice.no-snapshot-brand";
    public const string NoticeAdjustments = Prefix + "notice.adjustments";
}
