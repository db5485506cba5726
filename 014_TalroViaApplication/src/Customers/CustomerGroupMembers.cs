using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// One row of a group's member list.
///
/// <para>
/// Carries <c>IsArchived</c> separately from the group's: the member list
/// shows archived customers in a distinguishable state, and the detail pane
/// needs to know which it is without re-reading the customer.
/// </para>
///
/// <para>
/// <c>Phone</c> is populated only when the caller could show it. The detail
/// pane's "copy phone" reads it here, together with the balance and its sign
/// read from one <see cref="LedgerBalance"/>.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed record GroupMember(
    Guid Uid,
    string Name,
    string NameUrdu,
    string Phone,
    bool IsArchived,
    LedgerBalance? Balance);

/// <summary>
///    <see cref="CustomerGroup"/>'s member list: the group itself, the member
/// count for the heading, and one row per member.
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed record GroupMembersPage(
    CustomerGroup Group,
    int Matching,
    int ActiveCustomers,
    int ArchivedCustomers,
    bool BalancesShown,
    IReadOnlyList<GroupMember> Members)
{
    /// <summary>
    /// The member count for the group's heading. The heading means "all
    /// members", so it counts active and archived together regardless of
    /// whether archived rows are showing.
    /// </summary>
    public int Customers => ActiveCustomers + ArchivedCustomers;
}

/// <summary>
/// What the Customer screen needs of one customer's membership: which group
/// they sit in, and their ledger balance.
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed record CustomerMembership(
    Guid CustomerUid,
    string Name,
    Guid? GroupUid,
    LedgerBalance? Balance);

/// <summary>
/// Group-membership reads and the bulk move.
///
/// <para>
/// This lives beside the customer store rather than inside it: it spans
/// customers and group_members, and <see cref="ICustomerStore"/> is already
/// the customer port's contract point.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public interface ICustomerGroupMemberStore
{
    /// <summary>
    /// Active and archived counts for every group, over non-deleted customers.
    ///
    /// <para>
    /// Aggregated once rather than per row: no N+1.
    /// </para>
    /// </summary>
    IReadOnlyDictionary<Guid, GroupCustomerCounts> CountsByGroup();

    /// <summary>
    /// One page of <paramref name="groupUid"/>'s members, and how many match
    /// in all.
    /// </summary>
    (IReadOnlyList<GroupMember> Members, int Matching) Members(
        Guid groupUid,
        bool includeArchived,
        bool withBalances,
        bool withPhone,
        int limit,
        int offset);

    /// <summary>
    /// The customers that <see cref="MoveCustomers"/> could move into
    /// <paramref name="groupUid"/>, filtered by <paramref name="term"/>, and
    /// how many match in all.
    /// </summary>
    (IReadOnlyList<GroupCandidate> Candidates, int Matching) Candidates(
        Guid groupUid,
        string term,
        bool withPhone,
        int limit,
        int offset);

    /// <summary>
    /// Moves the customers named in <paramref name="customerUids"/> into
    /// <paramref name="groupUid"/>.
    /// </summary>
    GroupMoveResult MoveCustomers(Guid groupUid, IReadOnlyList<Guid> customerUids);

    /// <summary>
    /// Whether any of <paramref name="customerUids"/> would newly inherit a limit
    /// by moving into <paramref name="groupUid"/>.
    ///
    /// <para>
    /// The default answers yes, so a store that cannot tell makes every caller
    /// confirm before it moves.
    /// </para>
    /// </summary>
    bool AnyInheritsFromALimitedGroup(Guid groupUid, IReadOnlyList<Guid> customerUids)
        => true;
}

/// <summary>
/// What the manager's group list reads: every group with its counts.
///
/// <para>
/// Gated on <see cref="Permissions.CustomerView"/> and nothing else. The
/// request is <c>includeArchived</c>, carried as a value rather than read from
/// the actor. An archived group is a lifecycle state, not a separate
/// permission.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed class ViewCustomerGroupsOperation : GuardedOperation<bool, CustomerGroupListing>
{
    private readonly ICustomerGroupStore groups;
    private readonly ICustomerGroupMemberStore members;

    public ViewCustomerGroupsOperation(
        ICustomerGroupStore groups,
        ICustomerGroupMemberStore members,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Stores are checked at construction so a missing dependency fails when the operation is
        // built, not on the first read.
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(members);
        this.groups = groups;
        this.members = members;
    }

    /// <summary>
    /// CustomerView alone gates the list. Counts are not sensitive columns, so no balance or PII
    /// permission is consulted.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerView;

    /// <summary>
    /// These are reads that create nothing, so there is no origination to record.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Every read here is refused while the register is locked, so customer data cannot be browsed
    /// on a locked screen.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    // A refused read still owes a record; these are the customer module's
    // reads.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<CustomerGroupListing> ExecuteAsync(
        UserActor actor,
        bool includeArchived,
        CancellationToken cancellationToken)
    {
        // The groups and the counts are read once each and joined in memory, so the cost does not
        // grow with a query per group.
        var all = groups.List();
        var counts = members.CountsByGroup();

        var listed = new List<CustomerGroupSummary>();
        listed.AddRange(
            from @group in all
            where includeArchived || !@group.IsArchived
            select new CustomerGroupSummary(
                @group,
                counts.TryGetValue(@group.Uid, out var c) ? c.Active : 0,
                counts.TryGetValue(@group.Uid, out c) ? c.Archived : 0));

        return Task.FromResult(new CustomerGroupListing(listed));
    }
}

/// <summary>
/// The member list for one group.
///
/// <para>
/// Gated on <see cref="Permissions.CustomerView"/>. This reads the member
/// list the
/// same way the customer counter does: balances are shown when the actor has
/// <see cref="Permissions.CustomerViewBalance"/>, phone when they have
/// <see cref="Permissions.CustomerViewPii"/>, and a missing permission just
/// withholds the column — never the member.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed class ViewGroupMembersOperation
    : GuardedOperation<GroupMembersRequest, GroupMembersPage>
{
    private readonly ICustomerGroupStore groups;
    private readonly ICustomerGroupMemberStore members;

    public ViewGroupMembersOperation(
        ICustomerGroupStore groups,
        ICustomerGroupMemberStore members,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(members);
        this.groups = groups;
        this.members = members;
    }

    /// <summary>
    /// CustomerView admits the member list. The balance and phone permissions narrow columns inside
    /// ExecuteAsync instead of refusing here.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<GroupMembersPage> ExecuteAsync(
        UserActor actor,
        GroupMembersRequest request,
        CancellationToken cancellationToken)
    {
        // The actor is dereferenced for permission checks just below, so a null actor fails here
        // with the parameter named.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Both permissions are read before the group lookup so that even the empty page for an
        // unknown group reports BalancesShown the same way a real page does.
        var showBalances = actor.Permissions.Has(Permissions.CustomerViewBalance);
        // A missing PII permission blanks the phone column only. The member rows are still
        // returned.
        var showPhone = actor.Permissions.Has(Permissions.CustomerViewPii);

        var group = groups.Find(request.GroupUid);
        if (group is null)
        {
            // An unknown group uid yields an empty page with zero counts rather than an exception,
            // so a stale link renders as an empty list.
            return Task.FromResult(
                new GroupMembersPage(null, 0, 0, 0, showBalances, Array.Empty<GroupMember>()));
        }

        // The limit is clamped to 1..200 and a negative offset becomes 0, so a request for 0 rows
        // still returns one and a request for 500 returns 200. The store never sees an unbounded
        // page or a negative skip.
        var limit = Math.Clamp(request.Limit, 1, 200);
        var offset = Math.Max(0, request.Offset);

        var counts = members.CountsByGroup();
        // Counts come from the whole-table aggregate rather than from the page, so the heading
        // totals stay the same whichever page is showing and whether or not archived rows are
        // included.
        counts.TryGetValue(group.Uid, out var groupCounts);

        // Matching counts only the rows that pass the includeArchived filter. It drives paging,
        // while the Active and Archived counts drive the heading. With 7 active and 3 archived
        // members and archived rows hidden, Matching is 7 and Customers is 10.
        var (rows, matching) = members.Members(
            group.Uid, request.IncludeArchived, showBalances, showPhone, limit, offset);

        return Task.FromResult(new GroupMembersPage(
            group,
            matching,
            groupCounts.Active,
            groupCounts.Archived,
            showBalances,
            rows));
    }
}

/// <summary>
/// The Customer screen's membership row for one customer: their group, and
/// their balance.
///
/// <para>
/// The group comes from the customer store so the screen does not need the
/// member store's counts. A customer whose <c>GroupUid</c> is null is
/// reported as such.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerLedger)]
public sealed class ViewCustomerMembershipOperation
    : GuardedOperation<Guid, CustomerMembership>
{
    private readonly ICustomerStore customers;
    private readonly IPartyLedgerStore ledger;

    public ViewCustomerMembershipOperation(
        ICustomerStore customers,
        IPartyLedgerStore ledger,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(ledger);
        this.customers = customers;
        this.ledger = ledger;
    }

    /// <summary>
    /// The balance is withheld per permission below, not refused, so a viewer without balance
    /// rights still sees the group.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.CustomerView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    /// <summary>
    /// Refusals of this customer read are audited under the group entity type, like the other reads
    /// in this module.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<CustomerMembership?> ExecuteAsync(
        UserActor actor,
        Guid customerUid,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var customer = customers.Find(customerUid);
        if (customer is null)
        {
            // An unknown customer yields null rather than a refusal. The permission gate has
            // already passed, so this is a plain miss and is not audited.
            return Task.FromResult<CustomerMembership?>(null);
        }

        // Balance sign comes from the ledger's LedgerBalance — never derived
        // here from a raw figure.
        var balance = actor.Permissions.Has(Permissions.CustomerViewBalance)
            ? (LedgerBalance?)ledger.BalanceOf(customerUid, PartyKind.Customer)
            : null;

        // GroupUid is passed through as stored. Null means the customer sits in no group.
        return Task.FromResult<CustomerMembership?>(
            new CustomerMembership(customer.Uid, customer.Name, customer.GroupUid, balance));
    }
}
