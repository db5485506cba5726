/*
 * Creates a stock adjustment document once permission, approval and second-person rules pass, and
 * audits it when the writer reports it applied. The base GuardedOperation gets the audit writer,
 * branch and register, and is configured by the overridden properties: InventoryAdjust permission,
 * blocked while locked, and refusals typed as StockAdjustment. ExecuteAsync refuses a reason that
 * needs a second person when no approver is named, and checks any named approver against the
 * adjustment's value. It then hands the request to the adjustment writer. The static AdjustedEvent
 * overloads build the audit record from the request and the writer's outcome.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

public sealed class CreateAdjustmentOperation : GuardedOperation<NewAdjustment, AdjustmentOutcome>
{
    private readonly IAdjustmentWriter adjustments;
    private readonly IStockedProductQuery products;
    private readonly IStockPositionQuery positions;
    private readonly IAuditWriter audit;
    private readonly ApprovalAttestation approvals;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public CreateAdjustmentOperation(
        IAdjustmentWriter adjustments,
        IStockedProductQuery products,
        IStockPositionQuery positions,
        IAuditWriter audit,
        ApprovalAttestation approvals,
        Currency currency,
        Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(adjustments);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(approvals);

        this.adjustments = adjustments;
        this.products = products;
        this.positions = positions;
        this.audit = audit;
        this.approvals = approvals;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// Values the whole request through AdjustmentValuation, using product and stock-position
    /// lookups in the configured currency. It is computed again on each call, so an approved
    /// request is valued once here and once during attestation.
    /// </summary>
    private long ValueOf(NewAdjustment request) =>
        AdjustmentValuation.ValueScaledUnits(this.products, this.positions, request, this.currency);

    protected override PermissionKey RequiredPermission => Permissions.InventoryAdjust;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockAdjustment;

    /// <summary>
    /// Gives the base guard a value only for an unapproved request. Once ApprovedBy is set it
    /// returns null, and the value is instead checked against the approver in ExecuteAsync.
    /// </summary>
    protected override long? RequestedScaledUnits(NewAdjustment request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.ApprovedBy is null ? ValueOf(request) : null;
    }

    protected override async Task<AdjustmentOutcome> ExecuteAsync(
        UserActor actor, NewAdjustment request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // These refusals return before the writer is called, so no stock moves and no audit event
        // is written. The document number is empty, no lines are moved, and RefusedLine is -1.
        if (AdjustmentReasons.AlwaysNeedsSecondPerson(request.Reason) && request.ApprovedBy is null)
        {
            return new AdjustmentOutcome(
                AdjustmentVerdict.RefusedSecondPersonRequired,
                DocumentUid: default,
                DocumentNumber: string.Empty,
                MovedLines: 0,
                RefusedLine: -1,
                Replayed: false);
        }
        // The pattern both tests for an approver and binds the uid. An approver is attested even
        // when the reason would not demand one.
        if (request.ApprovedBy is { } approverUid)
        {
            // Second-person reasons are attested as StockLoss, and all other reasons as
            // StockAdjustment. The operation passed decides which rule the approver is held
            // to.
            var operation = AdjustmentReasons.AlwaysNeedsSecondPerson(request.Reason)
                ? ApprovableOperation.StockLoss
                : ApprovableOperation.StockAdjustment;

            // Any verdict other than Honoured is reported as RefusedApproverNotEntitled,
            // even when the attestation failed for another reason.
            if (this.approvals.Check(actor, approverUid, operation, Permissions.ApproveStockAdjustment, ValueOf(request)) !=
                ApprovalAttestationVerdict.Honoured)
            {
                return new AdjustmentOutcome(
                    AdjustmentVerdict.RefusedApproverNotEntitled,
                    DocumentUid: default,
                    DocumentNumber: string.Empty,
                    MovedLines: 0,
                    RefusedLine: -1,
                    Replayed: false);
            }
        }

        // The actor's uid and the register configured for this operation go with the request. The
        // branch is not passed to the writer here and is used only in the audit event.
        var outcome = await this.adjustments
            .ApplyAsync(actor.UserUid, registerUid, request, cancellationToken)
            .ConfigureAwait(false);

        // A refused outcome and a replayed one are both returned exactly as the writer produced
        // them.
        if (!outcome.Applied || outcome.Replayed)
        {
            return outcome;
        }

        // Only a genuinely-applied adjustment is audited here: validation failures leave nothing to
        // record, and a deduplicated replay must not audit again.
        await WriteAuditAsync(this.audit, actor, request, outcome, this.branchUid, this.registerUid, cancellationToken)
            .ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// Static, so it uses only its arguments and not this instance's fields. It builds the event
    /// with AdjustedEvent and awaits nothing itself, returning the writer's task directly.
    /// </summary>
    internal static Task WriteAuditAsync(
        IAuditWriter audit,
        UserActor actor,
        NewAdjustment request,
        AdjustmentOutcome outcome,
        Guid branchUid,
        Guid? registerUid,
        CancellationToken cancellationToken) =>
        audit.WriteAsync(AdjustedEvent(actor, request, outcome, branchUid, registerUid), cancellationToken);

    /// <summary>
    /// Reduces the actor to its UserUid and defers to the public overload. Both paths therefore
    /// produce the same event.
    /// </summary>
    internal static AuditEvent AdjustedEvent(
        UserActor actor,
        NewAdjustment request,
        AdjustmentOutcome outcome,
        Guid branchUid,
        Guid? registerUid) =>
        AdjustedEvent(actor.UserUid, request, outcome, branchUid, registerUid);

    /// <summary>
    /// The stock-adjustment audit event for an applied outcome, under the given actor.
    /// </summary>
    public static AuditEvent AdjustedEvent(
        Guid actorUid,
        NewAdjustment request,
        AdjustmentOutcome outcome,
        Guid branchUid,
        Guid? registerUid) =>
        new()
        {
            Action = AuditAction.StockAdjusted,
            EntityType = AuditEntityType.StockAdjustment,
            EntityUid = outcome.DocumentUid,
            ActorUid = actorUid,
            ApproverUid = request.ApprovedBy,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(Describe(request, outcome)),
            Reason = request.Reason.ToString(),
        };

    /// <summary>
    /// Invariant formatting keeps the text culture-independent. For document D-17 with 3 moved
    /// lines it gives "D-17 reason=&lt;reason name&gt; lines=3".
    /// </summary>
    private static string Describe(NewAdjustment request, AdjustmentOutcome outcome) =>
        FormattableString.Invariant($"{outcome.DocumentNumber} reason={request.Reason} lines={outcome.MovedLines}");
}
