using TalroVia.Core.Monetary;

namespace TalroVia.Persistence.Finance;

/// <summary>Result of one fold. On success carries the folded cost and the variance this
/// window contributed; always carries the exclusion accounting.</summary>
public readonly record struct CostFoldOutcome(
    bool Posted,
    int Generation,
    Money FoldedCost,
    Money PostedDelta,
    Money Variance,
    int SaleCount,
    int MovementCount,
    int UncostedCount,
    int ExcludedByReason,
    int UnresolvedReversals,
    string AwaitingTerminals);
