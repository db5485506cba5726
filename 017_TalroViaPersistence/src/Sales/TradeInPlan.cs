/*
 * Holds the result of planning trade-ins. The planned items and seller plans are internal, while
 * the stock movements and the refusal are exposed through ITradeInPlan. The constructor keeps the
 * lists it is given as they are.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Sales;

[EditionFeature(Feature.Laybyes)]
internal sealed class TradeInPlan : ITradeInPlan
{
    internal TradeInPlan(IReadOnlyList<PlannedTradeIn> items,
        IReadOnlyList<SellerPlan> sellers,
        IReadOnlyList<StockMovementRequest> movements,
        PlanRefusal refusal)
    {
        Items = items;
        Sellers = sellers;
        Movements = movements;
        Refusal = refusal;
    }

    internal IReadOnlyList<PlannedTradeIn> Items { get; }
    internal IReadOnlyList<SellerPlan> Sellers { get; }

    public IReadOnlyList<StockMovementRequest> Movements { get; }
    public PlanRefusal Refusal { get; }

    /// <summary>
    /// A refused plan has all three lists empty and records the verdict together with the serial
    /// number it concerns.
    /// </summary>
    internal static TradeInPlan Refused(SaleFinalisationVerdict verdict, string serialNo)
        => new(Array.Empty<PlannedTradeIn>(), Array.Empty<SellerPlan>(),
            Array.Empty<StockMovementRequest>(), new PlanRefusal(verdict, serialNo));
}
