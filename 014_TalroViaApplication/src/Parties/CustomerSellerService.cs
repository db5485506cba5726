using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Parties;

/// <summary>
/// The seller side of a customer that sells too (a
/// "customer-seller", an ordinary <see cref="Domain.Procurement.Supplier"/> with the mark
/// 4428; see <see cref="Domain.Procurement.Supplier.CustomerSeller"/>). The seller side is
/// a <see cref="Domain.Procurement.Supplier"/>, not a third money or party kind, and the
/// credit the customer extends him rides the supplier ledger — so this service
/// writes no money at all, and what it does write is a guarded membership reclassification
/// under <c>supplier-create</c>.
/// </summary>
public sealed class CustomerSellerService
{
	private readonly IPartyLinkStore links;
	private readonly ISupplierStore suppliers;
	private readonly IPartyLedgerStore ledger;
	private readonly ICustomerSellerReads reads;

	/// <summary>
	/// <paramref name="reads"/> is the catalog hide-set read; left unset it is
	/// empty, so the part alone is unchanged. <paramref name="makeSupplier"/> is its guarded
	/// write, reached here through <see cref="MakeSupplier"/>.
	/// </summary>
	public CustomerSellerService(
		IPartyLinkStore links,
		ISupplierStore suppliers,
		IPartyLedgerStore ledger,
		ICustomerSellerReads? reads,
		MakeSupplierOperation makeSupplier)
	{
		ArgumentNullException.ThrowIfNull(links);
		ArgumentNullException.ThrowIfNull(suppliers);
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(makeSupplier);
		this.links = links;
		this.suppliers = suppliers;
		this.ledger = ledger;
		// A missing hide-set read falls back to an empty set, so HiddenSupplierUids never returns
		// null and hides nothing.
		this.reads = reads ?? new NoCustomerSellerReads();
		MakeSupplier = makeSupplier;
	}

	/// <summary>The reclassification — interactive, guarded (<c>supplier-create</c>).</summary>
	public MakeSupplierOperation MakeSupplier { get; }

	/// <summary>
	/// The seller <i>viewed from the customer ledger</i> — the seller's identity
	/// through their link, and (only for a viewer holding <c>supplier_view_balance</c>) what
	/// they are owed from that side, on the ordinary supplier ledger. <c>null</c> when the
	/// customer has no seller identity, or the viewer lacks <c>customer-view</c>.
	/// </summary>
	public CustomerSellerView? View(Guid customerUid, IPermissionSet permissions)
	{
		ArgumentNullException.ThrowIfNull(permissions);
		// Without customer-view the caller gets the same null as "no seller", so the answer does
		// not reveal whether a link exists.
		if (!permissions.Has(Permissions.CustomerView))
		{
			return null;
		}

		var link = links.OfCustomer(customerUid);
		// A link whose supplier row is gone is treated like no link at all rather than throwing.
		var supplier = link is null ? null : suppliers.Find(link.SupplierUid);
		// A linked supplier with the mark cleared is an ordinary supplier, so it is no longer
		// shown as this customer's seller side.
		if (supplier is not { CustomerSeller: true })
		{
			return null;
		}

		// The balance is read on the supplier ledger under the supplier kind; holding
		// customer-view alone yields the identity with a null balance.
		var owed = permissions.Has(Permissions.SupplierViewBalance)
			? (LedgerBalance?)ledger.BalanceOf(supplier.Uid, PartyKind.Supplier)
			: null;
		return new CustomerSellerView(supplier.Uid, owed);
	}

	/// <summary>
	/// The supplier identities a catalog read must keep out of its result. Nothing
	/// here decides: the answer is whatever the catalog hide-set read returns — empty when
	/// no such read was given.
	/// </summary>
	public IReadOnlySet<Guid> HiddenSupplierUids() => reads.SupplierUids();

	private sealed class NoCustomerSellerReads : ICustomerSellerReads
	{
		/// <summary>
		/// A fresh empty set on each call, so a caller mutating the result through a cast cannot
		/// affect later calls.
		/// </summary>
		public IReadOnlySet<Guid> SupplierUids() => new HashSet<Guid>();
	}
}
