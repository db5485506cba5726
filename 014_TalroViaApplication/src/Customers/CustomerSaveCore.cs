using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Application.Security;

namespace TalroVia.Application.Customers;

/// <summary>
/// The part of saving a customer that <see cref="CustomerCatalogTransactions"/> and
/// <see cref="CustomerRegistryTransactions"/> share: validation, the duplicate checks, the write
/// and its audit entry. Anything that differs between the entry points stays in the entry
/// point — the permission, the ledger guard, and whether the scope arrives from the UI or is
/// derived server-side.
/// </summary>
internal static partial class CustomerSaveCore
{
    /// <summary>The terms a brand-new customer starts on: nothing owed, and the usual limit (their group's, else the shop's).</summary>
    private static CreditTerms NoCredit(Core.Monetary.Currency currency) =>
        new(null, PeriodDays: 0, Policy: null, IsManuallyBlocked: false, InheritsLimit: true);

    /// <summary>
    /// Saves the customer. A request to edit a customer that no longer exists — deleted, or never
    /// there — still wears that verdict rather than becoming a silent create.
    /// </summary>
    internal static async Task<CustomerOutcome> SaveAsync(
        ICustomerStore customers,
        ICustomerGroupStore groups,
        IIdGenerator ids,
        UserActor actor,
        CustomerEdit request,
        Customer? before,
        Func<AuditAction, Guid, AuditValue, AuditValue, CancellationToken, Task> audit,
        Core.Monetary.Currency currency,
        CancellationToken cancellationToken)
    {
        // Identifiers are checked before anything else, so a malformed CNIC or NTN is refused
        // before any lookup or write.
        if (!CustomerIdentifiers.IsWellFormedNationalId(request.Cnic))
        {
            return new CustomerOutcome(CustomerVerdict.CnicMalformed, request.Uid);
        }

        if (!CustomerIdentifiers.IsWellFormedNtn(request.Ntn))
        {
            return new CustomerOutcome(CustomerVerdict.NtnMalformed, request.Uid);
        }

        var phones = new List<CustomerPhone>();
        // Blank phone inputs add nothing. The first phone, when given, is always the primary one.
        if (request.Phone.Trim().Length > 0)
        {
            phones.Add(CustomerPhone.Of(request.Phone, isPrimary: true));
        }

        if (request.SecondPhone.Trim().Length > 0)
        {
            phones.Add(CustomerPhone.Of(request.SecondPhone));
        }

        // A code the caller typed cannot be one already in use, so a collision is refused here
        // rather than left to the database.
        var code = request.Code.Trim();
        if (code.Length > 0)
        {
            // The lookup only covers active customers whose name contains the code, up to 50 of
            // them. A clash with an inactive customer, or one the search misses, is left to the
            // store.
            var taken = customers.List(term: code, includeArchived: false, limit: 50)
                .FirstOrDefault(other =>
                    other.Uid != request.Uid && string.Equals(other.Code, code, StringComparison.OrdinalIgnoreCase));
            if (taken is not null)
            {
                return new CustomerOutcome(
                    CustomerVerdict.DuplicateCode,
                    request.Uid,
                    [new DuplicateCandidate(taken, DuplicateReason.Code, code)]);
            }
        }

        // The group's limit is the one a person sees "saved" against in the list, so changing a
        // customer's group is the same as changing its limit and asks for the same permission.
        if ((before?.Credit.InheritsLimit ?? true)
            && request.GroupUid != before?.GroupUid
            && !actor.Permissions.Has(Permissions.CustomerEditCredit)
            && (NamesLimit(groups, request.GroupUid) || NamesLimit(groups, before?.GroupUid)))
        {
            return new CustomerOutcome(
                CustomerVerdict.CreditLimitNeedsPermission,
                request.Uid);
        }

        // Blocking or unblocking credit on an existing customer needs the credit permission; a new
        // customer may start blocked without it.
        if (before is not null
            && request.IsCreditBlocked != before.IsCreditBlocked
            && !actor.Permissions.Has(Permissions.CustomerEditCredit))
        {
            return new CustomerOutcome(CustomerVerdict.CreditLimitNeedsPermission, request.Uid);
        }

        // An edit keeps the stored uid, so a uid in the request that matches no customer is not
        // honoured.
        var uid = before?.Uid ?? ids.NewId();

        var addressLine = request.AddressLine.Trim();
        var area = request.Area.Trim();
        var city = request.City.Trim();
        var landmark = request.Landmark.Trim();

        var addresses = new List<CustomerAddress>();
        // An address is kept when any one of its four parts is filled in, and it is always the
        // primary address.
        if (addressLine.Length > 0 || area.Length > 0 || city.Length > 0 || landmark.Length > 0)
        {
            addresses.Add(new CustomerAddress(addressLine, area, city, landmark, IsDelivery: true));
        }

        // A caller without customer.view_pii was handed a card showing no contact details and
        // built the new one from that card, so every phone, address, email and national id it
        // carried would go with the rest. What it typed is ignored and the customer kept what it
        // had; what it is allowed to change in that card it still changes.
        var conceals = !actor.Permissions.Has(Permissions.CustomerViewPii) && before is not null;

        var proposed = new Customer(
            Uid: uid,
            Code: code,
            Name: Core.Input.NameCasing.Apply(request.Name.Trim()),
            NameUrdu: request.NameUrdu.Trim(),
            Phones: conceals ? before!.Phones : phones,
            Addresses: conceals ? before!.Addresses : addresses,
            Email: conceals ? before!.Email : request.Email.Trim(),
            Cnic: conceals ? before!.Cnic : CustomerIdentifiers.NormaliseNationalId(request.Cnic),
            Ntn: conceals ? before!.Ntn : CustomerIdentifiers.NormaliseNtn(request.Ntn),
            GroupUid: request.GroupUid,
            PriceListUid: before?.PriceListUid,
            Note: request.Note.Trim(),
            IsCreditBlocked: request.IsCreditBlocked,
            IsWalkIn: before?.IsWalkIn ?? false,
            Credit: before?.Credit ?? NoCredit(currency),
            Status: before?.Status ?? CustomerStatus.Active);

        if (!proposed.IsNameable)
        {
            return new CustomerOutcome(CustomerVerdict.NameOrPhoneRequired, request.Uid);
        }

        // Same compares only the fields a caller can edit, so an unchanged card writes nothing and
        // leaves no audit entry.
        if (before is not null && Same(before, proposed))
        {
            return new CustomerOutcome(CustomerVerdict.NoChange, uid);
        }

        // A canonical number only ever matches one customer, so only the ones this save adds are
        // looked up — a customer editing a card whose number it already held is not colliding with
        // itself.
        var phoneKeys = proposed.Phones.Select(phone => phone.Canonical)
            .Where(canonical => canonical.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Where(canonical => before is null || !before.Phones.Any(held => held.Canonical == canonical))
            .ToArray();
        if (phoneKeys.Length > 0)
        {
            // A phone number can never be shared between two customers, even with a different name
            // or code. A phone-only duplicate is reported rather than partly saved with a second
            // id attached to the same number.
            var shares = customers
                .Duplicates(phoneKeys, cnic: string.Empty, ntn: string.Empty, code: string.Empty, excluding: uid)
                .Where(candidate => candidate.Reason == DuplicateReason.Phone)
                .ToArray();
            if (shares.Length > 0)
            {
                return new CustomerOutcome(CustomerVerdict.DuplicatePhone, request.Uid, shares);
            }
        }

        // These matches are warnings only and do not stop the save. They are checked against the
        // typed phones, not against the phones kept when details are concealed.
        IReadOnlyList<DuplicateCandidate> warnings = customers.Duplicates(
            [.. phones.Select(phone => phone.Canonical)],
            proposed.Cnic,
            proposed.Ntn,
            proposed.Code,
            excluding: uid);

        try
        {
            customers.Save(proposed);
        }
        catch (CustomerPhoneTakenException exception)
        {
            // The store rejected the number after the checks above passed. The holder is looked up
            // again, and if it has gone since, the verdict is still returned, just without a
            // candidate.
            var holder = customers.Find(exception.HolderUid);
            DuplicateCandidate[]? again = holder is null
                ? null
                : [new DuplicateCandidate(holder, DuplicateReason.Phone, exception.Canonical)];
            return new CustomerOutcome(CustomerVerdict.DuplicatePhone, request.Uid, again);
        }

        await audit(
                before is null ? AuditAction.PartyCreated : AuditAction.PartyFinancialFieldEdited,
                uid,
                before is null ? AuditValue.Absent : AuditValue.FromText(Describe(before)),
                AuditValue.FromText(Describe(proposed)),
                cancellationToken)
            .ConfigureAwait(false);

        return new CustomerOutcome(CustomerVerdict.Applied, uid, warnings);
    }

    /// <summary>Whether the group names a credit limit of its own, which its members then carry.</summary>
    private static bool NamesLimit(ICustomerGroupStore groups, Guid? groupUid) =>
        groupUid is { } uid && groups.Find(uid) is { CreditLimitScaledUnits: not null };

    /// <summary>Whether this save would leave the card as it already was.</summary>
    private static bool Same(Customer left, Customer right) =>
        left.Code == right.Code
        && left.Name == right.Name
        && left.NameUrdu == right.NameUrdu
        && left.Email == right.Email
        && left.Cnic == right.Cnic
        && left.Ntn == right.Ntn
        && left.GroupUid == right.GroupUid
        && left.Note == right.Note
        && left.IsCreditBlocked == right.IsCreditBlocked
        && left.Phones.SequenceEqual(right.Phones)
        && left.Addresses.SequenceEqual(right.Addresses);

    /// <summary>What the customer was, in the words the audit trail keeps.</summary>
    private static string Describe(Customer customer) =>
        string.Join(
            '|',
            customer.Code,
            customer.Name,
            customer.NameUrdu,
            customer.PrimaryPhone?.Typed ?? string.Empty,
            customer.Cnic.Length == 0 ? "no-cnic" : "cnic-held",
            customer.GroupUid?.ToString() ?? string.Empty,
            customer.IsCreditBlocked ? "credit-blocked" : "credit-open",
            customer.Status.ToString());
}
