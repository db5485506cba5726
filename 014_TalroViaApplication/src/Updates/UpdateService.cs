/*
 * Declares the update ports: checking, downloading and starting the installer, taking a backup,
 * closing the app, and IUpdateFlow, the surface a screen drives. IUpdateFlow raises Changed and
 * exposes a Snapshot. It also offers commands to check, remind tomorrow, skip a version, toggle
 * automatic checks and install.
 */
namespace TalroVia.Application.Updates;

public interface IUpdateCheck
{
    Task<UpdateCheckReport> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Download progress comes back as int values through progress, and the token can cancel the
    /// download.
    /// </summary>
    Task<UpdateDownload> DownloadAsync(
        UpdateOffer offer,
        IProgress<int> progress,
        CancellationToken cancellationToken = default);

    UpdateHandoff StartInstaller(UpdateDownload download, string logPath);
}

public interface IUpdateBackup
{
    UpdateBackupResult Take(ReleaseVersion target, DateTimeOffset utcNow);
}

public interface IUpdateAppLifetime
{
    void CloseForUpdate();
}

public interface IUpdateFlow
{
    event EventHandler? Changed;

    UpdateSnapshot Snapshot { get; }

    bool SaleIsOnScreen { get; }

    bool ShouldShowNotice();

    Task<bool> TillSessionIsOpenAsync();

    Task RefreshAsync(CancellationToken cancellationToken = default);

    void RefreshPermissions();

    Task CheckNowAsync(CancellationToken cancellationToken = default);

    Task<bool> RemindTomorrowAsync();

    Task<bool> SkipThisVersionAsync();

    Task<UpdateCommandVerdict> SetAutoCheckAsync(
        bool enabled,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller says through updateWithTillSessionOpen whether to install with a till session
    /// open; TillSessionIsOpenAsync can be asked first.
    /// </summary>
    Task<UpdateInstallResult> InstallAsync(
        bool updateWithTillSessionOpen,
        CancellationToken cancellationToken = default);

    Task<bool> MarkReportSeenAsync(CancellationToken cancellationToken = default);
}
