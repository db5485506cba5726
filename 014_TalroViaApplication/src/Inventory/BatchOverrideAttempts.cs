using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The request to hand a sale a batch that has <b>already expired</b>.
/// </summary>
/// <param name="BatchUid">The batch the sale would be handed.</param>
/// <param name="ProductUid">The product it is a batch of.</param>
/// <param name="ProductName">
/// The product's name. The override's audit line can then name the product without
/// resolving a catalog read model whose disposal this operation would not own.
/// </param>
/// <param name="ExpiredOn">The date the batch expired.</param>
/// <param name="Reason">The operator's stated reason. Required unless the shop's expiry gate turns it off.</param>
/// <param name="ApprovedBy">
/// A supervisor who already approved this sale - the per-sale escape when the
/// operator cannot act alone. It stands in for {@see Permissions.SalesOverrideExpiry}
/// when the actor does not hold it, and is carried onto the override's audit row.
/// </param>
[EditionFeature(Feature.FefoGate)]
public readonly record struct ExpiredSaleAttempt(
    Guid BatchUid,
    Guid ProductUid,
    string ProductName,
    DateOnly ExpiredOn,
    string Reason = "",
    Guid? ApprovedBy = null);

/// <summary>
/// The one authority for selling a batch that has already expired, wearing the
/// floor's four disciplines so it cannot be reached as a bare call
/// (<see cref="GuardedOperation{TRequest,TResult}"/>).
/// <para>
/// The actor must hold {@see Permissions.SalesOverrideExpiry} or bring a
/// supervisor's approval; with neither, the refusal is audited and the sale stands
/// refused. A reason is then required unless the shop's setting turns it off;
/// once both are met the override is audited and the sale may proceed.
/// </para>
/// </summary>
[EditionFeature(Feature.FefoGate)]
public sealed class OverrideExpiryOperation : GuardedOperation<ExpiredSaleAttempt, BatchOverrideVerdict>
{
    private readonly Func<bool> reasonRequired;
    private readonly ApprovalAttestation approvals;

    public OverrideExpiryOperation(
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ApprovalAttestation approvals,
        Func<bool>? reasonRequired = null)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(approvals);
        this.approvals = approvals;
        this.reasonRequired = reasonRequired ?? (() => true);
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override async Task<BatchOverrideVerdict> ExecuteAsync(
        UserActor actor,
        ExpiredSaleAttempt request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The approver must be someone else who holds the override permission.
        if (!actor.Permissions.Has(Permissions.SalesOverrideExpiry)
            && (request.ApprovedBy is not { } approver
                || approvals.Check(actor, approver, ApprovableOperation.BatchOverride, Permissions.SalesOverrideExpiry, 0)
                    != ApprovalAttestationVerdict.Honoured))
        {
            await AuditAsync(
                    actor,
                    AuditAction.OperationRefused,
                    AuditEntityType.Batch,
                    request.BatchUid,
                    AuditValue.Absent,
                    AuditValue.FromText(Permissions.SalesOverrideExpiry.Name),
                    cancellationToken)
                .ConfigureAwait(false);
            return BatchOverrideVerdict.NeedsApproval;
        }
        if (reasonRequired() && string.IsNullOrWhiteSpace(request.Reason))
        {
            return BatchOverrideVerdict.ReasonRequired;
        }

        await AuditAsync(
                actor,
                AuditAction.ApprovalGranted,
                AuditEntityType.Batch,
                request.BatchUid,
                AuditValue.Absent,
                AuditValue.FromText(BatchOverrideAudit.Expiry(request)),
                cancellationToken,
                request.ApprovedBy,
                request.Reason ?? string.Empty)
            .ConfigureAwait(false);
        return BatchOverrideVerdict.Recorded;
    }
}
