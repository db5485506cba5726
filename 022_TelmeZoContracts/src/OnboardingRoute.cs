/*
 * Three onboarding routes valued 0 to 2; NewBusiness is the default.
 */
namespace TelmeZo.Contracts;

public enum OnboardingRoute
{
    NewBusiness,
    KnownBusiness,
    TrialUsedOnThisComputer,
}
