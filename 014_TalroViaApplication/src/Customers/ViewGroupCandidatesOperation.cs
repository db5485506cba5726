using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// The membership roster of one group: who is in it (searchable, paged, with each member's
/// own group alongside, blank when they belong to none) and how many match the search.
///
/// <para>
/// Sits in <b>Customers</b>: a group is a customer organisation. This is a pure read:
/// nothing is written.
/// </para>
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed record GroupCandidatesRequest(
    Guid GroupUid, string? Term, int Limit, int Offset);

/// <summary>One row of the roster — a customer with the group they sit in.</summary>
[EditionFeature(Feature.Customers)]
public sealed record GroupCandidate(
    Guid Uid, string? Name, string? NameUrdu, string? Phone,
    Guid? GroupUid, string? GroupName);

/// <summary>
/// One page of the roster, together with how many customers match the search <b>before</b>
/// paging, and the group being viewed, so the caller reads the roster of <b>this</b> group
/// rather than of whichever one is still on screen.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed record GroupCandidatesPage(
    CustomerGroup Group, int Matching, IReadOnlyList<GroupCandidate> Candidates);

/// <summary>
/// Reads one group's roster. Requires the customer view permission; personal details are
/// only searched and shown when the actor may also view customer PII.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class ViewGroupCandidatesOperation : GuardedOperation<GroupCandidatesRequest, GroupCandidatesPage>
{
    private readonly ICustomerGroupStore groups;
    private readonly ICustomerGroupMemberStore members;

    public ViewGroupCandidatesOperation(
        ICustomerGroupStore groups,
        ICustomerGroupMemberStore members,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        // The stores are checked when the operation is built, so a missing store fails at wiring
        // time rather than on first use.
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(members);
        this.groups = groups;
        this.members = members;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerView;
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// This read is refused while the till is locked, even though it writes nothing.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override Task<GroupCandidatesPage> ExecuteAsync(
        UserActor actor, GroupCandidatesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // an unknown group — a stale tab pointing at one the branch does not hold — is an
        // empty roster, not an error: the modal draws it as nobody rather than as a fault.
        var group = groups.Find(request.GroupUid);
        if (group is null)
        {
            // The group here is null despite the non-null type, so callers must check Group before
            // reading it on an empty roster.
            return Task.FromResult(new GroupCandidatesPage(
                null!, 0, Array.Empty<GroupCandidate>()));
        }

        // Without the PII permission this flag is false and goes to the store, which decides
        // whether phone and similar details are searched and filled in.
        var sees = actor.Permissions.Has(Permissions.CustomerViewPii);
        // Page size is held to 1 through 200 whatever the caller asks, so a limit of 0 still
        // returns one row and a limit of 500 returns 200.
        var limit = Math.Clamp(request.Limit, 1, 200);
        // A negative offset starts from the first match rather than being passed on to the store.
        var offset = Math.Max(0, request.Offset);

        // This is the last point to stop before the store read; once it starts, the call takes no
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        // A null search term becomes an empty string, so the store never receives null.
        var (candidates, matching) = members.Candidates(
            group.Uid, request.Term ?? string.Empty, sees, limit, offset);

        return Task.FromResult(new GroupCandidatesPage(group, matching, candidates));
    }
}
