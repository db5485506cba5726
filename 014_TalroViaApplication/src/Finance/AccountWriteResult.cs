/*
 * Three account write results numbered from one; zero names none.
 */
namespace TalroVia.Application.Finance;

public enum AccountWriteResult
{
    Written = 1,
    BalanceNotZero = 2,
    HasMovement = 3,
}
