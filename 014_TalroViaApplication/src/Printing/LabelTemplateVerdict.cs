/*
 * What a template request came to. None, zero, is the default, Saved is 1, and 2 to 5 each name
 * one refusal.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelTemplateVerdict
{
    None = 0,
    Saved = 1,
    RefusedNameMissing = 2,
    RefusedWillNotPrint = 3,
    RefusedStale = 4,
    RefusedUnknownTemplate = 5,
}
