/*
 * Records that carry a product's supplier-link changes: a request with the product, the current
 * day and the changes, an outcome with a verdict and any conflicting product and supplier, and a
 * write bundling links with their agreed costs.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

[EditionFeature(Feature.Procurement)]
public sealed record ApplyProductSupplierChanges(
    Guid ProductUid,
    DateOnly Today,
    IReadOnlyList<ProductSupplierChange> Changes);

[EditionFeature(Feature.Procurement)]
public sealed record ProductSupplierOutcome(
    ProductSupplierVerdict Verdict,
    Guid ProductUid,
    int Changed = 0,
    Guid? ConflictProductUid = null,
    Guid? ConflictSupplierUid = null)
{
    /// <summary>
    /// True only for the Applied verdict.
    /// </summary>
    public bool Applied => Verdict == ProductSupplierVerdict.Applied;
}

/// <summary>
/// Points at its supplier link through LinkUid.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record AgreedCostWrite(
    Guid Uid,
    Guid LinkUid,
    AgreedCost Cost,
    DateOnly EffectiveDay);

[EditionFeature(Feature.Procurement)]
public sealed record ProductSupplierWrite(
    Guid ProductUid,
    Guid UserUid,
    IReadOnlyList<ProductSupplier> Links,
    IReadOnlyList<AgreedCostWrite> Costs);
