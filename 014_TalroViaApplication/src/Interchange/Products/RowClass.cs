/*
 * Sorts each import row as ready, fixable, invalid, duplicate or continuation.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public enum RowClass
{
    Ready = 1,
    Fixable = 2,
    Invalid = 3,
    Duplicate = 4,
    Continuation = 5
}
