namespace TalroVia.Application.Inventory;

using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Inventory;

/// <summary>
/// A guarded void of a stock adjustment — the inventory-side counterpart of a receipt void,
/// smaller only because the compensation is a reversal and not a second accounting posting.
///
/// Checks before the domain is asked: the document exists; it has not been voided already;
/// it is not itself a void (the way out of a mistake is a new, opposite adjustment, not a
/// second lock); the reason is allowed; and an in-operation <see cref="ApprovalAttestation"/>
/// is honoured against the document's value.
/// </summary>
public sealed class VoidAdjustmentOperation : GuardedOperation<VoidAdjustment, AdjustmentVoidOutcome>
{
    private readonly IAdjustmentHistory history;
    private readonly IAdjustmentWriter adjustments;
    private readonly IStockLedgerQuery ledger;
    private readonly ApprovalAttestation approvals;
    private readonly Guid? register;

    public VoidAdjustmentOperation(
        IAdjustmentHistory history,
        IAdjustmentWriter adjustments,
        IStockLedgerQuery ledger,
        ApprovalAttestation approvals,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(approvals);
        ArgumentNullException.ThrowIfNull(audit);

        this.history = history;
        this.adjustments = adjustments;
        this.ledger = ledger;
        this.approvals = approvals;
        register = registerUid;
    }

    /// <summary>
    /// The document's money effect, in scaled units: the sum of the absolute cost effects of
    /// its ledger entries.
    /// </summary>
    private long ValueOf(Guid documentUid)
    {
        // A document with no ledger entries is valued at zero; opposite-signed entries add up
        // rather than cancel, so a +5 and a -5 cost effect give 10.
        long total = 0;
        var query = new StockLedgerQuery(SourceUid: documentUid);
        foreach (var entry in ledger.Read(query))
        {
            total += Math.Abs(entry.CostEffect.ScaledUnits);
        }

        return total;
    }

    /// <summary>
    /// Without an approver the document's value is handed to the base as the requested amount; with
    /// one it returns null and the value is checked by the attestation in ExecuteAsync instead.
    /// </summary>
    protected override long? RequestedScaledUnits(VoidAdjustment request) =>
        request.ApprovedBy is not null ? null : ValueOf(request.DocumentUid);

    protected override PermissionKey RequiredPermission => Permissions.InventoryAdjust;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Voids are refused while the operation's lock is in force, like other stock-changing
    /// operations.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockAdjustment;

    protected override async Task<AdjustmentVoidOutcome> ExecuteAsync(
        UserActor actor,
        VoidAdjustment request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var document = history.Find(request.DocumentUid);
        if (document is null)
        {
            return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.UnknownDocument);
        }

        // Checked before IsVoid so a voided void reports AlreadyVoided, not IsItselfAVoid.
        if (document.IsVoided)
        {
            return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.AlreadyVoided);
        }

        // Voiding a void is refused.
        if (document.IsVoid)
        {
            return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.IsItselfAVoid);
        }

        // The reason must be a reversal reason (the void-of-source reason or the correction the page offers first)
        // or one the adjustment reasons permit.
        if (!MovementReasons.RequiresCorrectedEntry(request.Reason) && !AdjustmentReasons.Permits(request.Reason))
        {
            return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.RefusedReason);
        }

        if (request.ApprovedBy is { } approver)
        {
            // The approval basis is recomputed from the ledger here rather than taken from the
            // request, so the approver attests to the stored value.
            var basis = ValueOf(document.Uid);
            var attestation = approvals.Check(
                actor,
                approver,
                ApprovableOperation.StockAdjustmentVoid,
                Permissions.ApproveStockAdjustment,
                basis);

            // Any verdict other than Honoured refuses the void before anything is written.
            if (attestation != ApprovalAttestationVerdict.Honoured)
            {
                return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.RefusedApproverNotEntitled);
            }
        }

        var outcome = await adjustments.VoidAsync(
            actor.UserUid,
            register,
            new AdjustmentVoidRequest(document.Uid, document.LocationUid, request.Reason, request.Note ?? string.Empty, request.ApprovedBy),
            cancellationToken).ConfigureAwait(false);

        // The audit row is written only when the writer applied the reversal; a refusal by the
        // writer is not audited here.
        if (outcome.Applied)
        {
            await AuditAsync(
                actor,
                AuditAction.StockAdjustmentVoided,
                AuditEntityType.StockAdjustment,
                document.Uid,
                AuditValue.FromText(document.DocumentNumber),
                AuditValue.FromText(outcome.DocumentNumber),
                cancellationToken,
                request.ApprovedBy,
                request.Reason.ToString()).ConfigureAwait(false);

            return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.Applied, outcome.DocumentUid, outcome.DocumentNumber);
        }

        // The writer's own verdict is passed through in Inner so callers can tell why the domain
        // refused.
        return new AdjustmentVoidOutcome(AdjustmentVoidVerdict.RefusedByAdjustment, Inner: outcome.Verdict);
    }
}

public readonly record struct VoidAdjustment(
    Guid DocumentUid,
    MovementReason Reason,
    string Note,
    Guid? ApprovedBy = null);

public readonly record struct AdjustmentVoidOutcome(
    AdjustmentVoidVerdict Verdict,
    Guid CompensatingUid = default,
    string CompensatingNumber = "",
    AdjustmentVerdict Inner = default);
