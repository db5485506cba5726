using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

// How a payment should be distributed across the open bills. The request
// names one of the three modes; never both — the type admits no
// intermediate state.
public readonly record struct PaymentAllocationChoice(
    bool Automatic,
    IReadOnlyList<PaymentAllocation> Manual)
{
    // Default, so a command that says nothing allocates what the old code
    // did: oldest first.
    public static PaymentAllocationChoice OldestFirst { get; } = new(true, []);

    /// <summary>
    /// Null allocations become an empty list with Automatic false, which is the same value as
    /// AsAdvance: passing null records the whole amount as an advance.
    /// </summary>
    public static PaymentAllocationChoice Exactly(
        IReadOnlyList<PaymentAllocation> allocations) =>
        new(false, allocations ?? []);

    // Nothing named: the whole amount is an advance on the account.
    public static PaymentAllocationChoice AsAdvance { get; } = new(false, []);

    /// <summary>
    /// Manual can still be null through the public constructor, so read Lines instead.
    /// </summary>
    public IReadOnlyList<PaymentAllocation> Lines => Manual ?? [];
}
