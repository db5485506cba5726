using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Parties;

/// <summary>Links one customer to one supplier. A walk-in cannot be linked (it must stay an open sale); a customer may hold only
/// one link, and so may a supplier, both checked before the link is added. An actor needs <see cref="Permissions.CustomerEdit"/>
/// and <see cref="Permissions.SupplierEdit"/>.</summary>
public sealed class LinkPartiesOperation : GuardedOperation<PartyLinkRequest, PartyLinkOutcome>
{
	private readonly IPartyLinkStore links;
	private readonly ICustomerStore customers;
	private readonly ISupplierStore suppliers;
	private readonly IIdGenerator ids;

	internal LinkPartiesOperation(
		IPartyLinkStore links, ICustomerStore customers, ISupplierStore suppliers, IIdGenerator ids,
		IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		this.links = links;
		this.customers = customers;
		this.suppliers = suppliers;
		this.ids = ids;
	}

	/// <summary>
	/// Both CustomerEdit and SupplierEdit are required, because a link changes what each side's
	/// record shows.
	/// </summary>
	protected override PermissionKey RequiredPermission => Permissions.CustomerEdit;
	protected override PermissionKey? AlsoRequiredPermission => Permissions.SupplierEdit;
	protected override OriginationClass Originates => OriginationClass.None;
	protected override bool BlockedWhileLocked => true;
	protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

	protected override async Task<PartyLinkOutcome> ExecuteAsync(
		UserActor actor, PartyLinkRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);

		// The customer is looked up before the supplier, so when both ids are unknown the verdict
		// is UnknownCustomer.
		var customer = customers.Find(request.CustomerUid);
		if (customer is null)
			return new PartyLinkOutcome(PartyLinkVerdict.UnknownCustomer, request.CustomerUid, request.SupplierUid);
		var supplier = suppliers.Find(request.SupplierUid);
		if (supplier is null)
			return new PartyLinkOutcome(PartyLinkVerdict.UnknownSupplier, request.CustomerUid, request.SupplierUid);

		// Every refusal returns before anything is stored or audited. The walk-in check comes
		// before the link checks, so a walk-in is refused as WalkInCannotBeLinked even if a link
		// exists for it.
		if (customer.IsWalkIn)
			return new PartyLinkOutcome(PartyLinkVerdict.WalkInCannotBeLinked, request.CustomerUid, request.SupplierUid);
		// Both sides are checked before the link is added, which keeps the bridge one-to-one. The
		// customer side is checked first, so a pair where both are taken reports
		// CustomerAlreadyLinked.
		if (links.OfCustomer(request.CustomerUid) is not null)
			return new PartyLinkOutcome(PartyLinkVerdict.CustomerAlreadyLinked, request.CustomerUid, request.SupplierUid);
		if (links.OfSupplier(request.SupplierUid) is not null)
			return new PartyLinkOutcome(PartyLinkVerdict.SupplierAlreadyLinked, request.CustomerUid, request.SupplierUid);

		// The link is stored before either audit entry is written.
		links.Add(new PartyLink(ids.NewId(), request.CustomerUid, request.SupplierUid), actor.UserUid);

		// The link is recorded from both sides, the customer's and the supplier's. Each entry carries the other
		// party's name, so either log shows who the link went to.
		await AuditAsync(actor, AuditAction.PartyLinked, AuditEntityType.Customer, request.CustomerUid,
			AuditValue.Absent, AuditValue.FromText($"supplier:{request.SupplierUid:D}|{supplier.Name}"), cancellationToken).ConfigureAwait(false);
		// This is the supplier-side entry, the mirror of the one above. The customer's Name is
		// used as it stands, even when it is empty.
		await AuditAsync(actor, AuditAction.PartyLinked, AuditEntityType.Supplier, request.SupplierUid,
			AuditValue.Absent, AuditValue.FromText($"customer:{request.CustomerUid:D}|{customer.Name}"), cancellationToken).ConfigureAwait(false);
		return new PartyLinkOutcome(PartyLinkVerdict.Applied, request.CustomerUid, request.SupplierUid);
	}
}
