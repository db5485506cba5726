using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Moves one customer into a group (or out of one), as a <b>standalone manual write</b> (manual,
/// RBAC-gated).
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this operation runs on the coordinator only.</b> A group is only ever written
/// deliberately: by somebody choosing one, which is this operation. And not from a loser of a sync
/// tug-of-war, since the chosen value could be overwritten by the very pull that carried this
/// write, while the device still displayed it.
/// </para>
/// <para>
/// <b>A customer can take its credit limit from its group</b>, so re-homing a customer can move
/// what is applied to it without any amount being written. Moving a customer that inherits a limit
/// therefore needs the credit permission when its new or current group carries one.
/// </para>
/// <para>
/// <b>The destination is read from the directory the customer's branch mirrors</b>.
/// </para>
/// </remarks>
[EditionFeature(Feature.Customers)]
public sealed class ChangeCustomerGroupOperation : GuardedOperation<ChangeCustomerGroupRequest, CustomerOutcome>
{
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore groups;

    /// <param name="customers">The customer store. Required.</param>
    /// <param name="groups">The group directory, read to decide the gate and name the change. Required.</param>
    /// <inheritdoc cref="GuardedOperation{TRequest, TOutcome}(IAuditWriter, Guid, Func{Guid?}, BranchRoleSource?)"/>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="customers"/> or <paramref name="groups"/> is <see langword="null"/>.
    /// </exception>
    public ChangeCustomerGroupOperation(
        ICustomerStore customers,
        ICustomerGroupStore groups,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(groups);
        this.customers = customers;
        this.groups = groups;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.CustomerEdit;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    /// <inheritdoc/>
    protected override async Task<CustomerOutcome> ExecuteAsync(
        UserActor actor,
        ChangeCustomerGroupRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A missing customer yields Unknown before the group is looked at, so an unknown customer
        // and an unavailable group are never both reported.
        var before = customers.Find(request.CustomerUid);
        if (before is null)
        {
            return new CustomerOutcome(CustomerVerdict.Unknown, request.CustomerUid, null);
        }

        // Equal GroupUids include both being null: taking a customer with no group out of its
        // group is NoChange, and is not audited.
        if (before.GroupUid == request.GroupUid)
        {
            // An Applied with nothing changed would pair a success verdict with an unchanged record
            // (the close-out NoChange rule), and an audited action that changed nothing
            // is not one of the linked members.
            return new CustomerOutcome(CustomerVerdict.NoChange, before.Uid, null);
        }

        // The destination is resolved before the gate, so the verdict answers "may you do this AND
        // is it allowed" — and unnamed, so "that group does not exist" and "that group is archived"
        // are one answer: which of them it is never helps the caller, and the second one would be a
        // way to learn a uid once named a real group.
        CustomerGroup? destination = null;
        // A null GroupUid skips the lookup, leaving destination null; that is what the save below
        // uses to clear the customer's group.
        if (request.GroupUid is { } destinationUid)
        {
            destination = groups.Find(destinationUid);
            if (destination is null || destination.IsArchived)
            {
                return new CustomerOutcome(CustomerVerdict.GroupUnavailable, before.Uid, null);
            }
        }

        // Checked against the destination first, then the current group: a customer already
        // inheriting a limited group is gated by that group today, even though this operation
        // names no amount.
        if (before.Credit.InheritsLimit
            && !actor.Permissions.Has(Permissions.CustomerEditCredit)
            && (destination?.CreditLimitScaledUnits
                ?? (before.GroupUid is { } currentUid ? groups.Find(currentUid)?.CreditLimitScaledUnits : null)) is not null)
        {
            return new CustomerOutcome(
                CustomerVerdict.CreditLimitNeedsPermission, before.Uid, null);
        }

        // Described before the save, so a store that shares data with the directory cannot alter
        // the "before" text; it reads the current name, archived or not.
        var previous = DescribeGroup(before.GroupUid);

        // Saved before auditing: if the audit write throws, the customer is already moved and the
        // caller sees an exception, not Applied.
        customers.Save(before with { GroupUid = destination?.Uid });

        await AuditAsync(
            actor,
            AuditAction.PartyFinancialFieldEdited,
            AuditEntityType.Customer,
            before.Uid,
            AuditValue.FromText(previous),
            AuditValue.FromText(DescribeGroup(destination?.Uid)),
            cancellationToken).ConfigureAwait(false);

        return new CustomerOutcome(CustomerVerdict.Applied, before.Uid, null);
    }

    /// <summary>
    /// <c>group:&lt;uid&gt;|&lt;name&gt;</c>, the form an operator's audit report shows — a uid
    /// alone reads as noise once the change has been made.
    /// </summary>
    private string DescribeGroup(Guid? groupUid)
    {
        if (groupUid is not { } uid)
        {
            return "group:none";
        }

        // A group no longer in the directory is written with an empty name after the bar rather
        // than failing the audit.
        var name = groups.Find(uid)?.Name ?? string.Empty;
        return string.Create(CultureInfo.InvariantCulture, $"group:{uid:D}|{name}");
    }
}
