using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

// Pattern      : data shape. A distribution post is ONE action over SEVERAL
//                resolved (location, batch, variant + quantity) stock lines plus zero
//                or more serial unit lines. `ParentUid` is the WHOLE document's identity.
// Concurrency  : immutable.
// State        : stateless record — no service state.
// Depends on   : Quantity (a line's quantity).
[EditionFeature(Feature.Inventory)]
public sealed record VariantStockDistribution(
    Guid ParentUid,
    Guid ClientKey,
    IReadOnlyList<VariantStockMove> Moves,
    IReadOnlyList<VariantUnitMove> Units,
    string Note = "");

// Pattern      : data shape. One STOCK line of a distribution post — a resolved LOCATION, an
//                optional BATCH, and that variant's Quantity.
// Concurrency  : immutable.
// State        : stateless struct.
// Depends on   : Quantity.
[EditionFeature(Feature.Inventory)]
public readonly record struct VariantStockMove(
    Guid LocationUid,
    Guid? BatchUid,
    Guid VariantUid,
    Quantity Quantity);

// Pattern      : data shape. One UNIT line of a distribution post — one serialized physical
//                unit taking one variant's identity.
// Concurrency  : immutable.
// State        : stateless struct.
// Depends on   : nothing at runtime.
[EditionFeature(Feature.Inventory)]
public readonly record struct VariantUnitMove(Guid SerialUid, Guid VariantUid);
