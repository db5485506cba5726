using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The resolution a scan step needs — every verdict but
/// <see cref="Priced"/> names why the code could not be sold as scanned.
/// </summary>
public enum LinePricingVerdict
{
    /// <summary>
    /// The only verdict that lets the line be sold; every other value names why it was refused.
    /// </summary>
    Priced = 1,
    NoPriceSet = 2,
    PrecisionRefused = 3,
    NotPositive = 4,
    UnitUnresolvable = 5,
    /// <summary>
    /// The quantity could not be read from the scanned label.
    /// </summary>
    QuantityNotOnLabel = 6,
    TaxGroupUnresolvable = 7,
    NoBatchAvailable = 8,
    BatchExpired = 9,
    NoSellableVariant = 10,
    OverrideReasonRequired = 11,
    SerialNotRegistered = 12,
    SerialNotInStockHere = 13,
    SecondImeiRequired = 14,
    PackArchived = 15,
    PackNotSold = 16,
    PackNoPrice = 17,
    PackUnsellable = 18,
    /// <summary>
    /// The Device verdicts refuse a serialized unit by where it stands now, from already sold
    /// through to in another cart.
    /// </summary>
    DeviceSold = 19,
    DeviceToCheck = 20,
    DeviceWithSupplier = 21,
    DeviceLeftTheShop = 22,
    DeviceElsewhere = 23,
    DeviceInCart = 24,
    DeviceNotPriced = 25,
    FamilyHoldsStock = 26,
    PriceIsZero = 27,
    ProductNotAvailable = 28,
}
