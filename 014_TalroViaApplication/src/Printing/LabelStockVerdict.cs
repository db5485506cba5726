/*
 * What a label-stock request came to. None is zero and the default, Saved is 1, and members 2 to 8
 * each name one refusal.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelStockVerdict
{
    None = 0,
    Saved = 1,
    RefusedNameMissing = 2,
    RefusedNameTaken = 3,
    RefusedSizeOutOfRange = 4,
    RefusedShapeInvalid = 5,
    RefusedUnknownStock = 6,
    RefusedStale = 7,
    RefusedInUse = 8,
}
