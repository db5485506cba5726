using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The verb, as a VALUE. There is no quantity in it and there must not be one:
/// the quantities come from the sheet itself.
/// </summary>
/// <param name="FlaggedProducts">
/// The products the operator FLAGGED on the sheet. Never money and never a number
/// that affects stock.
/// </param>
[EditionFeature(Feature.StockCounts)]
public sealed record CountTransition(Guid CountUid, IReadOnlyList<Guid> FlaggedProducts)
{
    /// <summary>
    /// Of gives a transition with no flagged products. It uses an empty array rather than null, so
    /// readers never have to check for null.
    /// </summary>
    public static CountTransition Of(Guid countUid) => new(countUid, Array.Empty<Guid>());
}

/// <summary>
/// FINISH COUNTING. The sheet stops accepting readings and moves on to review; no
/// stock changes. The only way forward is APPLY, which posts the counted differences
/// through the ordinary adjustment. The status transition is recorded in the audit.
/// </summary>
[EditionFeature(Feature.StockCounts)]
public sealed class FinishCountingOperation
    : GuardedOperation<CountTransition, StockCountOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public FinishCountingOperation(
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

    protected override PermissionKey RequiredPermission
        => Permissions.InventoryCountEnter;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<StockCountOutcome> ExecuteAsync(
        UserActor actor, CountTransition request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var sheet = counts.Find(request.CountUid);

        if (sheet is null)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.UnknownCount, request.CountUid);
        }

        // AcceptsReadings is a narrower check than IsOpen, so a sheet that has already finished
        // counting cannot be finished a second time.
        if (!sheet.AcceptsReadings)
        {
            return StockCountOutcome.Refused(
                StockCountVerdict.NotOpen, request.CountUid);
        }

        // No approval, no quantity and no amount of money appear here: finishing
        // moves counting to review and changes no stock. The quantities the sheet
        // commits to are exactly the measured ones, and the apply that follows
        // posts those, corrected for the intervening movement.
        counts.MoveTo(request.CountUid, StockCountStatus.Counted, actor.UserUid);

        await WriteAuditAsync(
            audit, actor, sheet, StockCountStatus.Counted,
            branchUid, registerUid, cancellationToken).ConfigureAwait(false);

        // Finishing reports Applied with an empty document uid and number, because no adjustment
        // is posted at this step.
        return new StockCountOutcome(
            StockCountVerdict.Applied,
            sheet.Uid,
            sheet.DocumentNumber,
            Guid.Empty,
            string.Empty,
            MovedLines: 0);
    }

    /// <summary>
    /// The status transition's record. Closing the count via APPLY writes its own row
    /// (<see cref="AuditAction.StockCountApplied"/>) and is not recorded here.
    /// </summary>
    internal static Task WriteAuditAsync(
        IAuditWriter audit,
        UserActor actor,
        StockCount sheet,
        StockCountStatus to,
        Guid branchUid,
        Guid? registerUid,
        CancellationToken cancellationToken) =>
        audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.StockCountStatusChanged,
            EntityType = AuditEntityType.StockCount,
            EntityUid = sheet.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant($"{sheet.DocumentNumber} {sheet.Status}")),
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{sheet.DocumentNumber} {to}"))
        }, cancellationToken);
}
