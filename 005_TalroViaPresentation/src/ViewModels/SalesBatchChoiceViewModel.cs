using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One batch row of the sale screen's batch choice.</summary>
/// <param name="Uid">The batch chosen when the row is picked.</param>
/// <param name="Label">The batch number.</param>
/// <param name="StockLabel">What the batch holds here.</param>
/// <param name="DimensionLabel">When the batch expires, or that it does not.</param>
/// <param name="Status">How near the batch is to its expiry.</param>
public sealed record SalesBatchChoiceViewModel(Guid Uid, string Label, string StockLabel, string DimensionLabel, ExpiryStatus Status)
{
    /// <summary>Whether the expiry line is shown.</summary>
    public bool HasDimensionLabel => DimensionLabel.Length > 0;
}
