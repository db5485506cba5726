using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>Where a supplier payment went: each bill it touched, what landed on that bill, and what the supplier kept as credit.</summary>
public readonly record struct AllocationPlan(
    IReadOnlyList<PaymentAllocation> Allocations,
    Money Advance)
{
    /// <summary>
    /// A plan built with default or a null list still enumerates as empty, so Allocated is zero
    /// rather than throwing.
    /// </summary>
    public IReadOnlyList<PaymentAllocation> Lines => Allocations ?? [];

    /// <summary>Reconciles back to it: what bills took plus what stayed as credit is what was paid.</summary>
    public Money Allocated => Lines.Aggregate(Money.Zero(Advance.Currency), static (sum, each) => sum + each.Amount);

    /// <summary>
    /// Holds whenever the planner produced the plan, since every portion it moved left remaining by
    /// exactly that much.
    /// </summary>
    public bool Reconciles(Money amount) => Allocated + Advance == amount;
}
