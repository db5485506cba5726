using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Prepares what voiding a sale undoes of the trade-ins it took.
/// </summary>
public interface ISaleTradeInVoids
{
    /// <summary>
    /// Async: the plan is read before the void's own write.
    /// </summary>
    Task<ITradeInVoidPlan> PrepareAsync(Guid saleUid, string reason, CancellationToken cancellationToken);
}

public interface ITradeInVoidPlan
{
    IReadOnlyList<StockMovementRequest> Movements { get; }

    /// <summary>
    /// Returns a mutable list so the caller can append it to the void's rows.
    /// </summary>
    List<FinalisationRow> UnitRows();
}
