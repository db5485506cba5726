using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>The full supplier-link view — the per-element supplier partition pages.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record ProductSuppliersQuery(Guid ProductUid);

/// <summary>
/// One change to a product's supplier links. The changes travel as one whole list
/// — the variants share a <c>Supplier</c> discriminator, which is what lets the supplier
/// page stage the whole set as one edit and submit it together.
/// </summary>
[EditionFeature(Feature.Procurement)]
public abstract record ProductSupplierChange
{
    /// <summary>
    /// The constructor is private protected, so only records in this assembly can derive; the set
    /// of change kinds stays closed to the variants shown here.
    /// </summary>
    private protected ProductSupplierChange()
    {
    }

    /// <summary>The supplier this change applies to — null when it applies to none (the
    /// clear-preferred change).</summary>
    public abstract Guid? Supplier { get; }
}

/// <summary>Link a supplier to the product, optionally with its product code and as the preferred one.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record LinkSupplier(
    Guid SupplierUid, string Code = "", bool MakePreferred = false) : ProductSupplierChange
{
    /// <summary>
    /// Code defaults to empty and MakePreferred to false, so a bare link neither sets a code nor
    /// changes the preferred supplier.
    /// </summary>
    public override Guid? Supplier => SupplierUid;
}

/// <summary>Remove the supplier link.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record UnlinkSupplier(Guid SupplierUid) : ProductSupplierChange
{
    public override Guid? Supplier => SupplierUid;
}

/// <summary>Make this supplier the product's preferred one.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record SetPreferredSupplier(Guid SupplierUid) : ProductSupplierChange
{
    public override Guid? Supplier => SupplierUid;
}

/// <summary>Clear the product's preferred supplier — sticky so the stage's queued
/// unlink doesn't silently re-elect. Applies to no supplier, so it
/// carries a null discriminator and the stage treats it as stage-wide.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record ClearPreferredSupplier : ProductSupplierChange
{
    /// <summary>
    /// Always null, unlike every other variant; code grouping changes by Supplier must expect a
    /// null key for this one.
    /// </summary>
    public override Guid? Supplier => null;
}

/// <summary>Set the supplier's product code for the product.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record SetSupplierCode(Guid SupplierUid, string Code) : ProductSupplierChange
{
    public override Guid? Supplier => SupplierUid;
}

/// <summary>
/// Set the agreed unit cost for a supplier — from the factor's own day (the blank/today
/// form queues at the supplier's default delivery hour; a happened day activates at once).
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record SetAgreedCost(
    Guid SupplierUid, Money Amount, long RootFactor,
    Guid? PackUid = null, DateOnly? EffectiveDay = null) : ProductSupplierChange
{
    /// <summary>
    /// Exposes SupplierUid through the shared discriminator so a cost change groups with the other
    /// changes for the same supplier.
    /// </summary>
    public override Guid? Supplier => SupplierUid;
}

/// <summary>End the agreed cost per unit for a supplier.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record EndAgreedCost(
    Guid SupplierUid, DateOnly? EffectiveDay = null) : ProductSupplierChange
{
    /// <summary>
    /// A null EffectiveDay leaves the end day unset here; nothing in this record picks a default
    /// day.
    /// </summary>
    public override Guid? Supplier => SupplierUid;
}
