using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Whether history purging ran, and which rule stood in the way when it did not (requirements:
/// Data purging). The screen's shorter names stand for the same refusals.
/// </summary>
[EditionFeature(Feature.Core)]
public enum HistoryPurgeVerdict
{
    /// <summary>The history before the day was removed.</summary>
    Purged = 0,

    /// <summary>The confirmation word was not typed.</summary>
    RefusedNotConfirmed = 1,

    /// <summary>The day to keep from lies after today.</summary>
    RefusedDayNotInPast = 2,

    /// <summary>The password is not the acting user's own.</summary>
    RefusedWrongPassword = 3,

    /// <summary>No backup started within the last day has been verified.</summary>
    RefusedNoRecentBackup = 4,

    /// <summary>Another computer is using the company file.</summary>
    RefusedOtherComputers = 5,

    /// <summary>A till session is still running.</summary>
    RefusedTillOpen = 6,

    /// <summary>The store could not complete the purge.</summary>
    Failed = 7,

    /// <summary>The screen's name for <see cref="RefusedNotConfirmed"/>.</summary>
    NotConfirmed = RefusedNotConfirmed,

    /// <summary>The screen's name for <see cref="RefusedDayNotInPast"/>.</summary>
    SelectedNothing = RefusedDayNotInPast,

    /// <summary>The screen's name for <see cref="RefusedWrongPassword"/>.</summary>
    WrongPassword = RefusedWrongPassword,

    /// <summary>The screen's name for <see cref="RefusedNoRecentBackup"/>.</summary>
    NoBackupFolder = RefusedNoRecentBackup,

    /// <summary>The screen's name for <see cref="RefusedOtherComputers"/>.</summary>
    OtherComputers = RefusedOtherComputers,

    /// <summary>The screen's name for <see cref="RefusedTillOpen"/>.</summary>
    TillOpen = RefusedTillOpen,
}
