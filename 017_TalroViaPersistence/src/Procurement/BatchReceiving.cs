namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Why a packed line turned away. The codes are the device contract's: the desktop owns the
/// messages, the store only owns the identifiers it sends back, so neither side can drift.
/// </summary>
public enum DeviceFault
{
    /// <summary>
    /// Zero means the line was accepted.
    /// </summary>
    None = 0,

    /// <summary>
    /// The line carries devices but the goods are not partly codeless: a closure with
    /// nowhere to attach and no way a code could ever become one.
    /// </summary>
    LineNeedsDevices = 1,

    /// <summary>
    /// Carriage did not come to the quantity the line was received under.
    /// </summary>
    CountDiffers = 2,

    /// <summary>
    /// Values above zero each name one reason a line was turned away.
    /// </summary>
    NotAvailable = 3,

    CostNegative = 4,

    /// <summary>
    /// The closure turned the line away; the named reason rides beside this.
    /// </summary>
    Refused = 5,
}

/// <summary>
/// Zero means the delivery line was accepted.
/// </summary>
public enum DeliveryRefusal
{
    None = 0,
    UnknownProduct = 1,
    LineIsNotStocked = 2,
    QuantityNotPositive = 3,

    /// <summary>
    /// Tracking turns on with no operator nearby to put a lot or an expiry date on every line
    /// was refused. <c>HasLot</c> decides nothing and the date is merely optional on its own,
    /// so neither column could be called required: it is the pair a later consumption verdict
    /// reads as "needs" that may be written up or down, and a half-filled pair is the state
    /// that verdict can read as nothing at all.
    /// </summary>
    LotOrExpiryRequired = 4,

    /// <summary>
    /// The line's lot and expiry disagree with the values already recorded.
    /// </summary>
    LotExpiryDiffers = 5,
}

/// <summary>
/// Internal per-line finding. Zero is Fine, the default when nothing was found.
/// </summary>
internal enum PackedLineFinding
{
    Fine = 0,
    Inconsistent = 1,
    NotAvailable = 2,
}
