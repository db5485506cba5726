/*
 * Seven outcomes of settling a card payment, numbered from one; zero names none.
 */
namespace TalroVia.Application.Finance;

public enum CardSettlementVerdict
{
    Applied = 1,
    Unknown = 2,
    NotWaiting = 3,
    CardHoldsLess = 4,
    ReceivedInvalid = 5,
    AccountUnavailable = 6,
    NoNumberingSeries = 7,
}
