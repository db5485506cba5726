/*
 * Five licence standings numbered 0 to 4 in declaration order, Active first.
 */
namespace TelmeZo.Contracts;

public enum LicenceStandingKind
{
    Active,
    Trial,
    TrialEnded,
    Blocked,
    Registered,
}
