/*
 * Saved or refused as stale, with the same members and numbers as LabelSaveVerdict.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelTemplateSaveVerdict
{
    Saved = 1,
    RefusedStale = 2,
}
