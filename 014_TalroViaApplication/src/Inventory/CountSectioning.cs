/*
 * Splits an open stock count sheet into named sections and gives sheets, or parts of them, to
 * users, with one guarded operation for each. Each operation tells its base which permission it
 * needs, that it is blocked while locked, and which audit entity a refusal is recorded against.
 * ExecuteAsync looks the sheet up, refuses an unknown or closed sheet, changes it through the
 * store, and only then writes a StockCountReviewed audit event. It returns an Applied outcome once
 * that event is written.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which sheet to split and the section to take the products out into.
/// </summary>
[EditionFeature(Feature.EnterpriseInventory)]
public sealed record CountSectioning(
    Guid CountUid,
    string Section,
    IReadOnlyList<Guid> ProductUids);

/// <summary>
/// Gives a sheet to a user and names what part of it that user counts.
/// </summary>
/// <param name="Assign">
/// False takes the sheet back, the section with it.
/// </param>
[EditionFeature(Feature.EnterpriseInventory)]
public sealed record CountAssigning(
    Guid CountUid,
    Guid UserUid,
    string Section,
    bool Assign = true);

/// <summary>The operation that splits a sheet into sections.</summary>
[EditionFeature(Feature.EnterpriseInventory)]
public sealed class SectionCountOperation
    : GuardedOperation<CountSectioning, StockCountOutcome>
{
    /// <summary>
    /// The base gets the same audit writer, branch and register; these copies are used to stamp the
    /// success audit event this class writes itself.
    /// </summary>
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Sets up the operation.</summary>
    public SectionCountOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Only the two references are checked; registerUid may be null and goes into the audit
        // event unchanged.
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryCountReview;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    /// <inheritdoc />
    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor,
        CountSectioning request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Find gives null for an unknown id, so the refusal carries the requested id because there
        // is no sheet to take one from.
        var sheet = counts.Find(request.CountUid);
        if (sheet is null)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.UnknownCount, request.CountUid,
                AdjustmentVerdict.Applied);
        }
        // A closed sheet is refused before the store is touched, so nothing is moved and no
        // success audit is written.
        if (!sheet.IsOpen)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.NotOpen, request.CountUid,
                AdjustmentVerdict.Applied);
        }
        // An empty product list is refused here, so a request that would move nothing never
        // reaches the store or the audit log.
        if (request.ProductUids.Count == 0)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.NothingInScope, request.CountUid,
                AdjustmentVerdict.Applied);
        }

        // A null section is passed to the store as an empty string. The store's count of lines
        // moved feeds both the audit text and the outcome.
        var moved = counts.PlaceInSection(
            request.CountUid, request.Section ?? string.Empty, request.ProductUids);

        // The audit follows the store change, so if PlaceInSection throws, no event is written. A
        // null section interpolates as empty, e.g. "section <number> '' lines=3", the same as an
        // empty one.
        await audit
            .WriteAsync(new AuditEvent
            {
                Action = AuditAction.StockCountReviewed,
                EntityType = AuditEntityType.StockCount,
                EntityUid = sheet.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant(
                    $"section {sheet.DocumentNumber} '{request.Section}' lines={moved}")),
            }, cancellationToken)
            .ConfigureAwait(false);

        // The empty Guid and string fill outcome slots this operation has no value for; moved is
        // reported as the line count.
        return new StockCountOutcome(
            StockCountVerdict.Applied, sheet.Uid, sheet.DocumentNumber,
            Guid.Empty, string.Empty, moved, AdjustmentVerdict.Applied);
    }
}

/// <summary>The operation that gives a sheet, or a part of one, to a user.</summary>
[EditionFeature(Feature.EnterpriseInventory)]
public sealed class AssignCounterOperation
    : GuardedOperation<CountAssigning, StockCountOutcome>
{
    /// <summary>
    /// As in the sectioning operation, these copies exist for the success audit event, while the
    /// base keeps its own.
    /// </summary>
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Sets up the operation.</summary>
    public AssignCounterOperation(
        IStockCountStore counts,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(audit);
        this.counts = counts;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryCountReview;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    /// <inheritdoc />
    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor,
        CountAssigning request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The same unknown-sheet and closed-sheet refusals apply as when sectioning, checked in
        // the same order.
        var sheet = counts.Find(request.CountUid);
        if (sheet is null)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.UnknownCount, request.CountUid,
                AdjustmentVerdict.Applied);
        }
        if (!sheet.IsOpen)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.NotOpen, request.CountUid,
                AdjustmentVerdict.Applied);
        }

        // The Assign flag goes straight to the store, so true gives the sheet and false takes it
        // back. The acting user is passed separately from the user being assigned.
        counts.Assign(request.CountUid,
            new CountAssignment(request.UserUid, request.Section ?? string.Empty),
            actor.UserUid, request.Assign);

        // The :N format writes the user id as 32 hex digits without hyphens. The verb shows
        // whether this was an assign or an unassign.
        await audit
            .WriteAsync(new AuditEvent
            {
                Action = AuditAction.StockCountReviewed,
                EntityType = AuditEntityType.StockCount,
                EntityUid = sheet.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant(
                    $"{(request.Assign ? "assign" : "unassign")} {sheet.DocumentNumber} {request.UserUid:N} '{request.Section}'")),
            }, cancellationToken)
            .ConfigureAwait(false);

        // The count is fixed at 1 because each request changes exactly one assignment.
        return new StockCountOutcome(
            StockCountVerdict.Applied, sheet.Uid, sheet.DocumentNumber,
            Guid.Empty, string.Empty, 1, AdjustmentVerdict.Applied);
    }
}
