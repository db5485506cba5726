/*
 * One stock lot of a product, with its batch identity, optional expiry, on-hand quantity and
 * CameIn text.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Interchange.BulkEdit;

[EditionFeature(Feature.BulkProductEditing)]
public sealed record BulkEditLot(
    Guid BatchUid,
    string BatchNumber,
    DateOnly? ExpiresOn,
    Quantity OnHand,
    string CameIn);
