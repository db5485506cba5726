/*
 * Names how finishing access setup ended, from finished to not ready.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum AccessFinishingResult
{
    Finished = 1,
    FinishedRegistrationPending = 2,
    CallFailed = 3,
    SealedToAnotherBusiness = 5,
    SeedRefused = 6,
    NotReady = 7,
}
