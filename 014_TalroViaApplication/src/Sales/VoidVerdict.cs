/*
 * Void outcomes numbered one to eleven without gaps; default(VoidVerdict), zero, names no outcome.
 */
namespace TalroVia.Application.Sales;

/// <summary>The outcome of voiding a finalised sale.</summary>
public enum VoidVerdict
{
    Voided = 1,
    UnknownSale = 2,
    ReasonRequired = 3,
    AlreadyVoided = 4,
    PartlyReturned = 5,
    NoOpenSession = 6,
    IsExchange = 7,
    TradeInDeviceGone = 8,
    TradeInDeviceUnknown = 9,
    TradeInNeedsProfessional = 10,
    StoreCreditNeedsProfessional = 11,
}
