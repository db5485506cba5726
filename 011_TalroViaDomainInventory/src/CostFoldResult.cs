/*
 * Carries a cost fold's output: per-day folded and recorded cost with their difference and
 * movement counts, and the whole result with lines, movement effects and totals.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Inventory;

public readonly record struct CostFoldDay(
    int BusinessDay,
    Money FoldedCost,
    Money RecordedCost,
    Money Delta,
    int PostingMovements,
    int UncostedMovements
);

/// <summary>
/// Variance is FoldedTotal minus RecordedTotal, summed over the days.
/// </summary>
public sealed record CostFoldResult(
    IReadOnlyList<CostFoldLine> Lines,
    IReadOnlyList<CostFoldMovementEffect> MovementEffects,
    IReadOnlyList<CostFoldDay> Days,
    Money FoldedTotal,
    Money RecordedTotal,
    Money Variance,
    int UncostedMovements,
    int UnresolvedReversals
);
