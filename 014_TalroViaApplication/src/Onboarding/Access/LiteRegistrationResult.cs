/*
 * Names what pending lite registration came to, from nothing pending to needing sign-in.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum LiteRegistrationResult
{
    NothingPending = 1,
    Registered = 2,
    StillUnreachable = 3,
    Refused = 4,
    SealedToAnotherBusiness = 5,
    Busy = 6,
    NotStaged = 7,
    NeedsSignIn = 8,
}
