namespace TalroVia.Application.Security;

/// <summary>
/// The settled question an operation asks before it proceeds: what is the approval for this operation.
/// </summary>
public readonly record struct ApprovalPolicy(ApprovalMode Mode, bool SelfApprovalAllowed);

/// <summary>
/// The shipped baseline for each <see cref="ApprovableOperation"/>.
///
/// The table is binding where it exists — RF Void, Option A, reopening a session, batch override, stock loss, PO receipt, return without receipt and
/// self-approval of a value-carrying trade-in are highest-gravity rows an implementation may not soften — while where it says "optional" this is the
/// required default: value-carrying above the threshold, life-safety always.
/// </summary>
public static class ApprovalPolicies
{
    /// <summary>
    /// <paramref name="selfApprovalAllowedByBusiness"/> is the business's toggle
    /// ("Allow self-approval of price overrides within supervisor limit"), and it can only <b>widen</b> a policy, never narrow it.
    /// </summary>
    public static ApprovalPolicy For(ApprovableOperation operation, bool selfApprovalAllowedByBusiness)
    {
        // The business toggle can only turn self-approval on. With it off the shipped row comes
        // back unchanged, so a row that already allows self-approval stays that way.
        var shipped = For(operation);
        return !selfApprovalAllowedByBusiness || operation != ApprovableOperation.PriceOverride ? shipped : shipped with { SelfApprovalAllowed = true };
    }

    /// <summary>
    /// Every operation must have its own row; the discard arm throws rather than picking a default,
    /// so a new enum member fails loudly until it is given a mode and a self-approval flag here.
    /// </summary>
    public static ApprovalPolicy For(ApprovableOperation operation) => operation switch
    {
        ApprovableOperation.LineDiscount or ApprovableOperation.InvoiceDiscount or ApprovableOperation.PriceOverride
            => new ApprovalPolicy(ApprovalMode.RequireAboveThreshold, SelfApprovalAllowed: true),
        ApprovableOperation.Refund or ApprovableOperation.CashOut or ApprovableOperation.StockAdjustment or ApprovableOperation.StockAdjustmentVoid
            => new ApprovalPolicy(ApprovalMode.RequireAboveThreshold, SelfApprovalAllowed: false),
        ApprovableOperation.Void or ApprovableOperation.CreditLimitOverride
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.NegativeStockSale
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: true),
        ApprovableOperation.RegisterClose
            => new ApprovalPolicy(ApprovalMode.AlwaysAllow, SelfApprovalAllowed: true),
        ApprovableOperation.CashVariance
            => new ApprovalPolicy(ApprovalMode.AlwaysAllow, SelfApprovalAllowed: false),
        ApprovableOperation.SessionReopen
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.TransferDispatch
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.BatchOverride
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.StockCount
            => new ApprovalPolicy(ApprovalMode.RequireAboveThreshold, SelfApprovalAllowed: false),
        ApprovableOperation.StockLoss
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.PurchaseOrder
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.ReturnWithoutReceipt
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.TradeIn
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.ReturnAfterWindow
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: false),
        ApprovableOperation.SellBelowMinimum
            => new ApprovalPolicy(ApprovalMode.AlwaysRequire, SelfApprovalAllowed: true),
        _ => throw new ArgumentOutOfRangeException(
            nameof(operation),
            operation,
            FormattableString.Invariant($"ApprovableOperation {(int)operation} has no shipped policy. Adding a member means adding its mode and its self-approval default here, because the alternative is a new operation shipping as always-allow-and-self-approvable by omission (SEC-APR-007).")),
    };
}
