/*
 * Limits for account funding: note length and largest whole-unit amount.
 */
namespace TalroVia.Application.Finance;

public static class AccountFundingRules
{
    public const int MaxNoteLength = 500;

    public const long MaxWholeUnits = 1_000_000_000L;
}
