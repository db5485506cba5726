using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One row of a choice dialogue: the variant behind it, what is shown of it, what a cashier
/// is warned about, and whether it is going to be bought.
///
/// <see cref="Uid"/> is what the basket receives; everything else is display.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public readonly record struct VariantChoiceViewModel(
    Guid Uid,
    string PositionText,
    string Summary,
    string PriceText,
    string StockText,
    string ConditionLabel,
    bool IsOutOfStock,
    bool IsLowStock,
    VariantTick? Tick = null)
{
    /// <summary>
    /// Whether the row carries a tick.
    /// </summary>
    public bool IsTickable => Tick is not null;

    /// <see cref="ConditionLabel"/> as a fact — the dialogue draws a band around the stock
    /// figure only when there is a condition to show, which is a data decision and belongs here.
    public bool HasStockCondition => !string.IsNullOrEmpty(ConditionLabel);

    /// <see cref="PositionText"/> as a fact. Empty once the variants outrun the
    /// digit keys — the dialogue still draws the row, it just does not badge it.
    public bool HasPosition => !string.IsNullOrEmpty(PositionText);

    /// <see cref="PriceText"/> as a fact — no price line is reserved without one.
    public bool HasPrice => !string.IsNullOrEmpty(PriceText);

    /// <see cref="StockText"/> as a fact — quick POS's scan dialogue draws no stock line.
    public bool HasStock => !string.IsNullOrEmpty(StockText);
}
