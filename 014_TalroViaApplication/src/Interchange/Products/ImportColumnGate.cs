/*
 * Names what, if anything, a column is gated on: packs, kitchen, batches, serials or variants.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum ImportColumnGate
{
    None = 0,
    Packs = 1,
    Kitchen = 2,
    Batches = 3,
    Serials = 4,
    Variants = 5
}
