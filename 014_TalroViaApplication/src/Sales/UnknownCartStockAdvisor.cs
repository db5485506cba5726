namespace TalroVia.Application.Sales;

using TalroVia.Core.Quantities;

/// <summary>
/// The stock answer when no stock figures are available: no product's availability is ever known.
/// </summary>
public sealed class UnknownCartStockAdvisor : ICartStockAdvisor
{
    /// <summary>
    /// Always null whatever the product or unit, so callers must handle unknown stock.
    /// </summary>
    public Quantity? Available(Guid productUid, Unit unit) => null;
}
