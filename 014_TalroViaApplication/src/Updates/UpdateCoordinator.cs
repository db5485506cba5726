/*
 * Drives the update screen through a single `UpdateSnapshot` that only `Publish` replaces, so
 * every reader sees a whole state and listeners learn of each change. Preference writes go through
 * `TryUpdatePreferences`, which turns disk and access errors into null so callers can report "not
 * saved" without throwing. `InstallAsync` ends by parking the download and its note in two fields,
 * which `HandOver` takes once as the app closes. On the next start, `BeginAfterUpdateReportAsync`
 * reads that note back into a report, `RunReportChecksAsync` and `RefreshReportChecks` fill in its
 * lines, and `MarkReportSeenAsync` consumes the note so the report is not shown again.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Updates;

/// <summary>
/// The in-app update flow: checks for a release, holds the cashier's choices about it (remind,
/// skip, automatic checks), and runs a confirmed install - download, the guaranteed backup, the
/// note for the next start, then closing the app so the installer can run. After an update it
/// builds the report from the note the previous run left.
/// </summary>
/// <remarks>
/// All state sits behind one gate and is published as an immutable <see cref="UpdateSnapshot"/>;
/// <see cref="Changed"/> is raised outside the gate whenever the snapshot changes.
/// </remarks>
public sealed class UpdateCoordinator : IUpdateFlow
{
    /// <summary>How long work that must wait for an idle register waits before asking again.</summary>
    public static readonly TimeSpan IdleRetry = TimeSpan.FromMinutes(5);

    /// <summary>The interval between automatic checks, and the span "remind me tomorrow" puts off.</summary>
    public static readonly TimeSpan Day = TimeSpan.FromDays(1);

    /// <summary>How soon an automatic check that could not reach or trust the feed tries again.</summary>
    private static readonly TimeSpan FailedRetry = TimeSpan.FromHours(1);

    /// <summary>
    /// Area name attached to every log entry this class writes, so update-flow entries can be
    /// filtered together.
    /// </summary>
    private const string LogArea = "update.flow";

    private readonly UpdateCoordinatorPorts ports;
    private readonly TimeProvider time;
    private readonly ILog log;
    /// <summary>
    /// Both guarded operations are built once from the ports and reused for every call; they carry
    /// the audit sink and the branch and register ids into each action.
    /// </summary>
    private readonly BeginUpdateInstallOperation beginInstall;
    private readonly SetUpdateAutoCheckOperation setAutoCheck;
    /// <summary>
    /// Guards `snapshot`, `pendingHandOver` and `pendingNote`; `reportChecksRunning` is kept apart
    /// with interlocked operations instead.
    /// </summary>
    private readonly Lock gate = new();

    private UpdateSnapshot snapshot;
    /// <summary>
    /// Set only after an install has written its note, and cleared when `HandOver` takes it; null
    /// means there is nothing for the shutdown path to start.
    /// </summary>
    private UpdateDownload? pendingHandOver;
    private UpdateNote? pendingNote;
    /// <summary>
    /// 1 while a `RunReportChecksAsync` run owns the report lines, 0 otherwise; swapped atomically
    /// so two callers cannot both run the data-file check.
    /// </summary>
    private int reportChecksRunning;

    public UpdateCoordinator(UpdateCoordinatorPorts ports, TimeProvider time, ILog log)
    {
        ArgumentNullException.ThrowIfNull(ports);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);

        this.ports = ports;
        this.time = time;
        this.log = log;
        beginInstall = new BeginUpdateInstallOperation(
            ports.SaleIsOnScreen, ports.TillSessionIsOpen, ports.Audit, ports.BranchUid, ports.RegisterUid);
        setAutoCheck = new SetUpdateAutoCheckOperation(
            ports.Preferences, ports.Audit, ports.BranchUid, ports.RegisterUid);

        // Starts with automatic checks on and `PreferencesLoaded` false; the stored values replace
        // these only after `RefreshAsync` or the first automatic check reads them.
        snapshot = new UpdateSnapshot(
            Phase: UpdatePhase.Idle,
            InstalledVersion: ports.InstalledVersion,
            Offer: null,
            LastVerdict: null,
            DownloadPercent: 0,
            DidNotStart: null,
            PreferencesLoaded: false,
            AutoCheck: true,
            LastCheckedUtc: null,
            RemindAfterUtc: null,
            SkippedVersion: null,
            MayInstall: false,
            Report: null);
    }

    public event EventHandler? Changed;

    public UpdateSnapshot Snapshot
    {
        get
        {
            // The gate makes the read pair with the write in `Publish`, so a caller never sees a
            // reference from half-way through a change.
            using (gate.EnterScope())
                return snapshot;
        }
    }

    public bool SaleIsOnScreen => ports.SaleIsOnScreen();

    /// <summary>
    /// Evaluated against the current UTC time on each call, so a reminder that has run out shows
    /// the notice again without any state change.
    /// </summary>
    public bool ShouldShowNotice() => Snapshot.NoticeIsDue(time.GetUtcNow());

    public Task<bool> TillSessionIsOpenAsync() => Task.FromResult(ports.TillSessionIsOpen());

    /// <summary>Reads the stored preferences and the signed-in user's install permission.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        UpdatePreferenceValues values;
        try
        {
            // Only disk and access errors are absorbed below; anything else the preference store
            // throws reaches the caller.
            values = ports.Preferences.Read();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Unreadable preferences leave the defaults showing, and say so by staying unloaded.
            log.Write(LogLevel.Warning, LogArea, "preferences_unreadable", LogField.Text("error", error.GetType().Name));
            // Permission is still refreshed on this path, so a sign-in change is reflected even
            // when the preferences cannot be read.
            RefreshPermissions();
            return Task.CompletedTask;
        }

        var mayInstall = ports.HoldsInstallPermission();
        Publish(current => WithPreferences(current, values) with { MayInstall = mayInstall });
        return Task.CompletedTask;
    }

    public void RefreshPermissions()
    {
        var mayInstall = ports.HoldsInstallPermission();
        Publish(current => current with { MayInstall = mayInstall });
    }

    public async Task CheckNowAsync(CancellationToken cancellationToken = default)
    {
        // A check or an install already in flight is not started twice.
        var started = false;
        // The test and the move to Checking happen in one `Publish` call under the gate, so of two
        // concurrent callers only one sees `started` set and goes on to the feed.
        Publish(current =>
        {
            if (current.IsBusy || current.Phase is UpdatePhase.Downloading or UpdatePhase.Closing) return current;
            started = true;
            return current with { Phase = UpdatePhase.Checking, DidNotStart = null };
        });
        if (!started) return;

        UpdateCheckReport report;
        try
        {
            report = await ports.Updates.CheckAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check puts the screen back where it was: Available if an earlier offer
            // is still held, otherwise Idle. The cancellation is then rethrown to the caller.
            Publish(current => current with { Phase = current.Offer is null ? UpdatePhase.Idle : UpdatePhase.Available });
            throw;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Write(LogLevel.Warning, LogArea, "check_failed", LogField.Text("error", error.GetType().Name));
            // Any other failure, such as a network or parse error, is treated as an unreachable
            // feed, so the check still completes and ends in CheckFailed.
            report = new UpdateCheckReport(UpdateCheckVerdict.Unreachable, null);
        }

        // Every check is recorded, whatever it concluded, so the automatic one knows when it is due.
        var now = time.GetUtcNow();
        // If saving fails, `stored` is null and the new time is kept only in the snapshot. It is
        // then lost at the next restart, and the automatic check may run again sooner than a day.
        var stored = TryUpdatePreferences(values => values with { LastCheckedUtc = now });

        Publish(current =>
        {
            var next = stored is null ? current with { LastCheckedUtc = now } : WithPreferences(current, stored);
            // An UpdateAvailable verdict that carries no offer does not match the first arm and
            // falls through to CheckFailed, so the screen never shows Available without something
            // to install.
            return report.Verdict switch
            {
                UpdateCheckVerdict.UpdateAvailable when report.HasOffer =>
                    next with { Phase = UpdatePhase.Available, Offer = report.Offer, LastVerdict = report.Verdict },
                UpdateCheckVerdict.UpToDate or UpdateCheckVerdict.NotAReleaseBuild =>
                    next with { Phase = UpdatePhase.UpToDate, Offer = null, LastVerdict = report.Verdict },
                _ => next with { Phase = UpdatePhase.CheckFailed, Offer = null, LastVerdict = report.Verdict },
            };
        });

        log.Write(LogLevel.Info, LogArea, "check_finished", LogField.Text("verdict", report.Verdict.ToString()));
    }

    public Task<bool> RemindTomorrowAsync()
    {
        // For example, a reminder at 09:00 UTC puts the notice off until 09:00 UTC the next day,
        // whatever the local calendar says.
        var until = time.GetUtcNow() + Day;
        var stored = TryUpdatePreferences(values => values with { RemindAfterUtc = until });
        // A failed save leaves the snapshot untouched and returns false, so the screen can say the
        // reminder was not kept.
        if (stored is null) return Task.FromResult(false);

        Publish(current => WithPreferences(current, stored));
        return Task.FromResult(true);
    }

    public Task<bool> SkipThisVersionAsync()
    {
        // Only a readable offered version can be skipped; the skip covers it and anything older.
        if (Snapshot.Offer is not { } offer || !ReleaseVersion.TryParse(offer.Version, out var skipped))
            return Task.FromResult(false);

        // Stores the parsed value rather than the feed's text, so a later offer written as
        // 1.5.0+build or 01.5.0 still counts as the same skipped release.
        var stored = TryUpdatePreferences(values => values with { SkippedVersion = skipped });
        if (stored is null) return Task.FromResult(false);

        Publish(current => WithPreferences(current, stored));
        return Task.FromResult(true);
    }

    public async Task<UpdateCommandVerdict> SetAutoCheckAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // The actor is captured before the guarded operation runs, so the audit records who made
        // the change.
        var actor = ports.Actors.BeginActionAs();
        var outcome = await setAutoCheck.InvokeAsync(actor, new SetUpdateAutoCheckRequest(enabled), cancellationToken)
            .ConfigureAwait(false);

        switch (outcome.Verdict)
        {
            case GuardVerdict.Executed:
                break;
            // A locked licence is reported as-is. Any other guard refusal is read as a lost
            // permission, so `MayInstall` is refreshed before returning NotPermitted.
            case GuardVerdict.LicenceLocked:
                return UpdateCommandVerdict.LicenceLocked;
            default:
                RefreshPermissions();
                return UpdateCommandVerdict.NotPermitted;
        }

        // The published value comes from the operation's result even when it reports NotSaved, so
        // the switch shows what the operation says is now in effect.
        Publish(current => current with { AutoCheck = outcome.Result.AutoCheck });
        return outcome.Result.Verdict switch
        {
            SetUpdateAutoCheckVerdict.Changed => UpdateCommandVerdict.Done,
            SetUpdateAutoCheckVerdict.Same => UpdateCommandVerdict.Same,
            _ => UpdateCommandVerdict.NotSaved,
        };
    }

    /// <summary>
    /// Runs a confirmed install: the guard, the download, the guaranteed backup, the note for the
    /// next start, then closes the app; the installer is started by <see cref="HandOver"/> as it
    /// shuts down.
    /// </summary>
    public async Task<UpdateInstallResult> InstallAsync(
        bool updateWithTillSessionOpen,
        CancellationToken cancellationToken = default)
    {
        // This busy test reads a copy of the snapshot and does not claim a phase. The phase first
        // changes to Downloading only after the guard and the sale and till checks below have
        // passed.
        var current = Snapshot;
        if (current.IsBusy || current.Phase is UpdatePhase.Downloading or UpdatePhase.Closing)
            return new UpdateInstallResult(UpdateInstallVerdict.AlreadyRunning);

        // Permission is re-read here rather than trusted from the last refresh, because the
        // signed-in user may have changed since the offer was shown.
        RefreshPermissions();
        if (!Snapshot.MayInstall)
            return new UpdateInstallResult(UpdateInstallVerdict.NotPermitted);

        // Both versions must parse: the guard request and the note need typed versions, and an
        // unreadable installed version makes the install report NothingToInstall.
        if (current.Offer is not { } offer
            || !ReleaseVersion.TryParse(offer.Version, out var target)
            || !ReleaseVersion.TryParse(ports.InstalledVersion, out var installed))
            return new UpdateInstallResult(UpdateInstallVerdict.NothingToInstall);

        var actor = ports.Actors.BeginActionAs();
        var begun = await beginInstall.InvokeAsync(
            actor, new BeginUpdateInstallRequest(installed, target, updateWithTillSessionOpen), cancellationToken)
            .ConfigureAwait(false);
        switch (begun.Verdict)
        {
            case GuardVerdict.Executed:
                break;
            case GuardVerdict.LicenceLocked:
                return new UpdateInstallResult(UpdateInstallVerdict.LicenceLocked);
            default:
                RefreshPermissions();
                return new UpdateInstallResult(UpdateInstallVerdict.NotPermitted);
        }

        // Any result verdict not listed here goes on to the download.
        switch (begun.Result.Verdict)
        {
            case BeginUpdateInstallVerdict.SaleOnScreen:
                return new UpdateInstallResult(UpdateInstallVerdict.SaleOnScreen);
            case BeginUpdateInstallVerdict.TillSessionOpen:
                return new UpdateInstallResult(UpdateInstallVerdict.TillSessionOpen);
        }

        Publish(state => state with { Phase = UpdatePhase.Downloading, DownloadPercent = 0, DidNotStart = null });

        UpdateDownload download;
        try
        {
            // `Progress` writes into this coordinator's snapshot only while the phase is still
            // Downloading.
            var progress = new Progress(this);
            download = await ports.Updates.DownloadAsync(offer, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled download leaves the offer standing.
            Publish(state => state with { Phase = UpdatePhase.Available, DownloadPercent = 0 });
            return new UpdateInstallResult(UpdateInstallVerdict.Cancelled);
        }

        // The download port's verdict is mapped to a did-not-start reason, and any verdict without
        // its own arm is reported as DownloadFailed. `BytesNeeded` is passed on so the screen can
        // say how much room is missing.
        if (!download.IsReady)
        {
            var reason = download.Verdict switch
            {
                UpdateDownloadVerdict.NotOffered => UpdateDidNotStartReason.NotOffered,
                UpdateDownloadVerdict.NotEnoughDiskSpace => UpdateDidNotStartReason.NotEnoughDiskSpace,
                UpdateDownloadVerdict.SignatureRejected => UpdateDidNotStartReason.SignatureRejected,
                _ => UpdateDidNotStartReason.DownloadFailed,
            };
            return DidNotStart(new UpdateDidNotStart(reason, BytesNeeded: download.BytesNeeded));
        }

        // Past this point the install is no longer cancellable: the backup protects the data the
        // installer is about to meet.
        Publish(state => state with { Phase = UpdatePhase.BackingUp, DownloadPercent = 100 });

        // This one timestamp stamps both the backup and the note, so the report later shows a
        // single time for the update.
        var now = time.GetUtcNow();
        UpdateBackupResult backup;
        try
        {
            // The backup runs on the thread pool with no cancellation, so the caller's token
            // cannot stop it once started. Whatever it throws is turned into a NotTaken result
            // below.
            backup = await Task.Run(() => ports.Backup.Take(target, now), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Write(LogLevel.Error, LogArea, "backup_threw", LogField.Text("error", error.GetType().Name));
            // The exception's type name stands in as the detail, and the empty artifact path marks
            // that no backup file exists.
            backup = new UpdateBackupResult(string.Empty, UpdateBackupFailure.NotTaken, error.GetType().Name, 0, []);
        }

        if (!backup.Succeeded)
        {
            // A failed result that names no failure is treated as NotTaken, which maps to
            // BackupFailed.
            var failure = backup.Failure ?? UpdateBackupFailure.NotTaken;
            var reason = failure switch
            {
                UpdateBackupFailure.FolderNotWritable => UpdateDidNotStartReason.FolderNotWritable,
                UpdateBackupFailure.NoRoom => UpdateDidNotStartReason.NotEnoughDiskSpace,
                _ => UpdateDidNotStartReason.BackupFailed,
            };
            log.Write(LogLevel.Warning, LogArea, "backup_failed",
                LogField.Text("failure", failure.ToString()), LogField.Text("detail", backup.Detail));
            return DidNotStart(new UpdateDidNotStart(reason, failure));
        }

        // Older installers are cleared; the one about to run is kept.
        try
        {
            // The target version is passed as the one to keep. Prune failures are only logged,
            // because older installers left on disk do not stop this update.
            var pruned = ports.Installers.Prune([target]);
            if (pruned.NotDeleted.Count > 0)
                log.Write(LogLevel.Warning, LogArea, "installers_not_pruned", LogField.Number("count", pruned.NotDeleted.Count));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Warning, LogArea, "installers_prune_failed", LogField.Text("error", error.GetType().Name));
        }

        // The note records both versions, the backup and the installer path, so the next start can
        // compare `ToVersion` with the running build. `Path` is taken as set once the download
        // reported ready.
        var note = new UpdateNote(installed, target, backup.ArtifactPath, download.Path!, now, Summary: offer.Summary);
        try
        {
            ports.Notes.Write(note);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Without the note the next start could not report on the update, so nothing is run.
            log.Write(LogLevel.Error, LogArea, "note_not_written", LogField.Text("error", error.GetType().Name));
            return DidNotStart(new UpdateDidNotStart(UpdateDidNotStartReason.FolderNotWritable));
        }

        // Both values are set under the gate together, so `HandOver` sees either both or neither.
        using (gate.EnterScope())
        {
            pendingHandOver = download;
            pendingNote = note;
        }

        Publish(state => state with { Phase = UpdatePhase.Closing });
        log.Write(LogLevel.Info, LogArea, "closing_for_update", LogField.Text("to", target.ToString()));
        // Closing the app starts the shutdown that calls `HandOver`, so the installer is launched
        // only after the pending fields above are set.
        ports.Lifetime.CloseForUpdate();
        return new UpdateInstallResult(UpdateInstallVerdict.Started);
    }

    /// <summary>
    /// Starts the installer for the release the last install prepared, as the app shuts down.
    /// False when nothing was prepared or the installer did not start; the note then records why,
    /// so the next start reports the update as not installed.
    /// </summary>
    public bool HandOver()
    {
        UpdateDownload? download;
        UpdateNote? note;
        // Taking and clearing the two fields in one step under the gate means only one `HandOver`
        // call can start the installer; any later call finds nulls and returns false.
        using (gate.EnterScope())
        {
            download = pendingHandOver;
            note = pendingNote;
            pendingHandOver = null;
            pendingNote = null;
        }

        if (download is null || note is null) return false;

        var logPath = Path.ChangeExtension(download.Path!, ".log");
        UpdateHandoff handoff;
        try
        {
            handoff = ports.Updates.StartInstaller(download, logPath);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Write(LogLevel.Error, LogArea, "handover_threw", LogField.Text("error", error.GetType().Name));
            // A start that throws is recorded as StartFailed for the downloaded version, the same
            // as a start the port reports as failed.
            handoff = new UpdateHandoff(UpdateHandoffVerdict.StartFailed, download.Version);
        }

        if (handoff.Started) return true;

        // Each handoff verdict gives two values: an outcome written into the note for the next
        // start, and a reason shown now. Verdicts not listed here become StartFailed.
        var (outcome, reason) = handoff.Verdict switch
        {
            UpdateHandoffVerdict.Declined => (UpdateHandOverOutcome.Declined, UpdateDidNotStartReason.Declined),
            UpdateHandoffVerdict.SignatureRejected => (UpdateHandOverOutcome.SignatureRejected, UpdateDidNotStartReason.SignatureRejected),
            UpdateHandoffVerdict.NotOffered => (UpdateHandOverOutcome.StartFailed, UpdateDidNotStartReason.NotOffered),
            UpdateHandoffVerdict.DownloadFailed => (UpdateHandOverOutcome.StartFailed, UpdateDidNotStartReason.DownloadFailed),
            _ => (UpdateHandOverOutcome.StartFailed, UpdateDidNotStartReason.StartFailed),
        };
        try
        {
            // The note is rewritten with the outcome, so the next start sees a non-null `HandOver`
            // and reports the update as not installed.
            ports.Notes.Write(note with { HandOver = outcome });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Error, LogArea, "note_not_written", LogField.Text("error", error.GetType().Name));
        }

        log.Write(LogLevel.Warning, LogArea, "handover_failed", LogField.Text("verdict", handoff.Verdict.ToString()));
        // The returned result is not needed here; the call is made so the snapshot shows
        // DidNotStart with its reason.
        DidNotStart(new UpdateDidNotStart(reason));
        return false;
    }

    public Task<bool> MarkReportSeenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        bool consumed;
        try
        {
            // If the note cannot be consumed, the report is left on screen so it can be dismissed
            // again later.
            consumed = ports.Notes.Consume();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Warning, LogArea, "note_not_consumed", LogField.Text("error", error.GetType().Name));
            return Task.FromResult(false);
        }

        // Once `Consume` returns, the report is cleared whether or not a note was actually
        // removed. The boolean result only tells the caller which case happened.
        Publish(current => current with { Report = null });
        return Task.FromResult(consumed);
    }

    /// <summary>
    /// Builds the report on the update the previous run handed over to, from the note it left:
    /// installed when this build is the version the note names and the installer started. The
    /// data-file check runs in the background; its line reads Checking until it ends.
    /// </summary>
    public async Task BeginAfterUpdateReportAsync(CancellationToken cancellationToken = default)
    {
        UpdateNote? note;
        try
        {
            note = ports.Notes.Read();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Warning, LogArea, "note_unreadable", LogField.Text("error", error.GetType().Name));
            return;
        }

        // With no note there was no update on the previous run, so no report is built.
        if (note is null) return;

        // If the installed version text does not parse, `running` stays the default 0.0.0 with no
        // tag, which will not match a real `ToVersion`, so the report says not installed.
        ReleaseVersion.TryParse(ports.InstalledVersion, out var running);
        // Equality compares the number parts and the tag only. For example, a note naming 1.5.0
        // matches a running 1.5.0+7, but not 1.5.0-rc.1.
        var installed = note.HandOver is null && running == note.ToVersion;
        var report = new UpdateReport(
            installed ? UpdateReportOutcome.Installed : UpdateReportOutcome.NotInstalled,
            note.FromVersion,
            note.ToVersion,
            running,
            note.BackupPath,
            note.HandOver,
            note.WrittenUtc,
            [
                new UpdateReportLine(UpdateReportCheck.Migrations, UpdateCheckStatus.Checking),
                new UpdateReportLine(UpdateReportCheck.Backup, UpdateCheckStatus.Checking),
                new UpdateReportLine(UpdateReportCheck.Books, UpdateCheckStatus.Checking),
                new UpdateReportLine(UpdateReportCheck.DataFile, UpdateCheckStatus.Checking),
            ],
            note.Summary);

        // The report is published with all four lines Checking before any check runs, so the
        // screen can show it at once.
        Publish(current => current with { Report = report });
        await RunReportChecksAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Runs the report's checks that have not yet come to an answer.</summary>
    public async Task RunReportChecksAsync(CancellationToken cancellationToken = default)
    {
        // Passed and Problem are the only settled statuses. A line left NotChecked or Checking
        // makes a later call run the checks again.
        if (Snapshot.Report is not { } report || report.Lines.All(line => line.Status is UpdateCheckStatus.Passed or UpdateCheckStatus.Problem))
            return;

        // One run at a time; a second caller leaves the lines to the one already running.
        if (Interlocked.Exchange(ref reportChecksRunning, 1) == 1) return;
        try
        {
            // The quick checks are refreshed on every run, including when the data-file line is
            // already settled.
            RefreshReportChecks();
            if (Snapshot.Report?.StatusOf(UpdateReportCheck.DataFile) is UpdateCheckStatus.Passed or UpdateCheckStatus.Problem)
                return;

            UpdateCheckStatus dataFile;
            try
            {
                // The data-file check runs through the scheduler port, away from the caller's
                // thread.
                dataFile = await ports.Scheduler.Run<UpdateCheckStatus>(ports.ReportChecks.DataFileAsync, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the line stays Checking, so a later run tries it again. The
                // `finally` still releases the run flag.
                throw;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                log.Write(LogLevel.Warning, LogArea, "data_file_check_failed", LogField.Text("error", error.GetType().Name));
                // A failed check is shown as NotChecked rather than Problem, because the check
                // itself did not reach an answer about the file.
                dataFile = UpdateCheckStatus.NotChecked;
            }

            SetLine(UpdateReportCheck.DataFile, dataFile);
        }
        finally
        {
            Volatile.Write(ref reportChecksRunning, 0);
        }
    }

    /// <summary>Re-reads the report's quick checks - migrations, backup and books - from what this launch knows.</summary>
    public void RefreshReportChecks()
    {
        // The three checks are read outside the gate. The `Publish` lambda then re-tests for a
        // report, in case it was cleared meanwhile by `MarkReportSeenAsync`.
        if (Snapshot.Report is not { } report) return;

        var migrations = ports.ReportChecks.Migrations();
        // A report without a backup path passes an empty string, and the `Backup` check decides
        // what that means.
        var backup = ports.ReportChecks.Backup(report.BackupPath ?? string.Empty);
        var books = ports.ReportChecks.Books();
        Publish(current => current.Report is null
            ? current
            : current with
            {
                Report = current.Report with
                {
                    Lines = [.. current.Report.Lines.Select(line => line.Check switch
                    {
                        UpdateReportCheck.Migrations => line with { Status = migrations },
                        UpdateReportCheck.Backup => line with { Status = backup },
                        UpdateReportCheck.Books => line with { Status = books },
                        _ => line,
                    })],
                },
            });
    }

    /// <summary>
    /// The quiet check the host runs on its timer: off when the cashier turned it off, put off
    /// while a sale is on screen or something is already running, otherwise once a day.
    /// </summary>
    public async Task<AutomaticCheckResult> RunAutomaticCheckAsync(CancellationToken cancellationToken = default)
    {
        // The first automatic check loads the stored preferences, so an automatic check turned off
        // in an earlier session stays off.
        if (!Snapshot.PreferencesLoaded)
            await RefreshAsync(cancellationToken).ConfigureAwait(false);

        var current = Snapshot;
        if (!current.AutoCheck)
            return new AutomaticCheckResult(AutomaticCheckOutcome.Off, Day);

        if (current.IsBusy || current.Phase is UpdatePhase.Downloading or UpdatePhase.Closing)
            return new AutomaticCheckResult(AutomaticCheckOutcome.Busy, IdleRetry);

        if (ports.SaleIsOnScreen())
            return new AutomaticCheckResult(AutomaticCheckOutcome.Deferred, IdleRetry);

        var now = time.GetUtcNow();
        // For example, with a last check at 08:00 and now 20:00, the next one is due in 12 hours.
        // A last time later than now, as after the clock moved back, does not count, and the check
        // runs.
        if (current.LastCheckedUtc is { } last && last <= now && now - last < Day)
            return new AutomaticCheckResult(AutomaticCheckOutcome.NotDue, last + Day - now);

        await CheckNowAsync(cancellationToken).ConfigureAwait(false);
        // A failed feed is retried after an hour. Any other ending, including an update being
        // found, waits a full day.
        return Snapshot.Phase == UpdatePhase.CheckFailed
            ? new AutomaticCheckResult(AutomaticCheckOutcome.Failed, FailedRetry)
            : new AutomaticCheckResult(AutomaticCheckOutcome.Checked, Day);
    }

    private UpdateInstallResult DidNotStart(UpdateDidNotStart why)
    {
        // The download percentage is reset so a failed install does not leave a partial progress
        // bar on screen.
        Publish(state => state with { Phase = UpdatePhase.DidNotStart, DownloadPercent = 0, DidNotStart = why });
        return new UpdateInstallResult(UpdateInstallVerdict.DidNotStart, why);
    }

    private void SetLine(UpdateReportCheck check, UpdateCheckStatus status) =>
        Publish(current => current.Report is null
            ? current
            : current with
            {
                Report = current.Report with
                {
                    Lines = [.. current.Report.Lines.Select(line => line.Check == check ? line with { Status = status } : line)],
                },
            });

    /// <summary>
    /// Returns the values as stored after the change, or null after a disk or access error; other
    /// exceptions reach the caller.
    /// </summary>
    private UpdatePreferenceValues? TryUpdatePreferences(Func<UpdatePreferenceValues, UpdatePreferenceValues> change)
    {
        try
        {
            return ports.Preferences.Update(change);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            log.Write(LogLevel.Warning, LogArea, "preferences_not_saved", LogField.Text("error", error.GetType().Name));
            return null;
        }
    }

    /// <summary>
    /// Marks the preferences as loaded and copies all four stored values; fields outside the
    /// preferences, such as phase and offer, are left as they are.
    /// </summary>
    private static UpdateSnapshot WithPreferences(UpdateSnapshot current, UpdatePreferenceValues values) =>
        current with
        {
            PreferencesLoaded = true,
            AutoCheck = values.AutoCheck,
            LastCheckedUtc = values.LastCheckedUtc,
            RemindAfterUtc = values.RemindAfterUtc,
            SkippedVersion = values.SkippedVersion,
        };

    /// <summary>Applies <paramref name="change"/> under the gate and raises <see cref="Changed"/> outside it when the snapshot moved.</summary>
    private void Publish(Func<UpdateSnapshot, UpdateSnapshot> change)
    {
        bool moved;
        using (gate.EnterScope())
        {
            var next = change(snapshot);
            // Record equality decides whether anything moved, so a change that produces an equal
            // snapshot raises no event.
            moved = !Equals(next, snapshot);
            snapshot = next;
        }

        // The event is raised after the gate is released, so a handler may read `Snapshot` or call
        // back in without running inside the lock.
        if (moved) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Carries download progress into the snapshot, clamped to 0-100.</summary>
    private sealed class Progress(UpdateCoordinator owner) : IProgress<int>
    {
        public void Report(int value)
        {
            // Out-of-range reports are clamped; for example, 130 shows as 100 and -5 as 0.
            var percent = Math.Clamp(value, 0, 100);
            // Reports that arrive after the phase has left Downloading are dropped, so late
            // progress cannot overwrite the backup's 100.
            owner.Publish(state => state.Phase == UpdatePhase.Downloading ? state with { DownloadPercent = percent } : state);
        }
    }
}
