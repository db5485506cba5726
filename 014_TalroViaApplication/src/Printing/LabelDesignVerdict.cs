/*
 * What a label-design request came to. None is zero and so the default, Saved is 1, and every
 * member from 2 to 12 names a single refusal.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelDesignVerdict
{
    None = 0,
    Saved = 1,
    RefusedNameMissing = 2,
    RefusedNameTaken = 3,
    RefusedUnknownFormat = 4,
    RefusedUnknownStock = 5,
    RefusedChoiceInvalid = 6,
    RefusedLineTooLong = 7,
    /// <summary>
    /// ILabelQrEncoder.Encode throws for a value longer than version 10 carries. This member names
    /// that length as a refusal instead.
    /// </summary>
    RefusedQrTextTooLong = 8,
    RefusedQrTextMissing = 9,
    RefusedStale = 10,
    RefusedUnknownDesign = 11,
    RefusedDesignArchived = 12,
}
