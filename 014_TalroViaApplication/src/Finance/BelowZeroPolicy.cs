/*
 * Policy for going below zero: ask, allow or refuse, from one.
 */
namespace TalroVia.Application.Finance;

public enum BelowZeroPolicy
{
    Ask = 1,
    Allow = 2,
    Refuse = 3,
}
