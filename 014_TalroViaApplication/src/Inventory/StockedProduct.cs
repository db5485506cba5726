using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using Money = TalroVia.Core.Monetary.Money;

namespace TalroVia.Application.Inventory;

/// <summary>
/// What the inventory write path needs to know about a product that it is told
/// only by Uid.
/// </summary>
/// <param name="Type">
/// The tracking type. Escape-capable since TRACK-TYPE-ESCAPE; a
/// writer that never asks what the value was can never store the wrong one.
/// </param>
/// <param name="BaseUnit">
/// The unit the ledger stores this product in; an unconverted
/// quantity is rejected as a ledger error.
/// </param>
/// <param name="DefaultPurchaseCost">
/// What one <see cref="ProductUnit"/> costs, per the product master
/// (the cost rule hangs off it): one CARTON, not one base unit, under a carton
/// product. <em>Never</em> "what one base unit costs".
/// </param>
/// <param name="BatchTracked">
/// Whether receipts should carry a batch number.
/// </param>
/// <param name="ExpiryTracked">Whether receipts may carry an expiry date.</param>
/// <param name="SerialCaptureMode">
/// Whether receipts and shipments carry named serials, and from where.
/// The one default every consumer agrees on is
/// <see cref="SerialCaptureMode.Off"/>.
/// </param>
/// <param name="WarrantyMonths">
/// How long the warranty a serial bought should run, in calendar months
/// — nullable rather than "0 means unset", because a
/// zero-month warranty is itself a real statement and the two must not
/// collide. The per-serial overload may override it; a null there inherits
/// this.
/// </param>
/// <param name="ProductUnit">
/// Which unit a receipt of this product is counted in (
/// <c>products.product_unit_uid</c>). <b>The same key as the cost it scales</b>
/// (<see cref="DefaultPurchaseCost"/>, which is "what ONE carton costs").
/// Null is exactly <c>factor_to_base = 1</c> — a base-unit product converted no
/// times — so existing data (every row NULL) stays treated as base units and
/// nothing changes.
/// NEVER mutated by a movement: what a receipt <i>cost</i> is a
/// stock decision, what a product master <i>is</i> is a sales decision.
/// </param>
/// <param name="ParentUid">
/// The product this variant was derived from, or null for a product standing
/// on its own. Reuses the only
/// product-to-product relation the schema ever had - the same slot
/// <c>CreateFromInput.SourceUid</c> already wrote - so nothing new is stored
/// and every row this was ever null on is unchanged. Which product STOCK
/// belongs to is still <c>ProductUid</c>, NEVER this.
/// </param>
/// <param name="HasVariants">
/// Whether this product is a parent other products vary from.
/// A PARENT is the thing a barcode can never scan:
/// a scan falls through to AddByUidAsync regardless, so the
/// flag's one job — making a picker grey the row — has no writer rejecting it.
/// </param>
/// <param name="DeviceType">
/// Which kind of IMEI-carrying device this is (stored as
/// <c>products.device_type</c>) — <see cref="DeviceType.None"/> for every
/// product that sells no IMEI, which is every product there was before this
/// shipped. IMPORTANT: this never changes what <see cref="IuidPolicy"/>
/// enforces; it is device-reporting shape only, exactly as
/// <see cref="SerialCaptureMode"/> is capture shape only.
/// </param>
public readonly record struct StockedProduct(
    ProductType Type,
    Unit BaseUnit,
    Money? DefaultPurchaseCost,
    bool BatchTracked = false,
    bool ExpiryTracked = false,
    SerialCaptureMode SerialCaptureMode = SerialCaptureMode.Off,
    int? WarrantyMonths = null,
    Unit? ProductUnit = null,
    Guid? ParentUid = null,
    bool HasVariants = false,
    DeviceType DeviceType = DeviceType.None)
{
    /// <summary>
    /// Whether this product carries expiry or batch data at all — the same
    /// question the expiry cost rule is bound to.
    /// </summary>
    public bool TracksConsignments => BatchTracked || ExpiryTracked;

    /// <summary>
    /// Whether this product's serials are captured at all — a derived reading of
    /// <see cref="SerialCaptureMode"/>, kept so a consumer that
    /// asks only "is this product serial-tracked?" still reads as a sentence.
    /// </summary>
    public bool SerialTracked => SerialCaptureMode != SerialCaptureMode.Off;

    /// <summary>
    /// The default purchase cost per <paramref name="unit"/> of this product —
    /// <c>cost_minor × factor_target / factor_source</c>, or <c>null</c> when the
    /// product has no default purchase cost.
    /// </summary>
    public Money? DefaultPurchaseCostPer(Unit unit)
    {
        // A null unit is refused before the cost check, so it throws even for a product with no
        // default purchase cost.
        ArgumentNullException.ThrowIfNull(unit);

        // No master cost means no derived cost for any unit; null is not zero, and zero would be a
        // real price.
        if (DefaultPurchaseCost is not { } cost)
        {
            return null;
        }

        // A null or unit product describes itself.
        var source = ProductUnit?.FactorToBase is > 1 and var f ? f : 1L;
        // The target unit's factor is read as stored, with no floor, unlike the source factor
        // above.
        var to = unit.FactorToBase;
        // Equal factors return the stored cost untouched, so a base-unit product asked for its
        // base unit never passes through rounding.
        if (source == to)
        {
            return cost;
        }

        // Multiply before dividing so a small cost is not rounded away first; for example 1250
        // minor per 12-piece carton to one piece is 1250 × 1 / 12 = 104.17, rounded half away from
        // zero to 104, while to a 24-piece case it is 1250 × 24 / 12 = 2500.
        var scaled = to == 1 ? cost : cost.Multiply(to, RoundingMode.HalfAwayFromZero);
        // Rounding happens at most once on each leg; the source factor is at least 1 here, so the
        // divide never sees zero.
        return source == 1 ? scaled : scaled.Divide(source, RoundingMode.HalfAwayFromZero);
    }

    /// <summary>
    /// The cost of ONE base unit — the ledger's <c>unit_cost_minor</c> scale.
    /// </summary>
    public Money? DefaultPurchaseCostPerBaseUnit => DefaultPurchaseCostPer(BaseUnit);
}
