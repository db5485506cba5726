/*
 * Nine account funding outcomes numbered from one; zero names none, so unset stands apart.
 */
namespace TalroVia.Application.Finance;

public enum AccountFundingVerdict
{
    Applied = 1,
    KeyRequired = 2,
    AmountRequired = 3,
    AmountTooLarge = 4,
    NoteTooLong = 5,
    UnknownAccount = 6,
    AccountArchived = 7,
    DayInFuture = 8,
    InsufficientBalance = 9,
}
