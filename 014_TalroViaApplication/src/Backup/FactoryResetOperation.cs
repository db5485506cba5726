using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Backup;

/// <summary>
/// The authorised wiping of the local business data.
///
/// It requires the factory-reset permission, the typed confirmation word, and the signed-in
/// administrator's login password. It refuses when the store reports a block or the server
/// cannot be reached. Otherwise it stages the reset through the store. Refusals carry the
/// verdict alone, except a block, which carries the store's own reason. This operation never
/// touches the process itself.
/// </summary>
public sealed class FactoryResetOperation
    : GuardedOperation<FactoryResetRequest, FactoryResetOutcome>
{
    /// <summary>
    /// The word the administrator must type for the reset to go ahead.
    /// </summary>
    public const string ConfirmationWord = "RESET";

    private readonly IFactoryResetStore store;
    private readonly IApproverVerification verification;
    private readonly Func<Guid, string> actorName;

    /// <summary>
    /// The factory-reset operation. <paramref name="actorName"/> resolves the administrator's
    /// name for the staged request.
    /// </summary>
    public FactoryResetOperation(
        IFactoryResetStore store,
        IApproverVerification verification,
        Func<Guid, string> actorName,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(verification);
        ArgumentNullException.ThrowIfNull(actorName);
        this.store = store;
        this.verification = verification;
        this.actorName = actorName;
    }

    protected override PermissionKey RequiredPermission => Permissions.DataFactoryReset;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Backup;

    protected override async Task<FactoryResetOutcome> ExecuteAsync(
        UserActor actor,
        FactoryResetRequest request,
        CancellationToken cancellationToken)
    {
        // Callers get the typed refusals below in order: confirmation, password, block,
        // reachability, then staging.
        ArgumentNullException.ThrowIfNull(actor);
        // 1. The typed confirmation (trimmed, case-insensitive).
        if (!string.Equals(
            (request.TypedConfirmation ?? string.Empty).Trim(),
            ConfirmationWord,
            StringComparison.OrdinalIgnoreCase))
        {
            // A blank or missing confirmation is treated as empty text, so it is refused here
            // rather than throwing.
            return Plain(FactoryResetVerdict.RefusedNotConfirmed);
        }

        // 2. The login password, checked against the signed-in user.
        var identity = await verification.IdentifyAsync(
            new ApprovalCredential(ApprovalMethod.Password, string.Empty, request.Password,
                actor.UserUid),
            cancellationToken).ConfigureAwait(false);
        // Only a verified identity equal to the signed-in administrator passes; a valid password
        // for any other user is still refused.
        if (identity != actor.UserUid)
        {
            return Plain(FactoryResetVerdict.RefusedWrongPassword);
        }

        // 3. The store's survey: any block refuses, carrying the store's reason.
        var survey = await store.SurveyAsync(cancellationToken).ConfigureAwait(false);
        // The survey runs before the reachability check, so a block is reported with its reason
        // even when the server is also unreachable.
        if (survey.Block != FactoryResetBlock.None)
        {
            // A block is the one refusal that carries the store's reason; the detail stays empty.
            return new FactoryResetOutcome(FactoryResetVerdict.RefusedBlocked, survey.Block,
                string.Empty);
        }

        // 4. The server must be reachable before anything is staged.
        if (!await store.ServerReachableAsync(cancellationToken).ConfigureAwait(false))
        {
            return Plain(FactoryResetVerdict.RefusedServerUnreachable);
        }

        // 5. Stage through the store and map its answer.
        var staged = await store.StageAsync(
            new FactoryResetStageRequest(actor.UserUid, actorName(actor.UserUid),
                request.DeleteBackups),
            cancellationToken).ConfigureAwait(false);
        // Only the staging answer decides the verdict; any value other than Staged or Blocked maps
        // to Failed, carrying the store's detail text.
        return staged.Staging switch
        {
            FactoryResetStaging.Staged => Plain(FactoryResetVerdict.Staged),
            FactoryResetStaging.Blocked => new FactoryResetOutcome(
                FactoryResetVerdict.RefusedBlocked, staged.Block, string.Empty),
            _ => new FactoryResetOutcome(FactoryResetVerdict.Failed, FactoryResetBlock.None,
                staged.Detail)
        };
    }

    // A refusal that carries the verdict alone.
    private static FactoryResetOutcome Plain(FactoryResetVerdict verdict)
        => new(verdict, FactoryResetBlock.None, string.Empty);
}
