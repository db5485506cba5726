/*
 * Trial and licence standing: Running as zero, plus six other states.
 */
namespace TalroVia.Presentation.ViewModels;

public enum TrialStanding
{
    Running = 0,
    Ended = 1,
    LicenceInactive = 2,
    ConfirmComputer = 3,
    UpdateRequired = 4,
    EndedLocksSoon = 5,
    LocksAfterSale = 6,
}
