namespace TalroVia.Domain.Customers;

using TalroVia.Core.Monetary;

/// <summary>
/// The credit limit a member transaction actually runs under, and where that number came
/// from.
/// </summary>
/// <remarks>
/// Pure data — no database, no clock. The value the credit-eligibility check and the
/// headroom prompt read instead of the customer's own `CreditLimit`: resolving a blank
/// member limit against the group that is meant to cascade changes every downstream read,
/// so it is resolved once in the application layer and carried as this rather than
/// recomputed at each call site.
/// </remarks>
/// <param name="Limit">
/// The ceiling of receivability; `null` means unlimited — no credit ceiling applies at all,
/// which is a distinct state, not `0.00` money.
/// </param>
/// <param name="Source">
/// Whether the number is the member's own or the group's ceiling standing in for a blank
/// member assignment; the introspect surfaces render the two differently rather than
/// silently blending them.
/// </param>
public readonly record struct EffectiveCreditLimit(
    Money? Limit,
    CreditLimitSource Source)
{
    /// <summary>
    /// Whether no credit ceiling applies — `true` exactly when <see cref="Limit" /> is
    /// `null`.
    /// </summary>
    /// <remarks>
    /// Callers branch on this rather than reading <see cref="Limit" /> as zero: a customer
    /// at balance 500 against an <see cref="Money.Zero" /> limit is over a real ceiling,
    /// while an unlimited resolution has no ceiling to be over, and collapsing the two into
    /// one number is the exact conflation this type exists to keep out of the screens.
    /// </remarks>
    public bool IsUnlimited => Limit is null;
}
