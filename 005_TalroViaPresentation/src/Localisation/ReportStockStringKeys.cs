/*
 * Declares one static read-only ResourceKey for each word on the Stock report sheet, each built by
 * ResourceKey.For from a string under reports.stock. Callers take the field, while the string
 * after the stem, hyphens included, names the text. The class is marked with the Inventory edition
 * feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every word on the Stock sheet, by key. One element of the Stock report;
/// the section is unreachable without module 9, and
/// the check says so.
/// </summary>
[EditionFeature(Feature.Inventory)]
public static class ReportStockStringKeys
{
    // Report column headers (also re-read on culture change as ReportColumn rows).
    public static readonly ResourceKey Category = ResourceKey.For("reports.stock.column.category");
    /// <summary>
    /// Column keys use hyphens inside their last segment. That spelling is part of each key string.
    /// </summary>
    public static readonly ResourceKey ReorderAt = ResourceKey.For("reports.stock.column.reorder-at");
    public static readonly ResourceKey Status = ResourceKey.For("reports.stock.column.status");
    public static readonly ResourceKey ValueAtCost = ResourceKey.For("reports.stock.column.value-at-cost");
    public static readonly ResourceKey ValueAtSellingPrice = ResourceKey.For("reports.stock.column.value-at-selling-price");
    /// <summary>
    /// ProfitIfAllSold, Margin and Share are separate heads, so each figure's column keeps its own
    /// wording.
    /// </summary>
    public static readonly ResourceKey ProfitIfAllSold = ResourceKey.For("reports.stock.column.profit-if-all-sold");
    public static readonly ResourceKey Margin = ResourceKey.For("reports.stock.column.margin");
    public static readonly ResourceKey Share = ResourceKey.For("reports.stock.column.share");
    /// <summary>
    /// Products, Documents and the other column keys are distinct from the TotalProducts and
    /// TileProducts keys below. The same word in a column head, a caption and a tile can be worded
    /// differently.
    /// </summary>
    public static readonly ResourceKey Products = ResourceKey.For("reports.stock.column.products");
    public static readonly ResourceKey WhatHappened = ResourceKey.For("reports.stock.column.what-happened");
    public static readonly ResourceKey Documents = ResourceKey.For("reports.stock.column.documents");
    public static readonly ResourceKey DaysLeft = ResourceKey.For("reports.stock.column.days-left");
    public static readonly ResourceKey ReceivedOn = ResourceKey.For("reports.stock.column.received-on");
    public static readonly ResourceKey Receipt = ResourceKey.For("reports.stock.column.receipt");

    // Lozenge words.
    public static readonly ResourceKey StatusInStock = ResourceKey.For("reports.stock.status.in-stock");
    /// <summary>
    /// StatusLow, StatusOut and StatusBelowZero are the lozenge words. TileLow, TileOut and
    /// TileBelowZero are different keys for the tiles.
    /// </summary>
    public static readonly ResourceKey StatusLow = ResourceKey.For("reports.stock.status.low");
    public static readonly ResourceKey StatusOut = ResourceKey.For("reports.stock.status.out");
    public static readonly ResourceKey StatusBelowZero = ResourceKey.For("reports.stock.status.below-zero");
    /// <summary>
    /// NoCategory is the word for an uncategorised row. NoticeNoCategory, further down, is a
    /// separate notice key.
    /// </summary>
    public static readonly ResourceKey NoCategory = ResourceKey.For("reports.stock.no-category");
    /// <summary>
    /// CategoryPath is a single key, so a language's own path form comes from resource text rather
    /// than a separator written in code.
    /// </summary>
    public static readonly ResourceKey CategoryPath = ResourceKey.For("reports.stock.category-path");

    // Totals caption.
    public static readonly ResourceKey TotalProducts = ResourceKey.For("reports.stock.total.products");
    public static readonly ResourceKey TotalCategories = ResourceKey.For("reports.stock.total.categories");
    public static readonly ResourceKey TotalConsignments = ResourceKey.For("reports.stock.total.consignments");
    /// <summary>
    /// AllOtherProducts is a key of its own, placed beside the totals.
    /// </summary>
    public static readonly ResourceKey AllOtherProducts = ResourceKey.For("reports.stock.all-other-products");

    // Tiles.
    public static readonly ResourceKey TileStockValue = ResourceKey.For("reports.stock.tile.stock-value");
    public static readonly ResourceKey TileProducts = ResourceKey.For("reports.stock.tile.products");
    public static readonly ResourceKey TileLow = ResourceKey.For("reports.stock.tile.low");
    public static readonly ResourceKey TileOut = ResourceKey.For("reports.stock.tile.out");
    public static readonly ResourceKey TileBelowZero = ResourceKey.For("reports.stock.tile.below-zero");
    public static readonly ResourceKey TileValueAtSelling = ResourceKey.For("reports.stock.tile.value-at-selling");
    public static readonly ResourceKey TileProfit = ResourceKey.For("reports.stock.tile.profit");
    /// <summary>
    /// TileExpiring, TileWithinWeek and TileExpired are three separate keys, not one key with a
    /// period slot.
    /// </summary>
    public static readonly ResourceKey TileExpiring = ResourceKey.For("reports.stock.tile.expiring");
    public static readonly ResourceKey TileWithinWeek = ResourceKey.For("reports.stock.tile.within-week");
    public static readonly ResourceKey TileExpired = ResourceKey.For("reports.stock.tile.expired");
    public static readonly ResourceKey TileSuppliers = ResourceKey.For("reports.stock.tile.suppliers");
    /// <summary>
    /// TileOpening, TileReceived, TileSold, TileReturned, TileAdjusted and TileOnHandNow are each
    /// separate keys.
    /// </summary>
    public static readonly ResourceKey TileOpening = ResourceKey.For("reports.stock.tile.opening");
    public static readonly ResourceKey TileReceived = ResourceKey.For("reports.stock.tile.received");
    public static readonly ResourceKey TileSold = ResourceKey.For("reports.stock.tile.sold");
    public static readonly ResourceKey TileReturned = ResourceKey.For("reports.stock.tile.returned");
    public static readonly ResourceKey TileAdjusted = ResourceKey.For("reports.stock.tile.adjusted");
    public static readonly ResourceKey TileOnHandNow = ResourceKey.For("reports.stock.tile.on-hand-now");
    public static readonly ResourceKey TileIn = ResourceKey.For("reports.stock.tile.in");
    /// <summary>
    /// TileOut2 differs from TileOut only by its key string, tile.out-movement against tile.out.
    /// The field names do not show that difference.
    /// </summary>
    public static readonly ResourceKey TileOut2 = ResourceKey.For("reports.stock.tile.out-movement");

    // Opening/closing lines.
    public static readonly ResourceKey MovementOpening = ResourceKey.For("reports.stock.movement.opening");
    public static readonly ResourceKey MovementClosing = ResourceKey.For("reports.stock.movement.closing");
    /// <summary>
    /// EntriesOne and EntriesOther are a pair chosen by count. For example, 1 entry would read
    /// EntriesOne and 3 would read EntriesOther, with the choice left to the caller.
    /// </summary>
    public static readonly ResourceKey EntriesOne = ResourceKey.For("reports.stock.movement.entries-one");
    public static readonly ResourceKey EntriesOther = ResourceKey.For("reports.stock.movement.entries-other");

    // Notices.
    public static readonly ResourceKey NoticeNeverEdited = ResourceKey.For("reports.stock.notice.never-edited");
    public static readonly ResourceKey NoticeRounding = ResourceKey.For("reports.stock.notice.rounding");
    public static readonly ResourceKey NoticeHorizon = ResourceKey.For("reports.stock.notice.horizon");
    public static readonly ResourceKey NoticeNoSupplier = ResourceKey.For("reports.stock.notice.no-supplier");
    public static readonly ResourceKey NoticeNewest = ResourceKey.For("reports.stock.notice.newest");
    public static readonly ResourceKey NoticeNoCategory = ResourceKey.For("reports.stock.notice.no-category");

    // Tabs.
    public static readonly ResourceKey TabTransfers = ResourceKey.For("reports.stock.tab.transfers");
    public static readonly ResourceKey TabCountAccuracy = ResourceKey.For("reports.stock.tab.count-accuracy");
    public static readonly ResourceKey TabBatchTrace = ResourceKey.For("reports.stock.tab.batch-trace");
}
