/*
 * Reason on a card settlement; None is zero, the default.
 */
namespace TalroVia.Application.Finance;

public enum CardSettlementReason
{
    None = 0,
    CardHoldsLess = 1,
}
