/*
 * Whether money goes into or out of an account, numbered from one.
 */
namespace TalroVia.Application.Finance;

public enum AccountFundingDirection
{
    In = 1,
    Out = 2,
}
