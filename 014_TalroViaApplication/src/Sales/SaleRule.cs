/*
 * Refusal reasons a movement is checked against, numbered 1 to 28 without gaps; many share names
 * with SaleFinalisationVerdict refusals.
 */
namespace TalroVia.Application.Sales;

/// <summary>A sale rule a movement was refused under.</summary>
public enum SaleRule
{
    ReturnExceedsRemaining = 1,
    SaleIsVoided = 2,
    SaleHasReturns = 3,
    SaleAlreadyVoided = 4,
    CreditLimit = 5,
    NegativeStock = 6,
    NoOpenSession = 7,
    CreditNeedsCustomer = 8,
    NoReceiptApproval = 9,
    DeviceNeedsPrice = 10,
    FamilyHoldsStock = 11,
    AboveMrp = 12,
    LotNotNamed = 13,
    PriceIsZero = 14,
    PriceChangeNotAllowed = 15,
    SerialUnavailable = 16,
    DeviceVariantMoved = 17,
    DeviceIsOnePiece = 18,
    TradeInSeller = 19,
    TradeInDevice = 20,
    StoreCreditShort = 21,
    /// <summary>
    /// TradeInDeviceGone, TradeInDeviceUnknown and both NeedsProfessional members also appear in
    /// VoidVerdict, under different numbers.
    /// </summary>
    TradeInDeviceGone = 22,
    TradeInDeviceUnknown = 23,
    ProductUnavailable = 24,
    TradeInNeedsProfessional = 25,
    StoreCreditNeedsProfessional = 26,
    BelowMinimumPrice = 27,
    CreditBlocked = 28,
}
