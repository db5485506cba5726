using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Creates a customer from the Customers list. It is the one customer write any till may originate.
/// It carries <see cref="OriginationClass.Any"/>, while editing an existing customer is <see cref="OriginationClass.CoordinatorOnly"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why any till may create a customer.</b> A customer record carries no branch, the same as a user or an exchange rate.
/// A cashier creates one against their own till, for example by typing one mid-ring.
/// A cashier who could not add a customer would have to abandon the sale, so <c>customers.create</c> pairs with
/// <c>sales.create</c>, which every cashier holds.
/// </para>
/// <para>
/// The created customer is written <b>without</b> a branch uid, so there is no branch to check on creation.
/// </para>
/// <para>
/// <b><c>Locked = ALLOWED</c> is a decision, not a gap.</b> This operation does not block while locked. Creating a customer
/// resolves the same way for every cashier, locked or not.
/// </para>
/// </remarks>
public sealed class CreateCustomerOperation : GuardedOperation<CustomerEdit, CustomerOutcome>
{
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore groups;
    private readonly IIdGenerator ids;
    private readonly Currency currency;

    internal CreateCustomerOperation(
        ICustomerStore customers,
        ICustomerGroupStore groups,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
        : base(audit, branchUid, registerUid)
    {
        this.customers = customers;
        this.groups = groups;
        this.ids = ids;
        this.currency = currency;
    }

    /// <summary>
    /// Creation needs only the permission every cashier already pairs with selling.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerCreate;

    /// <summary>
    /// Any till may run this, because the created record carries no branch. Branch-scoped checks
    /// therefore have nothing to compare on creation.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.Any;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerOutcome> ExecuteAsync(UserActor actor, CustomerEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // A non-empty uid means an edit, which must pass the coordinator-only,
        // blocked-while-locked checks of EditCustomerOperation. Letting it through here would let
        // any till, even while locked, rewrite an existing customer.
        if (request.Uid != Guid.Empty)
        {
            throw new InvalidOperationException(
                "A customer edit reached CreateCustomerOperation. Route a request carrying a uid to EditCustomerOperation, " +
                "whose origination class is different (FEAT-SEC-017, ADR-0080).");
        }

        // The save passes existing as null, so the shared core treats the request as a new record.
        // The audit delegate fixes the entity type to Customer and closes over this actor, so
        // every write the core makes is attributed to the caller.
        return await CustomerSaveCore.SaveAsync(
            this.customers, this.groups, this.ids, actor, request, before: null,
            audit: (action, uid, before, after, token) =>
                AuditAsync(actor, action, AuditEntityType.Customer, uid, before, after, token),
            this.currency, cancellationToken).ConfigureAwait(false);
    }
}
