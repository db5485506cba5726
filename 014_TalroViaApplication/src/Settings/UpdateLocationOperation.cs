namespace TalroVia.Application.Settings;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Inventory;

/// <summary>
/// Edits a location's descriptive fields.
/// </summary>
/// <remarks>
/// <para>
/// What it edits is exactly what <see cref="CreateLocationOperation"/>
/// writes: the name, the code, the kind, the sellability flag and the
/// address. In-transit locations are not edited here, and no location can be
/// turned into one.
/// </para>
/// <para>
/// <b>The last sellable location cannot be made unsellable.</b> Archiving a
/// location is handled by <see cref="ArchiveLocationOperation"/>.
/// </para>
/// </remarks>
public sealed class UpdateLocationOperation : GuardedOperation<EditLocation, BusinessConfigOutcome>
{
    private readonly ILocationStore locations;

    /// <summary>The permission key.</summary>
    protected override PermissionKey RequiredPermission { get; } = PermissionKey.For("location.manage");

    internal UpdateLocationOperation(
        ILocationStore locations,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
        => this.locations = locations;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Branch;

    protected override async Task<BusinessConfigOutcome> ExecuteAsync(
        UserActor actor, EditLocation request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The location is looked up before the other checks, so an unknown uid reports
        // UnknownLocation whatever else the request contains.
        Location? before = locations.Find(request.Uid);
        if (before is null)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownLocation, request.Uid);
        }

        // Enum.IsDefined rejects values outside the declared members, such as an arbitrary integer
        // cast to LocationKind. It runs before the in-transit comparison.
        if (!Enum.IsDefined((LocationKind)request.Kind))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.UnknownKind, request.Uid);
        }

        // This refuses two cases: editing a location that is already in transit, and turning any
        // other location into one.
        if ((LocationKind)before.Kind == LocationKind.InTransit || (LocationKind)request.Kind == LocationKind.InTransit)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.InTransitLocation, request.Uid);
        }

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NameRequired, request.Uid);
        }

        // The last sellable location may not stop being sellable. Archiving it
        // is stronger still, and ArchiveLocationOperation refuses that with
        // its own verdict; only the sellable flag is caught here.
        if (before.IsSellableFrom && !request.IsSellableFrom && !before.IsArchived &&
            !locations.ListOf(before.BranchUid).Any(other =>
                other.Uid != before.Uid && other.IsSellableFrom && !other.IsArchived))
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.LastSellableLocation, request.Uid);
        }

        // An edit that changes nothing is refused, so a careless form submit
        // does not burn an audit row on nothing.
        Location updated = before with
        {
            Name = request.Name.Trim(),
            Code = request.Code.Trim(),
            Kind = request.Kind,
            IsSellableFrom = request.IsSellableFrom,
            Address = request.Address.Trim(),
        };
        // Record equality compares every field after trimming. A stored name "Shop" and a
        // submitted "Shop " therefore give NoChange and no audit row.
        if (updated == before)
        {
            return new BusinessConfigOutcome(BusinessConfigVerdict.NoChange, request.Uid);
        }

        locations.Update(updated);

        // Describe formats with the invariant culture, giving text such as
        // "name=Front;code=F1;kind=…;sellable=1;address=…". Before and after values are comparable
        // field by field.
        await AuditAsync(actor, AuditAction.SettingChanged, AuditEntityType.Location, before.Uid,
            AuditValue.FromText(Describe(before)), AuditValue.FromText(Describe(updated)),
            cancellationToken).ConfigureAwait(false);
        return new BusinessConfigOutcome(BusinessConfigVerdict.Applied, before.Uid);
    }

    /// <summary>
    /// The audit's human-readable projection of a location. A deterministic
    /// function of the fields it is about.
    /// </summary>
    private static string Describe(Location location) => FormattableString.Invariant(
        $"name={location.Name};code={location.Code};kind={location.Kind};sellable={(location.IsSellableFrom ? 1 : 0)};address={location.Address}");
}
