using System.ComponentModel;

using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A row in the reorder page. Selecting it puts its suggested quantity into the draft purchase order.
/// Its selection cannot be changed while a draft is loaded.
/// </summary>
[EditionFeature(Feature.InventoryForecasting)]
public sealed class ReorderRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Called with this row after each accepted selection change.
    /// </summary>
    private readonly Action<ReorderRowViewModel> selectionChanged;

    private bool isSelected;

    internal ReorderRowViewModel(
        ReorderListRow source, IValueFormatter formatter, ILocaliser localiser,
        bool canSelect, bool isSelected, Action<ReorderRowViewModel> selectionChanged,
        PackStockLabels? packs = null)
    {
        Source = source;
        CanSelect = canSelect;
        // Written to the field, not the property, so the starting selection neither raises an
        // event nor calls back, and is kept even when selection is locked.
        this.isSelected = isSelected;
        this.selectionChanged = selectionChanged;

        // An empty SKU shows the localised placeholder instead of a blank detail line.
        Detail = source.Sku.Length > 0 ? source.Sku : localiser.Text(ReorderPageStringKeys.RowNoSku);
        OnHand = formatter.Quantity(source.OnHand);
        IsOut = source.Condition == StockCondition.OutOfStock;
        // Below zero is checked first, so a negative count reads as below zero even when its
        // condition is out of stock.
        Condition = localiser.Text(source.OnHand.IsNegative
            ? ReorderPageStringKeys.RowBelowZero
            : IsOut ? ReorderPageStringKeys.RowOut : ReorderPageStringKeys.RowLow);
        Minimum = formatter.QuantityPlain(source.Minimum);
        ReorderPoint = formatter.QuantityPlain(source.ReorderPoint);
        // A zero reorder level counts as unset, so the suggestion then fills up to the reorder
        // point instead.
        HasReorderQuantity = !source.ReorderQuantity.IsZero;
        // An empty cell says so rather than reading as "0" or as missing.
        ReorderQuantity = HasReorderQuantity
            ? formatter.QuantityPlain(source.ReorderQuantity)
            : localiser.Text(ReorderPageStringKeys.RowNotSet);
        Suggested = formatter.Quantity(source.SuggestedQuantity);
        // Without pack labels, or when a product has no case size, each packs text is empty and
        // its Has flag hides the second line.
        SuggestedPacks = packs?.SecondaryOf(source.ProductUid, source.SuggestedQuantity) ?? string.Empty;
        ReorderQuantityPacks = packs?.SecondaryOf(source.ProductUid, source.ReorderQuantity) ?? string.Empty;
        OnHandPacks = packs?.SecondaryOf(source.ProductUid, source.OnHand) ?? string.Empty;
        MinimumPacks = packs?.SecondaryOf(source.ProductUid, source.Minimum) ?? string.Empty;
        ReorderPointPacks = packs?.SecondaryOf(source.ProductUid, source.ReorderPoint) ?? string.Empty;
        // The rule text follows the same test as the level cell, so the cell and the reason never
        // disagree.
        SuggestedRule = HasReorderQuantity
            ? localiser.Text(ReorderPageStringKeys.RowByQuantity)
            : localiser.Text(ReorderPageStringKeys.RowToReach,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["point"] = formatter.QuantityPlain(source.ReorderPoint) });
        // An empty supplier name counts as no supplier; the placeholder is shown but HasSupplier
        // stays false for styling.
        HasSupplier = source.SupplierName.Length > 0;
        Supplier = HasSupplier ? source.SupplierName : localiser.Text(ReorderPageStringKeys.RowNoSupplier);
        SelectName = localiser.Text(ReorderPageStringKeys.RowSelect,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = source.Name });
    }

    /// <summary>The row, for the create path.</summary>
    public ReorderListRow Source { get; }

    public Guid ProductUid => Source.ProductUid;

    public string Name => Source.Name;

    public string Detail { get; }

    /// <summary>What is in hand, on the product's own sale unit.</summary>
    public string OnHand { get; }

    /// <summary>Low, out, or below zero.</summary>
    public string Condition { get; }

    /// <summary>Out is louder than low, so it carries a different tone.</summary>
    public bool IsOut { get; }

    /// <summary>
    /// Every row on this page is either out or low, so low is simply not out.
    /// </summary>
    public bool IsLow => !IsOut;

    public string Minimum { get; }

    public string ReorderPoint { get; }

    /// <summary>The design's words — "Not set", not a "0" that could be read either way.</summary>
    public string ReorderQuantity { get; }

    public bool HasReorderQuantity { get; }

    public string Suggested { get; }

    /// <summary>Why the suggestion reads as it does.</summary>
    public string SuggestedRule { get; }

    /// <summary>The suggestion read in cases beside the pieces the count carries (case-only).</summary>
    public string SuggestedPacks { get; }

    public bool HasSuggestedPacks => SuggestedPacks.Length > 0;

    /// <summary>The reorder level read in cases beside the pieces (case-only).</summary>
    public string ReorderQuantityPacks { get; }

    public string OnHandPacks { get; }

    public bool HasOnHandPacks => OnHandPacks.Length > 0;

    public string MinimumPacks { get; }

    public bool HasMinimumPacks => MinimumPacks.Length > 0;

    public string ReorderPointPacks { get; }

    public bool HasReorderPointPacks => ReorderPointPacks.Length > 0;

    /// <summary>The level with its pack note on the line beneath — one cell holds up to two lines.</summary>
    public string ReorderQuantityShown =>
        HasReorderQuantityPacks ? ReorderQuantity + "\n" + ReorderQuantityPacks : ReorderQuantity;

    /// <summary>The reason, with the cases it counts in above it.</summary>
    public string SuggestedNote =>
        HasSuggestedPacks ? SuggestedPacks + "\n" + SuggestedRule : SuggestedRule;

    public bool HasReorderQuantityPacks => ReorderQuantityPacks.Length > 0;

    public string Supplier { get; }

    public bool HasSupplier { get; }

    /// <summary>False while a draft is loaded; the selection then stays as it is.</summary>
    public bool CanSelect { get; }

    /// <summary>The checkbox's accessible name.</summary>
    public string SelectName { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // A refused change leaves the backing field untouched, so a bound checkbox reading the
            // value back snaps to the kept state; no event fires and the callback never runs.
            if (value == isSelected || !CanSelect)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // Runs after the field and the change event, so the owner sees the new value when it
            // rebuilds the draft order.
            selectionChanged(this);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
