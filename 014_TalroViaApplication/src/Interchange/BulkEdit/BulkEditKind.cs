using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// The pricing sheet's rules about a product's kind: the word a row names,
/// the guarding of a kind change, and the level columns that write a
/// balance.
/// </summary>
[EditionFeature(Feature.DeepIntegrations)]
public static class BulkEditKindRules
{
    /// <summary>
    /// Shared by every refusal Refusals builds, so each one points at the kind column whichever
    /// cell triggered it.
    /// </summary>
    private static readonly BulkEditColumnKey KindKey = new(BulkEditColumn.Kind);

    /// <summary>The word a product's kind stores under on the sheet and on
    /// the account's cells, the import's vocabulary's first word.</summary>
    public static string WordOf(ProductType type)
    {
        // Any value other than NonStocked or Service, including one added to the enum later, reads
        // as "stocked".
        return type switch
        {
            ProductType.NonStocked => "non_stocked",
            ProductType.Service => "service",
            _ => "stocked",
        };
    }

    /// <summary>The kind a word means, or absent when the word is none of
    /// the three.</summary>
    public static ProductType? TypeOf(string word)
    {
        // Null, empty or blank words mean no kind and never reach the vocabulary.
        if (string.IsNullOrWhiteSpace(word)) return null;
        // The word is compacted and passed through the import vocabulary, so every spelling it
        // accepts lands on one of the three stored words. Anything else is absent.
        return ProductImportVocabulary.TypeMeaning(ProductImportVocabulary.Compact(word)) switch
        {
            "stocked" => ProductType.Stocked,
            "non_stocked" => ProductType.NonStocked,
            "service" => ProductType.Service,
            _ => null,
        };
    }

    /// <summary>Whether a column writes a stocked product's running balance,
    /// the level and its two angles.</summary>
    public static bool IsLevelColumn(BulkEditColumn column) =>
        column is BulkEditColumn.OnHand
            or BulkEditColumn.AverageCost
            or BulkEditColumn.StockValue;

    /// <summary>Whether a value about to be written would set a balance to a
    /// reading other than zero. An empty cell opens a row at zero and holds
    /// no standing quantity, so it does not count.</summary>
    public static bool SetsLevel(BulkEditValue after)
    {
        ArgumentNullException.ThrowIfNull(after);
        // An unspecified or zero quantity, or a value holding no quantity at all, sets no level.
        return after.Quantity is Quantity quantity && quantity.IsSpecified && !quantity.IsZero;
    }

    /// <summary>Whether a product holds a stock movement queued for the next
    /// save: its kind cell or a level cell writes away, while its stored
    /// kind would keep one.</summary>
    public static bool HoldsPendingStock(ProductType? stored, BulkEditValue wanted, bool stockPending, bool levelPending)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        // With no stock movement and no level waiting, a kind change is never refused.
        if (!(stockPending || levelPending)) return false;
        // Only a move to a non-stocked kind that differs from the stored one is guarded. A wanted
        // Stocked, an unchanged kind or an unreadable word passes. An absent stored kind counts as
        // different.
        return TypeOf(wanted.Code) is { } kind && kind != ProductType.Stocked && stored != kind;
    }

    /// <summary>Whether one cell may keep its content in this save:
    /// <see cref="BulkEditVerdict.Ok"/> or
    /// <see cref="BulkEditRefusalReason.KindHoldsStockChange"/> when the
    /// product's stock movement still waits in the hold.</summary>
    public static BulkEditVerdict Check(ProductType stored, BulkEditValue wanted, bool stockPending, bool levelPending)
    {
        // Refuses with the same reason Refusals uses, so a per-cell check agrees with the
        // save-time check.
        return HoldsPendingStock(stored, wanted, stockPending, levelPending) ? BulkEditVerdict.Refused(BulkEditRefusalReason.KindHoldsStockChange) : BulkEditVerdict.Ok;
    }

    /// <summary>The save-time refusals for a pricing sheet save's kind cells:
    /// one per kind cell that names a non-stocked kind while its product's
    /// stock movement waits in the hold — the stock restock line, or a level
    /// cell of this same save (both when both wait), since neither writes
    /// into a stock-free product — one per product, in the order the cells
    /// were listed.</summary>
    public static IReadOnlyList<BulkEditRefusal> Refusals(IEnumerable<BulkEditChange> changes, IEnumerable<BulkEditStockChange> stock)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(stock);
        var rows = changes.ToList();
        // Restock lines with a zero delta move no stock and do not block a kind change.
        var stockPending = stock.Where(change => !change.Delta.IsZero).Select(change => change.ProductUid).ToHashSet();
        // Level cells count only when they set a non-zero reading, so an emptied level cell does
        // not block the same save's kind change.
        var levelPending = rows.Where(change => IsLevelColumn(change.Key.Column) && SetsLevel(change.After)).Select(change => change.ProductUid).ToHashSet();
        var refusals = new List<BulkEditRefusal>();
        foreach (var change in rows)
        {
            if (change.Key.Column != BulkEditColumn.Kind) continue;
            // The cell's before value stands in for the stored kind here.
            if (!HoldsPendingStock(TypeOf(change.Before.Code), change.After, stockPending.Contains(change.ProductUid), levelPending.Contains(change.ProductUid))) continue;
            // A product whose kind cell is listed twice still gets one refusal, the first in
            // listing order.
            if (refusals.Exists(each => each.ProductUid == change.ProductUid)) continue;
            refusals.Add(new BulkEditRefusal(change.ProductUid, KindKey, BulkEditRefusalReason.KindHoldsStockChange, null, null));
        }
        return refusals;
    }
}

/// <summary>One shop category a pricing sheet names.</summary>
[EditionFeature(Feature.DeepIntegrations)]
public sealed record BulkEditShopCategory(Guid Uid, string Name, Guid? ParentUid, bool IsArchived);
