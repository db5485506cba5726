using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>
/// Refused when Locked: a restore is a destructive act.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public readonly record struct RestoreRequest(string ArtifactPath, string TypedConfirmation);

/// <summary>
/// Verdict carries the staging verdict's numbering, with two additions: 5 when the pre-restore
/// backup could not be taken and 7 when a practice artifact is refused for the live datastore.
///
/// The carried path is the SAFETY copy taken first, whenever one was taken, because that is the
/// only thing worth handing back: report it and a seller can undo their own restore.
/// </summary>
[EditionFeature(Feature.BackupRestore)]
public readonly record struct RestoreOutcome(RestoreStagingVerdict Verdict, string PreRestoreBackupPath)
{
    public bool Staged => Verdict == RestoreStagingVerdict.Staged;
}

[EditionFeature(Feature.BackupRestore)]
public sealed class RestoreFromBackupOperation
    : GuardedOperation<RestoreRequest, RestoreOutcome>
{
    public const string ConfirmationWord = "RESTORE";

    private const RestoreStagingVerdict StagedVerdict = RestoreStagingVerdict.Staged;
    private const RestoreStagingVerdict ConfirmationMismatchVerdict = RestoreStagingVerdict.NotConfirmed;
    private const RestoreStagingVerdict PreRestoreBackupFailedVerdict = RestoreStagingVerdict.NoSafetyBackup;
    private const RestoreStagingVerdict PracticeArtifactVerdict = RestoreStagingVerdict.TrainingArtifact;

    private readonly IRestoreStaging staging;
    private readonly TakeBackupOperation preRestoreBackup;

    public RestoreFromBackupOperation(
        IRestoreStaging staging,
        TakeBackupOperation preRestoreBackup,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : this(staging, preRestoreBackup, audit, branchUid, registerUid, null)
    {
    }

    public RestoreFromBackupOperation(
        IRestoreStaging staging,
        TakeBackupOperation preRestoreBackup,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        PracticeArtifactGuard? practiceGuard)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(staging);
        ArgumentNullException.ThrowIfNull(preRestoreBackup);
        ArgumentNullException.ThrowIfNull(audit);

        this.staging = staging;
        this.preRestoreBackup = preRestoreBackup;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.practiceGuard = practiceGuard;
    }

    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;
    private readonly PracticeArtifactGuard? practiceGuard;

    protected override PermissionKey RequiredPermission => Permissions.BackupRestore;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    /// <summary>
    /// The safety copy comes first and failing it prevents the whole thing. It is the only "undo"
    /// there is once the restore is staged; a restore without one is a purchase with no returns
    /// policy.
    /// </summary>
    protected override async Task<RestoreOutcome> ExecuteAsync(
        UserActor actor, RestoreRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Case is ignored, so "restore" and "Restore" pass as well; a mismatch returns before
        // anything is backed up or staged.
        if (!string.Equals(request.TypedConfirmation, ConfirmationWord, StringComparison.OrdinalIgnoreCase))
        {
            return new RestoreOutcome(ConfirmationMismatchVerdict, string.Empty);
        }

        // A null guard means no practice check is made. This runs before the safety copy, so a
        // refused practice artifact never costs a backup.
        if (practiceGuard?.Refuses(request.ArtifactPath) ?? false)
        {
            return new RestoreOutcome(PracticeArtifactVerdict, string.Empty);
        }

        // The safety copy must exist before staging; any failure here ends the restore with
        // verdict 5 and an empty path.
        GuardedOutcome<BackupRecord> safetyOutcome;
        try
        {
            safetyOutcome = await preRestoreBackup
                .InvokeAsync(actor, new BackupRequest(BackupTrigger.BeforeRestore), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            Faults.Report(ex, "RestoreFromBackupOperation.PreRestoreBackup");
            return new RestoreOutcome(PreRestoreBackupFailedVerdict, string.Empty);
        }

        // A guard refusal (not Executed) counts the same as a failed copy, as does a record that
        // is not usable.
        var safety = safetyOutcome.Verdict == GuardVerdict.Executed ? safetyOutcome.Result : null;
        if (safety is null || !safety.IsUsable)
        {
            return new RestoreOutcome(PreRestoreBackupFailedVerdict, string.Empty);
        }

        // The trace hands the staging step the actor and the safety copy, so the staged restore
        // can be tied back to both.
        var verdict = staging.Stage(
            request.ArtifactPath, new RestoreStagingTrace(actor.UserUid, safety));

        // Staging verdicts pass straight through, so their numbers must not collide with 4, 5 or
        // 7. The safety path is still returned, since the copy was already taken.
        if (verdict != StagedVerdict)
        {
            return new RestoreOutcome(verdict, safety.ArtifactPath);
        }

        // The audit entry is written only after staging succeeded; before is the safety copy,
        // after is the restored artifact.
        try
        {
            await audit.WriteAsync(
                new AuditEvent
                {
                    Action = AuditAction.BackupRestored,
                    EntityType = AuditEntityType.Backup,
                    ActorUid = actor.UserUid,
                    BranchUid = branchUid,
                    RegisterUid = registerUid,
                    BeforeValue = AuditValue.FromText(safety.ArtifactPath),
                    AfterValue = AuditValue.FromText(request.ArtifactPath),
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faults.Report(ex, "RestoreFromBackupOperation.Audit");
        }

        return new RestoreOutcome(StagedVerdict, safety.ArtifactPath);
    }
}
