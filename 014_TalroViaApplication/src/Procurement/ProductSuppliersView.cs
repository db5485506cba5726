using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The tab's portrayal of one supplier link: identity labels, the agreed cost,
/// and the last-bought evidence.
/// </summary>
/// <param name="LinkUid">The product-supplier link's sync uid.</param>
/// <param name="SupplierUid">The supplier's sync uid.</param>
/// <param name="SupplierName">The supplier's display name.</param>
/// <param name="SupplierArchived">Whether the supplier is archived.</param>
/// <param name="SupplierCode">The supplier's code, when it has one.</param>
/// <param name="IsPreferred">Whether this is the product's preferred supplier.</param>
/// <param name="Agreed">The agreed cost.</param>
/// <param name="LastCost">The most recently received delivered cost, when the product has been bought from this supplier.</param>
/// <param name="PreviousCost">The delivered cost of the purchase before the last one, when any exists.</param>
/// <param name="LastBoughtAtUtc">When the supplier was last delivered this product, when it has been.</param>
[EditionFeature(Feature.Procurement)]
public sealed record ProductSupplierLine(
    Guid LinkUid,
    Guid SupplierUid,
    string SupplierName,
    bool SupplierArchived,
    string? SupplierCode,
    bool IsPreferred,
    AgreedCost Agreed,
    Money? LastCost,
    Money? PreviousCost,
    DateTimeOffset? LastBoughtAtUtc);

/// <summary>
/// A supplier the product was recently bought from but is not linked to.
/// </summary>
/// <param name="SupplierUid">The supplier's sync uid.</param>
/// <param name="SupplierName">The supplier's display name.</param>
/// <param name="LastCost">The most recently received delivered cost.</param>
/// <param name="LastBoughtAtUtc">When it was delivered.</param>
[EditionFeature(Feature.Procurement)]
public sealed record DeliveredNotListed(
    Guid SupplierUid,
    string SupplierName,
    Money? LastCost,
    DateTimeOffset LastBoughtAtUtc);

/// <summary>Everything the Supplier tab renders for one product.</summary>
/// <param name="ProductUid">The product viewed.</param>
/// <param name="Suppliers">The linked suppliers.</param>
/// <param name="DeliveredNotListed">Delivered-but-unlinked suppliers.</param>
/// <param name="CostsShown">Whether costs are shown.</param>
[EditionFeature(Feature.Procurement)]
public sealed record ProductSuppliersView(
    Guid ProductUid,
    IReadOnlyList<ProductSupplierLine> Suppliers,
    IReadOnlyList<DeliveredNotListed> DeliveredNotListed,
    bool CostsShown);

/// <summary>
/// One change-log entry of an agreed cost, portrayed with the user's display name.
/// </summary>
/// <param name="Cost">The agreed cost.</param>
/// <param name="EffectiveDay">The business day the cost took effect at its branch.</param>
/// <param name="UserName">The recording user's display name.</param>
/// <param name="AtUtc">When the change was recorded (UTC).</param>
[EditionFeature(Feature.Procurement)]
public sealed record AgreedCostEntry(
    AgreedCost Cost,
    DateOnly EffectiveDay,
    string UserName,
    DateTimeOffset AtUtc);

/// <summary>Which (product, supplier) cost's change log to show.</summary>
/// <param name="ProductUid">The product.</param>
/// <param name="SupplierUid">The supplier.</param>
[EditionFeature(Feature.Procurement)]
public sealed record AgreedCostHistoryQuery(Guid ProductUid, Guid SupplierUid);
