/*
 * Names where identifying routes the flow: new business, known business, or trial used.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum IdentifyRoute
{
    NewBusiness = 1,
    KnownBusiness = 2,
    TrialUsedOnThisComputer = 3,
}
