namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Two clocks, kept apart because the order between them is the whole point: while a shop is still inside the period
/// its two offline days are its own and the counter is quiet about them, and the count starts where ending it stopped
/// it -- the trial has been read back from the licence, so this answer is as good as the bytes it read, and one raised
/// where the shop cannot see why is not the shop's to see either.
/// </remarks>
public enum TrialStanding
{
    /// <summary>
    /// Running is zero, so an unset standing reads as a trial still running.
    /// </summary>
    Running,
    Ended,

    /// <remarks>Ahead of the launch's answers, which hand the first two back rather than bury them in this wording.</remarks>
    LicenceInactive,

    /// <remarks>The shop's first run after an upgrade, before any trial has been opened -- that is on what a started trial asks, and on nothing before one.</remarks>
    ConfirmComputer,

    /// <remarks>A licence the old program still trusted and this one refuses, because January's updaters have shipped unsigned downloads since then -- one that only says it is too new would send the next download to order again, to the same refusal.</remarks>
    UpdateRequired,

    EndedLocksSoon,
    LocksAfterSale
}
