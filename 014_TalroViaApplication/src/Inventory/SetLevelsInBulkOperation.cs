using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One product on a <see cref="BulkLevels"/>.
/// </summary>
[EditionFeature(Feature.StockReporting)]
public sealed record BulkLevelsLine(
    Guid ProductUid,
    Quantity Minimum,
    Quantity ReorderPoint,
    Quantity ReorderQuantity);

/// <summary>
/// The lines asked of <see cref="SetLevelsInBulkOperation"/>.
/// </summary>
[EditionFeature(Feature.StockReporting)]
public sealed record BulkLevels(Guid LocationUid, IReadOnlyList<BulkLevelsLine> Lines);

/// <summary>
/// What one <see cref="SetLevelsInBulkOperation"/> asked actually did.
/// </summary>
[EditionFeature(Feature.StockReporting)]
public sealed record BulkLevelsOutcome(int Saved, IReadOnlyList<Guid> UnknownProducts);

/// <summary>
/// Sets the reorder levels for several products at once, all at one location.
///
/// <para>
/// <strong>The point of the change: it says what it did.</strong> AIOM's import said "done" and had
/// partly failed. One decision produces a list of what changed, in the shape
/// <c>PreviewProductImport</c> and <c>ImportProducts</c> set for Products: an id with no product is
/// said, and the rest still go in&#8212;an import does not fail over one bad line. No line at all
/// returns the rows unsaved, an empty outcome, and nothing written.
/// </para>
///
/// <para>
/// Every saved line is audited as its own before-and-after note on the product.
/// </para>
/// </summary>
[EditionFeature(Feature.StockReporting)]
public sealed class SetLevelsInBulkOperation(
    IStockedProductQuery products,
    IReplenishmentStore levels,
    IReplenishmentBatchWriter batch,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    BranchRoleSource? branchRole = null) :
    GuardedOperation<BulkLevels, BulkLevelsOutcome>(audit, branchUid, registerUid, branchRole)
{
    private readonly IStockedProductQuery products = products ?? throw new ArgumentNullException(nameof(products));
    private readonly IReplenishmentStore levels = levels ?? throw new ArgumentNullException(nameof(levels));
    private readonly IReplenishmentBatchWriter batch = batch ?? throw new ArgumentNullException(nameof(batch));

    public static PermissionKey GatePermission => Permissions.InventoryReplenishmentManage;

    protected override PermissionKey RequiredPermission => GatePermission;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    // A closed day's stock does not move; reorder levels are not exempt.
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override async Task<BulkLevelsOutcome> ExecuteAsync(
        UserActor actor, BulkLevels request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var unknown = new List<Guid>();
        var changes = new List<(ReplenishmentLevels Updated, ReplenishmentLevels? Existing)>();

        // One per product; `Save` matches on product and location, so a repeat would only
        // overwrite the first with the second.
        foreach (var line in request.Lines.DistinctBy(line => line.ProductUid))
        {
            // An id with no product is reported back and the rest of the page still saves.
            var product = products.Find(line.ProductUid);
            if (product is null)
            {
                unknown.Add(line.ProductUid);
                continue;
            }

            // The existing levels are read before saving so the audit can record the before value;
            // null means the product had no levels here yet.
            var existing = levels.Find(
                line.ProductUid, request.LocationUid, product.Value.BaseUnit);

            changes.Add((new ReplenishmentLevels(
                line.ProductUid,
                request.LocationUid,
                line.Minimum,
                line.ReorderPoint,
                line.ReorderQuantity), existing));
        }

        // An empty or all-unknown request writes nothing and audits nothing, and returns zero
        // saved.
        if (changes.Count > 0)
        {
            // One file replace for the whole page, and all of it or none: the old phase-4 file
            // persisted each save on its own, a crash between them left the page half saved under a
            // message that said "Another till's copy". One
            // refusal for every line, as `ImportProducts` answers for the whole page.
            batch.SaveAll([.. changes.Select(change => change.Updated)]);
        }

        // Audited after the file is replaced: a refused save has withdrawn nothing it said it did.
        foreach (var (updated, existing) in changes)
        {
            await AuditAsync(
                actor,
                AuditAction.ProductEdited,
                AuditEntityType.Product,
                updated.ProductUid,
                existing is null
                    ? AuditValue.Absent
                    : AuditValue.FromText(Describe(existing)),
                AuditValue.FromText(Describe(updated)),
                cancellationToken).ConfigureAwait(false);
        }

        return new BulkLevelsOutcome(changes.Count, unknown);
    }

    /// <summary>
    /// Values are written as base-unit scaled integers under the invariant culture, so before and
    /// after notes compare exactly, e.g. "min=2000;reorder_at=5000;reorder_qty=12000".
    /// </summary>
    private static string Describe(ReplenishmentLevels levels) =>
        FormattableString.Invariant(
            $"min={levels.Minimum.ToBase().ScaledUnits};reorder_at={levels.ReorderPoint.ToBase().ScaledUnits};reorder_qty={levels.ReorderQuantity.ToBase().ScaledUnits}");
}
