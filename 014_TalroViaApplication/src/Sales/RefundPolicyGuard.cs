using TalroVia.Application.Customers;
using TalroVia.Core.Time;

namespace TalroVia.Application.Sales;

/// <summary>
/// The shared preflight both refund queues run before writing, so a disabled mode cannot be reached by
/// reasoning away the checks the window already makes.
/// </summary>
internal static class RefundPolicyGuard
{
    /// <summary>
    /// Returns null to allow; a non-null verdict names the disabled mode that refused the refund.
    /// </summary>
    internal static ReturnVerdict? Refuse(RefundPolicy policy, RefundMode mode, RefundPlanResult plan)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(plan);
        // A plan with nothing to refund is not a refund at all — a pure exchange may put back only
        // resalable goods, and its refund mode is never read. Refusing it here would break every
        // exchange.
        if (plan.Refunded.ScaledUnits <= 0) return null;

        // Any mode other than StoreCredit is checked against the money-back setting.
        if (mode == RefundMode.StoreCredit)
            return policy.AllowStoreCredit ? null : ReturnVerdict.StoreCreditNotOffered;

        return policy.AllowMoneyBack ? null : ReturnVerdict.MoneyBackNotOffered;
    }

    /// <summary>Resolves and validates the expiry a store credit is issued under.</summary>
    internal static ReturnVerdict? ResolveExpiry(StoreCreditExpiry? chosen, RefundPolicy policy,
        DateOnly saleDay, BusinessDayCalendar calendar, out DateTimeOffset? expiresAt)
    {
        // An explicit choice from the clerk wins over the branch default.
        var expiry = chosen ?? policy.DefaultExpiry;
        // An expiry that does not fit the sale day fails before any date is worked out, and the
        // out value is then null.
        if (!expiry.IsValidFor(saleDay))
        {
            expiresAt = null;
            return ReturnVerdict.StoreCreditExpiryInvalid;
        }
        expiresAt = expiry.ExpiresAt(saleDay, calendar);
        return null;
    }
}
