/*
 * Builds every purchase-order, goods-receipt and cost-preview operation once, from one set of
 * stores, readers, policy delegates and an audit writer, and exposes each as a get-only property.
 * Every operation is stamped with the same branch and register identifiers, and all of them write
 * to the same audit writer. The properties are set only in the constructor, so a caller holding
 * this object always reaches the same sixteen operation instances.
 */
namespace TalroVia.Application.Procurement;

using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// The purchases administration, gathered — the same shape as every other capability, assembled
/// with the branch and register named in one place.
/// </summary>
public sealed class PurchasingOperations
{
    /// <summary>
    /// Ten reference dependencies are null-checked here; currency, branchUid and registerUid are
    /// passed through unchecked, and a null registerUid is allowed by its type.
    /// </summary>
    public PurchasingOperations(
        IPurchaseOrderWriter orders,
        IPurchaseOrderReads orderReads,
        IGoodsReceiptWriter receipts,
        IGoodsReceiptReads receiptReads,
        IStockPositionQuery positions,
        IStockedProductQuery products,
        ApprovalAttestation approvals,
        Func<Money> approvalThreshold,
        Func<long> overReceiptTolerancePercent,
        IAuditWriter audit,
        Currency currency,
        Guid branchUid,
        Guid? registerUid)
    {
        // All checks run before any operation is built, so a missing dependency throws
        // ArgumentNullException from this constructor instead of producing a partly built set.
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(orderReads);
        ArgumentNullException.ThrowIfNull(receipts);
        ArgumentNullException.ThrowIfNull(receiptReads);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(approvals);
        ArgumentNullException.ThrowIfNull(approvalThreshold);
        ArgumentNullException.ThrowIfNull(overReceiptTolerancePercent);
        ArgumentNullException.ThrowIfNull(audit);

        // Order readers go only to the draft, reopen and view operations; the remaining order
        // operations write through orders alone.
        SaveDraft = new SavePurchaseOrderDraftOperation(orders, orderReads, audit, branchUid, registerUid);
        // The same approvalThreshold delegate goes to Send, Share and Order, so all three see
        // whatever one call to it returns.
        Send = new SendPurchaseOrderOperation(orders, approvals, approvalThreshold, audit, branchUid, registerUid);
        // Currency goes only to Approve, Cancel, Reopen, CloseShort and VoidReceipt.
        Approve = new ApprovePurchaseOrderOperation(orders, audit, currency, branchUid, registerUid);
        Share = new SharePurchaseOrderOperation(orders, approvalThreshold, audit, branchUid, registerUid);
        Cancel = new CancelPurchaseOrderOperation(orders, audit, currency, branchUid, registerUid);
        Reopen = new ReopenPurchaseOrderOperation(orders, orderReads, audit, currency, branchUid, registerUid);
        CloseShort = new ClosePurchaseOrderShortOperation(orders, audit, currency, branchUid, registerUid);
        Orders = new ViewPurchaseOrdersOperation(orderReads, audit, branchUid, registerUid);
        Order = new ViewPurchaseOrderOperation(orderReads, approvalThreshold, audit, branchUid, registerUid);
        LineFacts = new ViewPurchaseLineFactsOperation(orderReads, audit, branchUid, registerUid);
        // The over-receipt tolerance delegate reaches only Receive.
        Receive = new ReceiveGoodsOperation(receipts, overReceiptTolerancePercent, audit, branchUid, registerUid);
        VoidReceipt = new VoidGoodsReceiptOperation(receipts, audit, currency, branchUid, registerUid);
        Receipts = new ViewGoodsReceiptsOperation(receiptReads, audit, branchUid, registerUid);
        Receipt = new ViewGoodsReceiptOperation(receiptReads, audit, branchUid, registerUid);
        SupplierProducts = new ViewSupplierProductsOperation(receiptReads, audit, branchUid, registerUid);
        // The stock position and stocked product queries are used only by the cost preview.
        CostPreview = new PreviewAverageCostOperation(positions, products, audit, branchUid, registerUid);
    }

    /// <summary>
    /// Each property holds the instance built above and cannot be replaced afterwards.
    /// </summary>
    public SavePurchaseOrderDraftOperation SaveDraft { get; }

    public SendPurchaseOrderOperation Send { get; }

    public ApprovePurchaseOrderOperation Approve { get; }

    public SharePurchaseOrderOperation Share { get; }

    public CancelPurchaseOrderOperation Cancel { get; }

    public ReopenPurchaseOrderOperation Reopen { get; }

    public ClosePurchaseOrderShortOperation CloseShort { get; }

    public ViewPurchaseOrdersOperation Orders { get; }

    public ViewPurchaseOrderOperation Order { get; }

    public ViewPurchaseLineFactsOperation LineFacts { get; }

    public ReceiveGoodsOperation Receive { get; }

    public VoidGoodsReceiptOperation VoidReceipt { get; }

    public ViewGoodsReceiptsOperation Receipts { get; }

    public ViewGoodsReceiptOperation Receipt { get; }

    public ViewSupplierProductsOperation SupplierProducts { get; }

    public PreviewAverageCostOperation CostPreview { get; }
}
