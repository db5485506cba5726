/*
 * Creates a new customer group or replaces an existing one, checking the request in a fixed order.
 * The name must be non-blank and unique ignoring case, a non-empty Uid must exist, and the
 * discount must be in range. The credit limit must not be negative, and changing it needs the
 * credit-edit grant. A group with members cannot be archived. A Guid.Empty Uid means create, so a
 * fresh id is minted and the row added; otherwise the stored row is updated. Each write is audited
 * with a pipe-joined description of the old and new group.
 */
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>Creates or replaces a customer group: validates the name, the arrangeable discount, and the optional credit limit.</summary>
public sealed class SaveCustomerGroupOperation : GuardedOperation<CustomerGroup, CustomerOutcome>
{
    private readonly ICustomerGroupStore groups;
    private readonly IIdGenerator ids;

    internal SaveCustomerGroupOperation(
        ICustomerGroupStore groups,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null) : base(audit, branchUid, registerUid, branchRole)
    {
        this.groups = groups;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CustomerOutcome> ExecuteAsync(
        UserActor actor, CustomerGroup request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Trimming first makes a whitespace-only name count as empty, and the trimmed form is what
        // gets compared and stored.
        var name = request.Name.Trim();
        if (name.Length == 0)
        {
            return new CustomerOutcome(CustomerVerdict.NameOrPhoneRequired, request.Uid, null);
        }

        // The request's own Uid is excluded, so resaving a group under its current name does not
        // collide with itself.
        var duplicate = groups.List()
            .Any(other => other.Uid != request.Uid
                && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            return new CustomerOutcome(CustomerVerdict.DuplicateCode, request.Uid, null);
        }

        // Guid.Empty skips the lookup and marks the request as a create.
        var existing = request.Uid == Guid.Empty ? null : groups.Find(request.Uid);
        if (request.Uid != Guid.Empty && existing is null)
        {
            return new CustomerOutcome(CustomerVerdict.Unknown, request.Uid, null);
        }

        // Both bounds are inclusive: 0 and 1,000,000 pass, -1 and 1,000,001 are refused.
        if (request.DiscountScaledPercentage is < 0 or > 1_000_000)
        {
            return new CustomerOutcome(CustomerVerdict.DiscountOutOfRange, request.Uid, null);
        }

        // A null limit does not match the `is < 0` pattern, so "no limit" is accepted.
        if (request.CreditLimitScaledUnits is < 0)
        {
            return new CustomerOutcome(CustomerVerdict.CreditLimitOutOfRange, request.Uid, null);
        }

        // The optional credit limit inherits to every member the store has no own limit for —
        // setting it or changing it is the same arrangement widening the per-customer limit is, so
        // the same `customer.edit_credit` grant gates it
        if (request.CreditLimitScaledUnits != existing?.CreditLimitScaledUnits
            && !actor.Permissions.Has(Permissions.CustomerEditCredit))
        {
            // For a new group existing is null, so any non-null limit needs the grant. A null
            // limit, or an edit that keeps the stored limit, needs none.
            return new CustomerOutcome(CustomerVerdict.CreditLimitNeedsPermission, request.Uid, null);
        }

        // Only an active-to-archived change counts members; restoring or resaving an already
        // archived group skips the count.
        if (request.IsArchived is true && existing is not null && !existing.IsArchived)
        {
            var members = groups.CountCustomersIn(existing.Uid);
            if (members > 0)
            {
                return new CustomerOutcome(CustomerVerdict.GroupHasCustomers, existing.Uid, null);
            }
        }

        // An edit keeps the stored Uid; only a create mints one.
        var uid = existing?.Uid ?? ids.NewId();
        // NameUrdu is trimmed and the colour passes through CustomerGroupColours.Normalise before
        // comparison, so the change check below sees the stored forms.
        var saved = new CustomerGroup(
            uid,
            name,
            request.NameUrdu.Trim(),
            request.DefaultPriceListUid,
            request.IsArchived,
            request.DiscountScaledPercentage,
            CustomerGroupColours.Normalise(request.Colour),
            request.CreditLimitScaledUnits);
        // When the rebuilt group equals the stored one under CustomerGroup's ==, nothing is
        // written or audited.
        if (existing is not null && existing == saved)
        {
            return new CustomerOutcome(CustomerVerdict.NoChange, uid, null);
        }

        if (existing is null)
        {
            groups.Add(saved);
        }
        else
        {
            groups.Update(saved);
        }

        // A create, or an edit that keeps the limit, logs SettingChanged; an edit that changes the
        // limit logs PartyFinancialFieldEdited. The old value is Absent on create.
        await AuditAsync(
            actor,
            existing is null || existing.CreditLimitScaledUnits == saved.CreditLimitScaledUnits
                ? AuditAction.SettingChanged
                : AuditAction.PartyFinancialFieldEdited,
            AuditEntityType.Customer,
            uid,
            existing is null ? AuditValue.Absent : AuditValue.FromText(Describe(existing)),
            AuditValue.FromText(Describe(saved)),
            cancellationToken).ConfigureAwait(false);

        return new CustomerOutcome(CustomerVerdict.Applied, uid, null);
    }

    /// <summary>
    /// Invariant culture keeps numbers free of locale separators. For example, "Retail" with an
    /// empty Urdu name, discount 500, active and no limit gives "Retail||500|active|limit:none".
    /// </summary>
    private static string Describe(CustomerGroup group)
        => string.Create(CultureInfo.InvariantCulture, $"{group.Name}|{group.NameUrdu}|{group.DiscountScaledPercentage}|{(group.IsArchived ? "archived" : "active")}|limit:{group.CreditLimitScaledUnits?.ToString(CultureInfo.InvariantCulture) ?? "none"}");
}
