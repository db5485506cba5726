namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Single source of truth for the approval dialogue's caption keys.
///
/// Every caption travels under a stable key
/// (<c>approval.&lt;facet&gt;.&lt;element&gt;[.&lt;variant&gt;]</c>) that the
/// locale files resolve.
/// </summary>
public static class ApprovalStringKeys
{
    /// <summary>The modal's visible heading.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("approval.title");

    /// <summary>Primary button: authorise and carry on.</summary>
    public static readonly ResourceKey ApproveLabel = ResourceKey.For("approval.action.approve");

    /// <summary>The fail-closed button: nothing happens.</summary>
    public static readonly ResourceKey CancelLabel = ResourceKey.For("approval.action.cancel");

    /// <summary>The trust-copy footer line of the modal.</summary>
    public static readonly ResourceKey Reassurance = ResourceKey.For("approval.reassurance");

    /// <summary>The page-mode counterpart of <see cref="Reassurance"/>.</summary>
    public static readonly ResourceKey PageReassurance = ResourceKey.For("approval.reassurance.page");

    /// <summary>Negative-stock sale — sale continues at zero stock.</summary>
    public static readonly ResourceKey NegativeStockSale = ResourceKey.For("approval.operation.negative-stock-sale");

    /// <summary>Refund.</summary>
    public static readonly ResourceKey Refund = ResourceKey.For("approval.operation.refund");

    /// <summary>Register close.</summary>
    public static readonly ResourceKey RegisterClose = ResourceKey.For("approval.operation.register-close");

    /// <summary>Cash variance.</summary>
    public static readonly ResourceKey CashVariance = ResourceKey.For("approval.operation.cash-variance");

    /// <summary>Session reopen.</summary>
    public static readonly ResourceKey SessionReopen = ResourceKey.For("approval.operation.session-reopen");

    /// <summary>Transfer dispatch.</summary>
    public static readonly ResourceKey TransferDispatch = ResourceKey.For("approval.operation.transfer-dispatch");

    /// <summary>Batch over-send override.</summary>
    public static readonly ResourceKey BatchOverride = ResourceKey.For("approval.operation.batch-override");

    /// <summary>Customer credit-limit override.</summary>
    public static readonly ResourceKey CreditLimitOverride = ResourceKey.For("approval.operation.credit-limit-override");

    /// <summary>Line discount.</summary>
    public static readonly ResourceKey LineDiscount = ResourceKey.For("approval.operation.line-discount");

    /// <summary>Price override.</summary>
    public static readonly ResourceKey PriceOverride = ResourceKey.For("approval.operation.price-override");

    /// <summary>Sell below minimum.</summary>
    public static readonly ResourceKey SellBelowMinimum = ResourceKey.For("approval.operation.sell-below-minimum");

    /// <summary>The review step's minimum-price heading.</summary>
    public static readonly ResourceKey MinimumHeading = ResourceKey.For("approval.review.minimum-heading");

    /// <summary>Primary button, sell-below-minimum: sell at the minimum.</summary>
    public static readonly ResourceKey SellAtMinimumLabel = ResourceKey.For("approval.action.sell-at-minimum");

    /// <summary>Primary button, sell-below-minimum: authorise below the minimum.</summary>
    public static readonly ResourceKey AuthoriseBelowLabel = ResourceKey.For("approval.action.authorise-below-minimum");

    /// <summary>Minimum-fact label: the product.</summary>
    public static readonly ResourceKey FactProduct = ResourceKey.For("approval.fact.product");

    /// <summary>Minimum-fact label: the product's minimum price.</summary>
    public static readonly ResourceKey FactMinimumPrice = ResourceKey.For("approval.fact.minimum-price");

    /// <summary>Minimum-fact label: the price asked.</summary>
    public static readonly ResourceKey FactPriceAsked = ResourceKey.For("approval.fact.price-asked");

    /// <summary>Minimum-fact label: the amount by which the asked price sits
    /// under the minimum.</summary>
    public static readonly ResourceKey FactBelowMinimumBy = ResourceKey.For("approval.fact.below-minimum-by");

    /// <summary>Invoice discount — a discount on the whole basket.</summary>
    public static readonly ResourceKey InvoiceDiscount = ResourceKey.For("approval.operation.invoice-discount");

    /// <summary>Stock count.</summary>
    public static readonly ResourceKey StockCount = ResourceKey.For("approval.operation.stock-count");

    /// <summary>Purchase order.</summary>
    public static readonly ResourceKey PurchaseOrder = ResourceKey.For("approval.operation.purchase-order");

    /// <summary>Purchase order without prices.</summary>
    public static readonly ResourceKey PurchaseOrderUnpriced = ResourceKey.For("approval.operation.purchase-order-unpriced");

    /// <summary>Return without receipt.</summary>
    public static readonly ResourceKey ReturnWithoutReceipt = ResourceKey.For("approval.operation.return-without-receipt");

    /// <summary>Trade in.</summary>
    public static readonly ResourceKey TradeIn = ResourceKey.For("approval.operation.trade-in");

    /// <summary>Return after the return window.</summary>
    public static readonly ResourceKey ReturnAfterWindow = ResourceKey.For("approval.operation.return-after-window");

    /// <summary>Refusal — unknown reason.</summary>
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("approval.refused.unknown");

    /// <summary>Refusal — this person cannot approve.</summary>
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("approval.refused.permission");

    /// <summary>Refusal — out of the approver's limit.</summary>
    public static readonly ResourceKey RefusedLimit = ResourceKey.For("approval.refused.limit");

    /// <summary>Refusal — self-approval not allowed.</summary>
    public static readonly ResourceKey RefusedSelfApproval = ResourceKey.For("approval.refused.self");

    /// <summary>Stock adjustment.</summary>
    public static readonly ResourceKey StockAdjustment = ResourceKey.For("approval.operation.stock-adjustment");

    /// <summary>No-value variant of <see cref="StockAdjustment"/>.</summary>
    public static readonly ResourceKey StockAdjustmentNoValue = ResourceKey.For("approval.operation.stock-adjustment.no-value");

    /// <summary>Stock loss.</summary>
    public static readonly ResourceKey StockLoss = ResourceKey.For("approval.operation.stock-loss");

    /// <summary>No-value variant of <see cref="StockLoss"/>.</summary>
    public static readonly ResourceKey StockLossNoValue = ResourceKey.For("approval.operation.stock-loss.no-value");

    /// <summary>Void of a stock adjustment.</summary>
    public static readonly ResourceKey StockAdjustmentVoid = ResourceKey.For("approval.operation.stock-adjustment-void");

    /// <summary>No-value variant of <see cref="StockAdjustmentVoid"/>.</summary>
    public static readonly ResourceKey StockAdjustmentVoidNoValue = ResourceKey.For("approval.operation.stock-adjustment-void.no-value");

    /// <summary>Step strip segment 1 — what is being approved.</summary>
    public static readonly ResourceKey StepReview = ResourceKey.For("approval.step.review");

    /// <summary>Step strip segment 2 — who approves.</summary>
    public static readonly ResourceKey StepApprover = ResourceKey.For("approval.step.approver");

    /// <summary>Review step heading.</summary>
    public static readonly ResourceKey ReviewHeading = ResourceKey.For("approval.review.heading");

    /// <summary>Caption on the approver card.</summary>
    public static readonly ResourceKey ApprovingLabel = ResourceKey.For("approval.approving.label");

    /// <summary>Line naming who requested the approval.</summary>
    public static readonly ResourceKey RequestedBy = ResourceKey.For("approval.requested-by");

    /// <summary>Line above the list of eligible approvers.</summary>
    public static readonly ResourceKey WhoCanApprove = ResourceKey.For("approval.who-can-approve");

    /// <summary>Primary button on the review step.</summary>
    public static readonly ResourceKey ContinueLabel = ResourceKey.For("approval.action.continue");

    /// <summary>Warning dialogue title.</summary>
    public static readonly ResourceKey WarningTitle = ResourceKey.For("approval.warning.title");

    /// <summary>Warning heading.</summary>
    public static readonly ResourceKey WarningHeading = ResourceKey.For("approval.warning.heading");

    /// <summary>Warning acknowledgement button.</summary>
    public static readonly ResourceKey WarningContinue = ResourceKey.For("approval.warning.continue");

    /// <summary>Back navigation.</summary>
    public static readonly ResourceKey BackLabel = ResourceKey.For("approval.action.back");

    /// <summary>Prompt to make a choice.</summary>
    public static readonly ResourceKey ChoosePrompt = ResourceKey.For("approval.choose.prompt");

    /// <summary>Refusal — nothing chosen yet.</summary>
    public static readonly ResourceKey ChooseFirst = ResourceKey.For("approval.refused.choose-first");

    /// <summary>Refusal — no secret entered.</summary>
    public static readonly ResourceKey EnterSecret = ResourceKey.For("approval.refused.enter-secret");

    /// <summary>Nobody can approve.</summary>
    public static readonly ResourceKey NobodyCanApprove = ResourceKey.For("approval.nobody");

    /// <summary>Heading of the approver list.</summary>
    public static readonly ResourceKey ListHeading = ResourceKey.For("approval.list.heading");
}
