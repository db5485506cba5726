using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Training;

/// <summary>
/// Acts on training mode: enter and leave it, or resume a practice
/// session. <see cref="ClearTrainingDataOperation" /> removes the practice data.
///
/// <para>The operations touch no ledger. They apply the wanted state through the delegate they are
/// given and report back whether it was recorded, and the shells act on that. These operations are
/// the authority; the UI never writes the state directly.</para>
///
/// <para>The change is audited whether or not it was applied. The operations interpret the request
/// they are given rather than forwarding it.</para>
/// </summary>
public abstract class TrainingEntryOperation : GuardedOperation<TrainingModeRequest, TrainingModeOutcome>
{
    /// <summary>
    /// The one audit entity uid every training outcome is written against. It is named here once, so
    /// that the operations never disagree about it.
    /// </summary>
    public static readonly Guid TrainingEntityUid = Guid.Parse("00000000-0000-0000-0000-00000000d000");

    /// <summary>
    /// Takes whether training is wanted and the mode, and returns whether the change was recorded.
    /// </summary>
    private readonly Func<bool, TrainingEntryMode, TrainingEntryResult> apply;

    protected TrainingEntryOperation(
        Func<bool, TrainingEntryMode, TrainingEntryResult> apply,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(apply);

        this.apply = apply;
    }

    /// <summary>
    /// Sealed, so that refusals from either entry operation are audited against the same entity
    /// type as their outcomes.
    /// </summary>
    protected sealed override AuditEntityType RefusedEntityType => AuditEntityType.TrainingMode;

    protected sealed override async Task<TrainingModeOutcome> ExecuteAsync(
        UserActor actor,
        TrainingModeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // What the request amounts to on this seat, and therefore what the caller is told.
        var effective = Interpret(request);

        // Checked after Interpret so a subclass cannot hand the delegate a mode other than Refresh
        // or Resume; a leave request must therefore carry one of these two modes as well.
        if (effective.Mode is not (TrainingEntryMode.Refresh or TrainingEntryMode.Resume))
        {
            throw new ArgumentOutOfRangeException(
                nameof(request), effective.Mode, "A training entry mode must be Refresh or Resume.");
        }

        // The delegate decides whether the change is recorded; its result, not the request, drives
        // the audit's after value and the Applied flag.
        var result = apply(effective.Wanted, effective.Mode);

        // The operation is the authority, so the audit is too: a change made by whichever shell's
        // control is bound to it cannot then be missed. The record is written whether
        // or not the change was accepted — a refusal is still something the till asked for.
        var before = Describe(!effective.Wanted);
        // When the delegate refuses the change, after repeats before, so the audit shows no
        // transition; before is always the opposite of the wanted state, since the prior state is
        // not read here.
        var after = result.Applied ? Describe(effective.Wanted, effective.Mode) : before;

        await AuditAsync(actor, AuditAction.TrainingModeToggled, AuditEntityType.TrainingMode, TrainingEntityUid,
            AuditValue.FromText(before), AuditValue.FromText(after), cancellationToken).ConfigureAwait(false);

        // A shell acts only on Applied; Outcome is the machine-readable reason.
        return new TrainingModeOutcome(effective.Wanted, result.Applied, result.Applied, result.Outcome, result.Failure ?? string.Empty);
    }

    private static string Describe(bool training)
    {
        return training ? "training" : "live";
    }

    /// <summary>
    /// Leaving always reads "live" whatever the mode, matching the one-argument overload, so before
    /// and after values compare on the same words.
    /// </summary>
    private static string Describe(bool training, TrainingEntryMode mode)
    {
        // The same vocabulary as the other path, extended rather than overwritten: a reader looking
        // for "training" must find a practice boundary whether it was entered fresh or continued.
        if (!training)
        {
            return "live";
        }

        return mode == TrainingEntryMode.Resume ? "training (resumed)" : "training (fresh)";
    }

    /// <summary>
    /// What the request amounts to on this seat — so the caller is told what was accepted, not
    /// what it asked.
    /// </summary>
    protected abstract TrainingModeRequest Interpret(TrainingModeRequest request);
}

/// <summary>
/// Enter or leave training mode. Authorised by <see cref="Permissions.TrainingToggle" />.
///
/// <para>Resuming a practice session is not this operation's: a request to resume is refused, and a
/// caller that means to resume uses <see cref="ResumeTrainingOperation" />, which is held to its own
/// permission. A request to leave is passed on as <see cref="TrainingModeRequest.Leaving" />.</para>
/// </summary>
public sealed class SetTrainingModeOperation : TrainingEntryOperation
{
    public SetTrainingModeOperation(
        Func<bool, TrainingEntryMode, TrainingEntryResult> apply,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(apply, audit, branchUid, registerUid)
    {
    }

    protected override PermissionKey RequiredPermission { get; } = Permissions.TrainingToggle;

    // Changing the mode originates nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    // Refused while the till is locked.
    protected override bool BlockedWhileLocked => true;

    protected override TrainingModeRequest Interpret(TrainingModeRequest request)
    {
        // Resume is rejected only when entering; a leave that carries Resume falls through to the
        // next branch and is normalised.
        if (request.Wanted && request.Mode == TrainingEntryMode.Resume)
        {
            // Resuming has its own permission, so the general toggle must not open it. A caller that
            // means to resume uses the dedicated operation.
            throw new ArgumentOutOfRangeException(
                nameof(request), request.Mode,
                "Resuming a practice session goes through ResumeTrainingOperation, which requires 'training.resume' (FEAT-CFG-013 BR12).");
        }

        // Every leave becomes the single Leaving value, so the delegate and the audit see one
        // shape for leaving, whichever mode the caller sent.
        if (!request.Wanted)
        {
            // Leaving is passed on in one form, whatever mode the request carried.
            return TrainingModeRequest.Leaving;
        }

        return request;
    }
}

/// <summary>
/// Continues a practice session. Authorised by <see cref="Permissions.TrainingResume" />.
///
/// <para>Only entering is accepted here; leaving goes through <see cref="SetTrainingModeOperation" />.
/// Whatever mode the caller passes, the request is carried out as
/// <see cref="TrainingModeRequest.Resume" />.</para>
/// </summary>
public sealed class ResumeTrainingOperation : TrainingEntryOperation
{
    public ResumeTrainingOperation(
        Func<bool, TrainingEntryMode, TrainingEntryResult> apply,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(apply, audit, branchUid, registerUid)
    {
    }

    protected override PermissionKey RequiredPermission { get; } = Permissions.TrainingResume;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override TrainingModeRequest Interpret(TrainingModeRequest request)
    {
        // A leave is rejected before any state change or audit, so the delegate is never called
        // for it.
        if (!request.Wanted)
        {
            // A resume that carried a leave would ask for training.resume to stand down from
            // practice; that decision belongs to training.toggle.
            throw new ArgumentOutOfRangeException(
                nameof(request), request.Wanted,
                "Leaving training mode goes through SetTrainingModeOperation, which requires 'training.toggle' (CFG-TRN-001).");
        }

        // The caller's mode is not taken on trust: this operation only ever resumes.
        return TrainingModeRequest.Resume;
    }
}

/// <summary>
/// Removes the practice data. Refused while a training session is open. Authorised by
/// <see cref="Permissions.TrainingClear" />.
/// </summary>
/// <param name="clear">
/// Removes the practice data, and reports whether it was removed.
/// </param>
/// <param name="isTrainingSession">True when a training session is open.</param>
public sealed class ClearTrainingDataOperation : GuardedOperation<ClearTrainingDataRequest, ClearTrainingDataOutcome>
{
    private readonly Func<bool> clear;
    private readonly Func<bool> isTrainingSession;

    public ClearTrainingDataOperation(
        Func<bool> clear, Func<bool> isTrainingSession,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(clear);
        ArgumentNullException.ThrowIfNull(isTrainingSession);

        this.clear = clear;
        this.isTrainingSession = isTrainingSession;
    }

    protected override PermissionKey RequiredPermission { get; } = Permissions.TrainingClear;

    // Clearing originates nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    // And it is refused while locked, because it is destructive.
    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// The same entity type as the mode operations, so a refused clear and a refused mode change
    /// are filed together.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.TrainingMode;

    protected override async Task<ClearTrainingDataOutcome> ExecuteAsync(
        UserActor actor,
        ClearTrainingDataRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Clearing is refused while a training session is open: the data it would remove is the
        // data that session records into.
        if (isTrainingSession())
        {
            // Cleared is false and RefusedInTraining true only on this path; a false Cleared with
            // RefusedInTraining false means the delegate ran and reported failure.
            return new ClearTrainingDataOutcome(Cleared: false, RefusedInTraining: true);
        }

        var cleared = clear();

        // The before value is fixed text, not a reading of the store; the after value comes from
        // what the delegate reported.
        await AuditAsync(actor,
                         AuditAction.DataPurged,
                         AuditEntityType.TrainingMode,
                         TrainingEntryOperation.TrainingEntityUid,
                         AuditValue.FromText("training data present"),
                         AuditValue.FromText(cleared ? "training data removed" : "training data still present"),
                         cancellationToken)
            .ConfigureAwait(false);

        return new ClearTrainingDataOutcome(Cleared: cleared, RefusedInTraining: false);
    }
}
