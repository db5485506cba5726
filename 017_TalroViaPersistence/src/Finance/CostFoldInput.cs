/*
 * Carries a list of fold movements together with two integer counts.
 */
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Finance;
public readonly record struct CostFoldInput(IReadOnlyList<FoldMovement> Movements,
    int Uninstrumented, int ExcludedByReason);
