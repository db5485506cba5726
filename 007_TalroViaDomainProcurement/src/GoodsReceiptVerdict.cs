namespace TalroVia.Domain.Procurement;

/// <summary>
/// What recording a supplier delivery produced.
///
/// Receiving is the half of purchasing that moves the stock: quantities, unit costs and serial numbers are composed on
/// screen because a phone does the scanning, and the server is the only place that knows whether a registered device
/// would take that much stock today, or whether two tills accepted the same serial at the same time.
/// </summary>
public enum GoodsReceiptVerdict
{
    /// <summary>A receipt was written and its stock and cost history moved with it in the same commit.</summary>
    Applied = 1,

    /// <summary>No supplier was named. Unlike a sale there is no walk-in supplier to default to.</summary>
    SupplierRequired,

    /// <summary>The supplier is unknown, archived, or written in another branch's price list.</summary>
    UnknownSupplier,

    /// <summary>A receipt with nothing on it is an accident, not a delivery to record.</summary>
    NoLines,

    /// <summary>A line names a product that is not in the catalogue.</summary>
    UnknownProduct,

    /// <summary>A line for something that does not track stock - a service, or a printer with no serials.</summary>
    LineIsNotStocked,

    /// <summary>A line with no positive amount.</summary>
    QuantityNotPositive,

    /// <summary>A supplier packs in units a receipt cannot count: a box in a shop that issues loose.</summary>
    QuantityNotInBaseUnit,

    /// <summary>Cost is never negative.</summary>
    CostNegative,

    /// <summary>There is a supplier but no receipt series, or the counter has run out of numbers.</summary>
    NoNumberingSeries,

    /// <summary>An order was named that does not exist.</summary>
    UnknownOrder,

    /// <summary>Receiving against another supplier's order: the ordered cost and the supplier's offer would disagree about who to pay.</summary>
    OrderSupplierMismatch,

    /// <summary>The order was sent elsewhere, or there was nothing outstanding on it.</summary>
    OrderNotOpen,

    /// <summary>A line does not correspond to anything the order asked for.</summary>
    UnknownOrderLine,

    /// <summary>Took more of a line than the order's tolerance allows. The over-delivery still has to be entitled.</summary>
    OverReceiptBeyondTolerance,

    /// <summary>A line names no serial number where the product needs one.</summary>
    LineIsSerialTracked,

    /// <summary>A line carried a total that does not agree with its quantity and unit cost.</summary>
    LineTotalInvalid,

    /// <summary>A supplier pack arrives whole: ordered in cartons, received whatever got through.</summary>
    PackInvalid,

    /// <summary>A pack on a product with no allocated base units. Nothing reasonable to convert it with.</summary>
    PackNotAvailable,

    /// <summary>Devices were supplied on a line where devices are not bought on a receipt.</summary>
    DevicesRefused,

    /// <summary>A device line's serials disagree with its quantity - a wrong count would allocate the wrong stock.</summary>
    DeviceCountDiffers,

    /// <summary>A variant-only product offering a base model. A trade-in being resold bids on the phone itself.</summary>
    DevicesNotPermitted,

    /// <summary>A variant-only line with no variant named, or one the model does not have.</summary>
    DevicesNotAvailable,

    /// <summary>Receiving from a named order supplies devices on the order itself.</summary>
    DevicesAreBoughtOnAddDevices,

    /// <summary>
    /// A line for a product tracked by lot or expiry without naming one.
    /// </summary>
    LotOrExpiryRequired,

    /// <summary>
    /// A line's lot and expiry disagree with what is already recorded for that lot.
    /// </summary>
    LotExpiryDiffers,

    /// <summary>
    /// A line with no cost given.
    /// </summary>
    CostMissing,
}
