using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Parties;

/// <summary>One supplier as the purchase picker needs it.</summary>
/// <param name="Uid">
/// The supplier's own uid - it is what the purchase entity (workspace id, bill, return) still
/// counts and credit is still recorded against.
/// </param>
/// <param name="CustomerUid">The linked customer's uid, or <c>null</c> for a plain supplier.</param>
/// <param name="HasCnic">
/// Whether the linked customer's CNIC is on file, so the cashier is asked for it before checkout.
/// It rides on the <i>customer</i> because a seller row is a date-bounded relationship and not the
/// party - this form returns where the CNIC lives at the talking minute.
/// </param>
/// <param name="Cnic">Formatted like the identity screen; empty without the purchase-bill permission.</param>
public readonly record struct SellerChoice(
    Guid Uid,
    string Name,
    string Phone,
    int TermsDays,
    bool IsCustomer,
    Guid? CustomerUid = null,
    Guid? SupplierUid = null,
    bool HasCnic = false,
    string Cnic = "");

/// <summary>
/// One customer's CNIC state, for the purchase workspace to ask a linked seller for it.
/// A <see cref="record struct"/> with a <c>default</c> so the not-found path has a symbol of its
/// own rather than passing nulls back across the seam. <c>HasCnic</c> is the whole of it as far
/// as the <i>screen</i> goes; <c>Number</c> additionally needs the trade-in permission and stays
/// empty without it.
/// </summary>
public readonly record struct CustomerCnicOnFile(bool Found, bool HasCnic, string Number)
{
    /// <summary>The customer was not there (or not a counterparty at all).</summary>
    public static CustomerCnicOnFile NotFound { get; } = new(Found: false, HasCnic: false, string.Empty);
}

/// <summary>
/// What recording a supplier asked for resolved to. <c>Applied</c> is false only when the mutation
/// did not fire <i>at all</i> - permission or scope - in which case the line needs nothing. An
/// applied decline is not that: it is one the cashier has to see, which is the wire discipline.
/// </summary>
public readonly record struct SellerResolution(
    bool Applied,
    Guid SupplierUid,
    bool Created,
    BecomeSupplierVerdict? Refusal);

/// <summary>
/// The purchase picker's "who are you buying from" list.
/// A side-syscall assembly like <see cref="CustomerEligibilityQuery"/>: the inputs are other
/// stores, the caller is another screen's constructor, and packing any of that into the
/// application <c>Commands</c> assembly would be presentation, not ownership.
/// </summary>
public sealed class SellerList
{
    private readonly ISupplierStore suppliers;

    private readonly ICustomerStore customers;

    private readonly IPartyLinkStore links;

    // The one operation that can *create* the supplier when asked for and not found - the sale's
    // own flow, reused rather than repeated, so the wire behaves exactly as it does there.
    private readonly BecomeSupplierOperation become;

    internal SellerList(
        ISupplierStore suppliers,
        ICustomerStore customers,
        IPartyLinkStore links,
        BecomeSupplierOperation become)
    {
        this.suppliers = suppliers;
        this.customers = customers;
        this.links = links;
        this.become = become;
    }

    /// <summary>
    /// Suppliers only by default; with <paramref name="includeCustomers"/> the <b>customers
    /// registered as suppliers</b>, each under its supplier's uid - which is what the
    /// workspace, the bill and the ledger all go on counting. The combined list is one bill's
    /// worth, duplicates by phone or name included by design.
    ///
    /// <para>
    /// Bounds: the supplier list takes <paramref name="bound"/> as the
    /// projection ceiling; the customer list takes the same figure as its limit; the link map is
    /// deliberately whole because it bounds <i>itself</i> - a party has at most one live link per
    /// side at a time - and is skipped entirely when the answer cannot need it.
    /// </para>
    /// </summary>
    public IReadOnlyList<SellerChoice> Choices(bool includeCustomers, int bound, IPermissionSet permissions)
    {
        IReadOnlyList<Supplier> supplierRows = suppliers.List(SupplierQuery.Active(bound));

        // A null permission set counts as lacking the right, so this method never throws on it.
        // Only the Cnic text depends on it, not the list itself.
        bool mayKeepCustomers = permissions?.Has(Permissions.PurchaseBillCreate) == true;

        // The whole link map, skipped when customers are not asked for and there is no supplier
        // row to look up in it.
        IReadOnlyList<PartyLink> edges = includeCustomers || supplierRows.Count > 0
            ? links.All()
            : [];
        // ToDictionary throws on a repeated key, so this relies on each supplier uid appearing in
        // at most one link. That is the one-live-link-per-side rule the summary cites. When the
        // map was skipped, the dictionary is empty and every lookup misses.
        Dictionary<Guid, Guid> customerOfSupplier = edges.ToDictionary(
            keySelector: static link => link.SupplierUid,
            elementSelector: static link => link.CustomerUid);

        // Each supplier under its own uid; the linked customer is carried only when customers
        // are merged into the list.
        List<SellerChoice> supplierChoices = supplierRows
            .Select(supplier => new SellerChoice(
                Uid: supplier.Uid,
                Name: supplier.DisplayName,
                Phone: supplier.PrimaryPhone.Typed,
                TermsDays: supplier.PaymentTermsDays,
                IsCustomer: false,
                CustomerUid: includeCustomers && customerOfSupplier.TryGetValue(supplier.Uid, out Guid linkedCustomer) ? linkedCustomer : null,
                SupplierUid: null))
            .ToList();

        // Without customers, the result is only the active suppliers, sorted the same way as the
        // merged list.
        if (!includeCustomers)
        {
            return supplierChoices
                .OrderBy(static row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        // These are the customers already represented by a supplier row. They are skipped below so
        // the same party is not listed twice.
        HashSet<Guid> merged = supplierChoices
            .Where(static row => row.CustomerUid != null)
            .Select(static row => row.CustomerUid!.Value)
            .ToHashSet();

        // The same link map, keyed the other way, so each customer costs one dictionary lookup
        // instead of a read of its own.
        Dictionary<Guid, Guid> supplierOfCustomer = edges.ToDictionary(
            keySelector: static link => link.CustomerUid,
            elementSelector: static link => link.SupplierUid);

        // The customer read uses the same bound as the supplier list, so the merged list can hold
        // up to twice that many rows before filtering.
        foreach (Customer customer in customers.List(string.Empty, includeArchived: false, limit: bound))
        {
            // The walk-in is a placeholder, never a counterparty - the same exclusion
            // every mutation here already applies, so a sale cannot hang off a seller that
            // refuses it. A customer already listed under its supplier is not listed twice.
            if (customer.IsWalkIn || merged.Contains(customer.Uid))
            {
                continue;
            }

            // A linked customer is offered only while its supplier is a customer seller; one
            // without a link is offered as a plain customer.
            Guid? sellerUid = supplierOfCustomer.TryGetValue(customer.Uid, out Guid linked) ? linked : null;
            // A customer with a link is offered only if its supplier still exists and is flagged
            // CustomerSeller. A missing supplier hides the customer too. Each linked customer
            // costs one extra supplier read.
            if (sellerUid is { } linkedLive)
            {
                Supplier? seller = suppliers.Find(linkedLive);
                if (seller is not { CustomerSeller: true })
                {
                    continue;
                }
            }

            supplierChoices.Add(new SellerChoice(
                Uid: customer.Uid,
                Name: DisplayName(customer),
                Phone: customer.PrimaryPhone?.Typed ?? string.Empty,
                TermsDays: 0,
                IsCustomer: true,
                CustomerUid: customer.Uid,
                SupplierUid: sellerUid,
                // The flag only: the screen asks before its first print and again when a
                // different seller is picked, so the answer can change while this list is open.
                HasCnic: customer.Cnic.Length > 0,
                // Dropped without the purchase-bill right - a number the caller may not see is
                // not carried to anything that would show it.
                Cnic: mayKeepCustomers ? CustomerIdentifiers.FormatNationalId(customer.Cnic) : string.Empty));
        }

        // Both kinds of row are sorted together by display name, using the current culture and
        // ignoring case. Equal names keep their insertion order, suppliers first, because OrderBy
        // is stable.
        return supplierChoices
            .OrderBy(static row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The single-customer CNIC-on-file answer the linked-seller flow asks for.
    /// Same right and same masking <c>CustomerEligibilityQuery.CustomerCnic</c> uses for a bill's
    /// customer, so the one fact never has two rights attached to it across this assembly.
    /// </summary>
    public CustomerCnicOnFile CnicOnFile(Guid customerUid, IPermissionSet permissions)
    {
        // Unlike Choices, a null permission set is rejected here rather than treated as no rights.
        ArgumentNullException.ThrowIfNull(permissions);

        // Without CustomerView the customer is never read, and the answer is indistinguishable
        // from a missing customer.
        Customer? customer = permissions.Has(Permissions.CustomerView)
            ? customers.Find(customerUid)
            : null;
        // The walk-in placeholder is reported as not found, matching the exclusion in Choices.
        if (customer is null || customer.IsWalkIn)
        {
            return CustomerCnicOnFile.NotFound;
        }

        return new CustomerCnicOnFile(
            Found: true,
            HasCnic: customer.Cnic.Length > 0,
            // The raw digits only ever for the caller that could already print a linked
            // customer's identity anywhere.
            Number: permissions.Has(Permissions.SaleTradeIn)
                ? CustomerIdentifiers.FormatNationalId(customer.Cnic)
                : string.Empty);
    }

    /// <summary>The registered seller's full record, on the same gates <see cref="CnicOnFile"/> reads with.</summary>
    public CustomerEdit? RecordForEdit(Guid customerUid, IPermissionSet permissions)
    {
        // This matches the null check in CnicOnFile.
        ArgumentNullException.ThrowIfNull(permissions);
        // Both view rights are needed, since the record exposes the unformatted CNIC, phones and
        // addresses. Lacking either right returns null, the same as a missing customer.
        Customer? customer = permissions.Has(Permissions.CustomerView) && permissions.Has(Permissions.CustomerViewPii)
            ? customers.Find(customerUid)
            : null;
        if (customer is null || customer.IsWalkIn)
        {
            return null;
        }

        // Only the first address is edited. With none, default gives null fields, which the
        // coalescing below turns into empty strings.
        CustomerAddress primary = customer.Addresses.Count > 0
            ? customer.Addresses[0]
            : default;
        return new CustomerEdit
        {
            Uid = customer.Uid,
            Code = customer.Code,
            Name = customer.Name,
            NameUrdu = customer.NameUrdu,
            Phone = customer.Phones.Count > 0 ? customer.Phones[0].Typed : string.Empty,
            SecondPhone = customer.Phones.Count > 1 ? customer.Phones[1].Typed : string.Empty,
            Email = customer.Email,
            Cnic = customer.Cnic,
            Ntn = customer.Ntn,
            AddressLine = primary.Line ?? string.Empty,
            Area = primary.Area ?? string.Empty,
            City = primary.City ?? string.Empty,
            Landmark = primary.Landmark ?? string.Empty,
            GroupUid = customer.GroupUid,
            Note = customer.Note,
            IsCreditBlocked = customer.IsCreditBlocked,
        };
    }

    /// <summary>
    /// Turns "buy from this party" into a usable supplier uid: the one fact AND the one operation,
    /// owned. `IsCustomer == false` is NOT "search by name" - every arm here has already
    /// picked a real member - it means the party is already a supplier. Without a linked customer,
    /// or with neither a cnic nor an address to record, its own uid is the answer: the applied
    /// no-op that says what is true. Otherwise the linked customer goes through the operation.
    /// </summary>
    public async Task<SellerResolution> ResolveAsync(
        UserActor actor,
        SellerChoice choice,
        string? cnic,
        string? address,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Null and whitespace-only input both become empty, which is what the blank check below
        // tests.
        string trimmedCnic = (cnic ?? string.Empty).Trim();
        string trimmedAddress = (address ?? string.Empty).Trim();

        // A supplier row is returned under its own uid, and nothing is recorded, when it has no
        // linked customer or when both the CNIC and the address are blank after trimming. Only a
        // customer row, or a linked supplier with something to record, goes through the operation.
        if (!choice.IsCustomer && (choice.CustomerUid is not { } seed || (trimmedCnic.Length == 0 && trimmedAddress.Length == 0)))
        {
            return new SellerResolution(Applied: true, choice.Uid, Created: false, Refusal: null);
        }

        // A customer row carries the customer's own uid. Otherwise the linked customer is used.
        // The Guid.Empty fallback cannot be reached, because the early return already handles a
        // supplier row without a link.
        Guid customerUid = choice.IsCustomer ? choice.Uid : choice.CustomerUid ?? Guid.Empty;
        GuardedOutcome<BecomeSupplierOutcome> outcome = await become.InvokeAsync(
            actor,
            new BecomeSupplierRequest(customerUid, trimmedCnic, trimmedAddress),
            cancellationToken).ConfigureAwait(false);

        // Applied is false with no refusal when the guard never executed the operation, for
        // example because of permission or scope. A refusal is carried only when the operation ran
        // and declined.
        if (outcome.Verdict is not GuardVerdict.Executed)
        {
            return new SellerResolution(Applied: false, Guid.Empty, Created: false, Refusal: null);
        }

        // An executed but declined operation also reports Applied false, but with the verdict
        // attached, so the caller can tell it apart from the not-run case above.
        return outcome.Result.Applied
            ? new SellerResolution(Applied: true, outcome.Result.SupplierUid, outcome.Result.Created, Refusal: null)
            : new SellerResolution(Applied: false, Guid.Empty, Created: false, Refusal: outcome.Result.Verdict);
    }

    /// <summary>
    /// The fallback order is the name, then the Urdu name, then the code. For example, a customer
    /// with an empty name and an Urdu name shows the Urdu name.
    /// </summary>
    private static string DisplayName(Customer customer) =>
        customer.Name.Length > 0 ? customer.Name : customer.NameUrdu.Length > 0 ? customer.NameUrdu : customer.Code;
}
