/*
 * Three label text sizes. They are numbered from one, so zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelTextSize
{
    Small = 1,
    Medium = 2,
    Large = 3,
}
