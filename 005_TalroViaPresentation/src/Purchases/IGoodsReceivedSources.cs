using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Presentation.Catalog;

namespace TalroVia.Presentation.Purchases;

/// <summary>A savable supplier for the receipt's picker.</summary>
public sealed record ReceiptSupplierChoice(Guid Uid, string Name, string Detail);

/// <summary>A place stock can be received into, for the receipt's picker.</summary>
public sealed record ReceiptPlaceChoice(Guid Uid, string Name);

/// <summary>
/// The product-side facts the receipt needs once a line is chosen: what it is measured in, its
/// identity markers, its rules, and its default cost. Mirrors the product picker's facts, but reads
/// the cost so a line can default to it, and defaults to nothing so a reader holding a smaller
/// product can be projected from this.
/// </summary>
/// <remarks>
/// A carton's measure is the product's base unit, not the carton's own: counting in "cartons"
/// against serials would be wrong the moment a carton held four units of a serial product.
/// ProductUnit defaults null so a reader holding a smaller product projects from this; the
/// measure falls back to the base unit when it is absent, as the product picker does
/// (_sale.Details.ProductUnit ?? _sale.BaseUnit).
/// </remarks>
public sealed record ReceiptProductFacts(
    Guid ProductUid,
    string Name,
    string Sku,
    Unit BaseUnit,
    bool IsStocked,
    bool TracksExpiry,
    bool TracksLot,
    bool IsSerialTracked,
    Money? DefaultCost,
    Unit ProductUnit = null,
    ReceiptPackSet Packs = null,
    string BaseUnitShort = null,
    DeviceType DeviceType = DeviceType.None,
    bool HasVariants = false,
    Money? RetailPrice = null,
    Money? Mrp = null,
    bool PriceIsTaxInclusive = false,
    IReadOnlyList<TaxRate>? TaxRates = null);

/// <summary>
/// A product reached through one of the pack labels stuck on it. Carries far less than the facts the
/// line defaults from, because choosing a pack means nothing yet: the receipt needs the product to
/// check a lot, not whether it is archived or already on the order.
/// </summary>
public sealed record ReceiptPackScan(
    Guid ProductUid,
    string ProductName,
    string Sku,
    string UnitCode,
    bool IsArchived,
    bool IsBought);

/// <summary>The member seam the receipt reads its pickers from.</summary>
public interface IGoodsReceivedSources
{
    /// <summary>The savable suppliers, for the supplier picker.</summary>
    IReadOnlyList<ReceiptSupplierChoice> Suppliers();

    /// <summary>The places stock can be received into, for the place picker.</summary>
    IReadOnlyList<ReceiptPlaceChoice> Places();

    /// <summary>The facts the receipt defaults a line from once it is chosen.</summary>
    ReceiptProductFacts ProductFacts(Guid productUid);

    /// <summary>
    /// Set the product's standing purchase cost (the card's "Set as default purchase cost").
    /// </summary>
    Task<bool> SetDefaultCostAsync(UserActor actor, Guid productUid, Money cost, CancellationToken cancellationToken);

    /// <summary>
    /// The pack structure of the named products, keyed by product. A product with no pack has no
    /// entry, so the reader cannot come back short: it returns whichever packs exist.
    /// </summary>
    /// <remarks>
    /// A seam rather than a field: projecting a whole product to carry a set of labels would drag in
    /// every other field it already holds. Packs is a member the live reader answers from
    /// Products.ForSale, here, the lazy way: a map keyed by product uid, one method away. The default
    /// answers "no packs" for every product, so a host that wires neither reader behaves exactly as
    /// before and no caller needs a guard.
    /// </remarks>
    IReadOnlyDictionary<Guid, ReceiptPackSet> Packs(IReadOnlyCollection<Guid> productUids)
        => new Dictionary<Guid, ReceiptPackSet>();

    /// <summary>
    /// The product a barcode names through one of its pack labels, or null when no product owns it or
    /// the host wires no reader (the default). Served by an indexed seek on the handful of labels a
    /// product can carry, so a scan down a whole scanner file does not stream the catalogue; a null
    /// here is a barcode nobody owns, the host's cue to safe-stop the run.
    /// </summary>
    Task<ReceiptPackScan?> ScanPackAsync(string barcode, CancellationToken cancellationToken)
        => Task.FromResult<ReceiptPackScan?>(null);

    /// <summary>
    /// A unit's own names, keyed by its immutable code: the full name and short form an operator
    /// actually sees ("Piece", not PCS; "Kilogram", not KGS). Null for a lightweight host with no unit
    /// reader, and the receipt then keeps the code it was holding — the stock conformance fixtures
    /// exercise the receipt exactly that way and the measure is not what they are testing.
    /// </summary>
    PackUnitNames? UnitNames(string unitCode) => null;

    /// <summary>Tell the host the unit catalogue changed, so the next read sees an added unit.</summary>
    void RefreshUnitNames()
    {
    }
}
