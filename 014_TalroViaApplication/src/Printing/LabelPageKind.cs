/*
 * A sheet of pre-cut labels or a plain page. It is numbered from one, so zero names neither.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelPageKind
{
    PreCut = 1,
    Plain = 2,
}
