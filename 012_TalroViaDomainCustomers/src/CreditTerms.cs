namespace TalroVia.Domain.Customers;

using TalroVia.Core.Monetary;

/// <summary>
/// The credit terms a customer account carries: the ceiling of receivability, the period a
/// credit sale may age, and how a breach is enforced.
/// </summary>
/// <remarks>
/// Pure data — no database. Returned by the credit-terms query so the application
/// layer's credit-choice presentation can price a customer's headroom against the customer's
/// own agreement rather than a store-wide default; the adapter that reads the persisted
/// account produces it. The three fields are independent on purpose: a limit bounds how
/// much may be outstanding, a period bounds how long it may sit, and a policy says what a
/// breach of either buys. `Limit` is nullable because "no credit ceiling" is a real
/// agreement, not an absence the caller should invent a number for; `PeriodDays` is not,
/// because every credit-capable customer has one.
/// </remarks>
/// <param name="Limit">The ceiling of credit extendible; `null` means no ceiling was set — unlimited.</param>
/// <param name="PeriodDays">Days from sale to due date.</param>
/// <param name="Policy"><see cref="CreditBreachPolicy.Stored" /> where the store persisted the closed sale and debt-feeds the shortfall; <see cref="CreditBreachPolicy.Hold" /> where the sale is not written at all; `null` when the account sets none.</param>
/// <param name="IsManuallyBlocked">The admin's standing block — every credit sale is declined regardless of headroom.</param>
/// <param name="InheritsLimit">The customer's limit is its group's ceiling, per <see cref="CreditGroup.CascadesMemberLimits" />.</param>
public readonly record struct CreditTerms(
    TalroVia.Core.Monetary.Money? Limit,
    int PeriodDays,
    CreditBreachPolicy? Policy,
    bool IsManuallyBlocked,
    bool InheritsLimit = false)
{
    /// <summary>
    /// Whether the customer has no credit ceiling of their own.
    /// </summary>
    /// <remarks>
    /// The per-customer mirror of <see cref="EffectiveCreditLimit.IsUnlimited" />: a member
    /// whose group's ceiling is 0 reports `Limit == null` with
    /// <see cref="InheritsLimit" /> set, and comparing the balance against that would read
    /// as a money value that shrinks without bound — the introspect surfaces branch on
    /// this so the number is never what it is not.
    /// </remarks>
    public bool IsUnlimited => !InheritsLimit && Limit is null;
}
