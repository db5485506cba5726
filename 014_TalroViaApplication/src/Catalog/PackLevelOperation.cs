using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The guarded shell the pack operations stand on: adding a pack and changing one. Refusals are
/// audited against the pack-level entity type.
/// </summary>
public abstract class PackLevelOperation<TRequest> : GuardedOperation<TRequest, PackLevelOutcome>
{
    protected PackLevelOperation(
        IProductStore products,
        IPackLevelStore packs,
        IUnitStore units,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource branchRole)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(units);
        Products = products;
        Packs = packs;
        Units = units;
    }

    protected IProductStore Products { get; }

    protected IPackLevelStore Packs { get; }

    protected IUnitStore Units { get; }

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    /// <summary>True when <paramref name="product"/> is one a pack can attach to — a stocked,
    /// non-serial-tracked product whose unit resolves to an active definition (a derived unit must
    /// rest on a base unit) and which has no variants</summary>
    protected bool CanHavePacks(Product product) => CanHavePacks(product, out _);

    /// <summary>
    /// <see cref="CanHavePacks(Product)"/>, and — when it is — hands back the product's <see cref="Unit"/>
    /// the packs live on. <c>null</c> when the product cannot take packs</summary>
    protected bool CanHavePacks(Product product, out Unit? productUnit)
    {
        ArgumentNullException.ThrowIfNull(product);
        // The out value is cleared first so every early refusal leaves it null.
        productUnit = null;

        if (product.Type != ProductType.Stocked || product.SerialTracked)
        {
            return false;
        }

        var definition = Units.Find(product.UnitCode);
        if (definition is null || definition.IsArchived)
        {
            return false;
        }

        try
        {
            // A derived unit counts only if its base code resolves to a definition that is itself
            // a base unit. The archive state of that base is not checked here.
            if (!definition.IsBase)
            {
                var baseDefinition = Units.Find(definition.BaseCode);
                if (baseDefinition is null || !baseDefinition.IsBase)
                {
                    return false;
                }
            }

            // ToUnit is handed the store's lookup so it can follow the base chain. A bad chain
            // raises one of the two caught exception types and becomes a plain refusal here.
            productUnit = definition.ToUnit(Units.Find);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return false;
        }

        // A product with variants is refused
        return !Products.HasVariants(product.Uid);
    }

    /// <summary>True when a pack of <paramref name="factor"/> resolves to a whole factor on the
    /// product's root-base unit</summary>
    protected static bool FitsRootBase(long factor, Unit productUnit)
        => PackLevel.TryGetRootFactor(factor, productUnit, out _);

    /// <summary>
    /// Resolves the whole factor of a pack whose HOLDS count is <paramref name="holdsCount"/> and
    /// whose holder is <paramref name="holdsOfPackUid"/> (<c>null</c> for a direct pack of the
    /// product). A fractional count, an unknown or archived holder, and a count or factor out of range
    /// are refused, so a save never throws where a refusal belongs
    /// </summary>
    protected static PackLevelVerdict? ResolveFactor(
        decimal holdsCount,
        Guid? holdsOfPackUid,
        IReadOnlyList<PackLevel> levels,
        out long factor)
    {
        factor = 0L;

        // A fractional count is refused before the holder lookup, so 2.5 reports FactorNotWhole
        // even when the holder is also unknown.
        if (holdsCount != decimal.Truncate(holdsCount))
        {
            return PackLevelVerdict.FactorNotWhole;
        }

        long sourceFactor = 1L;
        if (holdsOfPackUid is { } sourceUid)
        {
            // Archived packs never count as holders. A holder that exists but is archived gets the
            // same HoldsNotFound verdict as one that is missing.
            var source = levels.FirstOrDefault(level => level.Uid == sourceUid && !level.IsArchived);
            if (source is null)
            {
                return PackLevelVerdict.HoldsNotFound;
            }

            sourceFactor = source.Factor;
        }

        // The holder is checked before the range, so an unknown holder is reported ahead of an
        // out-of-range count.
        if (holdsCount < 1m || holdsCount > 1_000_000m)
        {
            return PackLevelVerdict.FactorOutOfRange;
        }

        try
        {
            // The range check above keeps holdsCount between 1 and 1,000,000, so the cast to long
            // is exact. A product can still overflow when the holder's factor is large; checked
            // turns that into a refusal instead of a wrapped value. For example, 12 of a holder
            // with factor 24 gives 288.
            factor = checked((long)holdsCount * sourceFactor);
        }
        catch (OverflowException)
        {
            return PackLevelVerdict.FactorOutOfRange;
        }

        if (!PackLevel.IsValidFactor(factor))
        {
            return PackLevelVerdict.FactorOutOfRange;
        }

        return null;
    }

    /// <summary>The audit payload of one pack — field-tagged tokens, in order. The money tokens are
    /// scaled integers (<c>Money.ScaledUnits</c>); an unset amount renders as <c>none</c>.
    /// <paramref name="includeCost"/> gates the <c>cost_e4</c> token, so a caller without cost
    /// permission gets no pack cost in the payload</summary>
    protected static string Render(PackLevel level, bool includeCost)
    {
        ArgumentNullException.ThrowIfNull(level);
        var payload = FormattableString.Invariant($"pack={level.Uid:N};unit={level.UnitCode};holds={level.Factor};sell_e4={Scaled(level.SellPrice)}");
        // The cost token is left out entirely, not shown as none. This keeps an entry written
        // without permission from revealing even whether a cost is set.
        if (includeCost)
        {
            payload += FormattableString.Invariant($";cost_e4={Scaled(level.Cost)}");
        }

        // The tokens always come in a fixed order and every flag is written as 1 or 0, so payloads
        // for the same pack compare equal as text.
        return payload + FormattableString.Invariant($";sold={Flag(level.IsSold)};bought={Flag(level.IsBought)};default_sell={Flag(level.IsDefaultSell)};default_buy={Flag(level.IsDefaultBuy)};archived={Flag(level.IsArchived)};ordinal={level.Ordinal}");
    }

    /// <summary>The <b>caller's</b> view of a pack — with <c>cost</c> cleared when the permission to
    /// view product cost is not among this caller's permissions</summary>
    protected static PackLevel ForActor(UserActor actor, PackLevel level)
    {
        if (!actor.Permissions.Has(Permissions.ProductViewCost))
        {
            // A copy is made through with; the stored pack keeps its cost.
            return level with { Cost = null };
        }

        return level;
    }

    /// <summary>True when a pack's price exceeds the product's positive MRP ceiling restated at
    /// <paramref name="factor"/> units, using the product's tax stack. A product without a ceiling is
    /// not refused here; an arithmetic overflow is refused as unsafe</summary>
    protected bool PackPriceAboveMrp(Product product, Money price, long factor)
    {
        // A missing or non-positive MRP means there is no ceiling, so the price passes.
        if (MrpCeiling.Positive(product.Mrp) is not { } mrp)
        {
            return false;
        }

        try
        {
            return MrpCeiling.ExceedsAtSave(
                price,
                product.PriceIsTaxInclusive,
                TaxRatesOf?.Invoke(product.TaxGroupUid, product.CategoryUid) ?? Array.Empty<TaxRate>(),
                mrp.Multiply(factor));
        }
        catch (OverflowException)
        {
            // An overflow while restating the ceiling counts as above MRP, so an unsafe value is
            // refused rather than allowed.
            return true;
        }
    }

    /// <summary>True when a pack's price is below the product's minimum selling price restated at
    /// <paramref name="factor"/> units. <c>false</c> when the product carries no minimum; an overflow
    /// is refused as unsafe</summary>
    protected static bool PackPriceBelowMinimum(Product product, Money price, long factor)
    {
        try
        {
            return PackPricing.MinimumFor(product.MinSellingPrice, factor) is { } minimum
                && price.ScaledUnits < minimum.ScaledUnits;
        }
        catch (OverflowException)
        {
            // An overflow is treated as below the minimum, so the price is refused in both
            // overflow cases.
            return true;
        }
    }

    /// <summary>
    /// Resolves a product's tax stack from its tax group and category. <c>null</c> stands for
    /// "no tax stack" (an empty list is used)
    /// </summary>
    internal Func<Guid?, Guid?, IReadOnlyList<TaxRate>>? TaxRatesOf { get; set; }

    /// <summary>True when the amount is present and negative</summary>
    protected static bool IsNegative(Money? amount) => amount is { IsNegative: true };

    // Money is rendered as its integer count of scaled units, so equal values always fold to the
    // same token
    private static string Scaled(Money? amount) => amount?.ScaledUnits.ToString(CultureInfo.InvariantCulture) ?? "none";

    private static string Flag(bool value) => value ? "1" : "0";
}
