using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The register's single entry gate once a scan has missed: resolves a label's GS1 digit forms
/// — the same item scanned with or without its leading zero. "Lenient on
/// inputs": the stored canonical identity does not change; the alternate form of
/// THIS code is resolved at the counters, as that rule asks.
///
/// A hit on a pack code is resolved WITH the pack's multiplier (pack-multiplier selects the line
/// quantity) and pack-priced — identical arithmetic to a direct hit.
/// A second distinct pack item on the alternate form is data to surface, not to guess.
///
/// Guarded by Catalog.View; the lookup originates nothing.
/// </summary>
public sealed class GtinFormLookupOperation : GuardedOperation<string, GtinFormLookupResult> {
    private readonly IBarcodeStore barcodes;
    private readonly BarcodeLookupOperation resolver;

    public GtinFormLookupOperation(
        IBarcodeStore barcodes,
        BarcodeLookupOperation resolver,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid) {
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(resolver);
        this.barcodes = barcodes;
        this.resolver = resolver;
    }

    protected override PermissionKey RequiredPermission => Permissions.CatalogView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<GtinFormLookupResult> ExecuteAsync(
        UserActor actor, string request, CancellationToken cancellationToken) {
        // GtinForms.OtherForms yields the request's alternate digit forms only; an empty list
        // means there is nothing else to try, so the store is never queried.
        var forms = GtinForms.OtherForms(request);
        if (forms.Count == 0) {
            return Task.FromResult(GtinFormLookupResult.None);
        }

        // Codes carrying an embedded price or weight take the direct path; their other digit
        // forms are not looked up and the store is not touched.
        if (resolver.HasEmbeddedLabelShape(request)) {
            return Task.FromResult(GtinFormLookupResult.None);
        }

        // One store call covers every form; a row can come back per form, so the same product may
        // appear more than once.
        var candidates = barcodes.FindAny(forms);
        if (candidates.Count == 0) {
            return Task.FromResult(GtinFormLookupResult.None);
        }

        // Resolve each candidate with its multiplier at ROW resolution, so an error in one row
        // never erases a valid hit on another. Every row that is not
        // found is discarded, never surfaced as a product.
        var resolved = new List<(BarcodeAssignment Assignment, BarcodeLookupResult Result)>();
        foreach (var assignment in candidates) {
            // Each row is resolved on its own, so a failure in one row leaves valid hits on other
            // rows intact.
            var result = resolver.ResolveAssignment(assignment);
            if (result.Found) {
                resolved.Add((assignment, result));
            }
        }
        if (resolved.Count == 0) {
            return Task.FromResult(GtinFormLookupResult.None);
        }

        // One product in one pack with one multiplier is one answer, however many rows carry it.
        // Otherwise distinct products follow, in the order of their first row.
        var distinct =
            resolved.Select(each => (each.Assignment.ProductUid, each.Assignment.PackUid, each.Assignment.QuantityMultiplier)).Distinct().Count();
        // This counts distinct products over all candidates, including rows that failed to
        // resolve, so a second product on an unresolved row still blocks a single answer.
        var severalPacks = candidates.Select(each => each.ProductUid).Distinct().Skip(1).Any();

        // A single answer needs exactly one product, pack and multiplier among resolved rows; two
        // packs of one product at different multipliers give Several, not One.
        if (distinct == 1 && !severalPacks) {
            // The first resolved row carries the answer; it already holds the pack multiplier and
            // pack price.
            return Task.FromResult(new GtinFormLookupResult(GtinFormOutcome.One, resolved[0].Result, Array.Empty<ProductHit>()));
        }

        var hits = new List<ProductHit>();
        // Deduplicates by product and pack, so each distinct pack of a product keeps its own
        // entry in the Several list and carries that pack to the pick.
        var seen = new HashSet<(Guid, Guid?)>();
        foreach (var (assignment, result) in resolved) {
            if (!seen.Add((assignment.ProductUid, assignment.PackUid))) {
                continue;   // the label's GTIN-13 and GTIN-14 are one product's; EAN-8 likewise
            }
            // Rows in resolved all have Found set, so Product is taken as present here.
            var hit = result.Product!.Value with { GtinFormsAmbiguous = true };   // one value read two ways already resolved: flag it
            if (result.Pack is { } level) {
                // A pack's row carries the pack and its price, so picking it adds that pack.
                hit = hit with { Pack = new PackRow(level.Uid, level.UnitCode, level.Factor, hit.UnitCode), RetailPrice = level.SellPrice ?? hit.RetailPrice };
            }
            hits.Add(hit);
        }

        return Task.FromResult(new GtinFormLookupResult(GtinFormOutcome.Several, default, hits));
    }
}
