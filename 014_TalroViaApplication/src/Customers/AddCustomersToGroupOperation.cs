using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Moves the chosen customers into one group, as a <b>bulk action from the group screen</b> (manual,
/// RBAC-gated): the screen's multi-select is where consent is expressed, and it is why
/// only the coordinator may run this — a sync loser would move customers the operator never saw,
/// and one customer per loser could sweep the branch without the screen.
/// </summary>
/// <remarks>
/// <para>
/// <b>It skips, it does not refuse</b> . A selection is only a picture of the
/// directory as the screen saw it: one walk-in customer cannot join a business group, an archived
/// group takes no new members, and one that died or was taken between the screen and the write is
/// the same thing. Every chosen customer lands in exactly one of two counts, so the screen can say
/// "3 added, 1 had a walk-in account" instead of failing the whole move.
/// </para>
/// <para>
/// <b>The credit gate is the single-customer write's, once for the whole selection</b>: an
/// operator without <see cref="Permissions.CustomerEditCredit"/> may move customers when nobody the
/// group would hand a limit to is being moved. The refusal is one verdict, not a per-customer list —
/// deciding which got in while the other did not would open the method the gate exists to close.
/// </para>
/// <para>
/// <b>One activity entry per moved customer</b>: each records the group the customer left and the
/// group it joined, by name, so the report reads without a lookup.
/// </para>
/// </remarks>
[EditionFeature(Feature.Customers)]
public sealed class AddCustomersToGroupOperation
    : GuardedOperation<AddCustomersToGroupRequest, AddCustomersToGroupOutcome>
{
    private readonly ICustomerGroupStore groups;
    private readonly ICustomerGroupMemberStore members;

    /// <exception cref="ArgumentNullException">
    /// <paramref name="groups"/> or <paramref name="members"/> is <see langword="null"/>.
    /// </exception>
    public AddCustomersToGroupOperation(
        ICustomerGroupStore groups,
        ICustomerGroupMemberStore members,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(members);
        this.groups = groups;
        this.members = members;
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
    protected override async Task<AddCustomersToGroupOutcome> ExecuteAsync(
        UserActor actor,
        AddCustomersToGroupRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Only the list itself is checked here; a null or empty member of it is not, and a default
        // Guid passes straight through to the store like any other uid.
        ArgumentNullException.ThrowIfNull(request.CustomerUids);

        // The same customer chosen twice is chosen once. Read and write the same list: an entry
        // counted here and not moved would be a skip reason nobody can explain.
        var selection = request.CustomerUids.Distinct().ToArray();

        // Everything refused before the gate or the group is read, so a caller who may not move
        // customers, and a panel offered with nothing in it, both learn about the selection and
        // nothing else — the same ordering the single-customer write keeps.
        if (selection.Length is 0)
        {
            return new AddCustomersToGroupOutcome(
                CustomerVerdict.SelectionEmpty, 0, Array.Empty<SkippedCustomer>());
        }

        // The cap is counted after duplicates are dropped, so 250 entries naming 200 distinct
        // customers pass, and 201 distinct customers are refused outright rather than cut to the
        // first 200.
        if (selection.Length > 200)
        {
            // The selection arrives as one list, so a caller can name more customers than any
            // screen has loaded — and unbounded the write would move as many as named, which is
            // the wrong direction from a refused call. Checked before the gate or the group for
            // the reason the other two refusals are: a caller who may not run this learns no more
            // about the directory than one who may.
            return new AddCustomersToGroupOutcome(
                CustomerVerdict.SelectionTooLarge, 0, Array.Empty<SkippedCustomer>());
        }

        var destination = groups.Find(request.GroupUid);
        if (destination is null || destination.IsArchived)
        {
            // One verdict for both, as everywhere a group is named by a caller: the distinction
            // never helps them, and naming "archived" would confirm a uid was once a group's.
            return new AddCustomersToGroupOutcome(
                CustomerVerdict.GroupUnavailable, 0, Array.Empty<SkippedCustomer>());
        }

        // Once, for the selection as one: a per-customer outcome would tell the caller exactly
        // which of their chosen customers landed on a limited group, and the covered
        // member behind the limited descendant is the one they did not know was there.
        if (!actor.Permissions.Has(Permissions.CustomerEditCredit)
            && (destination.CreditLimitScaledUnits is not null
                || members.AnyInheritsFromALimitedGroup(destination.Uid, selection)))
        {
            return new AddCustomersToGroupOutcome(
                CustomerVerdict.CreditLimitNeedsPermission, 0, Array.Empty<SkippedCustomer>());
        }

        // Names, not uids: these entries are shown to an operator on a report, and "Wholesale" says
        // what "0c0e…" cannot. The previous group's name rides along because a move is one sentence
        // — "X: y -> Standard"; left out, the report shows the start and only a separate question
        // ("where did Wholesale go?") reproduces it. Read once, up front: an archive of a group
        // mid-way must not turn half an audit trail into a different group's name.
        var names = groups.List().ToDictionary(group => group.Uid, group => group.Name);

        // Last point where cancelling leaves nothing written; once MoveCustomers returns, the
        // moves stand even if the audit writes below are cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var result = members.MoveCustomers(destination.Uid, selection);
        if (result.Moved.Count is 0)
        {
            // Saying Applied with a count of zero would claim an action happened on every
            // selection that was entirely skipped. Not audited either — a write that changed
            // nothing is not one of the linked members.
            return new AddCustomersToGroupOutcome(
                CustomerVerdict.NoChange, 0, result.Skipped);
        }

        // Built once because every moved customer joined the same group, so every entry's "after"
        // text is identical.
        var after = Describe(destination.Uid, destination.Name);
        var writes = new List<Task>(result.Moved.Count);
        foreach (var moved in result.Moved)
        {
            // A customer with no previous group is written as "group:none", the same text the
            // single-customer operation uses, so both read alike on the report.
            var before = moved.PreviousGroupUid is { } previous
                ? Describe(previous, names.GetValueOrDefault(previous, string.Empty))
                : "group:none";

            // Writes are started together and awaited as one; if any fails, WhenAll rethrows after
            // all have run, and the members have already moved.
            writes.Add(AuditAsync(
                actor,
                AuditAction.PartyFinancialFieldEdited,
                AuditEntityType.Customer,
                moved.CustomerUid,
                AuditValue.FromText(before),
                AuditValue.FromText(after),
                cancellationToken));
        }

        await Task.WhenAll(writes).ConfigureAwait(false);

        // The applied count is the store's moved count, not the selection's length, so Applied
        // with 3 out of 4 chosen is normal and the fourth is in result.Skipped.
        return new AddCustomersToGroupOutcome(
            CustomerVerdict.Applied, result.Moved.Count, result.Skipped);
    }

    /// <summary>
    /// Invariant culture keeps the text independent of the device's locale; "D" gives the
    /// hyphenated 36-character form.
    /// </summary>
    private static string Describe(Guid groupUid, string name) =>
        string.Create(CultureInfo.InvariantCulture, $"group:{groupUid:D}|{name}");
}
