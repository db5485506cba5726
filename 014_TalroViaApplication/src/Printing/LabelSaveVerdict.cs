/*
 * A store-level save answer, saved or refused as stale. It has the same members and numbers as
 * LabelTemplateSaveVerdict.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelSaveVerdict
{
    Saved = 1,
    RefusedStale = 2,
}
