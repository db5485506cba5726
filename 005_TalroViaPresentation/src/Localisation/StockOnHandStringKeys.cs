namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys under <c>stock.on_hand.*</c> - the stock on hand report. Every
/// shopfloor string is licensed by one of the wording registers; the two place names
/// and the two export filter labels are among them.
/// The MOVEMENTS keys are the per-product ledger slice.
/// </summary>
public static class StockOnHandStringKeys
{
    // --- the page ------------------------------------------------------------

    /// <summary>The page title - the stock on hand report. (Backbone.)</summary>
    public static readonly ResourceKey Title = ResourceKey.For("stock.on_hand.title");

    // --- search --------------------------------------------------------------

    /// <summary>The search box's watermark - name or scanned code. (The
    /// search everywhere register, plain prose: search-everywhere shortcuts name no
    /// key and the help overlay lists none. Follows <c>customer.picker.search.placeholder</c>
    /// word for word.)</summary>
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("stock.on_hand.search.placeholder");

    /// <summary>The search box's accessibility name - the watermark does not speak.
    /// (Names and labels. Follows
    /// <c>customer.picker.search.name</c>.)</summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("stock.on_hand.search.name");

    /// <summary>The search box's clear button - also the control's AutomationProperties.Name.</summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("stock.on_hand.search.clear");

    /// <summary>The clear button's keyboard shortcut - Escape clears the box.</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("stock.on_hand.key.escape");

    // --- actions on a row ----------------------------------------------------

    /// <summary>A product row's single row action - the service-level default, count stock.
    /// (The physical count is the spine's ADJUSTMENTS family; the service answers nothing
    /// with a tracker.)</summary>
    public static readonly ResourceKey CountStock = ResourceKey.For("stock.on_hand.count_stock");

    /// <summary>A below-reorder-point line's row action - adjust stock, opens the adjustment
    /// prefilled with the line's variant and location.</summary>
    public static readonly ResourceKey AdjustStock = ResourceKey.For("stock.on_hand.adjust_stock");

    // --- the location picker -------------------------------------------------

    /// <summary>The location picker's accessibility name.</summary>
    public static readonly ResourceKey LocationName = ResourceKey.For("stock.on_hand.location.name");

    /// <summary>The picker's "all locations" entry.</summary>
    public static readonly ResourceKey LocationAll = ResourceKey.For("stock.on_hand.location.all");

    // --- the four summary values ---------------------------------------------

    /// <summary>Tile 1's label - total stock value at cost, a header caption ONLY: never a
    /// row, never a total.</summary>
    public static readonly ResourceKey TileValue = ResourceKey.For("stock.on_hand.tile.value");

    /// <summary>Tile 1's value under the cost basis words.</summary>
    public static readonly ResourceKey TileValueDetail = ResourceKey.For("stock.on_hand.tile.value_detail");

    /// <summary>Tile 2's label - products in stock.</summary>
    public static readonly ResourceKey TileInStock = ResourceKey.For("stock.on_hand.tile.in_stock");

    /// <summary>Tile 2's value, with the out-of-stock run beside it.</summary>
    public static readonly ResourceKey TileInStockDetail = ResourceKey.For("stock.on_hand.tile.in_stock_detail");

    /// <summary>Tile 3's label - at or below reorder point, the COUNT only.</summary>
    public static readonly ResourceKey TileReorder = ResourceKey.For("stock.on_hand.tile.reorder");

    /// <summary>Tile 3's value. A placeholder-free fixed line.</summary>
    public static readonly ResourceKey TileReorderDetail = ResourceKey.For("stock.on_hand.tile.reorder_detail");

    /// <summary>Tile 4's label - expiring stock, the COUNT only.</summary>
    public static readonly ResourceKey TileExpiring = ResourceKey.For("stock.on_hand.tile.expiring");

    /// <summary>Tile 4's value, with the window in days.</summary>
    public static readonly ResourceKey TileExpiringDetail = ResourceKey.For("stock.on_hand.tile.expiring_detail");

    // --- page state beside the cards: the books-gone cautionary tile ----------
    // (FIGMA STUB, modelled on the catalogue's own parked
    // messages, NOT the Sales DayOpen. A fifth summary card sat beside the four extra
    // columns; it is a page notification instead.)

    /// <summary>The page notification's title - the shop's stock books are gone.
    /// (FIGMA STUB, modelled on the catalogue's parked message.)</summary>
    public static readonly ResourceKey TileOut = ResourceKey.For("stock.on_hand.tile.out");

    /// <summary>The page notification's detail - the shop holds nothing, so the
    /// valuation and every run figure are zero.</summary>
    public static readonly ResourceKey TileOutDetail = ResourceKey.For("stock.on_hand.tile.out_detail");

    /// <summary>The page notification's title - below the reorder point, on a shop that
    /// HAS stock (falling stock, not lost stock).</summary>
    public static readonly ResourceKey TileBelow = ResourceKey.For("stock.on_hand.tile.below");

    /// <summary>The page notification's detail - the count only, never sold as a figure
    /// beside the named products.</summary>
    public static readonly ResourceKey TileBelowDetail = ResourceKey.For("stock.on_hand.tile.below_detail");

    // --- the filter chips ----------------------------------------------------

    /// <summary>The chips' row label - which slice of the stock is shown.
    /// (A reuse of FilterChips.aria-label: the same chips pattern as
    /// Sales Home, width rules riding on it.)</summary>
    public static readonly ResourceKey Chips = ResourceKey.For("stock.on_hand.chips");

    /// <summary>The "all" chip - everything except withdrawn products.</summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("stock.on_hand.chip.all");

    /// <summary>The low chip - at or below reorder point, but on hand.</summary>
    public static readonly ResourceKey ChipLow = ResourceKey.For("stock.on_hand.chip.low");

    /// <summary>The out chip - nothing on hand.</summary>
    public static readonly ResourceKey ChipOut = ResourceKey.For("stock.on_hand.chip.out");

    /// <summary>The below chip - nothing on hand because the stock VANISHED.</summary>
    public static readonly ResourceKey ChipBelow = ResourceKey.For("stock.on_hand.chip.below");

    /// <summary>The expiring chip - expiry tracked and inside the window.</summary>
    public static readonly ResourceKey ChipExpiring = ResourceKey.For("stock.on_hand.chip.expiring");

    // --- columns -------------------------------------------------------------

    /// <summary>The product column - the variant's display name.</summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("stock.on_hand.column.product");

    /// <summary>The location column.</summary>
    public static readonly ResourceKey ColumnLocation = ResourceKey.For("stock.on_hand.column.location");

    /// <summary>The category column.</summary>
    public static readonly ResourceKey ColumnCategory = ResourceKey.For("stock.on_hand.column.category");

    /// <summary>The on-hand column - carries the low/out overlay.</summary>
    public static readonly ResourceKey ColumnOnHand = ResourceKey.For("stock.on_hand.column.on_hand");

    /// <summary>The reorder-at column.</summary>
    public static readonly ResourceKey ColumnReorderAt = ResourceKey.For("stock.on_hand.column.reorder_at");

    /// <summary>The stock-value column - never a computed sum. (The
    /// old TOTAL COST column header is amended; a design note carries the Fără
    /// diacritice reading.)</summary>
    public static readonly ResourceKey ColumnValue = ResourceKey.For("stock.on_hand.column.value");

    /// <summary>The status column.</summary>
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("stock.on_hand.column.status");

    // --- per-row status labels -----------------------------------------------

    /// <summary>In stock.</summary>
    public static readonly ResourceKey StatusOk = ResourceKey.For("stock.on_hand.status.ok");

    /// <summary>Low stock.</summary>
    public static readonly ResourceKey StatusLow = ResourceKey.For("stock.on_hand.status.low");

    /// <summary>Out of stock.</summary>
    public static readonly ResourceKey StatusOut = ResourceKey.For("stock.on_hand.status.out");

    /// <summary>Stock below zero - a negative balance, not out of stock.</summary>
    public static readonly ResourceKey StatusBelow = ResourceKey.For("stock.on_hand.status.below");

    /// <summary>Expiring stock.</summary>
    public static readonly ResourceKey StatusExpiring = ResourceKey.For("stock.on_hand.status.expiring");

    // --- absences ------------------------------------------------------------

    /// <summary>The dash for a variant that carries no article code / SKU.</summary>
    public static readonly ResourceKey NoSku = ResourceKey.For("stock.on_hand.no_sku");

    /// <summary>The dash for a variant outside every category.</summary>
    public static readonly ResourceKey NoCategory = ResourceKey.For("stock.on_hand.no_category");

    // --- row count -----------------------------------------------------------

    /// <summary>The always-on "Nothing" option and its accessibility name.</summary>
    public static readonly ResourceKey Nothing = ResourceKey.For("stock.on_hand.nothing");

    /// <summary>Plural caption with {count} - the rows shown.</summary>
    public static readonly ResourceKey RowsCaption = ResourceKey.For("stock.on_hand.rows_caption");

    // --- copy beside the help ------------------------------------------------

    /// <summary>Empty: a search or the "low" chip has nothing.</summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("stock.on_hand.empty.filtered");

    /// <summary>The empty-explanation context - a search narrowed the stock.
    /// (The panel now names WHICH filter caused the empty.)</summary>
    public static readonly ResourceKey FilterSearch = ResourceKey.For("stock.on_hand.filter.search");

    /// <summary>The empty-explanation context - no chips set (the tile empty states).</summary>
    public static readonly ResourceKey FilterNone = ResourceKey.For("stock.on_hand.filter.none");

    // --- on-page notices -----------------------------------------------------

    /// <summary>A switch the second screen refused.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("stock.on_hand.refused");

    /// <summary>A read that failed; Action carries "Try again".</summary>
    public static readonly ResourceKey LoadFailed = ResourceKey.For("stock.on_hand.load_failed");

    // --- empty shop ----------------------------------------------------------
    // A teaching invitation, distinct from a working empty result: the shop
    // has no catalogue and no stock. Follows the catalogue's
    // no-products language word for word; the action names the companion's own catalogue.
    // NOT per-key FIGMA STUB-wrapped: the whole page is the
    // uncovered design family's.

    /// <summary>The empty-shop invitation's heading.</summary>
    public static readonly ResourceKey EmptyShopHeading = ResourceKey.For("stock.on_hand.empty_shop.heading");

    /// <summary>The empty-shop invitation's line - says what the page does, plainly.</summary>
    public static readonly ResourceKey EmptyShopText = ResourceKey.For("stock.on_hand.empty_shop.text");

    /// <summary>The invitation's action - routes to Products in the companion, where
    /// product editing lives.</summary>
    public static readonly ResourceKey EmptyShopAction = ResourceKey.For("stock.on_hand.empty_shop.action");

    // --- no products to act on -----------------------------------------------
    // The narrowed teacher: the shop HAS products, but none carries stock in this
    // location on a managed page - maintaining reorder points hands off to the companion,
    // preserving the five-page boundary.

    /// <summary>The no-products teacher's heading.</summary>
    public static readonly ResourceKey NoProductsHeading = ResourceKey.For("stock.on_hand.no_products.heading");

    /// <summary>The no-products teacher's line.</summary>
    public static readonly ResourceKey NoProductsText = ResourceKey.For("stock.on_hand.no_products.text");

    /// <summary>The no-products teacher's action - routes to the companion's Products.</summary>
    public static readonly ResourceKey NoProductsAction = ResourceKey.For("stock.on_hand.no_products.action");

    // --- the below-zero lines tile -------------------------------------------

    /// <summary>The lead before the per-product lines on the below-zero page notification.
    /// (FIGMA STUB.)</summary>
    public static readonly ResourceKey BelowNoticeLead = ResourceKey.For("stock.on_hand.below.notice_lead");

    /// <summary>The fixed closing line on the below-zero notification - the SELLING bridge,
    /// which the three new status words now carry too (an amendment of
    /// "every width", naming the failure - the notification's width fell back
    /// to its running inline padding and pushed the badge off the right edge). A figure
    /// and a clear next step, nothing extra to explain on the screen.
    /// (FIGMA STUB.)</summary>
    public static readonly ResourceKey BelowNoticeText = ResourceKey.For("stock.on_hand.below.notice_text");

    /// <summary>A band column's header - when it happened.</summary>
    public static readonly ResourceKey BelowColumnWhen = ResourceKey.For("stock.on_hand.below.column.when");

    /// <summary>A band column's header - the reason it is there.</summary>
    public static readonly ResourceKey BelowColumnCause = ResourceKey.For("stock.on_hand.below.column.cause");

    /// <summary>A band column's header - what it cost.</summary>
    public static readonly ResourceKey BelowColumnCost = ResourceKey.For("stock.on_hand.below.column.cost");

    /// <summary>A band line's row action - jumps to the Adjustments screen and loads
    /// adds of the line's quantity. (The ownership register answers the physical
    /// count, and the seeder's contract - the targeted product - is how a row's
    /// destination is carried without an argument channel.)</summary>
    public static readonly ResourceKey BelowAdjust = ResourceKey.For("stock.on_hand.below.adjust");

    /// <summary>The "N more below zero" caption past the band's cap.</summary>
    public static readonly ResourceKey BelowMore = ResourceKey.For("stock.on_hand.below.more");

    /// <summary>The occurred column's unknown-time reading.</summary>
    public static readonly ResourceKey BelowWhenUnknown = ResourceKey.For("stock.on_hand.below.when_unknown");

    // --- the export (export as a dialog) -------------------------------------

    /// <summary>The export dialog's title.</summary>
    public static readonly ResourceKey ExportTitle = ResourceKey.For("stock.on_hand.export.title");

    /// <summary>The dialog's one body line - the filters that were on, or that nothing
    /// was filtered. A formatted key.</summary>
    public static readonly ResourceKey ExportFilters = ResourceKey.For("stock.on_hand.export.filters");

    /// <summary>Completion feedback - says where the saved file is.</summary>
    public static readonly ResourceKey ExportDone = ResourceKey.For("stock.on_hand.export.done");

    /// <summary>The screen's refusal headline for a report it should not hand over -
    /// an empty report, the second screen's precondition.</summary>
    public static readonly ResourceKey ExportRefused = ResourceKey.For("stock.on_hand.export.refused");

    /// <summary>The export's file failure.</summary>
    public static readonly ResourceKey ExportFileFailed = ResourceKey.For("stock.on_hand.export.file_failed");

    /// <summary>The dialog's Unicode-fidelity line - names the characters the legacy
    /// table cannot hold, so the user knows before the reads break.</summary>
    public static readonly ResourceKey ExportUnrepresentable = ResourceKey.For("stock.on_hand.export.unrepresentable");

    /// <summary>The dialog's second action - writes the file, shows the screen's own
    /// completion and notice.</summary>
    public static readonly ResourceKey ExportSaveAnyway = ResourceKey.For("stock.on_hand.export.save_anyway");

    /// <summary>The dialog's cancel action.</summary>
    public static readonly ResourceKey ExportCancel = ResourceKey.For("stock.on_hand.export.cancel");

    // --- the per-product movement ledger -------------------------------------
    // The slide-over is the ROW VERB - still a read-only ledger, and the
    // page's three bare CTAs become one unfilled Adjust stock. The
    // open_history / movement_hint / close keys are RETIRED.

    /// <summary>The movement ledger's title is the product name; this is the region's own
    /// accessibility name. Client-language Z: never named in RO.</summary>
    public static readonly ResourceKey OpenProduct = ResourceKey.For("stock.on_hand.movements.open_product");

    /// <summary>The ledger's NAVIGATION - the external link to the Adjustments page,
    /// the write side of THIS page.</summary>
    public static readonly ResourceKey AdjustProduct = ResourceKey.For("stock.on_hand.movements.adjust");

    /// <summary>The reason column's LEAD WORD, so rows that carry no reason still begin
    /// in a named word. FIGMA STUB (a repair the product
    /// asked for, never designed).</summary>
    public static readonly ResourceKey ReasonName = ResourceKey.For("stock.on_hand.movements.reason.name");

    /// <summary>The reason filter's "all reasons" entry.</summary>
    public static readonly ResourceKey ReasonAll = ResourceKey.For("stock.on_hand.movements.reason.all");

    /// <summary>The opening balance's READING - the date before the report starts.
    /// (The Period column fills under every history row,
    /// including this one; the older card register is amended.)</summary>
    public static readonly ResourceKey TermOpening = ResourceKey.For("stock.on_hand.movements.term.opening");

    /// <summary>The received movements' reading.</summary>
    public static readonly ResourceKey TermReceived = ResourceKey.For("stock.on_hand.movements.term.received");

    /// <summary>The sold movements' reading.</summary>
    public static readonly ResourceKey TermSold = ResourceKey.For("stock.on_hand.movements.term.sold");

    /// <summary>The returned movements' reading.</summary>
    public static readonly ResourceKey TermReturned = ResourceKey.For("stock.on_hand.movements.term.returned");

    /// <summary>The transferred movements' reading.</summary>
    public static readonly ResourceKey TermTransferred = ResourceKey.For("stock.on_hand.movements.term.transferred");

    /// <summary>The adjusted movements' reading.</summary>
    public static readonly ResourceKey TermAdjusted = ResourceKey.For("stock.on_hand.movements.term.adjusted");

    /// <summary>The closing balance's READING - today.</summary>
    public static readonly ResourceKey TermClosing = ResourceKey.For("stock.on_hand.movements.term.closing");

    /// <summary>The column headers - client-language / technical Z: FIGMA STUB
    /// exactly as the table already ships every one of these in EN.
    /// </summary>
    public static readonly ResourceKey ColumnWhen = ResourceKey.For("stock.on_hand.movements.column.when");

    /// <summary>The client-language vocabulary N registers: FIGMA STUB exactly as the
    /// table already ships the column header in English.</summary>
    public static readonly ResourceKey ColumnReason = ResourceKey.For("stock.on_hand.movements.column.reason");

    /// <summary>Client-language / technical Z: FIGMA STUB family N -
    /// the word the table already ships in Romanian.</summary>
    public static readonly ResourceKey ColumnDocument = ResourceKey.For("stock.on_hand.movements.column.document");

    /// <summary>Client-language / technical Z: FIGMA STUB family N.</summary>
    public static readonly ResourceKey ColumnBy = ResourceKey.For("stock.on_hand.movements.column.by");

    /// <summary>Client-language / technical Z: FIGMA STUB family N.</summary>
    public static readonly ResourceKey ColumnChange = ResourceKey.For("stock.on_hand.movements.column.change");

    /// <summary>Client-language / technical Z: FIGMA STUB family N.</summary>
    public static readonly ResourceKey ColumnBalance = ResourceKey.For("stock.on_hand.movements.column.balance");

    /// <summary>Client-language / technical Z: FIGMA STUB family N.</summary>
    public static readonly ResourceKey ColumnNote = ResourceKey.For("stock.on_hand.movements.column.note");

    /// <summary>No movements in the range.</summary>
    public static readonly ResourceKey MovementsEmpty = ResourceKey.For("stock.on_hand.movements.empty");

    /// <summary>The ISSUE-NAMING addendum of the empty teacher - beside the earlier
    /// movements the LEDGER KNOWS already lead here. The add stays
    /// out of the shared registers.</summary>
    public static readonly ResourceKey MovementsEmptyReason = ResourceKey.For("stock.on_hand.movements.empty_reason");

    // --- the row verb's not-found notice ------------------------------------

    /// <summary>The headline when the opened row's product cannot be found.</summary>
    public static readonly ResourceKey MovementsNotFound = ResourceKey.For("stock.on_hand.movements.not_found");
}
