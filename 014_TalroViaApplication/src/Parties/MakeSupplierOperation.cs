using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Parties;

/// <summary>
/// The reclassification of a customer-seller's seller-membership bit:
/// an ordinary <see cref="Domain.Procurement.Supplier"/> write under <c>supplier-create</c>, guarded like every
/// coordinator command and recorded domain-natively. It reuses the existing
/// supplier write entirely — nothing here is a new code path — and it is the one place the
/// mark is written.
/// </summary>
public sealed class MakeSupplierOperation : GuardedOperation<Guid, MakeSupplierOutcome>
{
	private readonly IPartyLinkStore links;
	private readonly ISupplierStore suppliers;

	internal MakeSupplierOperation(
		IPartyLinkStore links,
		ISupplierStore suppliers,
		IAuditWriter audit,
		Guid branchUid,
		Guid? registerUid,
		BranchRoleSource? branchRole = null)
		: base(audit, branchUid, registerUid, branchRole)
	{
		this.links = links;
		this.suppliers = suppliers;
	}

	/// <summary><c>supplier-create</c>, held by owner and manager, off by default for the rest.</summary>
	protected override PermissionKey RequiredPermission => Permissions.SupplierCreate;

	/// <summary>
	/// CoordinatorOnly — the UI-anchored rule: a manual Supplier
	/// create already exists under <c>supplier-create</c>, so the reclassification lives in
	/// the same coordinator, anchored on the customer detail.
	/// </summary>
	protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

	/// <summary>
	/// Blocked while the cash register is locked — classified <b>implicitly</b> EOD-4
	/// under the membership deferral (EOD-1/2 net nothing), the same shape as the rest of
	/// the supplier write surface.
	/// </summary>
	protected override bool BlockedWhileLocked => true;

	/// <summary>
	/// The register-blocked refusal records on the supplier kind — the write it guards —
	/// keeping the refusals queryable as the operations they refused.
	/// </summary>
	protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

	protected override async Task<MakeSupplierOutcome> ExecuteAsync(
		UserActor actor,
		Guid customerUid,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(actor);
		// The checks run from link to supplier row to mark, so each refusal names the first
		// missing piece; only the link-missing case returns an empty identity.
		var link = links.OfCustomer(customerUid);
		if (link is null)
		{
			return new MakeSupplierOutcome(MakeSupplierVerdict.NotLinked, Guid.Empty);
		}

		var stored = suppliers.Find(link.SupplierUid);
		if (stored is null)
		{
			return new MakeSupplierOutcome(MakeSupplierVerdict.UnknownSupplier, link.SupplierUid);
		}

		// A cleared mark returns a refusal instead of writing again, so repeating the command
		// makes no second update and no second audit entry.
		if (!stored.CustomerSeller)
		{
			return new MakeSupplierOutcome(MakeSupplierVerdict.AlreadyASupplier, stored.Uid);
		}

		// Host-resolved — nothing keyboard-entered: the old value is the stored mark
		// about to be cleared; the new value the new truth (not a seller).
		suppliers.Update(stored with { CustomerSeller = false });
		await AuditAsync(
			actor,
			AuditAction.PartyLinked,
			AuditEntityType.Supplier,
			stored.Uid,
			AuditValue.FromText("customer-seller"),
			AuditValue.FromText("supplier"),
			cancellationToken).ConfigureAwait(false);
		// Applied carries the supplier's identity, which can differ from the customer identity the
		// command was given.
		return new MakeSupplierOutcome(MakeSupplierVerdict.Applied, stored.Uid);
	}
}
