using System.Collections.Immutable;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One stock-ledger movement as the cost fold sees it. The fold does not know the
/// source type. The cost event is written under the movement's own
/// <see cref="SourceUid"/>. A movement carries exactly one
/// <c>RecordedCostEffect</c>.
///
/// <para>
/// <paramref name="FallbackUnitCost"/> is the unit-cost source of a return
/// disbursal on the movement's own location. Movements that have nothing to
/// disburse pass null.
/// </para>
///
/// <para>
/// <paramref name="PostsCostOfSales"/> marks a movement that posts its cost to
/// cost of sales.
/// </para>
/// </summary>
public readonly record struct FoldMovement(
    Guid StockLedgerUid,
    Guid ProductUid,
    Guid LocationUid,
    Guid SourceUid,
    Unit BaseUnit,
    Quantity QuantityDelta,
    Money RecordedCostEffect,
    int BusinessDay,
    Money? FallbackUnitCost,
    Guid? CorrectsUid,
    bool PostsCostOfSales,
    CostBasis Basis = CostBasis.Receipt);

/// <summary>
/// The cost effect of one stock-ledger movement on a business day, for a
/// product at a location, with its cost basis.
/// </summary>
public readonly record struct CostFoldMovementEffect(
    Guid StockLedgerUid,
    int BusinessDay,
    Guid ProductUid,
    Guid LocationUid,
    Money CostEffect,
    CostBasis Basis);
