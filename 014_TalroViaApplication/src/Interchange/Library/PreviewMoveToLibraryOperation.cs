using TalroVia.Application.Catalog;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// What a move would do, computed without touching anything. A client refuses with
/// nothing: the proposal was read off the server's own books, and acting on it here
/// would let the two disagree about what the shelf holds.
/// </summary>
[EditionFeature(Feature.ProductImportExport)]
public sealed class PreviewMoveToLibraryOperation(
    IProductUseProbe probe,
    IProductStore products,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    BranchRoleSource? role)
    : GuardedOperation<MoveToLibraryRequest, MoveToLibraryPreview>(audit, branchUid, registerUid)
{
    private readonly IProductUseProbe probe = probe ?? throw new ArgumentNullException(nameof(probe));
    private readonly IProductStore products = products ?? throw new ArgumentNullException(nameof(products));
    private readonly BranchRoleSource? role = role;

    protected override PermissionKey RequiredPermission => Permissions.ProductArchive;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<MoveToLibraryPreview> ExecuteAsync(
        UserActor actor, MoveToLibraryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The proposal is only ever true on the station that owns the data.
        // The client applies the same rule itself; this is the
        // answer for a caller that asks it anyway.
        if (role is not null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            // All three counts are zero and Decisions is null on refusal, so a caller must check
            // NotMainComputer before reading the counts as an empty selection.
            return new MoveToLibraryPreview(0, 0, 0, NotMainComputer: true, Decisions: null);
        }

        var uids = new List<Guid>();
        // Duplicates are dropped first, so a product named twice is decided once and counted once;
        // [a, a, b] yields two decisions.
        uids.AddRange(request.ProductUids.Distinct());
        var requested = uids;
        // The same distinct list goes to the store, the rule and the use probe, so every decision
        // is made against one set of keys.
        var found = products.FindMany(requested);
        var decisions = MoveToLibraryRule.Decide(products, requested, found, probe.UsesOf(requested));

        // Each decision carries exactly one action, so the three counts always add up to the
        // number of decisions.
        return new MoveToLibraryPreview(
            decisions.Count(each => each.Action == MoveToLibraryAction.Move),
            decisions.Count(each => each.Action == MoveToLibraryAction.Archive),
            decisions.Count(each => each.Action == MoveToLibraryAction.LeaveAlone),
            NotMainComputer: false,
            Decisions: decisions);
    }
}
