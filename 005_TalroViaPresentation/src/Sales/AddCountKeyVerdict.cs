/*
 * Verdicts are Pass 0, the default, then Swallow 1 and Reject 2.
 */
namespace TalroVia.Presentation.Sales;

public enum AddCountKeyVerdict
{
    Pass = 0,

    Swallow,

    Reject
}
