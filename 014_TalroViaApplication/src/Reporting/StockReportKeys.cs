using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Stable catalogue keys for the stock report. Column heads and the shell's own strings only.
/// Refusal reasons and the stock movement kinds are the shared families the report already
/// binds, so this does not re-carry them - that is what they are there for.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public static class StockReportKeys
{
    // Columns.
    public const string Category = "reports.stock.column.category";
    /// <summary>
    /// Column keys are matched by exact text; renaming one strands its wording.
    /// </summary>
    public const string ReorderAt = "reports.stock.column.reorder-at";
    public const string Status = "reports.stock.column.status";
    public const string ValueAtCost = "reports.stock.column.value-at-cost";
    public const string ValueAtSellingPrice = "reports.stock.column.value-at-selling-price";
    public const string ProfitIfAllSold = "reports.stock.column.profit-if-all-sold";
    public const string Margin = "reports.stock.column.margin";
    public const string Share = "reports.stock.column.share";
    public const string Products = "reports.stock.column.products";
    public const string WhatHappened = "reports.stock.column.what-happened";
    public const string Documents = "reports.stock.column.documents";
    public const string DaysLeft = "reports.stock.column.days-left";
    public const string ReceivedOn = "reports.stock.column.received-on";
    public const string Receipt = "reports.stock.column.receipt";

    // Shelf statuses. The verdict carries the fixed value; this is what it reads as.
    public const string StatusInStock = "reports.stock.status.in-stock";
    public const string StatusLow = "reports.stock.status.low";
    public const string StatusOut = "reports.stock.status.out";
    /// <summary>
    /// Below zero gets its own word, so a data fault never reads as a plain out of stock.
    /// </summary>
    public const string StatusBelowZero = "reports.stock.status.below-zero";

    /// <summary>A product with no category at all. A standing fact, not a meaningless reading.</summary>
    public const string NoCategory = "reports.stock.no-category";

    /// <summary>
    /// "Parent > child" where a child is picked. One separator, used everywhere a category is
    /// named, because the same name must read the same on every report.
    /// </summary>
    public const string CategoryPath = "reports.stock.category-path";

    // Totals.
    public const string TotalProducts = "reports.stock.total.products";
    /// <summary>
    /// Each total counts a different thing: products, categories and consignments.
    /// </summary>
    public const string TotalCategories = "reports.stock.total.categories";
    public const string TotalConsignments = "reports.stock.total.consignments";
    public const string AllOtherProducts = "reports.stock.all-other-products";

    // Tiles. The family selector owns these words.
    public const string TileStockValue = "reports.stock.tile.stock-value";
    public const string TileProducts = "reports.stock.tile.products";
    /// <summary>
    /// Low, out and below zero are three tiles, matching StockLevelScope and the below-zero split
    /// it describes.
    /// </summary>
    public const string TileLow = "reports.stock.tile.low";
    public const string TileOut = "reports.stock.tile.out";
    public const string TileBelowZero = "reports.stock.tile.below-zero";
    public const string TileValueAtSelling = "reports.stock.tile.value-at-selling";
    public const string TileProfit = "reports.stock.tile.profit";
    public const string TileExpiring = "reports.stock.tile.expiring";
    public const string TileWithinWeek = "reports.stock.tile.within-week";
    public const string TileExpired = "reports.stock.tile.expired";
    public const string TileSuppliers = "reports.stock.tile.suppliers";
    public const string TileOpening = "reports.stock.tile.opening";
    public const string TileReceived = "reports.stock.tile.received";
    public const string TileSold = "reports.stock.tile.sold";
    public const string TileReturned = "reports.stock.tile.returned";
    public const string TileAdjusted = "reports.stock.tile.adjusted";
    public const string TileOnHandNow = "reports.stock.tile.on-hand-now";
    public const string TileIn = "reports.stock.tile.in";
    /// <summary>
    /// Named TileOut2 because TileOut is already the out-of-stock tile; this one is the outgoing
    /// movement, and the two must not be swapped.
    /// </summary>
    public const string TileOut2 = "reports.stock.tile.out-movement";

    // The summary row's own labels: what a day and a range each name its receipt.
    public const string MovementOpening = "reports.stock.movement.opening";
    /// <summary>
    /// Opening and closing frame the movement summary, so both must be shown for the movements to
    /// add up between them.
    /// </summary>
    public const string MovementClosing = "reports.stock.movement.closing";
    /// <summary>
    /// One key for a single entry and one for the rest, so the count reads in the right number.
    /// </summary>
    public const string EntriesOne = "reports.stock.movement.entries-one";
    public const string EntriesOther = "reports.stock.movement.entries-other";

    // Named reasons. Stated beside the numbers, never left for the reader to work out.
    public const string NoticeNeverEdited = "reports.stock.notice.never-edited";
    /// <summary>
    /// Each notice states a reason beside the numbers rather than leaving the reader to work it
    /// out.
    /// </summary>
    public const string NoticeRounding = "reports.stock.notice.rounding";
    public const string NoticeHorizon = "reports.stock.notice.horizon";
    public const string NoticeNoSupplier = "reports.stock.notice.no-supplier";
    public const string NoticeNewest = "reports.stock.notice.newest";
    public const string NoticeNoCategory = "reports.stock.notice.no-category";

    // The three tabs only the full report carries. The family selector opens on Stock value.
    public const string TabTransfers = "reports.stock.tab.transfers";
    /// <summary>
    /// Only the full report carries these tabs; they are not shown wherever only the family
    /// selector is offered.
    /// </summary>
    public const string TabCountAccuracy = "reports.stock.tab.count-accuracy";
    public const string TabBatchTrace = "reports.stock.tab.batch-trace";
}
