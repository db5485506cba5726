/*
 * Each member carries an explicit number, running 1 to 46 with 30 unused, so
 * default(SaleFinalisationVerdict) is zero and names no outcome.
 */
namespace TalroVia.Application.Sales;

/// <summary>
/// How the durable write landed — and therefore what the till may call the journey.
/// Only <see cref="Completed"/> and <see cref="Replayed"/> COMPLETE the journey.
/// </summary>
public enum SaleFinalisationVerdict
{
    Completed = 1,
    Replayed = 2,
    RefusedNoLines = 3,
    RefusedLineQuantity = 4,
    RefusedLinePrice = 5,
    RefusedLineTax = 6,
    RefusedTotalsUnbalanced = 7,
    RefusedTotalsMoved = 8,
    RefusedPaymentShort = 9,
    RefusedRegisterSessionRequired = 10,
    RefusedCurrencyMismatch = 11,
    RefusedNoNumberingSeries = 12,
    RefusedKeyNotOpen = 13,
    RefusedLineProductUnknown = 14,
    RefusedDurableWriteFailed = 15,
    /// <summary>
    /// Though named after a replay, this is not Replayed, so by the rule above it does not complete
    /// the journey.
    /// </summary>
    ReplayedDocumentUnavailable = 16,
    RefusedKeyMissing = 17,
    RefusedStoreCreditShort = 18,
    RefusedExchangeUnavailable = 19,
    RefusedCorrectionUnavailable = 20,
    RefusedCorrectionConflict = 21,
    RefusedSerialUnavailable = 22,
    RefusedCreditLimit = 23,
    RefusedNegativeStock = 24,
    RefusedReturnConflict = 25,
    RefusedCreditNeedsCustomer = 26,
    /// <summary>
    /// These three are the refusals ITradeInAdmission.CheckAsync may return; it returns null when
    /// the trade-in lines pass.
    /// </summary>
    RefusedTradeInUnavailable = 27,
    RefusedTradeInNotPermitted = 28,
    RefusedTradeInApproval = 29,
    /// <summary>
    /// Numbering jumps from 29 to 31 here, so code switching on raw numbers must not expect 30.
    /// </summary>
    RefusedTradeInSeller = 31,
    RefusedTradeInCnic = 32,
    RefusedTradeInDevice = 33,
    RefusedTradeInPayout = 34,
    RefusedDeviceNeedsPrice = 35,
    RefusedFamilyHoldsStock = 36,
    RefusedDeviceVariantMoved = 37,
    RefusedDeviceIsOnePiece = 38,
    RefusedAboveMrp = 39,
    RefusedLotNotNamed = 40,
    RefusedExchangeOutsideWindow = 41,
    RefusedPriceIsZero = 42,
    RefusedPriceChangeNotAllowed = 43,
    RefusedProductUnavailable = 44,
    RefusedBelowMinimumPrice = 45,
    RefusedCreditBlocked = 46,
}
