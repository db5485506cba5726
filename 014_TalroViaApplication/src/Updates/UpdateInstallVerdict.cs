/*
 * Results of asking to install an update, including each reason the install is refused or does not
 * start.
 */
namespace TalroVia.Application.Updates;

public enum UpdateInstallVerdict
{
    Started = 1,
    NotPermitted = 2,
    LicenceLocked = 3,
    NothingToInstall = 4,
    AlreadyRunning = 5,
    SaleOnScreen = 6,
    TillSessionOpen = 7,
    DidNotStart = 8,
    Cancelled = 9
}
