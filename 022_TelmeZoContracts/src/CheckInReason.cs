/*
 * Two check-in reasons; Scheduled is value 0, so it is the default.
 */
namespace TelmeZo.Contracts;

public enum CheckInReason
{
    Scheduled,
    CheckNow,
}
