using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Parties;

/// <summary>
/// Outcomes of asking a customer to also be a supplier (un-pinned 11.4).
/// </summary>
public enum BecomeSupplierVerdict
{
    /// <summary>The link exists now (it already did, or this call made it).</summary>
    Applied,

    /// <summary>The customer is unknown.</summary>
    UnknownCustomer,

    /// <summary>The customer is archived and the link does not already exist.</summary>
    CustomerArchived,

    /// <summary>
    /// Neither the customer record nor the request holds a CNIC.
    /// </summary>
    CnicRequired,

    /// <summary>The CNIC is neither empty nor in the national ID shape.</summary>
    CnicMalformed,

    /// <summary>
    /// New seller record would have no name or phone — cannot hold it.
    /// </summary>
    NameOrPhoneRequired,

    /// <summary>A walk-in customer cannot be a seller.</summary>
    WalkInCannotBeASupplier,
}

/// <summary>
/// One action: "this customer was also bought from". Creates a customer-origin seller record for the
/// customer (reconstructed link), or returns the link the customer already has (idempotent).
/// </summary>
/// <remarks>
/// Coordinator-only: the same customer is a seller at every branch. Requires <c>supplier·create</c>
/// and <c>customer·edit</c>, and is blocked while locked.
/// </remarks>
public sealed class BecomeSupplierOperation : GuardedOperation<BecomeSupplierRequest, BecomeSupplierOutcome>
{
    private readonly IPartyLinkStore links;
    private readonly ICustomerStore customers;
    private readonly ISupplierStore suppliers;
    private readonly IIdGenerator ids;

    internal BecomeSupplierOperation(
        IPartyLinkStore links, ICustomerStore customers, ISupplierStore suppliers, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.links = links;
        this.customers = customers;
        this.suppliers = suppliers;
        this.ids = ids;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SupplierCreate;

    /// <inheritdoc />
    protected override PermissionKey? AlsoRequiredPermission => Permissions.CustomerEdit;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    /// <inheritdoc />
    protected override async Task<BecomeSupplierOutcome> ExecuteAsync(
        UserActor actor, BecomeSupplierRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Unknown and walk-in customers are rejected before any input check, so their outcome
        // never depends on the CNIC typed.
        Customer? customer = customers.Find(request.CustomerUid);
        if (customer is null)
        {
            return new BecomeSupplierOutcome(BecomeSupplierVerdict.UnknownCustomer, Guid.Empty, false);
        }

        if (customer.IsWalkIn)
        {
            return new BecomeSupplierOutcome(BecomeSupplierVerdict.WalkInCannotBeASupplier, Guid.Empty, false);
        }

        // A null or blank CNIC is treated as none given; only a non-empty typed value is checked
        // for shape.
        string typedCnic = (request.Cnic ?? string.Empty).Trim();
        if (typedCnic.Length > 0
            && !CustomerIdentifiers.IsWellFormedNationalId(typedCnic))
        {
            return new BecomeSupplierOutcome(BecomeSupplierVerdict.CnicMalformed, Guid.Empty, false);
        }
        string canonical = typedCnic.Length > 0
            ? CustomerIdentifiers.NormaliseNationalId(typedCnic)
            : string.Empty;
        // The request's CNIC may be empty only when the customer already holds one.
        if (customer.Cnic.Length == 0 && canonical.Length == 0)
        {
            return new BecomeSupplierOutcome(BecomeSupplierVerdict.CnicRequired, Guid.Empty, false);
        }

        bool created = false;
        // An existing link wins over everything after it, so repeat calls return the same supplier
        // and an archived customer with a link still gets Applied.
        PartyLink? existing = links.OfCustomer(customer.Uid);
        Guid supplierUid;
        if (existing is not null)
        {
            supplierUid = existing.SupplierUid;
        }
        else
        {
            if (customer.IsArchived)
            {
                return new BecomeSupplierOutcome(BecomeSupplierVerdict.CustomerArchived, Guid.Empty, false);
            }

            supplierUid = CustomerSellerIdentity.SupplierUidOf(customer.Uid);
            Guid linkUid = CustomerSellerIdentity.LinkUidOf(customer.Uid);

            // Finding a record at the derived uid can mean an earlier run saved the supplier but
            // never recorded its link.
            Supplier? collision = suppliers.Find(supplierUid);
            // A colliding record is reconciled, never overwritten and never refused. It CLAIMS the
            // identity only when it is a record this mapping could itself have created: a
            // customer-origin ("customer-seller") record that no other link has taken. Any other record
            // occupying the derived supplier uid is NOT this mapping's record, and overwriting it would
            // destroy the user's supplier. Rekey rather than overwrite or refuse.
            if (collision is not null
                && (!collision.CustomerSeller || links.OfSupplier(supplierUid) is not null))
            {
                // A rekeyed supplier gets random uids, so that customer no longer converges on the
                // derived identity across installs; the link stored below keeps later calls on
                // this supplier.
                supplierUid = ids.NewId();
                linkUid = ids.NewId();
                collision = null;
            }

            // A reclaimed customer-seller record is reused as stored, not rebuilt from the
            // customer's current fields.
            Supplier supplier =
                collision ?? CustomerSellerIdentity.SupplierFor(supplierUid, customer);
            // This check runs before anything is written, so a refusal leaves no supplier or link
            // behind.
            if (!supplier.IsNameable)
            {
                return new BecomeSupplierOutcome(BecomeSupplierVerdict.NameOrPhoneRequired, Guid.Empty, false);
            }

            if (collision is null)
            {
                // Created is true only when this call added the supplier row; reusing a reclaimed
                // record links it without a SupplierAdded event.
                suppliers.Add(supplier);
                created = true;
            }

            links.Add(new PartyLink(linkUid, customer.Uid, supplier.Uid), actor.UserUid);

            if (created)
            {
                await AuditAsync(
                    actor, AuditAction.PartyCreated, AuditEntityType.Supplier, supplier.Uid,
                    AuditValue.Absent,
                    AuditValue.FromText(supplier.DisplayName + " (customer seller, from customer "
                        + customer.Uid.ToString("D") + ")"),
                    cancellationToken).ConfigureAwait(false);
            }

            // The link is audited from both sides so each party's history shows it.
            await AuditAsync(
                actor, AuditAction.PartyLinked, AuditEntityType.Customer, customer.Uid,
                AuditValue.Absent, AuditValue.FromText("supplier:" + supplier.Uid.ToString("D") + "|" + supplier.Name),
                cancellationToken).ConfigureAwait(false);
            await AuditAsync(
                actor, AuditAction.PartyLinked, AuditEntityType.Supplier, supplier.Uid,
                AuditValue.Absent, AuditValue.FromText("customer:" + customer.Uid.ToString("D") + "|" + customer.Name),
                cancellationToken).ConfigureAwait(false);
        }

        // The form's CNIC and optional address are part of the one act (11.1). The address edit is
        // gated like the rest of customer PII; a customer-only actor still gets the link. Each change
        // is audited.
        string address = (request.Address ?? string.Empty).Trim();
        // Without the PII permission the address is dropped silently while the link and CNIC still
        // apply.
        bool piiEdit = actor.Permissions.Has(Permissions.CustomerViewPii);
        // A CNIC the customer already holds is never replaced by the typed one.
        bool cnicToHold = canonical.Length > 0 && customer.Cnic.Length == 0;
        // An address is added only when the customer has none, so existing addresses are never
        // changed.
        bool newAddress = piiEdit && address.Length > 0 && customer.Addresses.Count == 0;
        if (cnicToHold || newAddress)
        {
            Customer updated = customer;
            if (cnicToHold)
            {
                updated = updated with { Cnic = canonical };
            }

            if (newAddress)
            {
                updated = updated with
                {
                    Addresses = new[] { new CustomerAddress(address, string.Empty, string.Empty, string.Empty, false) },
                };
            }

            // Both changes go out in one save, and each is audited separately afterwards.
            customers.Save(updated);
            if (cnicToHold)
            {
                await AuditAsync(
                    actor, AuditAction.PartyFinancialFieldEdited, AuditEntityType.Customer, customer.Uid,
                    AuditValue.FromText(customer.Cnic.Length == 0 ? "no-cnic" : "cnic-held"),
                    AuditValue.FromText("cnic-held"), cancellationToken).ConfigureAwait(false);
            }

            if (newAddress)
            {
                await AuditAsync(
                    actor, AuditAction.PartyFinancialFieldEdited, AuditEntityType.Customer, customer.Uid,
                    AuditValue.FromText("no-address"), AuditValue.FromText("address-held"), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // When a link already existed, created is false even if the CNIC or address was just
        // stored.
        return new BecomeSupplierOutcome(BecomeSupplierVerdict.Applied, supplierUid, created);
    }
}
