using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Undo one applied bulk edit, bounded to its OWN changes.
///
/// <para>A change's own column is gated on again — a permission lost between apply and undo refuses rather than writing on faith. A stock change needs the inventory view and adjust permissions again, and an adjustment limit that admits any value.</para>
/// </summary>
[EditionFeature(Feature.BulkEdits)]
public sealed class UndoBulkEditOperation : GuardedOperation<UndoBulkEditRequest, SaveBulkEditOutcome>
{
    private readonly IBulkEditWriter writer;
    private readonly IBulkEditHistory history;
    private readonly Func<Guid?> registerUid;

    /// <summary>Create an operation.</summary>
    public UndoBulkEditOperation(
        IBulkEditWriter writer,
        IBulkEditHistory history,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(history);

        this.writer = writer;
        this.history = history;
        this.registerUid = registerUid;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.ProductBulkEdit;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.BulkEdit;

    /// <inheritdoc />
    protected override async Task<SaveBulkEditOutcome> ExecuteAsync(
        UserActor actor,
        UndoBulkEditRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // The recorded change rows decide which columns this undo reverses.
        var refusals = new List<BulkEditRefusal>();
        // Every stock refusal in an undo is reported on this one OnHand key, not on the recorded
        // change's own key.
        var ceiling = new BulkEditColumnKey(BulkEditColumn.OnHand, null);

        var limits = actor.Permissions as IPermissionLimits;
        // Permissions that carry no limits read as NotHeld, which cannot admit an unvalued
        // reversal.
        var limit = limits?.LimitFor(Permissions.InventoryAdjust) ?? PermissionLimit.NotHeld;
        foreach (var change in this.history.ChangesOf(request.BulkEditUid))
        {
            // OnHand changes take the inventory checks below, never ColumnRefusal, which always
            // refuses OnHand as not editable.
            if (change.Key.Column == BulkEditColumn.OnHand)
            {
                // Both InventoryView and InventoryAdjust must be held; lacking either is
                // NotPermitted before any limit is looked at.
                if (!(actor.Permissions.Has(Permissions.InventoryView) && actor.Permissions.Has(Permissions.InventoryAdjust)))
                {
                    refusals.Add(new BulkEditRefusal(change.ProductUid, ceiling, BulkEditRefusalReason.NotPermitted));
                }
                else if (!limit.Permits(long.MaxValue))
                {
                    // The reverse adjustment is not valued here, so only a limit that admits any value lets it through.
                    refusals.Add(new BulkEditRefusal(change.ProductUid, ceiling, BulkEditRefusalReason.ApprovalNeeded));
                }

                // A stock change that passed both checks adds nothing and moves on.
                continue;
            }

            // The same ColumnRefusal the edit is gated on, for the same reason.
            var refusal = SaveBulkEditOperation.ColumnRefusal(actor, change.Key.Column);
            if (refusal is not null)
            {
                refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, refusal.Value));
            }
        }

        // One refused change stops the whole undo; nothing is written partially.
        if (refusals.Count > 0)
        {
            return new SaveBulkEditOutcome(false, null, 0, 0, Array.Empty<string>(), null, refusals);
        }

        return await this.writer.UndoAsync(actor.UserUid, this.registerUid(), request, cancellationToken).ConfigureAwait(false);
    }
}
