using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Add the chosen items now — after the screen has already worked out what lies behind each one, which is why
/// the plan arrives complete rather than being assembled here.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed class AddFromLibraryOperation(
    LibraryAdder adder,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    BranchRoleSource? role)
    : GuardedOperation<AddFromLibraryRequest, AddFromLibraryOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// Adding creates products, so the create right is needed rather than the edit right used for
    /// browsing prices.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ImportRecord;

    protected override async Task<AddFromLibraryOutcome> ExecuteAsync(
        UserActor actor, AddFromLibraryRequest request, CancellationToken cancellationToken)
    {
        // A null request is a caller error and throws, unlike the Client case, which returns a
        // verdict.
        ArgumentNullException.ThrowIfNull(request);

        // A check rather than a feature split because Client is a server setting — one that flips and
        // comes back — not an edition; the same shape the Client's edit screens already use.
        if (role is not null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            // Returned before any plan is built, so a Client computer never reaches the adder and
            // nothing is written.
            return new AddFromLibraryOutcome(AddFromLibraryVerdict.NotMainComputer,
                Array.Empty<AddLibraryRefusal>(), null, 0, 0, 0, 0, Array.Empty<AddedLibraryItem>(),
                AdjustmentVerdict.RefusedNothingToMove, 0L, false, 0, 0, 0);
        }

        // The items pass through untouched: the screen has already chosen every option, so nothing
        // here looks anything up or filters.
        var plan = new AddPlan(
            request.Items,
            ImportRecordKind.AddFromLibrary,
            string.Empty,
            request.ClientKey,
            request.ApprovedBy,
            AllowNoPrice: false,
            Skipped: 0);

        // The outcome comes straight from the adder, with no cap or count added on top.
        return await adder.AddAsync(actor, plan, cancellationToken).ConfigureAwait(false);
    }
}
