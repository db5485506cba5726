using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Customers;

/// <summary>
///     Whether one more sale fits under a customer's credit cap.
/// </summary>
public static class CreditCheck
{
    /// <summary>
    ///     Every policy in wire order.
    /// </summary>
    public static IReadOnlyList<CreditBreachPolicy> All { get; } =
    [
        CreditBreachPolicy.Block,
        CreditBreachPolicy.RequireApproval,
        CreditBreachPolicy.WarnOnly
    ];

    /// <summary>
    ///     Decides the outcome for one contemplated sale.
    /// </summary>
    /// <param name="terms">The customer's terms.</param>
    /// <param name="outstanding">What they owe at the moment of the check.</param>
    /// <param name="pendingInCart">What is already rung up but not yet billed.</param>
    /// <param name="requested">What this sale would add to that.</param>
    /// <param name="businessDefault">
    ///     The tenant's fallback for a breach, used when the customer's terms carry no policy of
    ///     their own.
    /// </param>
    public static CreditVerdict Evaluate(
        CreditTerms terms,
        Money outstanding,
        Money pendingInCart,
        Money requested,
        CreditBreachPolicy businessDefault)
    {
        // Every zero carries the requested sale's currency, so the verdict's amounts share one
        // currency with the sale.
        var zero = Money.Zero(requested.Currency);

        // A manual block is checked before the unlimited flag, so blocking a customer with
        // unlimited credit still refuses the sale.
        if (terms.IsManuallyBlocked)
        {
            return new CreditVerdict(
                CreditDecision.ManuallyBlocked,
                terms.Limit ?? zero,
                outstanding,
                zero,
                requested);
        }

        // An unlimited customer has no cap to report, so limit, headroom and excess all come back
        // as zero.
        if (terms.IsUnlimited)
        {
            return new CreditVerdict(CreditDecision.Allow, zero, outstanding, zero, zero);
        }

        // This relies on terms that are neither blocked nor unlimited always carrying a limit.
        var limit = terms.Limit!.Value;
        // For example, a limit of 10000 with 7000 owed and 2000 in the cart leaves 1000. This goes
        // negative when the customer is already over the cap.
        var remainingBefore = limit - outstanding - pendingInCart;

        // A sale that exactly uses up the remaining headroom is still allowed.
        if (requested <= remainingBefore)
        {
            return new CreditVerdict(CreditDecision.Allow, limit, outstanding, remainingBefore, zero);
        }

        // Over the cap: report by how much, and never a negative headroom.
        var excess = requested - remainingBefore;
        // With a limit of 100 and 120 owed, headroom is -20. A sale of 50 then gives an excess of
        // 70 and a reported headroom of 0.
        var remainingAfter = remainingBefore.ScaledUnits < 0 ? zero : remainingBefore;
        // The customer's own policy wins, and the tenant default applies only when the customer
        // has none.
        var policy = terms.Policy ?? businessDefault;

        var decision = policy switch
        {
            CreditBreachPolicy.Block => CreditDecision.Block,
            CreditBreachPolicy.RequireApproval => CreditDecision.RequireApproval,
            CreditBreachPolicy.WarnOnly => CreditDecision.Warn,
            _ => throw new ArgumentOutOfRangeException(
                nameof(businessDefault), businessDefault,
                "Every breach policy needs a decision. A fallback would let one policy behave as "
                + "another, and a shop that chose Block would find sales going through.")
        };

        // Here the headroom is the amount left before this sale, never less than zero.
        return new CreditVerdict(decision, limit, outstanding, remainingAfter, excess);
    }

    /// <summary>
    /// These tokens must stay the same strings that Parse reads back. A mismatch would silently
    /// turn a stored policy into Block.
    /// </summary>
    public static string TokenOf(CreditBreachPolicy policy) => policy switch
    {
        CreditBreachPolicy.Block => "block",
        CreditBreachPolicy.RequireApproval => "require_approval",
        CreditBreachPolicy.WarnOnly => "warn_only",
        _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "Unknown credit breach policy.")
    };

    /// <summary>
    ///     The policy a stored value means — and for anything unrecognised,
    ///     <see cref="CreditBreachPolicy.Block"/>.
    ///     <para>
    ///     Block is the one that says no, and a value we cannot read is the case where saying no
    ///     is right.
    ///     </para>
    /// </summary>
    public static CreditBreachPolicy Parse(string? token) => token switch
    {
        "require_approval" => CreditBreachPolicy.RequireApproval,
        "warn_only" => CreditBreachPolicy.WarnOnly,
        _ => CreditBreachPolicy.Block
    };

    /// <summary>
    ///     When an invoice raised today falls due.
    ///     <para>
    ///     A period of zero or less means pay on receipt and yields <c>null</c> rather than
    ///     "today", because "due today" and "pay when it arrives" are not the same statement.
    ///     </para>
    /// </summary>
    public static DateOnly? DueDate(DateOnly businessDay, int periodDays) =>
        periodDays > 0 ? businessDay.AddDays(periodDays) : null;
}
