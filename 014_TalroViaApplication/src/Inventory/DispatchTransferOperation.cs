/*
 * Creates and dispatches a new stock transfer from a source location to a destination location.
 * The request is checked first by the route guard and then by the line guard. Next, the branch's
 * in-transit location is resolved, and the writer dispatches the request through that location. An
 * audit event is written only when the writer reports Applied. InTransitLocations supplies the
 * in-transit location. It returns the first matching location from the branch's list, or adds a
 * new one when none matches.
 */
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.MultiLocation)]
public sealed class DispatchTransferOperation
    : GuardedOperation<NewTransfer, TransferOutcome>
{
    private readonly ITransferWriter writer;
    private readonly ILocationStore locations;
    private readonly IStockedProductQuery products;
    private readonly IAuditWriter audit;
    private readonly IIdGenerator ids;
    /// <summary>
    /// This factory supplies the name for a newly created in-transit location. It is called only
    /// when no usable in-transit location exists.
    /// </summary>
    private readonly Func<string> inTransitName;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public DispatchTransferOperation(
        ITransferWriter writer,
        ILocationStore locations,
        IStockedProductQuery products,
        IIdGenerator ids,
        IAuditWriter audit,
        Func<string> inTransitName,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(inTransitName);
        this.writer = writer;
        this.locations = locations;
        this.products = products;
        this.ids = ids;
        this.audit = audit;
        this.inTransitName = inTransitName;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryTransferCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        NewTransfer request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // The route is checked before the lines, so a request with both a bad route and bad lines
        // reports the route verdict.
        TransferVerdict? route = TransferGuards.Route(
            locations, request.SourceLocationUid, request.DestinationLocationUid);
        if (route is not null)
        {
            return new TransferOutcome(route.Value, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        TransferVerdict? lines = TransferGuards.Lines(products, request.Lines);
        if (lines is not null)
        {
            return new TransferOutcome(lines.Value, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        // The in-transit location is resolved only after both guards pass, so a refused request
        // never causes a location to be created.
        Guid inTransit = InTransitLocation();
        // The register uid and the in-transit location uid go to the writer together with the
        // request and the acting user.
        TransferOutcome outcome = await writer
            .DispatchAsync(actor.UserUid, registerUid, inTransit, request, cancellationToken)
            .ConfigureAwait(false);
        if (outcome.Verdict != TransferVerdict.Applied)
        {
            return outcome;
        }
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferDispatched,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = outcome.TransferUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{outcome.DocumentNumber} lines={outcome.LinesMoved} from={request.SourceLocationUid:N} to={request.DestinationLocationUid:N}")),
        }, cancellationToken).ConfigureAwait(false);
        return outcome;
    }

    private Guid InTransitLocation() =>
        InTransitLocations.FindOrCreate(locations, ids, inTransitName, branchUid);
}

[EditionFeature(Feature.MultiLocation)]
internal static class InTransitLocations
{
    /// <summary>
    /// The branch uid scopes both the search and the new location, so each branch resolves its own
    /// in-transit location.
    /// </summary>
    public static Guid FindOrCreate(
        ILocationStore locations,
        IIdGenerator ids,
        Func<string> name,
        Guid branchUid)
    {
        // The locations are scanned in the order ListOf returns them, and the first one that is
        // active, not archived and of the InTransit kind wins. Kind is stored as an int, so the
        // enum is cast for the comparison.
        foreach (Location candidate in locations.ListOf(branchUid))
        {
            if (candidate.IsActive && !candidate.IsArchived && candidate.Kind == (int)LocationKind.InTransit)
            {
                return candidate.Uid;
            }
        }
        // When nothing matches, a new location is built with the fixed code TRANSIT. It is marked
        // as not sellable-from and active. Its name is taken from the factory at this point.
        Location created = new()
        {
            Uid = ids.NewId(),
            BranchUid = branchUid,
            Name = name(),
            Code = "TRANSIT",
            Kind = (int)LocationKind.InTransit,
            IsSellableFrom = false,
            IsActive = true,
        };
        // The new location is added to the store before its uid is returned, so a later call for
        // the same branch can find it in the scan above.
        locations.Add(created);
        return created.Uid;
    }
}
