namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the products dashboard - <c>products.dashboard.*</c>, restructured
/// into the attention band and the sales leaderboard the auditing pass
/// reconciled. Every list key ends <c>..return_key</c> and a detail key
/// <c>..return_key_owner</c> (the suite enforces it). English stays the last-resort
/// fallback, in the resource strings file. The empty exception's existing keys -
/// <c>set_up_where</c> here, <c>cant_load</c> via the exceptions' navigation operations -
/// ride the keys the other dashboards own.
/// </summary>
public static class ProductsDashboardStringKeys
{
    // ---- The stock tile ------------------------------------------------------
    public static readonly ResourceKey Active = ResourceKey.For("products.dashboard.active");

    /// <summary>"Sold this month"</summary>
    public static readonly ResourceKey SoldMonth = ResourceKey.For("products.dashboard.sold_month");

    /// <summary>"Sold today"</summary>
    public static readonly ResourceKey SoldToday = ResourceKey.For("products.dashboard.sold_today");

    /// <summary>"Sold · {0}" - the custom-range tile, the phrase an operator chose.</summary>
    public static readonly ResourceKey SoldPeriod = ResourceKey.For("products.dashboard.sold_period");

    /// <summary>"{0} not sold" - "{0} tied up" is the same figure's cost wording.</summary>
    public static readonly ResourceKey NotSold = ResourceKey.For("products.dashboard.not_sold");
    /// <summary>
    /// TiedUp shows the same figure as NotSold but as cost; the two keys have to keep naming the
    /// same figure.
    /// </summary>
    public static readonly ResourceKey TiedUp = ResourceKey.For("products.dashboard.tied_up");

    /// <summary>"-" - what a tile's figure renders while the dashboard has nothing to say.</summary>
    public static readonly ResourceKey NoFigure = ResourceKey.For("products.dashboard.no_figure");

    // ---- The best-seller tile ------------------------------------------------
    public static readonly ResourceKey BestTitle = ResourceKey.For("products.dashboard.best_title");

    /// <summary>"Sold {0} times - made you {1}". {0} the count, {1} the profit (money).</summary>
    public static readonly ResourceKey BestCaptionProfit = ResourceKey.For("products.dashboard.best_caption_profit");

    /// <summary>"Sold {0} times". {0} the count.</summary>
    public static readonly ResourceKey BestCaption = ResourceKey.For("products.dashboard.best_caption");

    /// <summary>"Earns {0} a unit - margin {1}". {0} the profit per unit, {1} the margin.</summary>
    public static readonly ResourceKey BestNewCaptionProfit = ResourceKey.For("products.dashboard.best_new_caption_profit");

    /// <summary>"Margin {0}". {0} the margin.</summary>
    public static readonly ResourceKey BestNewCaption = ResourceKey.For("products.dashboard.best_new_caption");

    // ---- The leaderboard table -----------------------------------------------
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("products.dashboard.column_product");
    /// <summary>
    /// The leaderboard's five column headings; Rank below is only read out by automation, never
    /// shown on screen.
    /// </summary>
    public static readonly ResourceKey ColumnUnits = ResourceKey.For("products.dashboard.column_units");
    public static readonly ResourceKey ColumnSales = ResourceKey.For("products.dashboard.column_sales");
    public static readonly ResourceKey ColumnProfit = ResourceKey.For("products.dashboard.column_profit");
    public static readonly ResourceKey ColumnTrend = ResourceKey.For("products.dashboard.column_trend");

    /// <summary>"#{0}" - the automation's column reading, NEVER displayed: the rows are already sorted and numbered visually.</summary>
    public static readonly ResourceKey Rank = ResourceKey.For("products.dashboard.rank");

    /// <summary>"· details needed" - then the list of CONDITION words.</summary>
    public static readonly ResourceKey IncompleteTag = ResourceKey.For("products.dashboard.incomplete_tag");

    /// <summary>"No products yet" - the new-tab zero.</summary>
    public static readonly ResourceKey EmptyNewTitle = ResourceKey.For("products.dashboard.empty_new_title");

    /// <summary>"Products you add are listed here." - the new-tab zero's truthful body.</summary>
    public static readonly ResourceKey EmptyNewBody = ResourceKey.For("products.dashboard.empty_new_body");

    /// <summary>"No sales in this range" - the sold tabs' zero, before anyone has sold.</summary>
    public static readonly ResourceKey EmptyRangeTitle = ResourceKey.For("products.dashboard.empty_range_title");

    /// <summary>"Products sell in sales - this range has none yet." - the sold tabs' truthful zero.</summary>
    public static readonly ResourceKey EmptyRangeBody = ResourceKey.For("products.dashboard.empty_range_body");

    /// <summary>"{0} shown of {1}" - the footer owns the truncation instead of silently cropping; {0} shown, {1} the tab's total.</summary>
    public static readonly ResourceKey FooterCount = ResourceKey.For("products.dashboard.footer_count");

    /// <summary>"Open the full ranking" - the footer's honest door for a capped table.</summary>
    public static readonly ResourceKey OpenRanking = ResourceKey.For("products.dashboard.open_ranking");

    /// <summary>"Profit pending - a purchase this unit needs isn't entered yet" - the coverage marker's tooltip.</summary>
    public static readonly ResourceKey ProfitPending = ResourceKey.For("products.dashboard.profit_pending");

    // ---- The shop-wide attention band ----------------------------------------
    public static readonly ResourceKey AttentionTitle = ResourceKey.For("products.dashboard.attention_title");
    /// <summary>
    /// AttentionCaption sits under AttentionTitle, and the tiles below form the attention band.
    /// </summary>
    public static readonly ResourceKey AttentionCaption = ResourceKey.For("products.dashboard.attention_caption");

    /// <summary>"Needs details" - the incomplete tile's title (the old right-reserving tile).</summary>
    public static readonly ResourceKey Incomplete = ResourceKey.For("products.dashboard.incomplete");

    /// <summary>"sell but can't be billed yet" - the incomplete tile's durable caption.</summary>
    public static readonly ResourceKey IncompleteSub = ResourceKey.For("products.dashboard.incomplete_sub");

    /// <summary>"No barcode" - the missing-code tile's title, the quiet row's twin one status down.</summary>
    public static readonly ResourceKey NoBarcode = ResourceKey.For("products.dashboard.no_barcode");

    /// <summary>"can't scan at the till" - the missing-code tile's caption: they'll need looking up by name.</summary>
    public static readonly ResourceKey NoBarcodeSub = ResourceKey.For("products.dashboard.no_barcode_sub");

    /// <summary>"No category" - the new shortcut tile's title, the occupancy's released can't-find defence (the redistribution is itself a way to vanish).</summary>
    public static readonly ResourceKey NoCategory = ResourceKey.For("products.dashboard.no_category");

    /// <summary>"uncategorised - a filter and a future report won't see them" - the new shortcut tile's caption.</summary>
    public static readonly ResourceKey NoCategorySub = ResourceKey.For("products.dashboard.no_category_sub");

    /// <summary>"Open list" - the detail modal's one door, filtered to the title. (No "drill through" - operators don't know the phrase; No Jargon.)</summary>
    public static readonly ResourceKey OpenList = ResourceKey.For("products.dashboard.open_list");

    /// <summary>"Find an active product" - the detail modal's verb for the shop-wide active tile (the old tile used the stock wording, announcing a different action).</summary>
    public static readonly ResourceKey OpenActive = ResourceKey.For("products.dashboard.open_active");

    /// <summary>"Find a product that sells" - the shop-wide sold tile's own verb.</summary>
    public static readonly ResourceKey OpenSold = ResourceKey.For("products.dashboard.open_sold");

    /// <summary>"Open products" - a ranking row's own named-first verb.</summary>
    public static readonly ResourceKey OpenProduct = ResourceKey.For("products.dashboard.open_product");

    /// <summary>"Open {0} for profit" - the detail modal's one-click fix.</summary>
    public static readonly ResourceKey OpenProductProfit = ResourceKey.For("products.dashboard.open_product_profit");

    // ---- The zero-products start --------------------------------------------
    /// <summary>"No products yet"</summary>
    public static readonly ResourceKey StartTitle = ResourceKey.For("products.dashboard.start_title");

    /// <summary>"Products are what you sell - in sales, at the till, on a gift." - {0} the ON-state bold suffix.</summary>
    public static readonly ResourceKey StartCaption = ResourceKey.For("products.dashboard.start_caption");

    /// <summary>"Every one earns its place from its first sale."</summary>
    public static readonly ResourceKey StartCaptionTwo = ResourceKey.For("products.dashboard.start_caption_two");

    /// <summary>"Add a product" - the primary CTA.</summary>
    public static readonly ResourceKey StartAdd = ResourceKey.For("products.dashboard.start_add");

    /// <summary>"Set up categories" - the secondary one-use step, because grouping helps once a shop has some.</summary>
    public static readonly ResourceKey StartCategories = ResourceKey.For("products.dashboard.start_categories");

    /// <summary>"Prefer to bring a file?" - {0} the ON-state bold suffix, the block's own data-drive door (the ordinary widget's trailing link never fires ON).</summary>
    public static readonly ResourceKey StartImport = ResourceKey.For("products.dashboard.start_import");

    /// <summary>"DOES NOT SYNC ACROSS DEVICES" - the new tab's own biggest wall of empty, the land reaffirming the plan it shipped ("does not sync"), in the colour it keeps.</summary>
    public static readonly ResourceKey StartNote = ResourceKey.For("products.dashboard.start_note");

    // ---- Footer notes ------------------------
    /// <summary>"✓ Synced".</summary>
    public static readonly ResourceKey ProvenanceOk = ResourceKey.For("products.dashboard.provenance_ok");

    /// <summary>"Some shown directly".</summary>
    public static readonly ResourceKey ProvenanceDerived = ResourceKey.For("products.dashboard.provenance_derived");

    /// <summary>"First time".</summary>
    public static readonly ResourceKey ProvenanceSeeding = ResourceKey.For("products.dashboard.provenance_seeding");

    /// <summary>"Out of date".</summary>
    public static readonly ResourceKey ProvenanceBehind = ResourceKey.For("products.dashboard.provenance_behind");

    // ---- Faults --------------------------------------------------------------
    public static readonly ResourceKey Refused = ResourceKey.For("products.dashboard.refused");
    /// <summary>
    /// Failed and Retry show together, and Loading and Cancel pair the same way.
    /// </summary>
    public static readonly ResourceKey Failed = ResourceKey.For("products.dashboard.failed");
    public static readonly ResourceKey Retry = ResourceKey.For("products.dashboard.retry");
    public static readonly ResourceKey Loading = ResourceKey.For("products.dashboard.loading");
    public static readonly ResourceKey Cancel = ResourceKey.For("products.dashboard.cancel");

    /// <summary>"{0} sold" - an interactive control off a view must name WHY it's off.</summary>
    public static readonly ResourceKey Window = ResourceKey.For("products.dashboard.window");
}
