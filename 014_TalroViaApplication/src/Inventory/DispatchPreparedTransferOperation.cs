using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Dispatch a PREPARED outgoing transfer. It runs on the same rails as
/// <c>CreateTransferOperation</c>: existence, lifecycle, lines, route and batches are checked
/// here, the in-transit location is resolved here, and the write itself is handed to the
/// transfer writer.</summary>
/// <remarks>
/// <para><b>Operator, not PIN.</b> Dispatch is inventory authority, not money authority:
/// INVENTORY_TRANSFER_CREATE, origination None, BlockedWhileLocked.</para>
/// <para><b>In-transit location.</b> The dispatch targets the branch's in-transit location,
/// which is created only when one does not exist yet.</para>
/// <para><b>Audit.</b> A posted dispatch writes <c>TRANSFER_DISPATCH</c> after the write,
/// carrying the document number and the approver.</para>
/// </remarks>
[EditionFeature(Feature.StockTransfersAdvanced)]
public sealed class DispatchPreparedTransferOperation(
    ITransferWriter writer,
    ITransferStore transfers,
    ILocationStore locations,
    IStockedProductQuery products,
    IBatchStore batches,
    IIdGenerator ids,
    IAuditWriter audit,
    Func<string> inTransitName,
    Guid branchUid,
    Guid? registerUid) : GuardedOperation<PreparedDispatch, TransferOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// Every dependency is checked at construction, so a missing store fails when the operation is
    /// built, not partway through a dispatch.
    /// </summary>
    private readonly ITransferWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));
    private readonly ITransferStore transfers = transfers ?? throw new ArgumentNullException(nameof(transfers));
    private readonly ILocationStore locations = locations ?? throw new ArgumentNullException(nameof(locations));
    private readonly IStockedProductQuery products = products ?? throw new ArgumentNullException(nameof(products));
    private readonly IBatchStore batches = batches ?? throw new ArgumentNullException(nameof(batches));
    private readonly IIdGenerator ids = ids ?? throw new ArgumentNullException(nameof(ids));
    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));
    /// <summary>
    /// The in-transit name is read only when no in-transit location exists yet and one has to be
    /// created.
    /// </summary>
    private readonly Func<string> inTransitName = inTransitName ?? throw new ArgumentNullException(nameof(inTransitName));
    private readonly Guid branchUid = branchUid;
    private readonly Guid? registerUid = registerUid;

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryTransferCreate;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    /// <inheritdoc />
    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        PreparedDispatch request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // 1. existence — before a route is read off a transfer that may not exist.
        var transfer = transfers.Find(request.Dispatch.TransferUid);
        // Refusals carry an empty transfer uid, an empty document number and zero lines moved; the
        // Draft status there is only a filler, and callers should go by the verdict.
        if (transfer is null)
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, "", TransferStatus.Draft, 0);

        // 2. then lifecycle — only a transfer the lifecycle allows to dispatch goes on.
        if (!TransferLifecycle.CanDispatch(transfer.Status))
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, "", TransferStatus.Draft, 0);

        // 3. degenerate dispatch — nothing to move is refused.
        if (request.Dispatch.Lines.Count == 0)
            return new TransferOutcome(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.Draft, 0);

        // 4. the SAME route rule CREATE applies.
        if (TransferGuards.Route(locations, transfer.SourceLocationUid, transfer.DestinationLocationUid) is { } routeRefusal)
            return new TransferOutcome(routeRefusal, Guid.Empty, "", TransferStatus.Draft, 0);

        // 5. batch-ownership — a lot must exist, be owned by the line's PRODUCT, and be
        //    addressed on a PRODUCT that tracks consignments; a lot may not ride an untracked
        //    line. Each line's batch is the line batch carried on the request, defaulting to
        //    the transfer's own line batch.
        if (TransferGuards.Batches(
            products,
            batches,
            request.Dispatch.Lines.Select(line => (
                ProductOf(transfer, line.LineUid),
                line.BatchUid is { } lineBatch ? lineBatch : BatchOf(transfer, line.LineUid)))) is { } batchRefusal)
            return new TransferOutcome(batchRefusal, Guid.Empty, "", TransferStatus.Draft, 0);

        // 6. the in-transit location — found, or created when this branch has none yet.
        var inTransit = InTransitLocations.FindOrCreate(locations, ids, inTransitName, branchUid);

        // 7. the write.
        var outcome = await writer.DispatchPreparedAsync(
            actor.UserUid, registerUid, inTransit, transfer, request.Dispatch,
            request.ApproverUid, request.ApprovalRuleUid, cancellationToken).ConfigureAwait(false);

        // 8. audit — a posted dispatch carries the document and the approver.
        if (outcome.Verdict == TransferVerdict.Applied)
            await audit
                .WriteAsync(
                    new AuditEvent
                    {
                        Action = AuditAction.TransferDispatched,
                        EntityType = AuditEntityType.StockTransfer,
                        EntityUid = transfer.Uid,
                        ActorUid = actor.UserUid,
                        BranchUid = branchUid,
                        RegisterUid = registerUid,
                        BeforeValue = AuditValue.FromText(transfer.Status.ToString()),
                        AfterValue = AuditValue.FromText(FormattableString.Invariant(
                            $"{outcome.DocumentNumber} InTransit lines={outcome.LinesMoved} approver={(request.ApproverUid is null ? "none" : request.ApproverUid.Value.ToString("N"))}")),
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        return outcome;
    }

    /// <summary>
    /// A line uid the transfer does not contain maps to Guid.Empty, which the batch guard then
    /// refuses as NoSuchProduct, unless the product query finds a product under an empty uid.
    /// </summary>
    private static Guid ProductOf(StockTransfer transfer, Guid lineUid) =>
        transfer.Lines.FirstOrDefault(line => line.Uid == lineUid)?.ProductUid ?? Guid.Empty;

    /// <summary>
    /// This returns null both for an unknown line and for a known line with no batch; for an
    /// untracked product either case passes the batch guard.
    /// </summary>
    private static Guid? BatchOf(StockTransfer transfer, Guid lineUid) =>
        transfer.Lines.FirstOrDefault(line => line.Uid == lineUid)?.BatchUid;
}

/// <summary>The prepared transfer to dispatch, with the approver and the approval rule
/// behind the dispatch, if any.</summary>
[EditionFeature(Feature.StockTransfersAdvanced)]
public sealed record PreparedDispatch(
    DispatchPreparedTransfer Dispatch,
    Guid? ApproverUid,
    Guid? ApprovalRuleUid);

/// <summary>Guards shared by the transfer create and dispatch operations.</summary>
[EditionFeature(Feature.StockTransfersAdvanced)]
internal static class TransferGuards
{
    /// <summary>The same location on both sides is a degenerate route; a side that is missing,
    /// inactive, archived, or of a kind that holds no stock is an unknown location.</summary>
    public static TransferVerdict? Route(ILocationStore locations, Guid sourceUid, Guid destinationUid)
    {
        // This is compared before any lookup, so a route from a location to itself is refused as
        // degenerate even when that location does not exist.
        if (sourceUid == destinationUid)
            return TransferVerdict.RefusedSameLocation;
        // Both sides are looked up even when the source already fails, and both failures return
        // the same UnknownLocation verdict, so the caller cannot tell which side failed.
        return HoldsStock(locations, sourceUid) && HoldsStock(locations, destinationUid)
            ? null
            : TransferVerdict.RefusedUnknownLocation;
    }

    /// <summary>Nonempty, and every line on a product that exists and is not a menu or
    /// free-pool product, with a specified positive quantity. A line without a positive
    /// quantity is refused as no lines.</summary>
    public static TransferVerdict? Lines(
        IStockedProductQuery products,
        IReadOnlyList<TransferLineRequest> lines)
    {
        // An empty list is refused before any product lookup.
        if (lines.Count == 0)
            return TransferVerdict.RefusedNoLines;
        foreach (var line in lines)
        {
            // Menu and free-pool products exist but do not move as stock, so they get the same
            // verdict as a missing product.
            if (products.Find(line.ProductUid) is not { } product)
                return TransferVerdict.RefusedUnknownProduct;
            if (product.Type is ProductType.NonStocked or ProductType.Service)
                return TransferVerdict.RefusedUnknownProduct;
            // An unspecified, zero or negative quantity is refused as NoLines rather than with a
            // quantity verdict; the first bad line ends the check.
            if (!line.Quantity.IsSpecified || line.Quantity.ScaledUnits <= 0L)
                return TransferVerdict.RefusedNoLines;
        }
        return null;
    }

    /// <summary>A lot must exist, be OWNED BY THIS LINE'S PRODUCT, and be addressed on a
    /// PRODUCT that tracks consignments; a lot may not ride an untracked line.
    /// <b>FIRST REFUSAL WINS; later problems are not evaluated.</b></summary>
    public static TransferVerdict? Batches(
        IStockedProductQuery products,
        IBatchStore batches,
        IEnumerable<(Guid ProductUid, Guid? BatchUid)> lines)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(lines);
        // The lines may be a lazy sequence, such as the dispatch's Select, so product lookups
        // happen during this loop and stop at the first refusal.
        foreach (var (productUid, batchUid) in lines)
        {
            // A line whose product cannot be found — a batch needs a PRODUCT.
            if (products.Find(productUid) is not { } product)
                return TransferVerdict.RefusedUnknownProduct;
            // An untracked product accepts only a null batch; any batch uid on it is refused, even
            // one owned by that product.
            if (!product.TracksConsignments)
            {
                if (batchUid is not null)
                    return TransferVerdict.RefusedBatch;
                continue;
            }
            // A tracked product needs a batch that exists and belongs to this same product. A
            // missing batch, an unknown lot and a lot owned by another product all return
            // BatchMismatch.
            if (batchUid is not { } lot || batches.Find(lot) is not { } batch || batch.ProductUid != productUid)
                return TransferVerdict.RefusedBatch;
        }
        return null;
    }

    /// <summary>
    /// A location holds stock only when it is found, active, not archived, and its stored kind maps
    /// to a kind that holds stock.
    /// </summary>
    private static bool HoldsStock(ILocationStore locations, Guid locationUid) =>
        locations.Find(locationUid) is { IsActive: true, IsArchived: false } location
        && LocationKinds.HoldsStock(LocationKinds.FromStored(location.Kind));
}
