/*
 * Removes a customer–supplier link, but only when the requested pair is the pair that is stored,
 * then writes two audit entries, one per party. The overridden properties set the permissions,
 * lock rule and refused-entity type for the GuardedOperation base, and ExecuteAsync does the
 * lookup, removal and audits in that order.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Parties;

/// <summary>Removes the link between one customer and one supplier; the pair given must be the pair that is linked.
/// An actor needs <see cref="Permissions.CustomerEdit"/> and <see cref="Permissions.SupplierEdit"/>.</summary>
public sealed class UnlinkPartiesOperation : GuardedOperation<PartyLinkRequest, PartyLinkOutcome>
{
	private readonly IPartyLinkStore links;

	internal UnlinkPartiesOperation(
		IPartyLinkStore links, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		this.links = links;
	}

	protected override PermissionKey RequiredPermission => Permissions.CustomerEdit;
	protected override PermissionKey? AlsoRequiredPermission => Permissions.SupplierEdit;
	protected override OriginationClass Originates => OriginationClass.None;
	protected override bool BlockedWhileLocked => true;
	protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

	protected override async Task<PartyLinkOutcome> ExecuteAsync(
		UserActor actor, PartyLinkRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);

		// The lookup goes by customer only, so the stored supplier must also match: with customer
		// C linked to S1, a request for (C, S2) returns NotLinked and removes nothing.
		var link = links.OfCustomer(request.CustomerUid);
		if (link is null || link.SupplierUid != request.SupplierUid)
			return new PartyLinkOutcome(PartyLinkVerdict.NotLinked, request.CustomerUid, request.SupplierUid);

		// Removal comes before the audits, so if an audit write fails, the link is already gone.
		links.Remove(link.Uid);

		// Recorded from both sides, as the link was.
		await AuditAsync(actor, AuditAction.PartyUnlinked, AuditEntityType.Customer, request.CustomerUid,
			AuditValue.FromText($"supplier:{request.SupplierUid:D}"), AuditValue.Absent, cancellationToken).ConfigureAwait(false);
		// The other party's id is the old value and the new value is Absent, the reverse of the
		// entries written when linking.
		await AuditAsync(actor, AuditAction.PartyUnlinked, AuditEntityType.Supplier, request.SupplierUid,
			AuditValue.FromText($"customer:{request.CustomerUid:D}"), AuditValue.Absent, cancellationToken).ConfigureAwait(false);
		return new PartyLinkOutcome(PartyLinkVerdict.Applied, request.CustomerUid, request.SupplierUid);
	}
}
