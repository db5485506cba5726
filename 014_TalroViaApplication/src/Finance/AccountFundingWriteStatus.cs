/*
 * Results of an account funding write, including a replayed write.
 */
namespace TalroVia.Application.Finance;

public enum AccountFundingWriteStatus
{
    Written = 1,
    Replayed = 2,
    InsufficientBalance = 3,
    AccountArchived = 4,
}
