using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Parties;

/// <summary>Reads and links the one-to-one bridge between a customer and a supplier.</summary>
public sealed class PartyLinkService
{
	private readonly IPartyLinkStore links;
	private readonly ICustomerStore customers;
	private readonly ISupplierStore suppliers;
	private readonly IPartyLedgerStore ledger;

	/// <param name="sellerReads">Optional, for the customer-seller reconcile.</param>
	public PartyLinkService(
		IPartyLinkStore links, ICustomerStore customers, ISupplierStore suppliers, IPartyLedgerStore ledger,
		IIdGenerator ids, IAuditWriter audit, Guid branchUid, Guid? registerUid,
		BranchRoleSource? branchRole = null, ICustomerSellerReads? sellerReads = null)
	{
		// sellerReads, registerUid and branchRole may be null. The rest are checked here because
		// they are handed on to the operations built below.
		ArgumentNullException.ThrowIfNull(links);
		ArgumentNullException.ThrowIfNull(customers);
		ArgumentNullException.ThrowIfNull(suppliers);
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(ids);
		ArgumentNullException.ThrowIfNull(audit);
		this.links = links;
		this.customers = customers;
		this.suppliers = suppliers;
		this.ledger = ledger;
		Link = new LinkPartiesOperation(links, customers, suppliers, ids, audit, branchUid, registerUid, branchRole);
		Unlink = new UnlinkPartiesOperation(links, audit, branchUid, registerUid, branchRole);
		BecomeSupplier = new BecomeSupplierOperation(links, customers, suppliers, ids, audit, branchUid, registerUid, branchRole);
		// BecomeSupplier must be assigned before SellerList is built, and MakeSupplier before
		// CustomerSellerService. Swapping the order would pass them null.
		Sellers = new SellerList(suppliers, customers, links, BecomeSupplier);
		MakeSupplier = new MakeSupplierOperation(links, suppliers, audit, branchUid, registerUid, branchRole);
		CustomerSellers = new CustomerSellerService(links, suppliers, ledger, sellerReads, MakeSupplier);
	}

	/// <summary>Supplier sellers: listing them, making one of them into a supplier.</summary>
	public SellerList Sellers { get; }

	/// <summary>Seller → supplier.</summary>
	public MakeSupplierOperation MakeSupplier { get; }

	/// <summary>Customer sellers, and their reconcile.</summary>
	public CustomerSellerService CustomerSellers { get; }

	public BecomeSupplierOperation BecomeSupplier { get; }
	public LinkPartiesOperation Link { get; }
	public UnlinkPartiesOperation Unlink { get; }

	/// <summary>The linked supplier as seen from a customer, gated by <see cref="Security.Permissions.SupplierView"/> and
	/// its own balance key: a user may see that a supplier account exists without seeing its money.</summary>
	public PartyLinkView? ViewFromCustomer(Guid customerUid, IPermissionSet permissions)
	{
		ArgumentNullException.ThrowIfNull(permissions);
		// A caller without SupplierView gets null, the same result as "no link", so the two cases
		// cannot be told apart.
		if (!permissions.Has(Security.Permissions.SupplierView))
			return null;

		var link = links.OfCustomer(customerUid);
		if (link is null)
			return null;
		var supplier = suppliers.Find(link.SupplierUid);
		// A link whose supplier no longer exists is also shown as null.
		if (supplier is null)
			return null;

		// Without the balance key the view is still returned, with a null balance.
		LedgerBalance? balance = permissions.Has(Security.Permissions.SupplierViewBalance)
			? ledger.BalanceOf(supplier.Uid, PartyKind.Supplier)
			: null;
		return new PartyLinkView(link.Uid, supplier.Uid, supplier.Name, balance, supplier.CustomerSeller);
	}

	/// <summary>The linked customer as seen from a supplier, gated by <see cref="Security.Permissions.CustomerView"/>
	/// and its own balance key. The mirror of <see cref="ViewFromCustomer"/>.</summary>
	public PartyLinkView? ViewFromSupplier(Guid supplierUid, IPermissionSet permissions)
	{
		ArgumentNullException.ThrowIfNull(permissions);
		if (!permissions.Has(Security.Permissions.CustomerView))
			return null;

		var link = links.OfSupplier(supplierUid);
		if (link is null)
			return null;
		var customer = customers.Find(link.CustomerUid);
		if (customer is null)
			return null;

		LedgerBalance? balance = permissions.Has(Security.Permissions.CustomerViewBalance)
			? ledger.BalanceOf(customer.Uid, PartyKind.Customer)
			: null;
		// The final flag is always false when the view is seen from a supplier.
		return new PartyLinkView(link.Uid, customer.Uid, DisplayName(customer), balance, false);
	}

	/// <summary>Every link as supplier → customer, for the supplier list's link indicator.</summary>
	public IReadOnlyDictionary<Guid, Guid> CustomerOfEachSupplier() =>
		links.All().ToDictionary(link => link.SupplierUid, link => link.CustomerUid);

	/// <summary>Customers with no linked supplier, walk-ins excluded, ordered by name.</summary>
	public IReadOnlyList<(Guid CustomerUid, string Name, string Phone)> CustomersWithoutSupplier(int limit)
	{
		var linked = new HashSet<Guid>();
		foreach (var link in links.All())
			linked.Add(link.CustomerUid);
		var rows = new List<(Guid CustomerUid, string Name, string Phone)>();
		// The limit is applied by the store before linked customers are filtered out. The result
		// can therefore be shorter than limit, or empty while unlinked customers exist beyond it.
		// Sorting only orders this batch.
		rows.AddRange(customers.List(string.Empty, includeArchived: false, limit)
			.Where(customer => !customer.IsWalkIn && !linked.Contains(customer.Uid))
			.Select(customer => (customer.Uid, DisplayName(customer), customer.PrimaryPhone?.Typed ?? string.Empty))
			.OrderBy(row => row.Item2, StringComparer.CurrentCultureIgnoreCase));
		return rows;
	}

	/// <summary>Suppliers matching the term that are not linked yet — the mirror of <see cref="CustomersToLink"/>.</summary>
	public IReadOnlyList<(Guid SupplierUid, string Name)> SuppliersToLink(string term, int limit)
	{
		var rows = new List<(Guid SupplierUid, string Name)>();
		// The limit is applied in the query before linked suppliers are dropped, so fewer than
		// limit rows may come back. Each row costs one OfSupplier lookup.
		rows.AddRange(suppliers.List(SupplierQuery.Matching(term, limit))
			.Where(supplier => links.OfSupplier(supplier.Uid) is null)
			.Select(supplier => (supplier.Uid, supplier.Name)));
		return rows;
	}

	/// <summary>Customers matching the term that are not linked yet, walk-ins excluded.</summary>
	public IReadOnlyList<(Guid CustomerUid, string Name)> CustomersToLink(string term, int limit)
	{
		var rows = new List<(Guid CustomerUid, string Name)>();
		// A null term is searched as an empty one. As above, the limit counts rows before
		// filtering.
		rows.AddRange(customers.List(term ?? string.Empty, includeArchived: false, limit)
			.Where(customer => !customer.IsWalkIn && links.OfCustomer(customer.Uid) is null)
			.Select(customer => (customer.Uid, DisplayName(customer))));
		return rows;
	}

	/// <summary>The romanised name, the Urdu name when there is none, else the code.</summary>
	private static string DisplayName(Customer customer) =>
		customer.Name.Length > 0 ? customer.Name : customer.NameUrdu.Length > 0 ? customer.NameUrdu : customer.Code;
}
