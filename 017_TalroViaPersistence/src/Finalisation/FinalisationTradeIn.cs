using TalroVia.Application.Sales;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Finalisation;
/// <summary>
/// A trade-in's prepared plan, carried from Prepare into the write calls of the same sale.
/// </summary>
public interface ITradeInPlan
{
    /// <summary>
    /// The refusal a prepared plan carries when the trade-in block itself is unusable, or
    /// <see cref="PlanRefusal.None"/> when the block is accepted. A block that is not
    /// accepted ships no plan at all and this stays at none.
    /// </summary>
    PlanRefusal Refusal { get; }

    /// <summary>
    /// The movements the sale commits together with its lines, in posting order.
    /// </summary>
    IReadOnlyList<StockMovementRequest> Movements { get; }

}

/// <summary>
/// The whole-sale finaliser's optional trade-in capability. <see cref="ISaleTradeIns"/> is the prepare contract the whole-sale
/// finaliser consumes at compile time, so this is the unit's own declaration of the capability it contracts —
/// the container's conditional registration, the catalogue listing and the persistence capability test reach
/// the unit through this contract without naming the unit itself. The narrow one-pending-sale finaliser consults
/// no trade-in, so nothing here is on its path.
/// </summary>
public interface ISaleTradeIns
{
    /// <summary>
    /// Called before any write; its Refusal decides whether the trade-in rows are written at all.
    /// </summary>
    ITradeInPlan Prepare(SaleDraft draft);

    /// <summary>
    /// Rows written ahead of the sale's own rows, using the same plan, connection and context as
    /// AppendRows.
    /// </summary>
    void WriteEarlyRows(
        ITradeInPlan plan,
        DatastoreConnection connection,
        SaleWriteContext context,
        SaleDraft draft,
        AuditTerminal terminal);

    /// <summary>
    /// The trade-in's financial lines, after the sale's own and before the sale's change line.
    /// </summary>
    void AppendRows(
        ITradeInPlan plan,
        DatastoreConnection connection,
        SaleWriteContext context,
        SaleDraft draft,
        AuditTerminal terminal,
        List<FinalisationRow> rows);
}
