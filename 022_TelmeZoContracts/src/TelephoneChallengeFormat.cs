/*
 * Challenge formats valued 1 to 3; the default zero matches no named format.
 */
namespace TelmeZo.Contracts;

public enum TelephoneChallengeFormat
{
    Recovery = 1,
    Onboarding = 2,
    Activation = 3,
}
