/*
 * Builds a bulk product-create suggestion by passing the request, the current import edition view
 * and a flag for the actor's inventory-view right to BulkCreateLibrarySuggester. The edition is
 * read through a delegate at each call, not captured at construction. The register id is likewise
 * passed as a delegate to GuardedOperation, along with an optional branch role source.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>Suggests the starter review queue from a reviewed import source.</summary>
[EditionFeature(Feature.BulkProductCreateFromLibrary)]
public sealed class SuggestBulkCreateFromLibraryOperation
    : GuardedOperation<BulkCreateSuggestRequest, BulkCreateSuggestResult>
{
    private readonly BulkCreateLibrarySuggester suggester;
    private readonly Func<Products.ImportEditionView> edition;

    public SuggestBulkCreateFromLibraryOperation(
        BulkCreateLibrarySuggester suggester, Func<Products.ImportEditionView> edition,
        IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(suggester);
        ArgumentNullException.ThrowIfNull(edition);

        this.suggester = suggester;
        this.edition = edition;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;

    /// <summary>
    /// Unlike the expense operations, this one declares CoordinatorOnly origination.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.ImportRecord;

    protected override Task<BulkCreateSuggestResult> ExecuteAsync(
        UserActor actor, BulkCreateSuggestRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // ProductCreate is the permission the operation requires; InventoryView only changes what
        // the suggester is told and never refuses the call.
        var inventory = actor.Permissions.Has(Permissions.InventoryView);
        // The edition delegate runs here, once per execution.
        return Task.FromResult(suggester.Suggest(request, edition(), inventory));
    }
}
