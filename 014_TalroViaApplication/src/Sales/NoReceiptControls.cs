using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Which red flags require approval for a no-receipt return. Each flag is reported as its own
/// reason in <see cref="NoReceiptApprovalReasons"/>.
/// </summary>
public static class NoReceiptControls
{
    public static NoReceiptApprovalReasons Needed(
        bool holdsPermission, NoReceiptPolicy policy, Money total, Money dayTotalBefore, bool moreThanSold)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var reasons = NoReceiptApprovalReasons.None;
        if (!holdsPermission)
            reasons |= NoReceiptApprovalReasons.NoPermission;
        // A total equal to the limit passes; only an amount strictly above it is flagged.
        if (total.ScaledUnits > policy.PerReturnLimit.ScaledUnits)
            reasons |= NoReceiptApprovalReasons.OverReturnLimit;
        // The day check adds this return to the day's earlier total, so 200 already taken plus 60
        // against a 250 limit is flagged even when 60 alone is under the per-return limit.
        if (dayTotalBefore.ScaledUnits + total.ScaledUnits > policy.PerDayLimit.ScaledUnits)
            reasons |= NoReceiptApprovalReasons.OverDayLimit;
        // Quantity over what was sold is flagged only while the policy's sold check is on.
        if (moreThanSold && policy.SoldCheck)
            reasons |= NoReceiptApprovalReasons.MoreThanSold;
        return reasons;
    }
}
