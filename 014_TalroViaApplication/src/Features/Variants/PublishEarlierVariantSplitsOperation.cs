using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Variants;

/// <summary>The gesture behind the "Old variant splits" action: publishes the earlier variant splits and, when any document was posted, writes an
/// audit note naming the documents. It requires the inventory adjust permission and is blocked while locked.
/// THROWS: whatever the publisher or the audit writer throws.</summary>
[EditionFeature(Feature.ProductVariants)]
public sealed class PublishEarlierVariantSplitsOperation : GuardedOperation<PublishEarlierVariantSplitsRequest, EarlierVariantSplitsPublished>
{
    private readonly IEarlierVariantSplitPublisher publisher;

    /// <summary>Initialises a new instance of the <see cref="PublishEarlierVariantSplitsOperation"/> class.</summary>
    /// <param name="publisher">The reader and publisher behind the action.</param>
    /// <param name="audit">The decision writer.</param>
    /// <param name="branchUid">The user's branch.</param>
    /// <param name="registerUid">The register they sit at.</param>
    /// <param name="branchRole">The optional source of branch roles.</param>
    public PublishEarlierVariantSplitsOperation(
        IEarlierVariantSplitPublisher publisher, IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        this.publisher = publisher;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.InventoryAdjust;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <inheritdoc />
    protected override async Task<EarlierVariantSplitsPublished> ExecuteAsync(UserActor actor, PublishEarlierVariantSplitsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // The user uid is passed on so the publisher can record who posted; the request itself
        // carries nothing.
        EarlierVariantSplitsPublished published = await publisher.PublishEarlierVariantSplitsAsync(actor.UserUid, cancellationToken).ConfigureAwait(false);

        // The note goes only where a document was actually posted.
        if (published.Documents > 0)
        {
            // The audit note is written only after publishing has finished, so a failing audit
            // write does not undo the posted documents.
            await AuditAsync(
                actor,
                AuditAction.StockAdjusted,
                AuditEntityType.Product,
                entityUid: null,
                AuditValue.Absent,
                AuditValue.FromText(FormattableString.Invariant($"{string.Join(",", published.DocumentNumbers)} reason={MovementReason.VariantChange} earlier splits published={published.Documents}")),
                cancellationToken,
                reason: MovementReason.VariantChange.ToString()).ConfigureAwait(false);
        }

        return published;
    }
}

/// <summary>The gesture's request; it carries nothing.</summary>
[EditionFeature(Feature.ProductVariants)]
public sealed record PublishEarlierVariantSplitsRequest();
