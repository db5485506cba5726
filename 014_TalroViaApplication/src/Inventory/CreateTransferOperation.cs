/*
 * Creates a stock transfer document for one branch inside a GuardedOperation. ExecuteAsync first
 * runs the route guard and then the line guard from TransferGuards, and either one can return a
 * refusal outcome without the writer being called. Only when both guards pass does the writer
 * create the transfer for the acting user and register. An audit event is written only when the
 * writer reports Applied, so refused or unapplied writes leave no creation record here.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>The application operation that mints a stock transfer document on this branch.
/// The route is checked first, then the lines; only then is the transfer handed to the
/// writer.</summary>
/// <remarks>
/// <para><b>Audit.</b> A posted transfer writes <c>TRANSFER_CREATE</c> after the write,
/// carrying the document number, status, origin, line count and route.</para>
/// </remarks>
[EditionFeature(Feature.StockTransfersAdvanced)]
public sealed class CreateTransferOperation(
    ITransferWriter writer,
    ILocationStore locations,
    IStockedProductQuery products,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid) : GuardedOperation<NewTransferDocument, TransferOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// The four services are null-checked at construction, so a missing dependency fails when the
    /// operation is built rather than partway through ExecuteAsync.
    /// </summary>
    private readonly ITransferWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));
    private readonly ILocationStore locations = locations ?? throw new ArgumentNullException(nameof(locations));
    private readonly IStockedProductQuery products = products ?? throw new ArgumentNullException(nameof(products));
    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));
    /// <summary>
    /// Branch and register are passed to the base and also kept here, because the audit event below
    /// stamps them directly; registerUid may be null.
    /// </summary>
    private readonly Guid branchUid = branchUid;
    private readonly Guid? registerUid = registerUid;

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryTransferCreate;

    /// <remarks>Stock movement, not money.</remarks>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    /// <inheritdoc />
    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        NewTransferDocument request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A route with the same source and destination is refused before any location lookup, and
        // a side that is missing, inactive, archived or holds no stock is refused as unknown.
        // Every refusal returns an empty uid, an empty number, Draft and zero lines.
        if (TransferGuards.Route(locations, request.SourceLocationUid, request.DestinationLocationUid) is { } routeRefusal)
            return new TransferOutcome(routeRefusal, Guid.Empty, "", TransferStatus.Draft, 0);

        // Lines are checked only after the route passes, and the first failing line decides: a
        // first line with quantity 0 gives RefusedNoLines even if a later line names an unknown
        // product.
        if (TransferGuards.Lines(products, request.Lines) is { } lineRefusal)
            return new TransferOutcome(lineRefusal, Guid.Empty, "", TransferStatus.Draft, 0);

        var outcome = await writer.CreateAsync(actor.UserUid, registerUid, request, cancellationToken)
            .ConfigureAwait(false);
        // The audit text uses invariant culture, so it reads the same on any machine, and the N
        // format writes the location guids without hyphens; the line count comes from the writer's
        // outcome, not from the request.
        if (outcome.Verdict == TransferVerdict.Applied)
            await audit
                .WriteAsync(
                    new AuditEvent
                    {
                        Action = AuditAction.TransferRaised,
                        EntityType = AuditEntityType.StockTransfer,
                        EntityUid = outcome.TransferUid,
                        ActorUid = actor.UserUid,
                        BranchUid = branchUid,
                        RegisterUid = registerUid,
                        AfterValue = AuditValue.FromText(FormattableString.Invariant(
                            $"{outcome.DocumentNumber} {outcome.Status} origin={request.Origin} lines={outcome.LinesMoved} from={request.SourceLocationUid:N} to={request.DestinationLocationUid:N}")),
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        // The writer's outcome is returned unchanged, whatever its verdict.
        return outcome;
    }
}
