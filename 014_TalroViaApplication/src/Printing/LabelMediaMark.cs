/*
 * How the printer finds each label on the media: a continuous strip, a gap between labels, or a
 * black mark.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelMediaMark
{
    Continuous = 1,
    Gap = 2,
    BlackMark = 3,
}
