/*
 * Decision after checking a below-zero case, numbered one to four.
 */
namespace TalroVia.Application.Finance;

public enum BelowZeroVerdict
{
    Proceed = 1,
    ProceedOverdrawn = 2,
    RefuseNeedsAnswer = 3,
    Refuse = 4,
}
