using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The answer to "what did the cashier scan?". A normal barcode resolves
/// to a product (<see cref="Found"/>, <see cref="QuantityMultiplier"/> 1); an
/// embedded scale barcode resolves through its label's product to that product
/// with its encoded quantity, so the cart charges the metered amount.
/// </summary>
/// <param name="Pack">
/// The matched packaging level when the barcode belongs to a pack
/// configuration ("one box carries 200 pieces"). Null for a retail barcode
/// and for every embedded scale reading (scales encode weight, not packs).
/// Packs and embedded reads are unreachable by construction — validation
/// refuses a barcode that is both. The lookup stays ALIAS-AWARE: a level a
/// batch configuration renamed ("Doos") is matched under that name too.
/// </param>
public readonly record struct BarcodeLookupResult(
    bool Found,
    ProductHit? Product,
    int QuantityMultiplier,
    EmbeddedBarcodeReading? Embedded,
    TalroVia.Domain.Catalog.PackLevel? Pack = null);
