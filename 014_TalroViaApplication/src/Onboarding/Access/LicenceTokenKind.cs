/*
 * Names whether a licence token is a trial or a paid one.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum LicenceTokenKind
{
    Trial = 1,
    Paid = 2,
}
