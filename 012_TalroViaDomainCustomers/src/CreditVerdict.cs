namespace TalroVia.Domain.Customers;

using TalroVia.Core.Monetary;

/// <summary>
/// The platform's ruling on whether a credit charge is admissible: the decision, and the
/// limit / outstanding / headroom / shortfall figures it was reached from.
/// </summary>
/// <remarks>
/// Every figure the decision was reached from rides in the verdict, for the same reason the
/// free-price classification's check ids do: a consumer re-reads one value rather than
/// re-deriving a number the kernel already computed, and a result read eight screens days
/// after the check ran still shows the arithmetic. Totalities, not exceptions — bad input
/// cannot stop a charge going through.
/// </remarks>
/// <param name="Decision"><see cref="CreditDecision.Allow" /> when the charge fits the headroom; otherwise the one the customer's <see cref="CreditBreachPolicy" /> names.</param>
/// <param name="Limit">
/// The effective credit limit — the customer's own `CreditLimit`, or the group's when the
/// customer's assignment is left blank (per `CustomerGroup.CascadesMemberLimits`). Zero
/// when there is no ceiling to run under: an unlimited member, or an account the limit does
/// not apply to.
/// </param>
/// <param name="Outstanding">The customer's receivable before the charge.</param>
/// <param name="Headroom">
/// What may still be charged: limit less outstanding. Zero when there is no ceiling.
/// </param>
/// <param name="Shortfall">
/// The breach the decision trades on: how far the charge runs past the headroom, clamped at
/// zero on a fit. The amount a <see cref="CreditBreachPolicy.Stored" /> breach debt-feeds.
/// </param>
public readonly record struct CreditVerdict(
    CreditDecision Decision,
    Money Limit,
    Money Outstanding,
    Money Headroom,
    Money Shortfall)
{
    /// <summary>
    /// Whether the charge goes through — allowed outright, or admitted for the cashier to
    /// warn.
    /// </summary>
    public bool Permits => Decision is CreditDecision.Allow or CreditDecision.Warn;

    /// <summary>
    /// Whether the charge runs past the headroom in any enforcement — hard stop, warning, or
    /// soft flag.
    /// </summary>
    public bool IsBreach => Decision is not CreditDecision.Allow;
}
