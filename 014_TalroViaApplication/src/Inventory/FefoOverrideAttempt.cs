using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The request to take a <b>different</b> batch from the one FEFO suggested for
/// the sale - FEFO's one override. Whether a better-dated batch of the same
/// product stood available <i>when the sale was made</i> is what turns a forgotten
/// lookup into a recorded choice.
/// </summary>
/// <param name="ChosenBatchUid">The batch the sale is to take.</param>
/// <param name="ChosenExpiresOn">Its expiry, or <see langword="null"/> when it carries none.</param>
/// <param name="SuggestedBatchUid">The batch FEFO would have gone to.</param>
/// <param name="SuggestedExpiresOn">Its expiry; FEFO breaks no ties, so this is single-valued.</param>
/// <param name="ProductUid">The product both batches are of.</param>
/// <param name="ProductName">The product's name. Recorded on the override row for the audit trail, so the row can be read without rejoining against a catalog read model whose disposal the sale does not own.</param>
/// <param name="ApprovedBy">
/// A supervisor who already approved <i>this</i> choice. It stands in for
/// {@see Permissions.SalesOverrideFefo} when the acting operator does not hold it,
/// and is carried onto the audit row.
/// </param>
[EditionFeature(Feature.FefoGate)]
public readonly record struct FefoOverrideAttempt(
    Guid ChosenBatchUid,
    DateOnly? ChosenExpiresOn,
    Guid SuggestedBatchUid,
    DateOnly SuggestedExpiresOn,
    Guid ProductUid,
    string ProductName,
    Guid? ApprovedBy = null);

/// <summary>
/// The FEFO suggestion a sale should have been walked to: among the offered
/// batches, the one with the earliest known expiry.
/// <para>
/// A batch with no known expiry carries no ranking information, so it stands down
/// from a roster that has a dated one; on a tie the first dated batch offered is
/// kept. A roster with no dated batch yields no suggestion at all.
/// </para>
/// </summary>
[EditionFeature(Feature.FefoGate)]
public static class FefoSuggestion
{
    /// <summary>
    /// Which batch, and with what expiry, a sale that chose <paramref name="chosen"/> from
    /// <paramref name="offered"/> should instead have been walked to - or
    /// <see langword="null"/> for a sale that is not a departure and must not be
    /// stamped one.
    /// <para>
    /// A walked-to choice re-reads clean: asking again while the chosen batch
    /// carries the earliest expiry sets no override, so a client that follows the
    /// suggestion is not quoted a departure.
    /// </para>
    /// </summary>
    public static (Guid Uid, DateOnly ExpiresOn)? Departure(
        IReadOnlyList<BatchChoice> offered,
        BatchChoice chosen)
    {
        ArgumentNullException.ThrowIfNull(offered);

        DateOnly? earliest = null;
        var suggested = Guid.Empty;
        foreach (var option in offered)
        {
            var expiresOn = option.Batch.ExpiresOn;
            if (expiresOn is not { } when)
            {
                continue; // an undated batch ranks by no information at all
            }

            if (earliest is { } held && when >= held)
            {
                continue; // not strictly earlier: the first holder is kept
            }

            earliest = when;
            suggested = option.Batch.Uid;
        }

        if (earliest is not { } suggestedOn)
        {
            return null;
        }

        return chosen.Batch.ExpiresOn == suggestedOn
            ? null
            : (suggested, suggestedOn);
    }
}

/// <summary>
/// The one authority for taking a different batch than the FEFO suggestion,
/// wearing the floor's four disciplines so it cannot be reached as a bare call
/// (<see cref="GuardedOperation{TRequest,TResult}"/>).
/// <para>
/// The actor must hold {@see Permissions.SalesOverrideFefo} or bring a
/// supervisor's approval; {@see ExecuteAsync} denies a request that has neither,
/// auditing the refusal, and otherwise audits the override.
/// </para>
/// </summary>
[EditionFeature(Feature.FefoGate)]
public sealed class OverrideFefoOperation : GuardedOperation<FefoOverrideAttempt, BatchOverrideVerdict>
{
    private readonly ApprovalAttestation approvals;

    public OverrideFefoOperation(
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ApprovalAttestation approvals)
        : base(audit, branchUid, registerUid, branchRole: null)
    {
        ArgumentNullException.ThrowIfNull(approvals);
        this.approvals = approvals;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override async Task<BatchOverrideVerdict> ExecuteAsync(
        UserActor actor,
        FefoOverrideAttempt request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The approver must be someone else who holds the override permission.
        if (!actor.Permissions.Has(Permissions.SalesOverrideFefo)
            && (request.ApprovedBy is not { } approver
                || approvals.Check(actor, approver, ApprovableOperation.BatchOverride, Permissions.SalesOverrideFefo, 0)
                    != ApprovalAttestationVerdict.Honoured))
        {
            await AuditAsync(
                    actor,
                    AuditAction.OperationRefused,
                    AuditEntityType.Batch,
                    request.ChosenBatchUid,
                    AuditValue.Absent,
                    AuditValue.FromText(Permissions.SalesOverrideFefo.Name),
                    cancellationToken)
                .ConfigureAwait(false);
            return BatchOverrideVerdict.NeedsApproval;
        }

        await AuditAsync(
                actor,
                AuditAction.ApprovalGranted,
                AuditEntityType.Batch,
                request.ChosenBatchUid,
                AuditValue.Absent,
                AuditValue.FromText(BatchOverrideAudit.Fefo(request)),
                cancellationToken,
                request.ApprovedBy)
            .ConfigureAwait(false);
        return BatchOverrideVerdict.Recorded;
    }
}
