/*
 * Three onboarding device outcomes, Joined through AlreadyActive, valued 0 to 2.
 */
namespace TelmeZo.Contracts;

public enum OnboardingDeviceOutcome
{
    Joined,
    Confirmed,
    AlreadyActive,
}
