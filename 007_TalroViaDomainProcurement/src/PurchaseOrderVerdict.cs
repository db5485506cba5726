namespace TalroVia.Domain.Procurement;

/// <summary>
/// What a request to create or change a purchase order produced.
/// </summary>
public enum PurchaseOrderVerdict
{
    /// <summary>
    /// Applied is the only value under which the order was written or changed.
    /// </summary>
    Applied = 1,
    SupplierRequired,
    UnknownSupplier,
    NoLines,
    UnknownProduct,
    LineIsNotStocked,
    QuantityNotPositive,
    QuantityNotInBaseUnit,
    CostNegative,
    ExpectedBeforeOrderDate,
    NoNumberingSeries,
    UnknownOrder,
    WrongStatus,
    /// <summary>
    /// ApprovalRequired through CreatorCannotApprove cover approving an order: the approval was
    /// missing, the approver lacked the entitlement, or they created the order.
    /// </summary>
    ApprovalRequired,
    ApproverNotEntitled,
    CreatorCannotApprove,
    HasReceipts,
    ReasonRequired,

    /// <summary>A line carried a total that does not agree with its quantity and unit cost.</summary>
    LineTotalInvalid,

    /// <summary>A supplier pack orders in whole cartons: each line names the size it was quoted in.</summary>
    PackInvalid,

    /// <summary>A pack on a product that allocates no whole base units - nothing to receive against.</summary>
    PackNotAvailable,
}
