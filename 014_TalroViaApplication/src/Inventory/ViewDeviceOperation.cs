using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The shop's memory of one device: the passport the scan of its label reads
/// and the rounds it has been through, one page of them at a time.
///
/// This writes nothing and posts nothing into any books. The cost is money,
/// and money shows to whoever the role says may see it: the passport blanks
/// what must not be seen rather than failing the scan.
///
/// The shop's country says whether the shop's line is asked for; the screen
/// truthfully shows nothing it has not been given.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class ViewDeviceOperation : GuardedOperation<DeviceViewRequest, DeviceView>
{
    /// <summary>
    /// Read once per view, with the role's cost permission, so the source may leave the cost out of
    /// the record altogether.
    /// </summary>
    private readonly IDeviceViewSource source;
    private readonly Func<string> country;

    public ViewDeviceOperation(IDeviceViewSource source, IAuditWriter audit, Guid branchUid, Guid? registerUid, Func<string>? country = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
        // Without a country provider the country is the empty string, and the policy alone decides
        // whether that asks for the line.
        this.country = country ?? (() => string.Empty);
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Device;

    protected override Task<DeviceView?> ExecuteAsync(UserActor actor, DeviceViewRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Cost visibility rests on this one permission; correcting the cost further needs both
        // revalue and serial manage.
        bool cost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Clamp the page before reading, so a negative index reads the first page and a size of 0
        // or 500 reads 1 or 50 rows. The source never sees a page outside these bounds.
        var clamped = request with { PageIndex = Math.Max(request.PageIndex, 0), PageSize = Math.Clamp(request.PageSize, 1, DeviceViewRequest.MaximumPageSize) };
        var view = source.Read(clamped, cost);
        if (view is null)
        {
            // The device does not exist in this books: nothing is returned.
            return Task.FromResult<DeviceView?>(null);
        }

        // The cost's presence in the record is not proof that it was permitted
        // to be seen: it is blanked in the view whenever the role may not see
        // it, before anything is shown. The flag that says so is the truth.
        var shown = cost
            ? view with { ShowsCost = true, CanCorrectCost = actor.Permissions.Has(Permissions.InventoryRevalue) && actor.Permissions.Has(Permissions.InventorySerialManage) }
            : view.WithoutCost();

        // Whether the shop's line is asked at all is said by the country.
        var asksForPta = DeviceFactsPolicy.AsksForPta(country());
        // The flag is set on the already-blanked view, so it never depends on the cost permission.
        return Task.FromResult<DeviceView?>(shown with { ShowsPta = asksForPta });
    }
}
