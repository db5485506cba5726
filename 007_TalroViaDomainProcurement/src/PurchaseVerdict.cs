namespace TalroVia.Domain.Procurement;

/// <summary>
/// What a purchase request produced.
/// </summary>
public enum PurchaseVerdict
{
    /// <summary>
    /// Applied is the only value under which a purchase was written.
    /// </summary>
    Applied = 1,
    SupplierRequired,
    UnknownSupplier,
    NoLines,
    UnknownProduct,
    LineIsNotStocked,
    NoNumberingSeries,

    /// <summary>
    /// The lines, payment and total on the request do not add up to one another.
    /// </summary>
    DoesNotReconcile,

    /// <summary>
    /// Payment on a purchase cannot exceed the purchase total.
    /// </summary>
    PaidExceedsTotal,
    LineIsSerialTracked,

    /// <summary>Stock was on the page but there is no counter to issue a goods receipt from.</summary>
    NoReceiptSeries,

    /// <summary>Change was demanded but there is no counter to issue a payment out from.</summary>
    NoPaymentSeries,

    /// <summary>Paid more than the shift has in the drawer. Refused rather than clamped: a cheque or card takes nothing out of it.</summary>
    ExceedsDrawer,

    /// <summary>
    /// The caller is not entitled to pay out of the drawer.
    /// </summary>
    DrawerNotPermitted,

    /// <summary>A line carried a total that does not agree with its quantity and unit cost.</summary>
    LineTotalInvalid,

    /// <summary>A supplier pack arrives whole: the cartons the cost was quoted in, not loose units.</summary>
    PackInvalid,

    /// <summary>A pack on a product that allocates no whole base units - nothing to take stock against.</summary>
    PackNotAvailable,

    /// <summary>Serials on a line where serials are not registered here.</summary>
    DevicesRefused,

    /// <summary>A device line's serials disagree with its quantity - a wrong count would allocate the wrong stock.</summary>
    DeviceCountDiffers,

    DevicesNotPermitted,
    DevicesNotAvailable,

    /// <summary>A purchase order as an ID that is not there.</summary>
    UnknownOrder,

    /// <summary>The order is for another supplier, which would split what one document is pricing.</summary>
    OrderSupplierMismatch,

    /// <summary>Nothing is open on the order: never sent, cancelled, or already fully received.</summary>
    OrderNotOpen,

    /// <summary>A line does not correspond to anything the order asked for.</summary>
    UnknownOrderLine,

    /// <summary>Took more of a line than the order's tolerance allowed. The over-delivery still has to be entitled.</summary>
    OverReceiptBeyondTolerance,

    /// <summary>The order has already been sent to its supplier, so receiving completes it - working on it needs the entitlement.</summary>
    OrderNotPermitted,

    LotOrExpiryRequired,

    LotExpiryDiffers,

    /// <summary>
    /// The account paying out holds less than the amount.
    /// </summary>
    InsufficientFunds,
}
