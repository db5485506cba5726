/*
 * Names sign-in failures, with None as zero; DeviceKeyFailed is 8, though it is listed before 6
 * and 7.
 */
namespace TalroVia.Application.Onboarding.Access;

public enum SignInVerdict
{
    None = 0,
    EmailUnverified = 1,
    TokenFailed = 2,
    BlockedOrTimedOut = 3,
    ClockWrong = 4,
    UpdateRequired = 5,
    DeviceKeyFailed = 8,
    IdentityLost = 6,
    NotConfigured = 7,
}
