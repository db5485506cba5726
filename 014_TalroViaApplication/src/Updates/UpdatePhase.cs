/*
 * Defines the update flow's phases, how a shown update was postponed, and what an automatic check
 * did. UpdatePostponement None is 0, so it is the default.
 */
namespace TalroVia.Application.Updates;

public enum UpdatePhase
{
    Idle = 1,
    Checking = 2,
    UpToDate = 3,
    CheckFailed = 4,
    Available = 5,
    Downloading = 6,
    BackingUp = 7,
    Closing = 8,
    DidNotStart = 9
}

public enum UpdatePostponement
{
    None = 0,
    Reminded = 1,
    Skipped = 2
}

public enum AutomaticCheckOutcome
{
    Off = 1,
    Busy = 2,
    Deferred = 3,
    NotDue = 4,
    Checked = 5,
    Failed = 6
}
