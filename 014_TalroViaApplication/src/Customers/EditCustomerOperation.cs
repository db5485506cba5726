using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Edits an existing customer, such as its credit terms, contact details, group or status.
/// </summary>
/// <remarks>
/// <para>
/// <b><c>BlockedWhileLocked = true</c> is intentional.</b> Customers is admin-style maintenance. Correcting a record is not
/// work in flight, and nothing is being retried mid-exchange the way a sale is. This operation is therefore refused while
/// locked, unlike <see cref="CreateCustomerOperation"/>.
/// </para>
/// <para>
/// The origination class decides where an edit may run. A coordinator edits its own customers.
/// </para>
/// </remarks>
public sealed class EditCustomerOperation : GuardedOperation<CustomerEdit, CustomerOutcome>
{
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore groups;
    private readonly IIdGenerator ids;
    private readonly Currency currency;

    /// <summary>
    /// branchRole is optional and is passed to the base unchanged. Creation takes no such argument,
    /// because it has no branch to resolve.
    /// </summary>
    internal EditCustomerOperation(
        ICustomerStore customers,
        ICustomerGroupStore groups,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.customers = customers;
        this.groups = groups;
        this.ids = ids;
        this.currency = currency;
    }

    /// <summary>
    /// Editing asks for the same permission key as creation. What separates the two is the
    /// origination class and the lock rule below, not the permission.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerCreate;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerOutcome> ExecuteAsync(UserActor actor, CustomerEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // An empty uid is a creation. Running it here would apply coordinator-only, lock-blocked
        // rules to a write that any till may make, so it is refused outright rather than silently
        // creating a record.
        if (request.Uid == Guid.Empty)
        {
            throw new InvalidOperationException(
                "A customer creation reached EditCustomerOperation. Route a request with no uid to CreateCustomerOperation, " +
                "which originates on any till (FEAT-SEC-017, ADR-0080).");
        }

        // A uid that no longer resolves, such as a customer removed or never synced to this store,
        // returns Unknown instead of throwing. The caller can then report it without an exception
        // path.
        Customer? existing = this.customers.Find(request.Uid);
        if (existing is null)
        {
            return new CustomerOutcome(CustomerVerdict.Unknown, request.Uid);
        }

        // The record just found is passed as existing, so the core writes over it. Its prior state
        // then serves as the audit's before-value.
        return await CustomerSaveCore.SaveAsync(
            this.customers, this.groups, this.ids, actor, request, existing,
            audit: (action, uid, valueBefore, after, token) =>
                AuditAsync(actor, action, AuditEntityType.Customer, uid, valueBefore, after, token),
            this.currency, cancellationToken).ConfigureAwait(false);
    }
}
