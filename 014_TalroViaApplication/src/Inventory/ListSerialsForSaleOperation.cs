using TalroVia.Application.Security;
using TalroVia.Core.Db;
using TalroVia.Core.Editions;
using TalroVia.Core.Auditing;
using Serial = TalroVia.Domain.Inventory.Serial;
using SerialState = TalroVia.Domain.Inventory.SerialState;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Lists the registered units of one model that may be sold at this counter — the filtered list the
/// clerk picks from when model identifiers collide.
/// </summary>
/// <remarks>
/// <para>
/// A read only, and no lock. The filter: a unit in stock whose location is this counter's branch.
/// A unit at another branch is not listed — it is not sellable here.
/// </para>
/// <para>
/// Listed as stored, not copied in. The row picked is the one the unit was registered under.
/// </para>
/// <para>
/// Capped at <see cref="Limit"/>; the result says whether more were found.
/// </para>
/// </remarks>
[EditionFeature(Feature.Inventory)]
public sealed class ListSerialsForSaleOperation : GuardedOperation<SerialListQuery, SerialListResult>
{
    /// <summary>The most rows the list carries.</summary>
    public const int Limit = 200;

    private readonly ISerialStore serials;

    public ListSerialsForSaleOperation(
        ISerialStore serials,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(serials);
        this.serials = serials;
    }

    protected override PermissionKey RequiredPermission => Permissions.SalesCreate;

    // It reads, and changes nothing.
    protected override OriginationClass Originates => OriginationClass.None;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    protected override Task<SerialListResult> ExecuteAsync(
        UserActor actor, SerialListQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The store returns the product's units, and the stock-and-location filter is applied here
        // in memory. The false flag is passed as it stands.
        var model = serials.List(new SerialQuery(request.ProductUid, false))
            .Where(unit => unit.State == SerialState.InStock && unit.LocationUid == request.LocationUid)
            .ToList();

        // Reversed from the store's order, so the latest rows lead.
        model.Reverse();

        // This is true only when strictly more than Limit matched; exactly 200 carries all 200 and
        // reports false.
        var truncated = model.Count > Limit;
        List<Serial> carried = new();
        carried.AddRange(model.Take(Limit));

        return Task.FromResult(new SerialListResult(new Page<Serial>(carried), truncated));
    }
}
