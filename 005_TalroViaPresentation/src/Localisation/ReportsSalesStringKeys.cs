namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// The sales report's text keys: columns, breakdown and total labels,
/// dynamic row captions (each takes its own keys as nesting substitutions), bar
/// hour phrasing and the headline tiles. Other payment methods are data — spoken
/// paths render the store's canonical PaymentMethod.Description; hours, numbers
/// and money are half shapes the format renders.
/// Projection.Reports only; real text in <c>Resources/Strings/Strings.en.axaml</c>.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportsSalesStringKeys
{
    // -- Column headings (also detail and export fallback headings) ------

    /// <summary>"Day" — the busiest-day list's date column.</summary>
    public static readonly ResourceKey ColumnDay = ResourceKey.For("reports.sales.column.day");

    /// <summary>"Sales" — a page's receipt count column, across lists and group values (the register labels receipts "Sales", and the page never tells the two words apart).</summary>
    public static readonly ResourceKey ColumnNumberOfSales = ResourceKey.For("reports.sales.column.number-of-sales");

    /// <summary>"Sold" — a product's goods-out count column (the register's own word).</summary>
    public static readonly ResourceKey ColumnSold = ResourceKey.For("reports.sales.column.sold");

    /// <summary>"Net sales" — a total column.</summary>
    public static readonly ResourceKey ColumnNetSales = ResourceKey.For("reports.sales.column.net-sales");

    /// <summary>"Average sale" — the busiest-day list's mean-ticket column.</summary>
    public static readonly ResourceKey ColumnAverageSale = ResourceKey.For("reports.sales.column.average-sale");

    /// <summary>"Code" — every product list's internal code column, the store's own term (the worklist's, the register's): never "SKU", which is the supplier's reference and lives in file formats' Details.</summary>
    public static readonly ResourceKey ColumnCode = ResourceKey.For("reports.sales.column.code");

    /// <summary>"Profit" — a product list's profit column and a spoken profit total.</summary>
    public static readonly ResourceKey ColumnProfit = ResourceKey.For("reports.sales.column.profit");

    /// <summary>"Share" — a breakdown's share column.</summary>
    public static readonly ResourceKey ColumnShare = ResourceKey.For("reports.sales.column.share");

    /// <summary>"payments" — a group's row count column in detail mode.</summary>
    public static readonly ResourceKey ColumnPayments = ResourceKey.For("reports.sales.column.payments");

    /// <summary>"Taken" — the cash report's money coming in.</summary>
    public static readonly ResourceKey ColumnTaken = ResourceKey.For("reports.sales.column.taken");

    /// <summary>"Paid back" — the cash report's money going out.</summary>
    public static readonly ResourceKey ColumnPaidBack = ResourceKey.For("reports.sales.column.paid-back");

    // -- Row captions (each fragment takes its key as a nesting substitution)

    /// <summary>"{0} until {1}", nested over {0} and {1} hour phrasings — a bar hour's range caption.</summary>
    public static readonly ResourceKey RowUntil = ResourceKey.For("reports.sales.row.until");

    /// <summary>"All other products" — the product list's rest caption.</summary>
    public static readonly ResourceKey RowAllOtherProducts = ResourceKey.For("reports.sales.row.all-other-products");

    /// <summary>"All other products" — the detailed mode's one product group.</summary>
    public static readonly ResourceKey RowOtherItems = ResourceKey.For("reports.sales.row.other-items");

    /// <summary>"All other cashiers" — the cashier list's rest caption.</summary>
    public static readonly ResourceKey RowAllOtherCashiers = ResourceKey.For("reports.sales.row.all-other-cashiers");

    /// <summary>"All other categories" — the categories list's rest caption, present only beside an explicit category choice — on those days every other category would read "0.00" beside the chosen category's rank.</summary>
    public static readonly ResourceKey RowAllOtherCategories = ResourceKey.For("reports.sales.row.all-other-categories");

    /// <summary>"All other brands" — the brands list's rest caption.</summary>
    public static readonly ResourceKey RowAllOtherBrands = ResourceKey.For("reports.sales.row.all-other-brands");

    /// <summary>"Against debt" — a credit sale's settlement-method bucket: a sale taken against credit is paid later, on no till method; never "Unpaid".</summary>
    public static readonly ResourceKey RowAgainstDebt = ResourceKey.For("reports.sales.row.against-debt");

    // -- Bar units (each "{n} {unit}", or once when n = 1) ----------------

    /// <summary>"{0} day" / "{0} days" — the busiest-day list's bar unit.</summary>
    public static readonly ResourceKey TotalDays = ResourceKey.For("reports.sales.total.days");

    /// <summary>"{0} product" / "{0} products"</summary>
    public static readonly ResourceKey TotalProducts = ResourceKey.For("reports.sales.total.products");

    /// <summary>"{0} hour" / "{0} hours"</summary>
    public static readonly ResourceKey TotalHours = ResourceKey.For("reports.sales.total.hours");

    /// <summary>"{0} cashier" / "{0} cashiers"</summary>
    public static readonly ResourceKey TotalCashiers = ResourceKey.For("reports.sales.total.cashiers");

    /// <summary>"{0} category" / "{0} categories"</summary>
    public static readonly ResourceKey TotalCategories = ResourceKey.For("reports.sales.total.categories");

    /// <summary>"{0} brand" / "{0} brands" - the brands list's carry-through bar unit.</summary>
    public static readonly ResourceKey TotalBrands = ResourceKey.For("reports.sales.total.brands");

    /// <summary>"{0} method" / "{0} methods" — the methods list's bar unit: every settlement method plus the credit bucket, the unpaid day's one row.</summary>
    public static readonly ResourceKey TotalMethods = ResourceKey.For("reports.sales.total.methods");

    /// <summary>"{0} to {1} o'clock" — a busiest-hour bar's range.</summary>
    public static readonly ResourceKey HourRange = ResourceKey.For("reports.sales.hour.range");

    // -- Notices: conditional framing text ------------------

    /// <summary>"Net sales is everything sold in this period, less everything returned in this period." — the RETURNS sub-filter's standing scope notice: its group totals and bars cover only these dates' returns against the whole period's Net sales tile.</summary>
    public static readonly ResourceKey NoticeReturnsFiltered = ResourceKey.For("reports.sales.notice.returns-filtered");

    /// <summary>"Sold {0} · returned {1}" — the split lines before/after a mid-period category or brand changeover: each count how many units the day sold, and every count matches the totals it reports under — the unit count beside the unit revenue, the product count beside a spoken product total.</summary>
    public static readonly ResourceKey NoticeBeforeReturns = ResourceKey.For("reports.sales.notice.before-returns");

    /// <summary>"This period's switch to categories and brands is recorded from {0}; earlier sales keep their split as it was." — the per-scope changeover dates as {0}, singular or plural form: the moments are per published snapshot set.</summary>
    public static readonly ResourceKey NoticeChangeoverCategory = ResourceKey.For("reports.sales.notice.changeover-category");

    /// <summary>"Changeover shown over per scope — mid-period switches to categories from {0}, brands from {1}; earlier sales keep their split as it was." — the combined visibility line's two dates.</summary>
    public static readonly ResourceKey NoticeChangeoverBrand = ResourceKey.For("reports.sales.notice.changeover-brand");

    /// <summary>"Categories and brands show 'other' items until this period's first category and brand snapshot is recorded, {0}." — the unknown-row explanation beside a period's 'Other items' rows.</summary>
    public static readonly ResourceKey NoticeNoSnapshotCategory = ResourceKey.For("reports.sales.notice.no-snapshot-category");

    /// <summary>"Categories and brands show 'other' items until this period's first category and brand snapshots are recorded, {0}." — the combined wording when both splits lack a snapshot.</summary>
    public static readonly ResourceKey NoticeNoSnapshotBrand = ResourceKey.For("reports.sales.notice.no-snapshot-brand");

    /// <summary>"Amounts (including the change) were changed on {0}." — the neutral note the meeting carries adjusted evidence: it shows the totals as they have since been written, without guessing at which missing document supplied the old figures, and without humiliating the person who wrote it.</summary>
    public static readonly ResourceKey NoticeAdjustments = ResourceKey.For("reports.sales.notice.adjustments");

    // -- Tiles: the sales page's headline numbers -------------------

    /// <summary>"Net sales" — the tile read out when spoken: headline without its visual treatment.</summary>
    public static readonly ResourceKey TileNetSales = ResourceKey.For("reports.sales.tile.net-sales");

    /// <summary>"Sales" — the configured sold-tile title: this page's term for receipts.</summary>
    public static readonly ResourceKey TileNumberOfSales = ResourceKey.For("reports.sales.tile.number-of-sales");

    /// <summary>"Average sale" — the sub-line's name when the tile is the headline's average.</summary>
    public static readonly ResourceKey TileAverageSale = ResourceKey.For("reports.sales.tile.average-sale");

    /// <summary>"Returns" — the headline's sub-line when returns are configured off.</summary>
    public static readonly ResourceKey TileReturns = ResourceKey.For("reports.sales.tile.returns");

    /// <summary>"Products sold" — the headline's goods-out tile (off by default).</summary>
    public static readonly ResourceKey TileProductsSold = ResourceKey.For("reports.sales.tile.products-sold");

    /// <summary>"Profit" — the configured profit tile (off by default).</summary>
    public static readonly ResourceKey TileProfit = ResourceKey.For("reports.sales.tile.profit");

    /// <summary>"Best seller" — the configured best-seller tile (off by default).</summary>
    public static readonly ResourceKey TileBestSeller = ResourceKey.For("reports.sales.tile.best-seller");

    /// <summary>"Busiest hour" — the "what went on" tile's workload term.</summary>
    public static readonly ResourceKey TileBusiestHour = ResourceKey.For("reports.sales.tile.busiest-hour");

    /// <summary>"Quietest hour" — the "what went on" tile's workload term.</summary>
    public static readonly ResourceKey TileQuietestHour = ResourceKey.For("reports.sales.tile.quietest-hour");

    /// <summary>"Evening" — the dinnertime tile's term, bounded in the shop's [day hours] prefs. The quietest hour and the lunch rush use the TileQuietestHour and TileLunch keys.</summary>
    public static readonly ResourceKey TileEvening = ResourceKey.For("reports.sales.tile.evening");

    /// <summary>"Lunch" — the lunchtime tile's term, bounded in the shop's [day hours] prefs.</summary>
    public static readonly ResourceKey TileLunch = ResourceKey.For("reports.sales.tile.lunch");

    /// <summary>"Taken" — the cash report's money-in tile.</summary>
    public static readonly ResourceKey TileTaken = ResourceKey.For("reports.sales.tile.taken");

    /// <summary>"Paid back" — the cash report's money-out tile.</summary>
    public static readonly ResourceKey TilePaidBack = ResourceKey.For("reports.sales.tile.paid-back");

    /// <summary>"Top cashier" — the configured top-cashier tile.</summary>
    public static readonly ResourceKey TileTopCashier = ResourceKey.For("reports.sales.tile.top-cashier");

    /// <summary>"Top category" — the configured top-category tile.</summary>
    public static readonly ResourceKey TileTopCategory = ResourceKey.For("reports.sales.tile.top-category");

    /// <summary>"Top brand" — the configured top-brand tile.</summary>
    public static readonly ResourceKey TileTopBrand = ResourceKey.For("reports.sales.tile.top-brand");

    /// <summary>"{0} — {1}" — a tile's spoken name joined with its caption value, punctuated by the shop phrasing.</summary>
    public static readonly ResourceKey CaptionHour = ResourceKey.For("reports.sales.caption.hour");

    /// <summary>"{0} — {1} sold" — the best-seller tile's sub-line.</summary>
    public static readonly ResourceKey CaptionBestSeller = ResourceKey.For("reports.sales.caption.best-seller");

    /// <summary>"Net sales is {0} — {1} returned." — the headline's sub-line: net sales less nominal refunds returned.</summary>
    public static readonly ResourceKey CaptionNetAfterReturns = ResourceKey.For("reports.sales.caption.net-after-returns");

    /// <summary>"Profit is {0}" — the headline's sub-line.</summary>
    public static readonly ResourceKey CaptionProfit = ResourceKey.For("reports.sales.caption.profit");

    /// <summary>"Sales by category" / "Sales by brand" — the category/brand chart's title: the noun the store's products carry, Category or Brand, never "da" days.</summary>
    public static readonly ResourceKey VariantCategory = ResourceKey.For("reports.sales.variant.category");

    /// <summary>"Sales by brand" — brand is free text in the data, so the chart's variant term reads as it composes.</summary>
    public static readonly ResourceKey VariantBrand = ResourceKey.For("reports.sales.variant.brand");

    /// <summary>"Sales by hour" — the chart's title.</summary>
    public static readonly ResourceKey ChartTitle = ResourceKey.For("reports.sales.chart.title");

    /// <summary>"Sales by hour, {0}. ..." — the chart's startup spoken summary, substituting its stats into the shop phrasing.</summary>
    public static readonly ResourceKey ChartSummary = ResourceKey.For("reports.sales.chart.summary");

    /// <summary>"{0} had {1}, the busiest {2}." — the chart's busiest spoken line, substituting its parts into the shop phrasing; its tail matches the tile captions' "the busiest".</summary>
    public static readonly ResourceKey ChartBusiest = ResourceKey.For("reports.sales.chart.busiest");

    /// <summary>"{0} had {1}, the quietest {2}." — the chart's quietest spoken line, substituting its parts into the shop phrasing; its tail matches the tile captions' "the quietest".</summary>
    public static readonly ResourceKey ChartQuiet = ResourceKey.For("reports.sales.chart.quiet");

    /// <summary>"Time" — a receipt understanding's event-time column heading: backed by the sale's finalized moment, the one place that non-obvious word would otherwise go unexplained.</summary>
    public static readonly ResourceKey ColumnTime = ResourceKey.For("reports.sales.column.time");

    /// <summary>"Paid with" — a receipt understanding's settlement-methods column heading, written down rather than derived as the store's settlement methods at read time changed underneath it.</summary>
    public static readonly ResourceKey ColumnPaidWith = ResourceKey.For("reports.sales.column.paid-with");

    /// <summary>"{0} sales" — one group's sale count as mixed display text, for rows whose count column carries no totals description (per-cashier, per-category, per-brand rows): the page's own noun for a receipt, wherever these columns' sibling receipt counters say "Number of sales".</summary>
    public static readonly ResourceKey TotalSales = ResourceKey.For("reports.sales.total.sales");
}
