/*
 * Holds the verdict and reason enums for handing over to the installer, the post-update report,
 * backups, report rows and update commands. Every enum starts at 1, so a default value of 0
 * matches no member.
 */
namespace TalroVia.Application.Updates;

public enum UpdateHandOverOutcome
{
    Declined = 1,
    StartFailed = 2,
    SignatureRejected = 3
}

public enum UpdateReportOutcome
{
    Installed = 1,
    NotInstalled = 2
}

public enum UpdateBackupFailure
{
    FolderNotWritable = 1,
    NoRoom = 2,
    NotTaken = 3,
    NotVerified = 4
}

// One report row's state.
public enum UpdateCheckStatus
{
    Passed = 1,
    Problem = 2,
    NotChecked = 3,
    Checking = 4
}

public enum UpdateReportCheck
{
    Migrations = 1,
    Backup = 2,
    Books = 3,
    DataFile = 4
}

public enum BeginUpdateInstallVerdict
{
    Accepted = 1,
    SaleOnScreen = 2,
    TillSessionOpen = 3
}

public enum UpdateCommandVerdict
{
    Done = 1,
    Same = 2,
    NotPermitted = 3,
    LicenceLocked = 4,
    NotSaved = 5
}

/// <summary>
/// Gathers backup, folder, disk space, download, signature, handover and offer failures into one
/// list of reasons.
/// </summary>
public enum UpdateDidNotStartReason
{
    BackupFailed = 1,
    FolderNotWritable = 2,
    NotEnoughDiskSpace = 3,
    DownloadFailed = 4,
    SignatureRejected = 5,
    Declined = 6,
    StartFailed = 7,
    NotOffered = 8
}

public enum UpdateHandoffVerdict
{
    Started = 1,
    DownloadFailed = 2,
    SignatureRejected = 3,
    NotOffered = 4,
    Declined = 5,
    StartFailed = 6
}
