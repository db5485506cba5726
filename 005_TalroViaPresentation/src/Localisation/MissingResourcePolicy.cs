/*
 * Raise is 1 and ReportAndMark implicitly 2, so default(MissingResourcePolicy), which is 0, names
 * no member.
 */
namespace TalroVia.Presentation.Localisation;

public enum MissingResourcePolicy
{
    Raise = 1,

    ReportAndMark
}
