/*
 * Two refusal kinds for a label run, numbered 1 and 2.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public enum LabelRunRefusalKind
{
    MixedPapers = 1,

    LabelFitsNoPage
}
