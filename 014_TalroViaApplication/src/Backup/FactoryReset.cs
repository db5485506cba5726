using System.Text;
using TalroVia.Application.Security;

namespace TalroVia.Application.Backup;

#region Survey

/// <summary>Everything the equipment has on it, for the technician deciding whether to proceed.</summary>
/// <param name="Sales">Sales, voided ones included.</param>
/// <param name="Products">Products on the counter.</param>
/// <param name="Customers">Every customer on record.</param>
/// <param name="Staff">Staff on record.</param>
/// <param name="OpenTillSessions">Till sessions still open.</param>
/// <param name="UnsentDocuments">Documents written here that Revenue has not been shown.</param>
/// <param name="BackupCount">Backup runs on record.</param>
/// <param name="Block">The refusal, or <see cref="FactoryResetBlock.None"/>.</param>
public readonly record struct FactoryResetSurvey(
    long Sales,
    long Products,
    long Customers,
    long Staff,
    long OpenTillSessions,
    long UnsentDocuments,
    int BackupCount,
    FactoryResetBlock Block);

/// <summary>The survey's inputs — only the server is worth asking separately.</summary>
public readonly record struct FactoryResetSurveyRequest(bool CheckServer);

/// <summary>The survey's answer. ServerReachable is <c>null</c> when it was not asked.</summary>
public readonly record struct FactoryResetSurveyOutcome(FactoryResetSurvey Survey, bool? ServerReachable);

/// <summary>
/// Surveys what a factory reset would erase, and optionally whether the server can be reached.
/// </summary>
public sealed class SurveyFactoryResetOperation :
    GuardedOperation<FactoryResetSurveyRequest, FactoryResetSurveyOutcome>
{
    private readonly IFactoryResetStore store;

    /// <summary>Wires the survey.</summary>
    public SurveyFactoryResetOperation(
        IFactoryResetStore store,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Fails at construction, not on the first survey.
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    /// <summary>
    /// Needs the same permission as the reset itself, so only those who may wipe can see what a
    /// wipe would erase.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.DataFactoryReset;
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// Refused while the till is locked, even though the survey only reads; it shows what is on the
    /// equipment.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType =>
        TalroVia.Core.Auditing.AuditEntityType.Backup;

    /// <inheritdoc/>
    protected override async Task<FactoryResetSurveyOutcome> ExecuteAsync(
        UserActor actor, FactoryResetSurveyRequest request, CancellationToken cancellationToken)
    {
        // The counts are taken before the server check, so a slow or failing server call never
        // stops the survey from running, though it can still fail the whole operation.
        var survey = await store.SurveyAsync(cancellationToken).ConfigureAwait(false);
        // The server is only contacted when asked for; otherwise the outcome carries null rather
        // than false, so "not checked" stays distinct from "unreachable".
        var server = request.CheckServer
            ? await store.ServerReachableAsync(cancellationToken).ConfigureAwait(false)
            : (bool?)null;
        return new FactoryResetSurveyOutcome(survey, server);
    }
}
#endregion
#region OperationTypes
/// <summary>Who is staging the reset, and whether backups go with it.</summary>
/// <param name="DeleteBackups">Erase the computer's own backups as well.</param>
public readonly record struct FactoryResetStageRequest(Guid ActorUid, string? ActorName, bool DeleteBackups);

/// <summary>What the job wrote, for the confirmation dialog to read.</summary>
/// <param name="Staging">Where the job will erase from.</param>
/// <param name="Block">The refusal, or <see cref="FactoryResetBlock.None"/>.</param>
/// <param name="Detail">Whatever the answer names, where it names anything.</param>
public readonly record struct FactoryResetStaged(FactoryResetStaging Staging, FactoryResetBlock Block, string Detail);

/// <summary>What the operator confirmed the reset with.</summary>
/// <param name="TypedConfirmation">The phrase to type; empty when none was required.</param>
/// <param name="Password">The credential, for the one path that needs it.</param>
/// <param name="DeleteBackups">Erase the counter's own copies as well.</param>
public readonly record struct FactoryResetRequest(
    string TypedConfirmation, ReadOnlyMemory<char> Password, bool DeleteBackups)
{
    /// <summary>
    /// Replaces the compiler-generated member list, so ToString and logging of a request never
    /// print the password; any new property must be appended here by hand or it will not appear at
    /// all.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("TypedConfirmation = ").Append(TypedConfirmation);
        // The credential is masked with a fixed string whatever its length or whether it is empty,
        // so the output does not reveal either.
        builder.Append(", Password = ***");
        builder.Append(", DeleteBackups = ").Append(DeleteBackups);
        // Returning true tells the record's ToString that members were written, so it puts the
        // separating space before the closing brace.
        return true;
    }
}

/// <summary>The outcome for the screen to present.</summary>
public readonly record struct FactoryResetOutcome(FactoryResetVerdict Verdict, FactoryResetBlock Block, string Detail)
{
    /// <summary>True when the reset was staged.</summary>
    public bool Staged => Verdict == FactoryResetVerdict.Staged;
}
#endregion
