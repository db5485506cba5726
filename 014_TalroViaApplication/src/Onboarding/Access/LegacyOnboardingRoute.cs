/*
 * Names whether onboarding goes through the access flow or is grandfathered.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum LegacyOnboardingRoute
{
    AccessFlow = 1,
    Grandfathered = 2,
}
