using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// What the administrator asked for when taking a backup.
/// </summary>
[EditionFeature(Feature.Backup)]
public readonly record struct BackupRequest(BackupTrigger Trigger);

/// <summary>
/// Makes one backup.
///
/// Order of work: record the running row first, so a process death mid-archive leaves an
/// unfinished row behind; archive to a timestamped, uid-bearing path in the backup folder;
/// save the finished row from the archiver's answer; audit it; then, when a practice source
/// is supplied and its cadence is due, take a practice backup into the training folder.
/// A scheduled backup is recorded without a user. See
/// <see cref="PracticeBackupSource.ShouldTake">the cadence gate</see>.
/// </summary>
[EditionFeature(Feature.Backup)]
public sealed class TakeBackupOperation : GuardedOperation<BackupRequest, BackupRecord>
{
    private readonly IBackupHistoryStore history;
    private readonly IDatastoreArchiver archiver;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Func<string> folder;
    // Optional: without it, no practice backup is taken.
    private readonly PracticeBackupSource? practice;

    /// <summary>
    /// The extension every backup artifact is named with.
    /// </summary>
    public const string ArtifactExtension = ".sellybak";

    public TakeBackupOperation(
        IBackupHistoryStore history,
        IDatastoreArchiver archiver,
        IIdGenerator ids,
        IClock clock,
        Func<string> folder,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : this(
            history,
            archiver,
            ids,
            clock,
            folder,
            audit,
            branchUid,
            registerUid,
            practice: null)
    {
    }

    /// <summary>
    /// The shape with a practice source: <paramref name="practice"/> carries the cadence gate
    /// and the archiver for the practice backup. Without it the operation archives exactly as
    /// the shorter constructor does.
    /// </summary>
    public TakeBackupOperation(
        IBackupHistoryStore history,
        IDatastoreArchiver archiver,
        IIdGenerator ids,
        IClock clock,
        Func<string> folder,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        PracticeBackupSource? practice)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(archiver);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(folder);
        this.history = history;
        this.archiver = archiver;
        this.ids = ids;
        this.clock = clock;
        this.folder = folder;
        this.practice = practice;
    }

    protected override PermissionKey RequiredPermission => Permissions.BackupManage;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    /// <summary>
    /// The artifact path for a backup started at this moment: timestamped (start time, safe
    /// for a filename) and uid-bearing (two on one second cannot collide).
    /// </summary>
    public static string ArtifactPathFor(string folder, long startedAtUtc, Guid uid)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // Second precision only; the uid in the name keeps two backups in one second apart.
        var moment = DateTimeOffset.FromUnixTimeSeconds(startedAtUtc).UtcDateTime
            .ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return Path.Combine(
            folder, FormattableString.Invariant($"talrovia-{moment}-{uid:N}{ArtifactExtension}"));
    }

    protected override async Task<BackupRecord> ExecuteAsync(
        UserActor actor,
        BackupRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var uid = ids.NewId();
        // Unix seconds; the artifact name carries this start time, e.g. 1700000000 becomes
        // 20231114-221320.
        var started = clock.Effective.ToUnixTimeSeconds();
        // The folder is read at each run, so a changed backup folder takes effect on the next
        // backup without rebuilding the operation.
        var path = ArtifactPathFor(folder(), started, uid);

        // The running row first: it stays unfinished on a mid-archive process death.
        var running = new BackupRecord(
            uid, started, null, request.Trigger, path, 0, BackupOutcome.Failed, string.Empty,
            string.Empty, 0, request.Trigger == BackupTrigger.Scheduled ? null : actor.UserUid);
        // Saved before archiving with outcome Failed and no finish time, so a run that dies
        // mid-archive stays recorded as an unfinished failure.
        history.Save(running);

        // The archiver reports failure as its outcome, so the finished row is written from
        // its answer either way.
        var result = archiver.Archive(path);
        // Same uid as the running row, so this save replaces that row's state rather than adding a
        // second backup.
        var finished = running with
        {
            FinishedAtUtc = clock.Effective.ToUnixTimeSeconds(),
            ArtifactBytes = result.Bytes,
            Outcome = result.Outcome,
            Detail = result.Detail,
            ControlTotals = result.ControlTotals,
            SchemaVersion = result.SchemaVersion
        };
        history.Save(finished);

        await AuditAsync(
            actor,
            AuditAction.BackupTaken,
            AuditEntityType.Backup,
            uid,
            AuditValue.Absent,
            AuditValue.FromText(Render(finished)),
            cancellationToken).ConfigureAwait(false);

        // Runs after the main backup is saved and audited, so a practice failure never changes the
        // returned record.
        await TakePracticeBackupAsync(actor, request, cancellationToken)
            .ConfigureAwait(false);

        return finished;
    }

    /// <summary>
    /// The practice backup: taken into the training folder when a practice source is supplied
    /// and its cadence gate says it is due. Any failure while archiving is recorded as a failed
    /// <see cref="BackupRecord"/>; a failure while saving or auditing that record is reported,
    /// not thrown.
    /// </summary>
    private async Task TakePracticeBackupAsync(
        UserActor actor,
        BackupRequest request,
        CancellationToken cancellationToken)
    {
        var source = practice;
        // Without a practice source, or when its gate says not due, nothing is recorded for
        // practice.
        if (source is null || !source.ShouldTake())
        {
            return;
        }

        // Its own uid and start time, so the practice row is a separate history entry from the
        // main backup.
        var uid = ids.NewId();
        var started = clock.Effective.ToUnixTimeSeconds();
        var root = TrainingBackupLocation.FolderFor(folder());
        var path = ArtifactPathFor(root, started, uid);
        var running = new BackupRecord(
            uid, started, null, request.Trigger, path, 0, BackupOutcome.Failed,
            string.Empty, string.Empty, 0,
            request.Trigger == BackupTrigger.Scheduled ? null : actor.UserUid);
        BackupRecord finishedRecord;
        try
        {
            // Inside the try, so a failure saving the running row still ends in a failed finished
            // record.
            history.Save(running);

            // The archiver writes into the folder, so it is created first.
            Directory.CreateDirectory(root);
            var result = source.Archiver.Archive(path);
            finishedRecord = running with
            {
                FinishedAtUtc = clock.Effective.ToUnixTimeSeconds(),
                ArtifactBytes = result.Bytes,
                Outcome = result.Outcome,
                Detail = result.Detail,
                ControlTotals = result.ControlTotals,
                SchemaVersion = result.SchemaVersion
            };
        }
        catch (Exception cause)
        {
            // Keeps the running row's zero bytes and empty totals, recording only the failure and
            // its message.
            finishedRecord = running with
            {
                FinishedAtUtc = clock.Effective.ToUnixTimeSeconds(),
                Outcome = BackupOutcome.Failed,
                Detail = cause.Message
            };
        }

        // Saving and auditing failures are reported, not thrown, so the main backup's result still
        // returns; cancellation still propagates.
        try
        {
            history.Save(finishedRecord);
            await AuditAsync(
                actor,
                AuditAction.BackupTaken,
                AuditEntityType.Backup,
                uid,
                AuditValue.Absent,
                AuditValue.FromText(Render(finishedRecord)),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception fallback) when (fallback is not OperationCanceledException)
        {
            Faults.Report(fallback, "TakeBackupOperation.TakePracticeBackupAsync");
        }
    }

    private static string Render(BackupRecord record) => FormattableString.Invariant(
        $"{record.Outcome} trigger={record.Trigger} bytes={record.ArtifactBytes} schema={record.SchemaVersion} totals=[{record.ControlTotals}] path={record.ArtifactPath} detail={record.Detail}");
}

/// <summary>
/// Answers whether a verified backup exists, from the recorded backup history.
/// </summary>
[EditionFeature(Feature.Backup)]
public sealed class RecordedBackupVerification : IBackupVerification
{
    private readonly IBackupHistoryStore history;

    public RecordedBackupVerification(IBackupHistoryStore history)
    {
        this.history = history ?? throw new ArgumentNullException(nameof(history));
    }

    public bool HasVerifiedBackup()
    {
        // Any verified entry in the history counts, however old.
        return history.LastVerified() is not null;
    }
}
