namespace TalroVia.Application.Security;

/// <summary>An operation that may need a second person's approval.</summary>
public enum ApprovableOperation
{
    /// <summary>
    /// The operation whose policy decides whether a second person must approve it.
    /// </summary>
    LineDiscount = 1,
    InvoiceDiscount = 2,
    PriceOverride = 3,
    Refund = 4,
    Void = 5,
    CashOut = 6,
    StockAdjustment = 7,
    NegativeStockSale = 8,
    CreditLimitOverride = 9,
    RegisterClose = 10,
    CashVariance = 11,
    SessionReopen = 12,
    TransferDispatch = 13,
    BatchOverride = 14,
    StockCount = 15,
    StockLoss = 16,
    StockAdjustmentVoid = 17,
    PurchaseOrder = 18,
    /// <summary>
    /// Values 19 to 22 cover later operations; existing numbers keep their meaning.
    /// </summary>
    ReturnWithoutReceipt = 19,
    TradeIn = 20,
    ReturnAfterWindow = 21,
    SellBelowMinimum = 22,
}

/// <summary>What the approval prompt was closed with.</summary>
public enum ApprovalConfirmation
{
    /// <summary>
    /// SellAtMinimum closes the prompt by taking the alternative, not by approval.
    /// </summary>
    Stopped = 1,
    Authorised = 2,
    SellAtMinimum = 3,
}

/// <summary>How an approver proves who they are.</summary>
public enum ApprovalMethod
{
    /// <summary>
    /// SellAtMinimum is listed beside Pin and Password though no approver's identity stands behind
    /// it.
    /// </summary>
    Pin = 1,
    Password = 2,
    SellAtMinimum = 3,
}

/// <summary>When an operation asks for approval.</summary>
public enum ApprovalMode
{
    /// <summary>
    /// Only RequireAboveThreshold checks an amount against a threshold.
    /// </summary>
    AlwaysAllow = 1,
    RequireAboveThreshold = 2,
    AlwaysRequire = 3,
    AlwaysDeny = 4,
}

/// <summary>How an approval request ended.</summary>
public enum ApprovalVerdict
{
    /// <summary>
    /// No approval was needed, so the operation goes ahead without one.
    /// </summary>
    NotRequired = 1,
    Approved = 2,
    Cancelled = 3,
    Denied = 4,
    RefusedApproverLacksPermission = 5,
    RefusedApproverLimitTooLow = 6,
    RefusedSelfApproval = 7,
    RefusedUnavailable = 8,
    RefusedRequesterLacksPermission = 9,
    /// <summary>
    /// The requester took the offered alternative instead of approval.
    /// </summary>
    AlternativeChosen = 10,
}

/// <summary>Asks for a second person's approval.</summary>
public interface IApprovalBroker
{
    /// <summary>
    /// The outcome tells whether the operation may go ahead and why.
    /// </summary>
    Task<ApprovalOutcome> RequestAsync(UserActor requester, ApprovalRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Identifies the approver behind a credential, or null when none matches.</summary>
public interface IApproverVerification
{
    /// <summary>
    /// Null means no approver matches the credential; it is not an error.
    /// </summary>
    Task<Guid?> IdentifyAsync(ApprovalCredential credential, CancellationToken cancellationToken = default);
}
