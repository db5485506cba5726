/*
 * Verdicts are Performed 1, Declined 2 and SafeguardUnavailable 3, so zero names none.
 */
namespace TalroVia.Presentation.ViewModels;

public enum GuardedActionVerdict
{
    Performed = 1,

    Declined,

    SafeguardUnavailable
}
