using System.Collections.Immutable;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One output row of a cost fold: the running state of a
/// <c>(day, product, location)</c> after that day's facts.
///
/// <para>
/// <paramref name="RecordedCost"/> is the recorded cost of the day's facts.
/// <paramref name="FoldedCost"/> is the folded running cost.
/// <paramref name="Delta"/> is the day's signed change.
/// </para>
/// </summary>
public readonly record struct CostFoldLine(
    int BusinessDay,
    Guid ProductUid,
    Guid LocationUid,
    Quantity Quantity,
    Money FoldedCost,
    Money RecordedCost,
    Money Delta,
    CostBasis Basis);
